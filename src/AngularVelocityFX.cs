using UnityEngine;

/// <summary>
/// Audio that responds to how fast a Rigidbody2D is spinning (angular velocity).
/// Plays one-shots at angular-velocity-driven intervals and/or tweaks a looping SFX's pitch.
/// Attach to the same GameObject that owns the Rigidbody2D (or assign rb).
/// </summary>
public class AngularVelocityFX : MonoBehaviour
{
    [Header("One-shot Audio")]
    public SFXInfo sfx;

    [Header("Loop Control (optional)")]
    [Tooltip("If assigned, the loop's pitch will track angular velocity.")]
    public SFXLooper looper;

    [Tooltip("Pitch multiplier at min/max angular velocity.")]
    public Vector2 pitchRange = new Vector2(0.9f, 1.2f);

    [Tooltip("If true, clamps computed pitch to [min,max].")]
    public bool clampPitch = true;

    [Header("Mapping")]
    [Tooltip("Absolute angular velocity (deg/sec) mapped to 0..1. X=slow, Y=fast.")]
    public Vector2 angularVelocityRange = new Vector2(0f, 720f);

    [Tooltip("Resulting play rate (events per second) at the ends of the velocity range.")]
    public Vector2 playsPerSecondRange = new Vector2(0f, 8f);

    [Header("Source")]
    [Tooltip("If null, taken from this GameObject.")]
    public Rigidbody2D rb;

    [Header("Behavior")]
    [Tooltip("If true, plays the SFX at this transform's position. If false, uses the no-arg Play().")]
    public bool playAtTransformPosition = true;

    [Tooltip("Optional smoothing (seconds) applied to |angularVelocity| to avoid jittery changes.")]
    [Min(0f)]
    public float velocitySmoothing = 0.05f;

    float _timer;
    float _smoothedAbsAngVel;

    void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody2D>();
    }

    void OnEnable()
    {
        _timer = 0f;
        _smoothedAbsAngVel = 0f;

        if (looper != null)
        {
            // Start looper at the "slow" end by default
            float startPitch = Mathf.Min(pitchRange.x, pitchRange.y);
            // The 0.01–8 bounds apply whatever pitchRange holds. clampPitch never clamps to
            // pitchRange itself.
            if (clampPitch) startPitch = Mathf.Clamp(startPitch, 0.01f, 8f);
            looper.SetPitch(startPitch);
        }
    }

    void Update()
    {
        // Returning here freezes the timer and the smoothed velocity, so playback resumes from the
        // same state after the pause.
        if (PauseManager.IsPaused()) return;
        if (rb == null) return;

        // Sample & optionally smooth |angularVelocity| (deg/sec)
        float absAngVel = Mathf.Abs(rb.angularVelocity);
        if (velocitySmoothing > 0f)
        {
            // This blend depends on frame rate. At 60 fps (dt ≈ 0.0167) with 0.05 s smoothing, k ≈
            // 0.33 of the gap closes per frame, and dt ≥ smoothing snaps straight to the sample.
            float k = Mathf.Clamp01(Time.deltaTime / Mathf.Max(velocitySmoothing, 0.0001f));
            _smoothedAbsAngVel = Mathf.Lerp(_smoothedAbsAngVel, absAngVel, k);
        }
        else
        {
            _smoothedAbsAngVel = absAngVel;
        }

        // Normalize into 0..1
        float t = Mathf.InverseLerp(
            Mathf.Min(angularVelocityRange.x, angularVelocityRange.y),
            Mathf.Max(angularVelocityRange.x, angularVelocityRange.y),
            _smoothedAbsAngVel);

        // Pitch loop, if assigned
        if (looper != null)
        {
            // The ends are not sorted, so x is the pitch at the slow end. With x > y, pitch falls
            // as spin rises.
            float pitch = Mathf.Lerp(pitchRange.x, pitchRange.y, t);
            if (clampPitch) pitch = Mathf.Clamp(pitch, 0.01f, 8f);
            looper.SetPitch(pitch);
        }

        // Drive one-shot SFX frequency from t via playsPerSecondRange
        if (sfx == null) return;

        float inRate1 = playsPerSecondRange.x;
        float inRate2 = playsPerSecondRange.y;
        // With the default 0..8 range, t = 0.5 gives 4 plays per second, one every 0.25 s.
        float outRate = Mathf.Lerp(inRate1, inRate2, t);
        outRate = Mathf.Max(0f, outRate); // rate of events per second

        if (outRate <= 0f)
        {
            // Cleared so that speeding up again starts a fresh interval instead of firing from
            // stored time.
            _timer = 0f;
            return;
        }

        float interval = 1f / outRate; // seconds per event
        _timer += Time.deltaTime;

        // Loops so that one long frame can fire several plays. Subtracting keeps the remainder, so
        // the average rate holds.
        while (_timer >= interval)
        {
            _timer -= interval;
            PlayNow();
        }
    }

    void PlayNow()
    {
        if (sfx == null) return;

        if (playAtTransformPosition)
        {
            sfx.Play(transform.position);
        }
        else
        {
            sfx.Play(Vector3.zero);
        }
    }
}
