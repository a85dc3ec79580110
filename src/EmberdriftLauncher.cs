using UnityEngine;

/// <summary>
/// Generic launcher object that can be used by the Emberdrift character
/// while it is sliding. Place this on any GameObject with a collider
/// to launch the character and optionally have this object removed.
///
/// It reacts to both trigger contacts and collisions.
///
/// When the player's EmberdriftCharacterController.CanKill() is true,
/// the character gets launched upward and this launcher will be killed/deactivated.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class EmberdriftLauncher : MonoBehaviour
{
    [Header("Launch Settings")]
    [Tooltip("Upward velocity to give the player on a killing hit.")]
    public float launchVelocityY = 15f;

    [Tooltip("If true, the launcher will be removed when hit by a killing slide.")]
    public bool killOnHit = true;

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

        // Player launch behaviour
        emberdrift.LaunchUpwards(launchVelocityY);

        // Optional object behaviour: kill the launcher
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
