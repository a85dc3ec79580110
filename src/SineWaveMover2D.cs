using UnityEngine;

/// <summary>
/// Moves a 2D object along a straight line that can be ANY angle (using 'axis'),
/// adding a perpendicular sine-wave offset. Good for making sprite-based particles
/// (e.g., glowing marbles) sway like underwater "seaweed".
/// Optionally rotates the sprite to face its travel direction.
/// Attach to a GameObject that has a Rigidbody2D (Dynamic or Kinematic).
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody2D))]
public class SineWaveMover2D : MonoBehaviour {
    [Header("Motion")]
    [Tooltip("World-space axis to travel along. (0,1)=up, (1,0)=right, etc.")]
    public Vector2 axis = Vector2.up;

    [Tooltip("Units per second along the main axis.")]
    public float travelSpeed = 2f;

    [Tooltip("Amplitude of the perpendicular sway (in world units).")]
    public float amplitude = 0.5f;

    [Header("Oscillation (degrees)")]
    [Tooltip("Sway angular speed, in degrees per second (360 = 1 cycle/sec).")]
    public float angularSpeedDeg = 360f;

    [Tooltip("Randomize the starting phase (0–360°) on init.")]
    public bool randomizePhaseOnInit = true;

    [Tooltip("Extra phase offset in degrees (added after randomization).")]
    public float phaseOffsetDeg = 0f;

    [Header("Facing")]
    [Tooltip("Rotate so the sprite faces along motion (prev→current).")]
    public bool faceVelocity = true;

    [Tooltip("Add this rotation (degrees) after facing, to match sprite art.\n(e.g., 90 if your sprite faces up by default)")]
    public float spriteFacingOffsetDeg = 0f;

    // Cached
    Rigidbody2D _rb;
    Vector2 _startPos2D;
    Vector2 _prevPos;
    Vector2 _axisNorm;
    Vector2 _perpAxisNorm;
    float   _t0;
    float   _phaseDeg;
    bool    _initialized;

    void Awake() {
        _rb = GetComponent<Rigidbody2D>();
        RecomputeAxes();
    }

    /// <summary>
    /// Clearing the flag makes the next LateUpdate re-anchor the path at the body's current
    /// position, with a new start time and phase.
    /// </summary>
    void OnEnable() {
        _initialized = false;
    }

    void OnValidate() {
        // Keep values clean in the editor
        if (axis.sqrMagnitude < 1e-6f) axis = Vector2.up;
        if (travelSpeed < 0f) travelSpeed = 0f;
        if (amplitude < 0f)   amplitude   = 0f;
        RecomputeAxes();
    }

    void LateUpdate() {
        // Setup is deferred to LateUpdate, so FixedUpdate steps before it are skipped.
        if (_initialized)
            return;

        _startPos2D = _rb.position;
        _prevPos    = _startPos2D;

        float rand = randomizePhaseOnInit ? Random.Range(0f, 360f) : 0f;
        _phaseDeg = rand + phaseOffsetDeg;
        _t0       = Time.time;

        _initialized = true;
    }

    void FixedUpdate() {
        if (!_initialized)
            return;

        // Recomputed every step so axis edits apply at runtime. Distance is still measured from
        // _startPos2D along the new axis.
        RecomputeAxes();

        // Inside FixedUpdate, Time.time returns the fixed-step time.
        float elapsed = Time.time - _t0;

        // Base position moving along the custom axis at constant speed
        Vector2 basePos = _startPos2D + _axisNorm * (travelSpeed * elapsed);

        // Perpendicular sway: sin(phase) * amplitude along the perpendicular
        float phaseRad = (elapsed * angularSpeedDeg + _phaseDeg) * Mathf.Deg2Rad;
        // For example, with axis (0,1) the perpendicular is (-1,0). Amplitude 0.5 at phase 90°
        // gives an offset of (-0.5, 0).
        Vector2 swayOffset = _perpAxisNorm * (amplitude * Mathf.Sin(phaseRad));

        // Final desired position
        Vector2 newPos = basePos + swayOffset;

        // The target is computed from the start point and elapsed time, never accumulated, so it
        // does not drift.
        _rb.MovePosition(newPos);

        // Optional: face travel direction, taken from the difference to the last position.
        Vector2 pathDir = newPos - _prevPos;
        // The threshold skips rotation when the step is essentially zero, such as travelSpeed 0 at
        // a sway peak, where Atan2 has no direction.
        if (faceVelocity && pathDir.sqrMagnitude > 1e-10f) {
            float lookDeg = Mathf.Atan2(pathDir.y, pathDir.x) * Mathf.Rad2Deg;
            _rb.MoveRotation(lookDeg + spriteFacingOffsetDeg);
        }

        // This stores the requested position, not where physics actually placed the body.
        _prevPos = newPos;
    }

    void RecomputeAxes() {
        // Unit axis along travel
        _axisNorm = axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector2.up;
        // 90° CCW perpendicular
        _perpAxisNorm = new Vector2(-_axisNorm.y, _axisNorm.x);
    }
}
