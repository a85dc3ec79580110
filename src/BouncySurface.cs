using UnityEngine;

/// <summary>
/// A 2D physics surface that reflects colliding Rigidbody2D objects.
/// Requires a Collider2D on the same GameObject.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class BouncySurface : MonoBehaviour
{
    public bool enableBouncySurface = true;

    [Tooltip("Coefficient of restitution. 0 = no bounce, 1 = perfectly elastic, >1 = super bouncy.")]
    [Min(0f)]
    public float bounceFactor = 1.25f;

    [Tooltip("Only bounce if the incoming normal-speed (toward the surface) exceeds this.")]
    [Min(0f)]
    public float minNormalSpeed = 0.05f;

    [Tooltip("Clamp the post-bounce speed to avoid runaway velocities.")]
    public bool clampSpeed = true;
    [Min(0f)]
    public float maxSpeed = 80f;

    [Tooltip("Layers of colliders to affect. Leave as Everything to affect all.")]
    public LayerMask affectedLayers = ~0;

    void Reset()
    {
        // Friendly default: make the collider non-trigger so physics responds.
        var col = GetComponent<Collider2D>();
        if (col) col.isTrigger = false;
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        // The contact is reported after the physics step has resolved it, so the body's velocity as it struck is the
        // contact's relative velocity.
        TryBounce(collision, true);
    }

    private void OnCollisionStay2D(Collision2D collision)
    {
        // For continuous or glancing contacts, reflect again if we’re still moving into the surface.
        TryBounce(collision);
    }

    void TryBounce(Collision2D collision, bool struck = false)
    {
        if (!enableBouncySurface) return;
        var rb = collision.rigidbody;
        if (rb == null) return;
        // Tests the layer of the rigidbody's GameObject, not the collider's.
        if ((affectedLayers.value & (1 << rb.gameObject.layer)) == 0) return;
        if (rb.bodyType != RigidbodyType2D.Dynamic) return;

        // The velocity it struck with, or its current one while it stays in contact
        Vector2 v = struck ? collision.relativeVelocity : GetVelocity(rb);
        if (v.sqrMagnitude < 1e-4f) return; // essentially at rest

        // Find the most opposing contact normal as the surface normal
        Vector2 n = GetBestContactNormal(v, collision);
        // A negative vn means the body moves against n.
        float vn = Vector2.Dot(v, n);

        // Only reflect if we're moving into the surface
        if (vn >= -minNormalSpeed) return;

        // Reflect velocity: v' = v - (1 + e) * (v·n) * n
        float e = Mathf.Max(0f, bounceFactor);
        // For v (3,-4), n (0,1) and e 1.25: vn is -4, and reflected is (3,-4) + 2.25*4*(0,1) =
        // (3,5).
        Vector2 reflected = v - (1f + e) * vn * n;

        if (clampSpeed)
        {
            float m = reflected.magnitude;
            // Rescales to maxSpeed while keeping the direction.
            if (m > maxSpeed) reflected *= maxSpeed / m;
        }

        SetVelocity(rb, reflected);
    }

    static Vector2 GetBestContactNormal(in Vector2 velocity, Collision2D c)
    {
        // Prefer the normal that most opposes current motion (Dot(v,n) most negative)
        Vector2 best = c.GetContact(0).normal;
        float bestDot = Vector2.Dot(velocity, best);
        for (int i = 1, n = c.contactCount; i < n; i++)
        {
            var nrm = c.GetContact(i).normal;
            float d = Vector2.Dot(velocity, nrm);
            if (d < bestDot) { bestDot = d; best = nrm; }
        }
        return best.normalized;
    }

    static Vector2 GetVelocity(Rigidbody2D rb)
    {
        return rb.linearVelocity;
    }

    static void SetVelocity(Rigidbody2D rb, Vector2 v)
    {
        rb.linearVelocity = v;
    }
}
