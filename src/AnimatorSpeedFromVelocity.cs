/*
 * Each frame the rigidbody's velocity is reduced to one number according to velocityMode, scaled,
 * and turned into a target animator speed. Near-zero input uses idleSpeed directly; anything else
 * is remapped linearly from velMin..velMax to speedMin..speedMax, offset, floored and optionally
 * clamped. The target is then eased toward using unscaled time and written to the animator.
 * _currentSpeed carries the last written value between frames so the easing is continuous, and
 * pausing forces it to 0 at once.
 */
using UnityEngine;

/// <summary>
/// Drives Animator.speed from Rigidbody2D velocity.
/// - Choose which velocity axis to sample (magnitude, X/Y abs, X/Y signed).
/// - Remap a velocity range to an animator speed range (idle capable).
/// - Optional smoothing, clamping, flooring, and pause awareness.
/// </summary>
[AddComponentMenu("Animation/Animator Speed From Rigidbody2D Velocity")]
public class AnimatorSpeedFromVelocity : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Animator animator;
    [SerializeField] private Rigidbody2D rb;

    [Header("Velocity Sampling")]
    [Tooltip("Which velocity component to use as the driver.")]
    public VelocityMode velocityMode = VelocityMode.Magnitude;

    [Tooltip("Optional: multiply the sampled velocity by this amount before remapping.")]
    public float velocityMultiplier = 1f;

    [Header("Low-Speed Handling")]
    [Tooltip("If the absolute sampled velocity is below this threshold, use exactly 'idleSpeed' instead of remapped speed.")]
    [Min(0f)]
    public float idleVelocityThreshold = 0.01f;

    [Header("Remap (Velocity → Animator Speed)")]
    [Tooltip("Velocity value that maps to speedMin.")]
    public float velMin = 0f;
    [Tooltip("Velocity value that maps to speedMax.")]
    public float velMax = 10f;

    [Tooltip("Animator speed when velocity <= velMin.")]
    public float speedMin;
    [Tooltip("Animator speed when velocity >= velMax.")]
    public float speedMax = 1.25f;

    [Tooltip("Clamp the final animator speed to [speedClampMin, speedClampMax].")]
    public bool clampSpeed = true;
    public float speedClampMin = 0f;
    public float speedClampMax = 2f;

    [Header("Extras")]
    [Tooltip("Added after remap, before clamping.")]
    public float baseSpeedOffset = 0f;

    [Tooltip("Smooths changes in speed. 0 = no smoothing. Higher = smoother.")]
    [Min(0f)]
    public float smoothing = 0.1f;

    [Tooltip("If true, set Animator.speed = 0 when the Game is paused (if a PauseManager exists).")]
    public bool respectPause = true;

    [Tooltip("If true, zero out negative speeds after mapping (useful when using signed modes).")]
    public bool preventNegativeSpeed = true;

    /// <summary>
    /// Defaults to 0, so a body at rest freezes the animation unless this is set; it skips the
    /// offset, the negative floor and the clamp.
    /// </summary>
    public float idleSpeed;

    public enum VelocityMode
    {
        Magnitude,          // vel.magnitude
        HorizontalAbs,      // abs(vel.x)
        VerticalAbs,        // abs(vel.y)
        HorizontalSigned,   // vel.x (signed)
        VerticalSigned      // vel.y (signed)
    }

    /// <summary>
    /// Smoothing always starts from this value, so after a pause has written 0 here the speed eases
    /// back up from 0 rather than jumping.
    /// </summary>
    private float _currentSpeed;

    // --- Unity Lifecycle ---

    void Reset()
    {
        animator = GetComponentInChildren<Animator>();
        rb = GetComponent<Rigidbody2D>();
    }

    void Awake()
    {
        if (animator == null) animator = GetComponentInChildren<Animator>();
        if (rb == null) rb = GetComponent<Rigidbody2D>();
        // Seeding from the animator's own speed keeps the first smoothed frame from starting at 0;
        // falls back to 1 without an animator.
        _currentSpeed = animator ? animator.speed : 1f;
    }

    void OnEnable()
    {
        // Rewrites the stored speed on enable, which is 0 if the component was disabled while
        // paused.
        ApplySpeedImmediate(_currentSpeed);
    }

    void OnDisable()
    {
        // No-op: leave animator speed as-is.
    }

    void Update()
    {
        if (animator == null || rb == null)
            return;

        // Checked before sampling, so every paused frame writes 0 to both the animator and
        // _currentSpeed.
        if (respectPause && IsGamePausedSafe())
        {
            // Freeze animation while paused.
            ApplySpeedImmediate(0f);
            return;
        }

        Vector2 v = rb.linearVelocity;

        float driver = SampleVelocity(v) * velocityMultiplier;

        // Handle the "near zero velocity" case explicitly.
        float targetSpeed;
        // The absolute value makes small negative readings in the signed modes count as idle too.
        if (Mathf.Abs(driver) <= idleVelocityThreshold)
        {
            targetSpeed = idleSpeed;
        }
        else
        {
            // InverseLerp clamps t to 0..1, so inputs past either end hold speedMin or speedMax;
            // with the defaults, driver 5 gives t 0.5 and speed 0.625. Equal velMin and velMax
            // force t to 1.
            float t = (velMax - velMin) != 0 ? Mathf.InverseLerp(velMin, velMax, driver) : 1f;
            targetSpeed = Mathf.Lerp(speedMin, speedMax, t) + baseSpeedOffset;

            // Runs before the clamp, so a positive speedClampMin still lifts the result above 0.
            if (preventNegativeSpeed && targetSpeed < 0f) targetSpeed = 0f;

            if (clampSpeed)
                targetSpeed = Mathf.Clamp(targetSpeed, speedClampMin, speedClampMax);
        }

        // The blend factor is 1 - e^(-smoothing*dt); at smoothing 0.1 and dt 0.016 it is about
        // 0.0016 of the remaining gap per frame. Unscaled time keeps it independent of
        // Time.timeScale.
        float newSpeed = (smoothing > 0f)
            ? Mathf.Lerp(_currentSpeed, targetSpeed, 1f - Mathf.Exp(-smoothing * Time.unscaledDeltaTime))
            : targetSpeed;

        _currentSpeed = newSpeed;
        animator.speed = newSpeed;
    }

    // --- Helpers ---

    private float SampleVelocity(Vector2 v)
    {
        switch (velocityMode)
        {
            case VelocityMode.Magnitude:        return v.magnitude;
            case VelocityMode.HorizontalAbs:    return Mathf.Abs(v.x);
            case VelocityMode.VerticalAbs:      return Mathf.Abs(v.y);
            case VelocityMode.HorizontalSigned: return v.x;
            case VelocityMode.VerticalSigned:   return v.y;
            // Catches enum values outside the named members, such as integers cast to
            // VelocityMode.
            default:                            return v.magnitude;
        }
    }

    private bool IsGamePausedSafe()
    {
        return PauseManager.IsPaused();
    }

    private void ApplySpeedImmediate(float s)
    {
        _currentSpeed = s;
        if (animator != null)
            animator.speed = s;
    }

    // --- Optional runtime helpers ---

    public void SetAnimator(Animator a) => animator = a;
    /// <summary>
    /// Swapping references leaves _currentSpeed unchanged, so easing continues from the previous
    /// animator's last speed.
    /// </summary>
    public void SetRigidbody(Rigidbody2D r) => rb = r;
}
