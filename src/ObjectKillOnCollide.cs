/*
 * Deactivates objects that touch this one through a trigger or a solid collision, after playing
 * optional VFX, SFX and feedback at the contact point. Both event handlers pass the collider to
 * TryKill. TryKill applies the immunity, component, type, activity, layer and tag filters in turn,
 * then hands the kill to the object's SpawnedGameObject or Ball.
 */
using MoreMountains.Feedbacks;
using UnityEngine;

public class ObjectKillOnCollide : MonoBehaviour
{
    [Header("What to kill")]
    [Tooltip("Only objects on these layers will be deactivated. (Default = Everything)")]
    public LayerMask killLayers = ~0; 
    public bool killBalls = true;
    public bool killCabbages = true;

    [Tooltip("If not empty, only kill objects with this tag.")]
    public string requiredTag = "";

    [Header("Options")]
    [Tooltip("If true, the whole rigidbody object will be deactivated when its collider is hit.")]
    public bool targetRigidbodyRoot = true;

    [Header("Effects")]
    public SFXInfo killSFX;
    public PooledObjectData killVFX;
    public MMF_Player killFeel;

    private void OnTriggerEnter2D(Collider2D other)
    {
        TryKill(other);
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (collision.collider != null)
        {
            TryKill(collision.collider);
        }
    }

    private void TryKill(Collider2D col)
    {
        if (col == null) return;

        // The immunity flag is checked before any other filter.
        SpawnedGameObject spawned = col.GetComponent<SpawnedGameObject>();
        if (spawned != null && spawned.immuneFromKilling)
            return;

        Ball ball = col.GetComponent<Ball>();

        //Require either a SpawnedGameObject or a Ball
        if (spawned == null && ball == null) return;

        // Type gating
        if (!killCabbages && col.GetComponent<Cabbage>() != null) return;
        if (!killBalls && ball != null) return;

        // Determine which object we will deactivate
        GameObject target =
            targetRigidbodyRoot && col.attachedRigidbody != null
                ? col.attachedRigidbody.gameObject
                : col.gameObject;

        if (target == null) return;
        if (target == this.gameObject) return;

        // An inactive target is rejected before any effect plays, so it gets no VFX or SFX.
        if (!target.activeInHierarchy) return;

        // Layer filter
        if (!IsInLayerMask(target.layer, killLayers))
            return;

        // Tag filter (optional)
        if (!string.IsNullOrEmpty(requiredTag) && !target.CompareTag(requiredTag))
            return;

        // Effects are placed at the hit collider's bounds centre, not at the rigidbody root.
        Vector3 deathPos = col.bounds.center;

        if(killVFX != null)
        {
            killVFX.Spawn(deathPos, Quaternion.identity);
        }
        if(killSFX != null)
        {
            killSFX.Play(deathPos);
        }
        if(killFeel != null)
        {
            killFeel.PlayFeedbacks();
        }

        // Kill acts on the collider's own components even when target is the rigidbody root. If
        // the collider has both components, only SpawnedGameObject.Kill runs.
        if (spawned != null)
        {
            spawned.Kill();
            return;
        }
        else if(ball != null)
        {
            ball.KillBall();
            return;
        }
    }

    private static bool IsInLayerMask(int layer, LayerMask mask)
    {
        // Example: layer 8 gives 1 << 8 = 256, so the object passes only if bit 8 of the mask is
        // set.
        return (mask.value & (1 << layer)) != 0;
    }
}
