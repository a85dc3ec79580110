/*
 * Holds two anchor points at a target separation by moving Rigidbody2D positions directly each
 * physics step. The anchor on this body is pulled toward or pushed away from the connected body's
 * anchor, or from a fixed world point when no body is connected. Each correction is split by
 * inverse mass, so only dynamic bodies move. An optional damping pass then removes part of the
 * bodies' relative velocity along the line between the anchors.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody2D))]
public class WelvezoDistanceJoint2D : MonoBehaviour {
    [Tooltip("Local anchor on THIS body.")]
    public Vector2 anchor = Vector2.zero;

    [Header("Connection")]
    [Tooltip("The body we are attached to. Leave null to use a world-space anchor only.")]
    public Rigidbody2D connectedBody;

    [Tooltip("Local anchor on the connected body. If connectedBody is null, this is world-space.")]
    public Vector2 connectedAnchor = Vector2.zero;

    [Header("Distance")]
    [Tooltip("Target distance between anchors.")]
    public float distance = 2f;

    [Tooltip("If true, initializes 'distance' from current anchor separation at Start.")]
    public bool autoConfigureDistance = true;

    [Header("Solver Settings")]
    [Range(0f, 1f)]
    [Tooltip("How aggressively to correct the error each FixedUpdate. 1 = snap, 0.2 = soft.")]
    public float stiffness = 0.8f;

    [Range(0f, 1f)]
    [Tooltip("Damps relative velocity along the rope to reduce jitter/oscillation.")]
    public float damping = 0.2f;

    [Tooltip("Ignore tiny errors smaller than this (helps avoid micro jitter).")]
    public float errorTolerance = 0.001f;

    [Tooltip("Treat distance as a maximum only (rope can go slack, but not stretch past this).")]
    public bool maxDistanceOnly = false;

    /// <summary>
    /// Cached in Awake; FixedUpdate returns early while it is null.
    /// </summary>
    Rigidbody2D rb;

    void Awake() {
        rb = GetComponent<Rigidbody2D>();
    }

    void Start() {
        // Captures the separation at the first frame and overwrites any inspector value, so the
        // joint holds whatever spacing the scene starts with.
        if (autoConfigureDistance) {
            distance = GetCurrentDistance();
        }
    }

    /// <summary>
    /// Straight-line world-space distance between the anchors, with the connected anchor resolved
    /// as in GetConnectedAnchorWorld.
    /// </summary>
    public float GetCurrentDistance() {
        Vector2 a = (Vector2)transform.TransformPoint(anchor);
        Vector2 b = GetConnectedAnchorWorld();
        return Vector2.Distance(a, b);
    }

    void FixedUpdate() {
        if (rb == null) return;

        Vector2 a = (Vector2)transform.TransformPoint(anchor);
        Vector2 b = GetConnectedAnchorWorld();

        Vector2 delta = (b - a);
        float dist = delta.magnitude;
        // Coincident anchors give no direction, and returning here also keeps the division into
        // dir from dividing by zero.
        if (dist < Mathf.Epsilon) return;

        // Maximum-only option: if we're within max, ignore correction.
        if (maxDistanceOnly && dist <= distance) return;

        // For maxDistanceOnly, "target" becomes the max.
        float targetDist = maxDistanceOnly ? distance : distance;

        // Positive when stretched and negative when compressed; with maxDistanceOnly, only
        // positive errors get this far.
        float error = dist - targetDist;
        if (Mathf.Abs(error) <= errorTolerance) return;

        Vector2 dir = delta / dist;

        // Mass-based weighting so a little body moves more than a big body.
        float massA = (rb.bodyType == RigidbodyType2D.Dynamic) ? 1f / rb.mass : 0f;

        float massB = 0f;
        Rigidbody2D other = connectedBody;
        if (other != null && other.bodyType == RigidbodyType2D.Dynamic) massB = 1f / other.mass;

        // Non-dynamic bodies count as zero inverse mass, so they never move; if neither body is
        // dynamic there is nothing to correct.
        float sum = massA + massB;
        if (sum <= Mathf.Epsilon) return;

        // Example: this body has mass 1 and the other mass 3, giving inverse masses 1 and 1/3, so
        // wA is 0.75 and wB is 0.25. An error of 0.5 at stiffness 0.8 then moves this body 0.3
        // toward the other and the other 0.1 back.
        float wA = massA / sum;
        float wB = massB / sum;

        // Stiffness controls responsiveness.
        float correction = error * stiffness;

        Vector2 correctionVec = dir * correction;

        // Apply positional correction (simple + stable)
        if (rb.bodyType == RigidbodyType2D.Dynamic) {
            // When nothing dynamic is connected, wA is 1 and the whole shift lands here.
            rb.position += correctionVec * wA;
        }
        if (other != null && other.bodyType == RigidbodyType2D.Dynamic) {
            other.position -= correctionVec * wB;
        }

        // Optional damping: oppose relative velocity along the rope
        if (damping > 0f) {
            Vector2 vA = rb.linearVelocity;
            Vector2 vB = (other != null) ? other.linearVelocity : Vector2.zero;

            Vector2 rel = (vA - vB);
            // Relative speed along the anchor line; with no connected body, the world point is
            // treated as still.
            float relAlong = Vector2.Dot(rel, dir);

            // This removes some of the "oscillation"/jitter without needing a perfect solver.
            Vector2 impulse = dir * (relAlong * damping);

            // Because wA and wB sum to 1, the relative speed along the line drops by exactly the
            // damping fraction, and damping 1 cancels it.
            if (rb.bodyType == RigidbodyType2D.Dynamic) rb.linearVelocity -= impulse * wA;
            if (other != null && other.bodyType == RigidbodyType2D.Dynamic) other.linearVelocity += impulse * wB;
        }
    }

    /// <summary>
    /// With no connected body, connectedAnchor is returned unchanged as a world point.
    /// </summary>
    Vector2 GetConnectedAnchorWorld() {
        if (connectedBody != null) {
            return (Vector2)connectedBody.transform.TransformPoint(connectedAnchor);
        }

        // Connected to world space point
        return connectedAnchor;
    }
}
