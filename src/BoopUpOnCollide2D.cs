/*
 * Launches bodies that touch this collider upward. Collision and trigger entry each resolve the
 * other side to a Rigidbody2D and pass it to TryBoop, as does the public method. TryBoop skips
 * kinematic bodies when that is enabled, skips bodies on layers outside the mask, and enforces a
 * per-body cooldown through the shared timestamp dictionary. It then picks a random upward value
 * and either adds a force or overwrites the Y velocity, and finally plays the optional feedback
 * player.
 */
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using System.Collections.Generic;
using MoreMountains.Feedbacks;

[RequireComponent(typeof(Collider2D))]
public class BoopUpOnCollide2D : MonoBehaviour
{
    [Header("Filter")]
    [Tooltip("Only objects on these layers will be booped.")]
    [SerializeField] LayerMask boopLayers = ~0; // Everything by default
    public bool onlyBoopDynamicObjects = true;

    [Header("Boop")]
    [Tooltip("Random Y velocity (or impulse magnitude) will be chosen within this range.")]
    [Min(0f)]
    [SerializeField] Vector2 velocityYRange = new Vector2(8f, 12f);

    [Tooltip("If true, we add an upward impulse. If false, we set the target's Y velocity directly.")]
    [SerializeField] bool useImpulse = false;

    [Tooltip("When using impulse, choose the ForceMode2D. Impulse is usually what you want.")]
    [SerializeField] ForceMode2D impulseMode = ForceMode2D.Impulse;

    [Tooltip("When setting velocity (useImpulse = false): preserve the target's existing X velocity.")]
    [SerializeField] bool preserveXVelocity = true;

    [Tooltip("When adding impulse (useImpulse = true): scale the impulse by target mass.")]
    [SerializeField] bool scaleImpulseByMass = true;

    [Header("Timing")]
    [Tooltip("Minimum time (seconds) before the same target can be booped again.")]
    [SerializeField, Min(0f)] float perTargetCooldown = 0.05f;

    /// <summary>
    /// Keyed by body, it holds the Time.time of that body's last boop; entries are never removed,
    /// so every body ever booped stays in it.
    /// </summary>
    readonly Dictionary<Rigidbody2D, float> _lastBoopTime = new Dictionary<Rigidbody2D, float>();


    public MMF_Player boopFeel;

    void Reset()
    {
        // If you're using non-trigger collisions (OnCollisionEnter2D), make sure the collider is fine.
        Collider2D col = GetComponent<Collider2D>();
        if (col != null) col.isTrigger = false;
    }

    void OnCollisionEnter2D(Collision2D c)
    {
        if (c == null) return;

        // Uses the other side's body first and falls back to the hit collider's attached body; if
        // neither exists, nothing is booped.
        if (c.rigidbody != null)
        {
            TryBoop(c.rigidbody);
        }
        else
        {
            if (c.collider != null && c.collider.attachedRigidbody != null)
                TryBoop(c.collider.attachedRigidbody);
        }
    }

    // Optional: also works if you instead use triggers instead of collisions.
    void OnTriggerEnter2D(Collider2D other)
    {
        if (other == null) return;

        if (other.attachedRigidbody != null)
            TryBoop(other.attachedRigidbody);
    }

    void TryBoop(Rigidbody2D rb)
    {
        if (rb == null) return;

        // Optional: ignore kinematic bodies (e.g., moving platforms) if you don't want them bouncing you.
        if (rb.bodyType == RigidbodyType2D.Kinematic && onlyBoopDynamicObjects)
            return;

        // Layer filter
        if (((1 << rb.gameObject.layer) & boopLayers.value) == 0)
            return;

        // With the default cooldown of 0.05, a body booped at t=1.00 is ignored until t=1.05; a
        // body with no entry always passes.
        float now = Time.time;
        if (_lastBoopTime.TryGetValue(rb, out float last))
        {
            if (now - last < perTargetCooldown)
                return;
        }

        // Min and Max let the range be entered in either order, so (12, 8) still picks between 8
        // and 12.
        float y = Random.Range(Mathf.Min(velocityYRange.x, velocityYRange.y),
                               Mathf.Max(velocityYRange.x, velocityYRange.y));

        if (useImpulse)
        {
            float impulse = y;

            // In Impulse mode the velocity change is the impulse divided by the mass, so with mass
            // 2 and y 10 the impulse is 20 and the body gains 10.
            if (scaleImpulseByMass)
            {
                // F = m * dv => equivalent "velocity gain" becomes roughly independent of mass.
                impulse *= rb.mass;
            }

            rb.AddForce(Vector2.up * impulse, impulseMode);
        }
        else
        {
            Vector2 v = rb.linearVelocity;
            v.y = y;
            if (!preserveXVelocity) v.x = 0f;
            rb.linearVelocity = v;
        }

        // Only a completed boop is stamped, so calls that were filtered out never restart the
        // cooldown.
        _lastBoopTime[rb] = now;

        if (boopFeel != null) boopFeel.PlayFeedbacks();
    }

    // Optional public API so other scripts can manually boop if needed.
    public void BoopIfEligible(Rigidbody2D rb) => TryBoop(rb);

    void OnDrawGizmosSelected()
    {
    }
}
