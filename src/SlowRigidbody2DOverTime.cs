/*
 * Slows the attached Rigidbody2D's linear velocity, angular velocity or both in each physics step
 * while active. Slowing is either exponential, scaling by a per-second factor, or linear,
 * subtracting a fixed amount per second. Velocity snaps to zero below a threshold. Activation
 * comes from OnEnable, from OnSpawn through ISpawnBehavior, or from SetActive. A timer that resets
 * on each activation can switch the effect off after maxRunDuration.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class SlowRigidbody2DOverTime : MonoBehaviour, ISpawnBehavior
{
    public enum Affect
    {
        LinearOnly,
        AngularOnly,
        Both
    }

    public enum DecayMode
    {
        Exponential,
        Linear
    }

    [Header("Targets")]
    public Affect affect = Affect.Both;

    [Header("Linear Velocity")]
    public DecayMode linearMode = DecayMode.Exponential;

    [Tooltip("Exponential damping factor per second (0..1). 0.9 means 10% loss per second.")]
    [Range(0f, 1f)]
    public float linearDampingPerSecond = 0.9f;

    [Tooltip("Linear speed reduction (units/sec).")]
    public float linearSubtractPerSecond = 5f;

    [Tooltip("Below this speed, linear velocity snaps to zero.")]
    public float linearStopThreshold = 0.05f;

    [Header("Angular Velocity")]
    public DecayMode angularMode = DecayMode.Exponential;

    [Tooltip("Exponential damping factor per second (0..1). 0.9 means 10% loss per second.")]
    [Range(0f, 1f)]
    public float angularDampingPerSecond = 0.9f;

    [Tooltip("Angular speed reduction (deg/sec).")]
    public float angularSubtractPerSecond = 90f;

    [Tooltip("Below this |ω|, angular velocity snaps to zero.")]
    public float angularStopThreshold = 1f;

    [Header("Run Control")]
    [Tooltip("If > 0, auto-stop after this many seconds (game time). 0 = run indefinitely.")]
    public float maxRunDuration = 0f;

    [Tooltip("If true, will only slow while the game is not paused.")]
    public bool onlyWhileUnpaused = true;

    [Tooltip("Automatically run when this pooled/spawned object appears.")]
    public bool autoRunOnSpawn = true;

    [Tooltip("Start active when the component enables (independent of spawn).")]
    public bool startActiveOnEnable = true;

    /// <summary>
    /// Rigidbody cached in Awake; _active gates FixedUpdate, and _runTimer counts active, unpaused
    /// physics time.
    /// </summary>
    Rigidbody2D _rb;
    bool _active;
    float _runTimer;

    void Awake()
    {
        _rb = GetComponent<Rigidbody2D>();
    }

    void OnEnable()
    {
        // Respect startActiveOnEnable and keep current state if spawn will handle it.
        _runTimer = 0f;
        // Enabling never clears an active flag that is already set; it only turns it on when
        // startActiveOnEnable is true.
        _active = startActiveOnEnable || _active;
    }

    // ISpawnBehavior
    public void OnSpawn()
    {
        if (autoRunOnSpawn)
        {
            _runTimer = 0f;
            _active = true;
        }
    }

    public void SetActive(bool value)
    {
        _active = value;
        // Deactivating keeps the timer, but it is zeroed again on the next activation.
        if (value) _runTimer = 0f; // restart the window
    }

    void FixedUpdate()
    {
        if (!_active || _rb == null) return;
        // Returns before the timer advances, so paused time does not count toward maxRunDuration.
        if (onlyWhileUnpaused && PauseManager.IsPaused()) return;

        float dt = Time.fixedDeltaTime;
        _runTimer += dt;

        // With maxRunDuration 2 and fixed step 0.02, the effect turns off on the 100th unpaused
        // step and leaves the velocity as it is.
        if (maxRunDuration > 0f && _runTimer >= maxRunDuration)
        {
            _active = false;
            return;
        }

        // ---- Linear (configurable) ----
        if (affect == Affect.LinearOnly || affect == Affect.Both)
        {
            var v = _rb.linearVelocity;
            float speed = v.magnitude;
            if (speed > 0f)
            {
                if (linearMode == DecayMode.Exponential)
                {
                    // Raising the per-second factor to dt keeps the decay independent of step
                    // size: 0.9 to the power 0.02 is about 0.9979 per step, which gives 0.9 after
                    // one second. Clamping means 0 zeroes the velocity in one step and 1 leaves it
                    // unchanged.
                    float k = Mathf.Pow(Mathf.Clamp01(linearDampingPerSecond), dt);
                    v *= k;
                }
                else // Linear
                {
                    float subtract = linearSubtractPerSecond * dt;
                    // Speed 10 with 5 units per second and dt 0.02 gives 9.9. Scaling by 9.9/10
                    // keeps the direction, and the Max stops the scale from going negative.
                    float newSpeed = Mathf.Max(0f, speed - subtract);
                    if (speed > 0f) v *= (newSpeed / speed);
                }

                // Without this snap, exponential decay would only approach zero and never reach
                // it.
                if (v.magnitude <= linearStopThreshold) v = Vector2.zero;

                _rb.linearVelocity = v;
            }
        }

        // ---- Angular (configurable) ----
        if (affect == Affect.AngularOnly || affect == Affect.Both)
        {
            float w = _rb.angularVelocity; // deg/sec
            float absW = Mathf.Abs(w);
            if (absW > 0f)
            {
                if (angularMode == DecayMode.Exponential)
                {
                    float kR = Mathf.Pow(Mathf.Clamp01(angularDampingPerSecond), dt);
                    w *= kR;
                }
                else // Linear
                {
                    float subtract = angularSubtractPerSecond * dt;
                    // absW is above zero here, so the sign is the real direction and the magnitude
                    // cannot cross zero and reverse the spin.
                    float sign = Mathf.Sign(w);
                    float newAbs = Mathf.Max(0f, absW - subtract);
                    w = sign * newAbs;
                }

                // The default threshold of 1 degree per second stops slow residual spin.
                if (Mathf.Abs(w) <= angularStopThreshold) w = 0f;

                _rb.angularVelocity = w;
            }
        }
    }
}
