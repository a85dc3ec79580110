using UnityEngine;

/// <summary>
/// Flips a Transform's localScale.y between initial and flipped based on whether its Z-angle
/// falls inside a user-defined [min,max] range (inclusive, may wrap across 0°, and supports 360+ inputs).
/// Updates in Late.
/// </summary>
public class FlipYScaleInAngleRange : MonoBehaviour
{
    /// <summary>
    /// Both ends are normalized into [0,360) before comparing, so 0 and 360 collapse to the same
    /// angle and match only exactly 0°.
    /// </summary>
    [Header("Angle Range (degrees, 0..360)")]
    [Tooltip("Start of the range (inclusive). Default 90°.")]
    public float minAngle = 90f;
    [Tooltip("End of the range (inclusive). Default 270°.")]
    public float maxAngle = 270f;

    [Header("Sampling Options")]
    [Tooltip("If true, uses localEulerAngles.z, else world eulerAngles.z.")]
    public bool useLocalRotation = false;
    [Tooltip("Additive offset to the sampled rotation, if your art faces a different base direction.")]
    public float angleOffset = 0f;

    [Tooltip("Which Transform to flip. If null, uses this component's Transform.")]
    public Transform transformToFlip;

    [Tooltip("Run the flip in LateUpdate to play nice with animators and controllers.")]
    public bool runInLateUpdate = true;

    // cache
    private Vector3 _initialScale;
    private int _currentSignY = 1; // +1 = initial, -1 = flipped
    private Transform _self;

    void Awake()
    {
        _self = transform;
        if (transformToFlip == null) transformToFlip = _self;

        _initialScale = transformToFlip.localScale;
        // A negative starting Y counts as already flipped; OnEnable forces the first apply anyway.
        _currentSignY = _initialScale.y >= 0f ? +1 : -1; // assume initial is + or - on Y
    }

    void OnEnable()
    {
        // Apply immediately so visuals match even before Update/LateUpdate next run
        ApplyFlip(force: true);
    }

    void Update()
    {
        if (!runInLateUpdate) ApplyFlip();
    }

    void LateUpdate()
    {
        if (runInLateUpdate) ApplyFlip();
    }

    private void ApplyFlip(bool force = false)
    {
        if (transformToFlip == null) return;

        // The angle always comes from this component's Transform, even when transformToFlip points
        // elsewhere.
        float zAngle = useLocalRotation ? _self.localEulerAngles.z : _self.eulerAngles.z;
        zAngle = NormalizeAngle(zAngle + angleOffset);

        bool inRange = AngleInRange(zAngle, minAngle, maxAngle);
        int desiredSignY = inRange ? -1 : +1;

        // Only touch transform if needed (or if forced, e.g., OnEnable)
        if (force || desiredSignY != _currentSignY)
        {
            Vector3 s = transformToFlip.localScale;
            // The magnitude of the initial Y is reused on every flip so repeated flips never
            // compound; a zero initial Y falls back to the current Y.
            float absY = Mathf.Abs(_initialScale.y) > 0f ? Mathf.Abs(_initialScale.y) : Mathf.Abs(s.y);
            s.y = absY * desiredSignY;
            transformToFlip.localScale = s;
            _currentSignY = desiredSignY;
        }
    }

    private static float NormalizeAngle(float a)
    {
        // wrap into [0,360)
        a %= 360f;
        // C# % keeps the sign of the dividend, so -30 gives -30 here and becomes 330.
        if (a < 0f) a += 360f;
        return a;
    }

    private static bool AngleInRange(float angle, float min, float max)
    {
        // Normalize all into [0,360)
        angle = NormalizeAngle(angle);
        min = NormalizeAngle(min);
        max = NormalizeAngle(max);

        // min > max after normalizing means the arc wraps; min 350 and max 10 accept 355 and 5 but
        // not 180.
        if (min <= max)
        {
            // simple inclusive arc
            return angle >= min && angle <= max;
        }
        else
        {
            // wraps across 360/0 (e.g., 350 → 10)
            return angle >= min || angle <= max;
        }
    }
}
