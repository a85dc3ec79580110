using UnityEngine;

/// <summary>
/// Generic script that damages the Emberdrift player when collided with.
/// Place this on any GameObject with a collider (enemy, trap, etc.).
/// When the player collides with it and damaging is allowed, it calls
/// EmberdriftCharacterController.Damage().
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class EmberdriftPlayerDamager : MonoBehaviour
{
    [Header("Damage Settings")]
    [Tooltip("If false, this object will NOT damage the player while they are in a kill-capable state (e.g. sliding).")]
    public bool damageWhilePlayerCanKill = false;

    /// <summary>
    /// Only collision callbacks are handled, so a collider set as a trigger never deals damage.
    /// </summary>
    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (collision == null)
            return;

        var emberdrift = collision.collider.GetComponentInParent<EmberdriftCharacterController>();
        if (emberdrift == null)
            return;

        // If the player is in a "kill state" and we told this hazard not to damage them, just ignore it.
        if (!damageWhilePlayerCanKill && emberdrift.CanKill())
            return;

        emberdrift.Damage();
    }

    /// <summary>
    /// Calls Damage on every physics step of contact, so any invulnerability window must come from
    /// Damage itself.
    /// </summary>
    private void OnCollisionStay2D(Collision2D collision)
    {
        if (collision == null)
            return;

        var emberdrift = collision.collider.GetComponentInParent<EmberdriftCharacterController>();
        if (emberdrift == null)
            return;

        // Same rule as on enter: a kill-capable player is ignored unless damageWhilePlayerCanKill
        // is set.
        if (!damageWhilePlayerCanKill && emberdrift.CanKill())
            return;

        emberdrift.Damage();
    }
}
