using UnityEngine;

/// <summary>
/// Generic enemy/object that can be killed by a "killing" collision from the Emberdrift character.
/// 
/// Place this on any GameObject with a collider (enemy, trap, etc.).
/// It reacts to both trigger contacts and collisions.
/// 
/// When the player's EmberdriftCharacterController.CanKill() is true,
/// this object will be killed through its EmberdriftSpawnable, or deactivated if it has none.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class EmberdriftKillable : MonoBehaviour
{
    [Header("Kill Settings")]
    [Tooltip("If true, this object will be removed when hit by a killing slide.")]
    public bool killOnHit = true;

    /// <summary>
    /// Defaults the collider to a trigger when added in the editor. Collisions are still handled if
    /// it is later made solid.
    /// </summary>
    private void Reset()
    {
        var col = GetComponent<Collider2D>();
        if (col != null)
            col.isTrigger = true;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // attachedRigidbody is null for colliders without a rigidbody; HandleHit ignores those.
        HandleHit(other.attachedRigidbody);
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        HandleHit(collision.rigidbody);
    }

    private void HandleHit(Rigidbody2D rb)
    {
        if (rb == null)
            return;

        var emberdrift = rb.GetComponent<EmberdriftCharacterController>()
                         ?? rb.GetComponentInParent<EmberdriftCharacterController>();
        if (emberdrift == null)
            return;

        // Only respond when the player is in a "killing" state (e.g., sliding)
        if (!emberdrift.CanKill())
            return;

        // Optional behaviour: kill the enemy/object
        if (killOnHit)
        {
            // Going through the spawnable returns the object to its pool with death FX. Plain
            // deactivation plays no FX.
            var spawnable = GetComponent<EmberdriftSpawnable>();
            if (spawnable != null)
            {
                spawnable.Kill();
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
