using UnityEngine;

/// <summary>
/// Applies its own gravity each physics step in any direction. The body's built-in gravity is
/// zeroed while this component is enabled and restored when it is disabled.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class ConstantGravity2D : MonoBehaviour
{
    [Header("Gravity Settings")]
    [Tooltip("Like Rigidbody2D.gravityScale, but applied by this script. 1.0 => 9.81 m/s², 2.0 => 19.62 m/s², etc.")]
    public float gravityScale = 1f;

    [Tooltip("Direction for gravity. Leave at (0,-1) for 'down'. Will be normalized at runtime.")]
    public Vector2 gravityDirection = Vector2.down;

    [Header("Behavior")]
    [Tooltip("If true, the gravity effect pauses whenever PauseManager.IsPaused() is true.")]
    public bool respectGlobalPause = true;

    [Tooltip("If true, we integrate velocity directly instead of using AddForce. Direct integration ignores rb.drag and produces slightly crisper results.")]
    public bool integrateVelocityDirectly = false;

    // Earth's standard gravity in m/s²
    private const float BaseGravity = 9.81f;

    private Rigidbody2D _rb;
    private float _prevGravityScale;
    private bool _haveRb;

    private void Awake()
    {
        _rb = GetComponent<Rigidbody2D>();
        _haveRb = _rb != null;
    }

    private void OnEnable()
    {
        if (!_haveRb) return;

        // Store the original gravity setting so we can restore it,
        // and disable Unity's built-in gravity to avoid double-apply.
        _prevGravityScale = _rb.gravityScale;
        _rb.gravityScale = 0f;
    }

    private void OnDisable()
    {
        if (!_haveRb) return;

        // Restore previous gravity scale.
        _rb.gravityScale = _prevGravityScale;
    }

    private void FixedUpdate()
    {
        if (!_haveRb) return;

        // While paused, no gravity is added, but this script does not freeze any velocity the body
        // already has.
        if (respectGlobalPause)
        {
            // Uses your existing pause system
            if (PauseManager.IsPaused())
                return;
        }

        // Normalize gravity direction
        Vector2 dir = gravityDirection.sqrMagnitude > 0.000001f
            ? gravityDirection.normalized
            : Vector2.down;

        // Effective acceleration magnitude (in m/s²), multiplied by mass when we use Force
        float accelMag = gravityScale * BaseGravity;
        // For example, scale 2 with direction (1,1) gives about (13.87, 13.87) m/s².
        Vector2 accel  = dir * accelMag;

        if (integrateVelocityDirectly)
        {
            // Direct velocity integration: ignores rb.drag, gives very crisp results
            _rb.linearVelocity += accel * Time.fixedDeltaTime;
        }
        else
        {
            // Force-based: interacts correctly with rb.drag, mass, etc.
            // F = m * a
            _rb.AddForce(accel * _rb.mass, ForceMode2D.Force);
        }
    }

    /// <summary>
    /// Optional runtime setter so other systems can tweak gravity.
    /// </summary>
    public void SetCustomGravity(Vector2 direction, float scale)
    {
        // Direction need not be normalized. A near-zero vector falls back to down in FixedUpdate.
        gravityDirection = direction;
        gravityScale = scale;
    }
}
