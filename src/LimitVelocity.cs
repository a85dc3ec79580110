/*
 * Caps a Rigidbody2D's linear velocity, either by overall speed or separately per axis, and can
 * optionally cap its angular velocity. FixedUpdate runs ApplyNow each physics step unless
 * runAutomatically is off, in which case callers invoke ApplyNow themselves. The body is cached in
 * Awake, and ApplyNow does nothing while it is null. With the soft cap on, each call removes at
 * most softPullStrength * fixedDeltaTime of excess instead of snapping to the cap.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class LimitVelocity : MonoBehaviour
{
    public enum LimitMode { Magnitude, PerAxis }

    [Header("Mode")]
    public LimitMode limitMode;
    [Tooltip("Call limiter in FixedUpdate. Disable if you prefer to call ApplyNow() manually.")]
    public bool runAutomatically = true;

    [Header("Linear Speed Limits")]
    [Tooltip("Max linear speed (units/sec) when using Magnitude mode.")]
    public float maxSpeed = 12f;
    [Tooltip("Per-axis caps when using PerAxis mode.")]
    public Vector2 maxAxisSpeed = new Vector2(12f, 12f);

    [Header("Soft Cap (optional)")]
    [Tooltip("If true, speeds above the cap are eased down instead of instantly clamped.")]
    public bool useSoftCap;
    [Tooltip("How quickly to pull speeds back toward the cap (units/sec^2 approx). Higher = snappier.")]
    [Min(0f)] public float softPullStrength = 40f;

    [Header("Angular Limit (optional)")]
    public bool limitAngularVelocity = false;
    [Tooltip("Max absolute angular velocity in degrees/second.")]
    [Min(0f)] public float maxAngularSpeed = 720f;

    private Rigidbody2D rb;

    void Awake() { rb = GetComponent<Rigidbody2D>(); }

    void FixedUpdate()
    {
        if (!runAutomatically || rb == null) return;
        ApplyNow();
    }

    public void ApplyNow()
    {
        if (rb == null) return;

        // --- LINEAR ---
        Vector2 velocity = GetCurrentVelocity();
        if (limitMode == LimitMode.Magnitude)
        {
            float speed = velocity.magnitude;
            // A maxSpeed of zero or less turns the magnitude cap off entirely.
            if (speed > maxSpeed && maxSpeed > 0f)
            {
                if (useSoftCap && softPullStrength > 0f)
                {
                    // This uses fixedDeltaTime even when ApplyNow is called manually outside
                    // FixedUpdate. Example: 20 u/s with a cap of 12, strength 40 and a 0.02 step
                    // gives a step of 0.8, so speed eases to 19.2 and the direction is kept.
                    float step = softPullStrength * Time.fixedDeltaTime;
                    float eased = Mathf.Max(maxSpeed, speed - step);
                    velocity = speed > 0f ? velocity * (eased / speed) : Vector2.zero;
                }
                else
                {
                    velocity = velocity.normalized * maxSpeed;
                }
            }
        }
        else
        {
            // Negative caps count as zero, which forces that axis to stop immediately, even with
            // the soft cap on.
            float maxX = Mathf.Max(0f, maxAxisSpeed.x);
            float maxY = Mathf.Max(0f, maxAxisSpeed.y);

            if (useSoftCap && softPullStrength > 0f)
            {
                velocity.x = SoftClampAxis(velocity.x, maxX, softPullStrength * Time.fixedDeltaTime);
                velocity.y = SoftClampAxis(velocity.y, maxY, softPullStrength * Time.fixedDeltaTime);
            }
            else
            {
                velocity.x = Mathf.Clamp(velocity.x, -maxX, maxX);
                velocity.y = Mathf.Clamp(velocity.y, -maxY, maxY);
            }
        }
        // The velocity is written back on every call, even when no limit applied.
        SetCurrentVelocity(velocity);

        // --- ANGULAR (optional) ---
        if (limitAngularVelocity && maxAngularSpeed > 0f)
        {
            float angVel = rb.angularVelocity;
            if (useSoftCap && softPullStrength > 0f && Mathf.Abs(angVel) > maxAngularSpeed)
            {
                float sign = Mathf.Sign(angVel);
                float absW = Mathf.Abs(angVel);
                float cap = maxAngularSpeed;
                float power = softPullStrength;

                // The strength is scaled by Rad2Deg here, so 40 with a 0.02 step removes about
                // 45.8 deg/s per call.
                float stepCap = power * Time.fixedDeltaTime * Mathf.Rad2Deg; // power in rad/s → deg/s
                float eased = Mathf.Max(cap, absW - stepCap);
                rb.angularVelocity = sign * eased;
                // The early return skips the hard clamp below, so the eased value stands for this
                // step.
                return;
            }
            rb.angularVelocity = Mathf.Clamp(angVel, -maxAngularSpeed, maxAngularSpeed);
        }
    }

    /// <summary>
    /// This never goes below the cap. Example: -15 with a cap of 12 and a step of 0.8 has an
    /// overshoot of 3, which leaves 2.2, so it returns -14.2.
    /// </summary>
    private float SoftClampAxis(float value, float capAbs, float step)
    {
        if (capAbs <= 0f) return 0f;
        if (Mathf.Abs(value) <= capAbs) return value;

        float sign = Mathf.Sign(value);
        float overshoot = Mathf.Abs(value) - capAbs;
        float remaining = Mathf.Max(0f, overshoot - step);
        float result = capAbs + remaining;
        return sign * result;
    }

    private Vector2 GetCurrentVelocity()
    {
        return rb.linearVelocity;
    }

    private void SetCurrentVelocity(Vector2 v)
    {
        rb.linearVelocity = v;
    }
}
