using UnityEngine;

/// <summary>
/// PD steering of a Rigidbody2D toward the cursor or a random active Ball or Cabbage, freezing the
/// body as Kinematic while the game is paused.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody2D))]
public class RBMoveToTarget : MonoBehaviour, ISpawnBehavior
{
    public enum TargetType { CursorPosition, RandomBall, RandomCabbage }

    [Header("Targeting")]
    public TargetType targetType = TargetType.CursorPosition;

    [Tooltip("How often (seconds) to re-acquire non-cursor targets. 0 = every frame.")]
    [Min(0f)] public float reacquireInterval = 0.1f;

    [Header("Initial Velocity (On Spawn)")]
    public bool setInitialVelocityOnSpawn = true;
    [Tooltip("Random angle in degrees (world space).")]
    public Vector2 initialAngleRangeDeg = new Vector2(0f, 360f);
    [Tooltip("Random speed (units/sec).")]
    public Vector2 initialSpeedRange = new Vector2(2f, 6f);

    [Header("Steering (PD Controller)")]
    [Tooltip("Proportional gain (force ~ position error).")]
    public float kp = 8f;
    [Tooltip("Derivative gain (force ~ velocity error).")]
    public float kd = 3f;
    [Tooltip("Maximum acceleration (force / mass) we’ll apply.")]
    public float maxAcceleration = 30f;
    [Tooltip("Clamp linear speed.")]
    public float maxSpeed = 12f;

    [Header("Arrival / Pause")]
    [Tooltip("Stop applying steering when within this distance of the target.")]
    public float stopDistance = 0.15f;
    public bool stopAtTarget = true;

    [Header("Misc")]
    public bool ignoreWhilePaused = true;

    Rigidbody2D _rb;
    float _reacquireTimer;
    Ball _currentBall;
    Cabbage _currentCabbage;

    // Pause state tracking
    bool _wasPaused;
    RigidbodyType2D _savedBodyType;

    void Awake()
    {
        _rb = GetComponent<Rigidbody2D>();
        // Captured here so a restore before any pause still returns the authored body type.
        _savedBodyType = _rb.bodyType;
    }

    public void OnSpawn()
    {
        // Set an initial velocity at spawn (optional)
        if (setInitialVelocityOnSpawn && _rb != null)
        {
            float angle = Random.Range(initialAngleRangeDeg.x, initialAngleRangeDeg.y) * Mathf.Deg2Rad;
            float speed = Random.Range(initialSpeedRange.x, initialSpeedRange.y);
            Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            _rb.linearVelocity = dir * speed;
        }

        // Reset target state so we acquire a fresh target
        _currentBall = null;
        _currentCabbage = null;
        _reacquireTimer = 0f;

        // Restore the body unless we spawn while paused
        if (!IsPaused())
        {
            // Undoes any Kinematic freeze left over from an earlier pause when this object is
            // reused after a spawn.
            RestoreRigidbodyFromPause();
        }
    }

    void Update()
    {
        if (ignoreWhilePaused)
        {
            bool pausedNow = IsPaused();
            // Acts only on transitions, so the saved body type is captured once per pause instead
            // of being overwritten with Kinematic every frame.
            if (pausedNow != _wasPaused)
            {
                if (pausedNow)
                {
                    ApplyPauseToRigidbody();
                }
                else
                {
                    RestoreRigidbodyFromPause();
                }
                _wasPaused = pausedNow;
            }

            if (pausedNow) return; // skip steering while paused
        }

        // Reacquire non-cursor targets on a cadence
        if (targetType != TargetType.CursorPosition)
        {
            if (reacquireInterval <= 0f)
            {
                AcquireTarget();
            }
            else
            {
                _reacquireTimer -= Time.deltaTime;
                if (_reacquireTimer <= 0f)
                {
                    _reacquireTimer = reacquireInterval;
                    AcquireTarget();
                }
            }
        }
    }

    void FixedUpdate()
    {
        if (ignoreWhilePaused && IsPaused()) return;
        // Also skips Kinematic or Static bodies, because AddForce has no effect on them.
        if (_rb == null || _rb.bodyType != RigidbodyType2D.Dynamic) return;

        if (!TryGetTarget(out Vector2 target)) return;

        Vector2 pos = _rb.position;
        Vector2 vel = _rb.linearVelocity;

        // Desired motion toward target (PD)
        Vector2 toTarget = target - pos;
        float dist = toTarget.magnitude;

        // Optional: brake and stop when close
        if (stopAtTarget && dist <= stopDistance)
        {
            // gentle damping
            _rb.linearVelocity = Vector2.ClampMagnitude(_rb.linearVelocity * 0.95f, maxSpeed);
            return;
        }

        // Desired velocity: go to target reasonably fast, then D term fights velocity error
        Vector2 desiredVel = dist > 0.0001f
            ? Vector2.ClampMagnitude(toTarget / Mathf.Max(0.001f, Time.fixedDeltaTime), maxSpeed)
            : Vector2.zero;

        Vector2 dvel = desiredVel - vel;

        // PD force (~ acceleration demand)
        Vector2 accelCmd = kp * toTarget + kd * dvel;

        // Convert to actual acceleration using mass: F = m * a → a = F / m
        float m = Mathf.Max(0.0001f, _rb.mass);
        Vector2 accel = accelCmd / m;

        // Clamp acceleration to keep it from “slingshotting”
        if (accel.magnitude > maxAcceleration)
            accel = accel.normalized * maxAcceleration;

        // Force mode is integrated with mass, so the applied acceleration equals accel.
        _rb.AddForce(accel * m, ForceMode2D.Force);

        // Clamp speed hard
        _rb.linearVelocity = Vector2.ClampMagnitude(_rb.linearVelocity, maxSpeed);
    }

    void AcquireTarget()
    {
        // Cleared first so a failed lookup leaves no stale target behind.
        _currentBall = null;
        _currentCabbage = null;

        switch (targetType)
        {
            case TargetType.RandomBall:
                var gameLoop = GameSingleton.Instance?.gameStateMachine;
                if (gameLoop != null) _currentBall = gameLoop.GetRandomActiveBall();
                break;

            case TargetType.RandomCabbage:
                var gameLoop2 = GameSingleton.Instance?.gameStateMachine;
                if (gameLoop2 != null) _currentCabbage = gameLoop2.GetRandomActiveCabbage();
                break;
        }
    }

    bool TryGetTarget(out Vector2 target)
    {
        switch (targetType)
        {
            case TargetType.CursorPosition:
                // Assumes the input manager exists; the cursor target is always reported as valid.
                target = Singleton.Instance.playerInputManager.mousePosWorldSpace;
                return true;

            case TargetType.RandomBall:
                if (_currentBall != null && _currentBall.gameObject.activeInHierarchy)
                {
                    target = _currentBall.transform.position;
                    return true;
                }
                // attempt immediate reacquire if missing
                AcquireTarget();
                if (_currentBall != null && _currentBall.gameObject.activeInHierarchy)
                {
                    target = _currentBall.transform.position;
                    return true;
                }
                break;

            case TargetType.RandomCabbage:
                if (_currentCabbage != null && _currentCabbage.gameObject.activeInHierarchy)
                {
                    target = _currentCabbage.transform.position;
                    return true;
                }
                AcquireTarget();
                if (_currentCabbage != null && _currentCabbage.gameObject.activeInHierarchy)
                {
                    target = _currentCabbage.transform.position;
                    return true;
                }
                break;
        }

        target = default;
        return false;
    }

    bool IsPaused()
    {
        return PauseManager.IsPaused();
    }

    void ApplyPauseToRigidbody()
    {
        if (_rb == null) return;

        // Save where the body should be when resuming
        _savedBodyType = _rb.bodyType;

        // Put it to sleep and lock it in place
        _rb.bodyType = RigidbodyType2D.Kinematic;
        // Zeroes velocity because a Kinematic body would otherwise keep drifting at its last
        // velocity.
        _rb.linearVelocity = Vector2.zero;
        _rb.angularVelocity = 0f;
    }

    void RestoreRigidbodyFromPause()
    {
        if (_rb == null) return;

        // Restore the previous body type (Dynamic, Kinematic, etc)
        // Unity will wake the body automatically, and OnCollider* events will fire
        // as soon as physics detects new contacts.
        _rb.bodyType = _savedBodyType;
    }

    void OnDisable()
    {
        // Make sure the object isn't stuck Kinematic if it’s disabled in-pause
        if (_rb != null && _rb.bodyType == RigidbodyType2D.Kinematic && !_wasPaused)
        {
            _rb.bodyType = _savedBodyType;
        }
    }
}
