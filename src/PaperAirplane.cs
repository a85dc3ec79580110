using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drives one throw through Idle, Launch, Loop and Glide, then despawns, towing an optional ball
/// the whole way.
/// </summary>
[DisallowMultipleComponent]
public class PaperAirplane : MonoBehaviour, IBallAssign, ISpawnBehavior
{
    enum Phase { Idle = 0, Launch = 1, Loop = 2, Glide = 3 }

    [Header("Pooling")]
    public PooledObjectData pooledObjectRef;

    [Header("References")]
    public Rigidbody2D rb2d;
    public SpriteRenderer spriteRenderer;

    [Header("Facing")]
    [Tooltip("How quickly the airplane faces its velocity (degrees per second approx).")]
    public float faceTurnSpeed = 20f;

    [Header("Launch")]
    [Tooltip("Per-second slow multiplier during Launch (1 = none; 0.9 ≈ 10%/s).")]
    [Range(0.5f, 1f)]
    public float launchSlowdownPerSecond = 0.92f;
    [Tooltip("Seconds from launch start until loop begins (unless loopOnWeaponFireUp triggers earlier).")]
    public float launchTimeUntilLoop = 0.6f;

    [Header("Loop (180°)")]
    [Tooltip("Duration of the velocity rotation by 180°.")]
    public float loopDuration = 0.5f;
    [Tooltip("Speed magnitude to maintain during the loop (<= 0 to keep incoming speed).")]
    public float loopSpeedOverride = 0f;

    [Header("Glide")]
    [Tooltip("Horizontal glide speed magnitude.")]
    public float glideHorizontalSpeed = 6f;
    [Tooltip("Downward speed while gliding (positive value).")]
    public float glideFallSpeed = 1.5f;
    [Tooltip("Perlin wobble amplitude added as lift (vertical only).")]
    public float glideWobbleAmplitude = 0.35f;
    [Tooltip("Perlin wobble frequency (time scale).")]
    public float glideWobbleFrequency = 1.2f;
    [Tooltip("Total glide duration before dropping the ball and despawning.")]
    public float glideDuration = 2.25f;

    [Header("Walls")]
    [Tooltip("Layer(s) used as walls to bounce the airplane’s horizontal direction.")]
    public LayerMask wallMask;
    [Tooltip("Raycast distance forward when checking for a wall bounce.")]
    public float wallProbeDistance = 0.3f;

    [Header("Ball Release")]
    [Tooltip("Release ball on finish (set Dynamic and give it inherited velocity).")]
    public bool releaseBallOnFinish = true;
    [Tooltip("When releasing, ball inherits this multiple of airplane velocity.")]
    public float releaseBallVelocityMult = 0.9f;

    [Header("Input")]
    [Tooltip("If true, releasing fire during Launch immediately enters the Loop phase.")]
    public bool loopOnWeaponFireUp = true;

    // ---- internal state ----
    Phase _phase;
    float _phaseTimer;
    Vector2 _launchTarget;
    float _noiseSeed, _noiseTime;
    float _loopStartAngleRad, _loopAngVelRad, _loopSpeedMag;

    Ball _assignedBall;
    bool _hasBall;

    // ================= ISpawnBehavior =================
    public void OnSpawn()
    {
        if (!rb2d) rb2d = GetComponent<Rigidbody2D>();
        if (!spriteRenderer) spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        _phase = Phase.Idle;
        _phaseTimer = 0f;
        // Each spawn gets its own Perlin row in [0, 10), so pooled airplanes don't wobble in step.
        _noiseSeed = Random.value * 10f;
        _noiseTime = 0f;

        // With an empty mask the wall raycast would never hit anything.
        if (wallMask.value == 0)
            wallMask = LayerMask.GetMask("Wall");

        if (rb2d)
        {
            // A pooled instance may still carry motion from its previous flight.
            rb2d.linearVelocity = Vector2.zero;
            rb2d.angularVelocity = 0f;
        }
    }

    // ================= Ball assign =================
    /// <summary>
    /// Captures a ball (capturing). While the airplane tows the ball:
    /// - Store the control context once (if missing).
    /// - Switch body to Dynamic; the airplane moves it every fixed frame.
    /// - Disable gravity and zero velocities so physics doesn't fight the airplane.
    ///
    /// Multi-airplane safe:
    /// - The context is stored per-ball and only “owned” by the ball's current airplane.
    /// - If another airplane hands off the ball and immediately releases it,
    ///   the previous owner does NOT overwrite the ball state anymore.
    /// </summary>
    public void AssignBall(Ball b)
    {
        _assignedBall = b;
        if (_assignedBall == null) return;

        var rb = _assignedBall.rb;
        int key = BallId(_assignedBall);

        // Claim (or take over) the owner slot for this ball.
        if (!s_CarryCtx.TryGetValue(key, out var ctx))
        {
            // First time capture: store original control state
            ctx = new CarryContext
            {
                bodyType = rb.bodyType,
                gravityScale = _assignedBall.baseGravityScale,
                constraints = rb.constraints,
                owner = null
            };
            // State is recorded only on first capture. A takeover then keeps the pre-tow values
            // instead of recording the zero gravity set by the previous tow. Gravity comes from
            // baseGravityScale, not the body's current value.
            s_CarryCtx[key] = ctx;
        }

        // If a previous airplane still owns this ball, force-detach it (no restore).
        if (ctx.owner != null && ctx.owner != this)
        {
            ctx.owner.DetachWithoutRestore();
        }

        // Take ownership (last claimant wins)
        ctx.owner = this;

        _hasBall = true;

        // Capture state
        rb.bodyType = RigidbodyType2D.Dynamic;
        // With gravity and velocity zeroed, the ball stays still between tow moves.
        rb.gravityScale = 0f;
        rb.linearVelocity = Vector2.zero;
        rb.angularVelocity = 0f;
    }

    /// <summary>
    /// If this airplane still owns the ball, its stored control state is restored and the
    /// context removed, so IsBallCarried no longer reports it. Then local pointers are cleared.
    /// </summary>
    public void UnAssignBall()
    {
        if (_assignedBall != null)
            RestoreBallIfOwner();
        _assignedBall = null;
        _hasBall = false;
    }

    // ================= Launch =================
    public void Launch(Vector2 targetPos, float speed)
    {
        _launchTarget = targetPos;
        Vector2 dir = targetPos - (Vector2)transform.position;
        // Targeting our own position falls back to right, because a zero vector can't be
        // normalized.
        if (dir.sqrMagnitude < 0.0001f) dir = Vector2.right;
        dir.Normalize();

        // A zero or negative speed still moves toward the target at 0.1.
        rb2d.linearVelocity = dir * Mathf.Max(0.1f, speed);
        EnterPhase(Phase.Launch);
    }

    // ================= Runtime loop =================
    void FixedUpdate()
    {
        // This runs in every phase, including Idle, so facing and towing continue regardless of
        // phase.
        float dt = Time.fixedDeltaTime;

        switch (_phase)
        {
            case Phase.Launch: TickLaunch(dt); break;
            case Phase.Loop: TickLoop(dt); break;
            case Phase.Glide: TickGlide(dt); break;
        }

        // Face velocity
        Vector2 v = rb2d.linearVelocity;
        if (v.sqrMagnitude > 0.0001f)
        {
            float targetAngle = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
            // The lerp factor is a fraction of the remaining gap per step. At a 0.02 s step with
            // 20, that is 0.4 of the gap, not degrees per second.
            rb2d.MoveRotation(Mathf.LerpAngle(rb2d.rotation, targetAngle, faceTurnSpeed * dt));
        }

        // Tow the ball (set its velocity to ours while held)
        TowBallIfAny();
    }

    void Update()
    {
        // Flipping when moving left keeps the sprite upright once the body is rotated past 90°.
        if (spriteRenderer != null)
            spriteRenderer.flipY = rb2d.linearVelocity.x < -0.001f;
    }

    // ================= Phases =================
    void EnterPhase(Phase p)
    {
        _phase = p;
        _phaseTimer = 0f;

        switch (p)
        {
            case Phase.Loop:
                {
                    Vector2 v = rb2d.linearVelocity;
                    if (v.sqrMagnitude < 0.0001f) v = Vector2.right;

                    _loopStartAngleRad = Mathf.Atan2(v.y, v.x);
                    // A 0.5 s loop gives 2π rad/s, a 180° turn in loopDuration.
                    float angVel = Mathf.PI / Mathf.Max(1e-4f, loopDuration); // 180° in loopDuration
                    // Right-moving turns counter-clockwise and left-moving turns clockwise. Both
                    // pass over the top and end reversed.
                    float sign = (v.x < 0f) ? -1f : 1f;                        // rotate toward right direction
                    _loopAngVelRad = sign * angVel;

                    // The speed is held constant through the loop.
                    _loopSpeedMag = (loopSpeedOverride > 0f) ? loopSpeedOverride : v.magnitude;
                    break;
                }
            case Phase.Glide:
                {
                    float sign = Mathf.Sign(rb2d.linearVelocity.x == 0f ? 1f : rb2d.linearVelocity.x);
                    // The glide inherits the horizontal heading the loop left behind.
                    rb2d.linearVelocity = new Vector2(sign * glideHorizontalSpeed, -glideFallSpeed);
                    break;
                }
        }
    }

    void TickLaunch(float dt)
    {
        _phaseTimer += dt;

        // Slow-down per second; do not make it negative
        Vector2 v = rb2d.linearVelocity;
        float mult = Mathf.Pow(launchSlowdownPerSecond, dt);
        v *= mult;
        rb2d.linearVelocity = v;

        // Releasing fire may already have entered Loop before this timer runs out.
        if (_phaseTimer >= launchTimeUntilLoop)
            EnterPhase(Phase.Loop);
    }

    void TickLoop(float dt)
    {
        _phaseTimer += dt;
        // A loopDuration of zero or less ends the loop on its first tick.
        float t = (loopDuration <= 0f) ? 1f : Mathf.Clamp01(_phaseTimer / loopDuration);

        float angle = _loopStartAngleRad + _loopAngVelRad * _phaseTimer;
        Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        rb2d.linearVelocity = dir * _loopSpeedMag;

        if (t >= 1f)
            EnterPhase(Phase.Glide);
    }

    void TickGlide(float dt)
    {
        _phaseTimer += dt;
        _noiseTime += dt;

        // Keep a horizontal heading
        float sign = Mathf.Sign(rb2d.linearVelocity.x == 0f ? 1f : rb2d.linearVelocity.x);
        Vector2 hDir = new Vector2(sign, 0f);

        // Perlin “lift” (vertical only) around 0
        float jitter = (Mathf.PerlinNoise(_noiseSeed, _noiseTime * glideWobbleFrequency) * 2f - 1f) * glideWobbleAmplitude;

        // Target velocity: forward + fall + jitter lift
        Vector2 target = hDir * glideHorizontalSpeed + Vector2.down * glideFallSpeed + Vector2.up * jitter;

        // Wall ahead? bounce horizontal
        RaycastHit2D hit = Physics2D.Raycast(rb2d.position, hDir, wallProbeDistance, wallMask);
        if (hit.collider != null)
            target.x = -target.x;

        rb2d.linearVelocity = target;

        // The timer restarts on entering Glide, so this counts from the end of the loop.
        if (_phaseTimer >= glideDuration)
            FinishAndDespawn();
    }

    void OnWeaponFireUp()
    {
        // Fire-up is ignored outside Launch.
        if (!loopOnWeaponFireUp) return;
        if (_phase == Phase.Launch) EnterPhase(Phase.Loop);
    }

    void OnEnable()
    {
        // Pool return disables the object, which drops this subscription until the next enable.
        PlayerInputManager.weaponFireUpAction += OnWeaponFireUp;
    }

    void OnDisable()
    {
        PlayerInputManager.weaponFireUpAction -= OnWeaponFireUp;
    }

    // ================= Finish / Release / Despawn =================
    void FinishAndDespawn()
    {
        // The ball is released first, while the airplane's velocity is still its flight velocity.
        if (releaseBallOnFinish)
            ReleaseBallFromAirplane();

        if (pooledObjectRef != null)
            GameSingleton.Instance.objectPoolManager.ReturnToPool(pooledObjectRef, gameObject);
        else
            gameObject.SetActive(false);

        _phase = Phase.Idle;
    }

    /// <summary>
    /// Moves the ball rigidbody each FixedUpdate to the airplane's exact transform each fixed frame.
    /// </summary>
    void TowBallIfAny()
    {
        // A detached or unassigned airplane stops moving the ball here.
        if (!_hasBall || _assignedBall == null) return;

        var rb = _assignedBall.rb;
        rb.linearVelocity = rb2d.linearVelocity;
        // The ball is snapped to the airplane on the next physics step.
        rb.MovePosition(rb2d.position);
    }

    /// <summary>
    /// Restores control and releases the ball with the inherited speed of the airplane.
    ///
    /// Release semantics:
    /// - Only restore (and remove) the stored context if THIS airplane is still the current owner.
    /// - If another airplane has already captured the ball, this release must NOT re-enable gravity,
    ///   otherwise the newer airplane’s release order can be messed up.
    /// </summary>
    void ReleaseBallFromAirplane()
    {
        if (_assignedBall == null) return;

        var rb = _assignedBall.rb;

        if (!RestoreBallIfOwner())
        {
            // Best-effort fallback if context wasn't captured.
            rb.gravityScale = 2.5f;
        }

        // Inherited-speed impulse at current velocity
        rb.linearVelocity = rb2d.linearVelocity * releaseBallVelocityMult;

        _assignedBall = null;
        _hasBall = false;
    }

    /// <summary>
    /// Restores the ball's tow-state from its stored context; false when none was captured.
    /// </summary>
    bool RestoreBallIfOwner()
    {
        int key = BallId(_assignedBall);
        if (!s_CarryCtx.TryGetValue(key, out var ctx))
            return false;

        // Only the current owner is allowed to restore tow-state and remove the context.
        if (ctx.owner == this)
        {
            var rb = _assignedBall.rb;
            rb.bodyType = ctx.bodyType;
            rb.gravityScale = ctx.gravityScale;
            rb.constraints = ctx.constraints;

            ctx.owner = null;
            // Removing the entry lets the next capture record fresh state.
            s_CarryCtx.Remove(key);
        }
        return true;
    }

    /// Detach from this ball WITHOUT restoring its body/gravity.
    /// Used when another airplane takes ownership of the same ball.
    void DetachWithoutRestore()
    {
        // Only clear local pointers; keep the ball in carry mode because a new owner exists.
        _assignedBall = null;
        _hasBall = false;
    }

    // --- Per-ball carry context: ONLY the current owner can restore ---
    class CarryContext
    {
        public RigidbodyType2D bodyType;
        public float gravityScale;
        public RigidbodyConstraints2D constraints;

        // Current active owner airplane. Only this airplane may restore the ball.
        public PaperAirplane owner;
    }

    /// <summary>
    /// This is static, so it is shared by all airplanes and outlives any one of them. It is keyed
    /// by the ball's instance ID.
    /// </summary>
    static readonly Dictionary<int, CarryContext> s_CarryCtx = new Dictionary<int, CarryContext>();

    /// <summary>
    /// A null ball maps to 0. The public queries return early on null before reaching this.
    /// </summary>
    static int BallId(Ball b) => b ? b.GetInstanceID() : 0;

    public static bool IsBallCarried(Ball b)
    {
        if (b == null)
            return false;

        int key = BallId(b);
        // An entry whose owner is null means nobody is carrying the ball.
        return s_CarryCtx.TryGetValue(key, out var ctx) && ctx.owner != null;
    }

    public static bool TryGetCarryingPlane(Ball b, out PaperAirplane plane)
    {
        plane = null;
        if (b == null)
            return false;

        int key = BallId(b);
        if (s_CarryCtx.TryGetValue(key, out var ctx) && ctx.owner != null)
        {
            plane = ctx.owner;
            return true;
        }
        return false;
    }
}
