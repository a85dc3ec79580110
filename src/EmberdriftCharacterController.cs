using UnityEngine;
using MoreMountains.Feedbacks;
using System.Collections.Generic;
using UnityEngine.UI;
#region - **Main Character Controller** (all movement states live here)

[RequireComponent(typeof(Rigidbody2D))]
[RequireComponent(typeof(CircleCollider2D))]
public class EmberdriftCharacterController : MonoBehaviour
{
    [Header("Components")]
    public Rigidbody2D rb;
    public CircleCollider2D circleCollider;
    public CircleCollider2D hurtboxCollider;        // optional, separate hurt circle
    public SpriteSheetAnimator spriteAnimator;

    #region - **Define Control Mode and Other Constants**

    #region - **Movement Constants**

    [Header("Movement")]
    public float runSpeed = 8f;
    public float jumpVelocity = 10f;
    public float maxFallSpeed = -20f;
    public float groundCheckRadius = 0.05f;
    public float groundCheckDistance = 0.1f;
    public LayerMask groundLayers = ~0;

    [Tooltip("Time after leaving the ground during which a jump is still allowed.")]
    public float coyoteTime = 0.1f;

    [Range(0f, 89f)]
    public float maxGroundSlopeAngle = 80f; // max angle from world up the ground can be for "grounding" to be valid

    private bool _wasGroundedLastFrame;

    private float _coyoteTimer;

    private float _minGroundDot;

    [Header("Slides")]
    public float airSlideSpeed = 12f;
    public Vector2 airSlideDirection = new Vector2(1f, -1f); // down-right

    public float groundSlideDuration = 0.25f;

    [Tooltip("Speed while ground sliding along the surface.")]
    public float groundSlideSpeed = 10f;

    [Header("Ground Alignment")]
    [Tooltip("How quickly the sprite rotates to match the ground tangent while running/sliding.")]
    public float groundAlignRotationLerpSpeed = 20f;

    [Tooltip("How quickly the ground normal smooths towards new contact normals (helps avoid 'booping' on seams).")]
    public float groundNormalSmoothSpeed = 25f;

    [Header("Ground Stickiness")]
    [Tooltip("Maximum gap below the player we'll bridge when we JUST lost the ground while running/sliding/grinding. Bigger = more gluey.")]
    public float maxGroundSnapDistance = 0.15f;

    [Tooltip("How far ahead along the ground tangent we look to see if ground continues. If there's no ground below that point, we treat it as an edge and do NOT stick.")]
    public float edgeProbeForwardDistance = 0.2f;

    [Tooltip("How far down along -groundNormal we look from the forward probe point to decide if there's still ground ahead.")]
    public float edgeProbeDownDistance = 0.25f;

    [Tooltip("After detecting an edge with the probe, how long to disable ground constraining/snapping so we don't immediately re-stick.")]
    public float edgeStickCooldown = 0.3f;
    
    [Header("Launch Protection")]
    [Tooltip("Time after an upward launch where ground stickiness is disabled, so we keep the full launch velocity.")]
    public float launchProtectionDuration = 0.18f;

    #endregion
    #region - **Animation Name Constants**

    [Header("Animation Names")]
    public string idleAnimation = "Idle";
    public string runAnimation = "Run";
    public string jumpAnimation = "Jump";
    public string fallAnimation = "Fall";
    public string groundSlideAnimation = "GroundSlide";
    public string airSlideAnimation = "AirSlide";
    public string damagedAnimation = "Damaged";
    public string grindAnimation = "Grind";
    public string deadAnimation = "Dead";

    #endregion
    #region - **Damage Constants, Damage Response Feel Constants**

    [Header("Damage")]
    [Tooltip("Launch velocity applied when the player takes damage (X = horizontal, Y = vertical).")]
    public Vector2 damagedLaunchVelocity = new Vector2(-8f, 8f);

    [Tooltip("How long after taking damage the player is invincible (in seconds).")]
    public float damageInvincibilityDuration = 0.75f;

    [Header("Health")]
    [Tooltip("Starting number of hearts for the emberdrift character.")]
    public int maxHealth = 3;              // how many hearts total

    public int CurrentHealth => _currentHealth;
    public int MaxHealth => maxHealth;
    
    public static event System.Action<EmberdriftCharacterController, int, int> EmberdriftCharacterLostHealthEvent;

    [Header("Death")]
    [Tooltip("Time (seconds) to remain in DeadState before firing DeathStateStoppingComplete.")]
    public float deathStopDelay = 2f;
    public static event System.Action<EmberdriftCharacterController> DeathStateStoppingComplete;

    [Tooltip("How long (seconds) the hearts stay visible after taking damage.")]
    public float heartsVisibleDuration = 1.25f;

    [Tooltip("World-space offset from the character where the floating heart appears.")]
    public Vector2 heartFloaterOffset = new Vector2(0f, 1.2f);

    [Tooltip("Scale passed into the floater when a heart leaves.")]
    public float heartFloaterScale = 1f;

    [Tooltip("Intensity multiplier passed into the floater when a heart leaves.")]
    public float heartFloaterIntensityMult = 1f;

    [Tooltip("Override fade time for the heart floater. -1 uses floater default.")]
    public float heartFloaterFadeTime = -1f;

    [Tooltip("How long after taking damage before regaining air control (if still airborne).")]
    public float damagedAirControlDelay = 0.2f;

    [Tooltip("Name of the float property on the material that indicates damaged state (0 = normal, 1 = damaged).")]
    public string damagedMaterialFloatProperty = "_Damaged";
    private float _damageInvincibilityTimer;

    #endregion
    #region - **Shader Damage Indicator Constants**

    [Header("Damage Visuals")]
    [Tooltip("Sprite renderer whose material will receive the damaged flag float.")]
    public SpriteRenderer spriteRenderer;

    [Tooltip("Root transform with a GridLayoutGroup where hearts are placed.")]
    public Transform heartsRoot;

    [Tooltip("Prefab Image for a single heart (will be instantiated under heartsRoot).")]
    public Image heartImagePrefab;

    [Tooltip("Sprite used for the floating heart when taking damage. If null, uses the prefab's sprite.")]
    public Sprite heartFloaterSprite;

    #endregion
    #region - **Damage Effects Constants (Pooled VFX, SFX, Feel references)**

    [Tooltip("Pooled VFX spawned when the player takes damage.")]
    public PooledObjectData damagedVFX;

    [Tooltip("SFX played when the player takes damage.")]
    public SFXInfo damagedSFX;

    [Tooltip("Feel (camera shake, rumble, etc.) played when the player takes damage.")]
    public MMF_Player damagedFeel;
    #endregion
    #region - **Hurtbox Shape Constants**

    [Header("Slide Collider")]
    [Tooltip("Radius of the collider while ground sliding (to duck under hazards).")]
    public float slideColliderRadius = 0.3f;

    [Tooltip("Offset of the collider while ground sliding.")]
    public Vector2 slideColliderOffset = Vector2.zero;

    [Header("Slide Hurtbox")]
    [Tooltip("Radius of the HURTBOX while ground sliding. If hurtboxCollider is null, this is ignored.")]
    public float slideHurtboxRadius = 0.3f;

    [Tooltip("Offset of the HURTBOX while ground sliding.")]
    public Vector2 slideHurtboxOffset = new Vector2(0f, -0.2f);

    [Tooltip("Radius of the HURTBOX while AIR sliding.")]
    public float airSlideHurtboxRadius = 0.3f;

    [Tooltip("Offset of the HURTBOX while AIR sliding.")]
    public Vector2 airSlideHurtboxOffset = new Vector2(0f, 0f);
    #endregion
    #region - **Rail Layer/Grinding constants**

    [Header("Rails / Grinding")]
    [Tooltip("Name of the physics layer used for grind rails.")]
    public string railLayerName = "Rail";

    [Tooltip("Speed while grinding along rails.")]
    public float grindSpeed = 12f;

    #endregion
    #region - **Particle FX refs, and loop SFX refs**
    [Header("Effects")]
    [Tooltip("Looping particles while running.")]
    public ParticleSystem runParticles;

    [Tooltip("One-shot burst when starting a jump.")]
    public ParticleSystem jumpParticles;

    [Tooltip("Looping particles while ground sliding.")]
    public ParticleSystem groundSlideParticles;

    [Tooltip("Looping particles while air sliding.")]
    public ParticleSystem airSlideParticles;

    [Tooltip("Looping particles while grinding.")]
    public ParticleSystem grindParticles;

    [Header("Slide SFX Loopers")]
    public SFXLooper airSlideLooper;
    public SFXLooper groundSlideLooper;
    public SFXLooper grindLooper;
    #endregion

    #endregion


    private void Reset()
    {
        rb = GetComponent<Rigidbody2D>();
        circleCollider = GetComponent<CircleCollider2D>();
        spriteAnimator = GetComponentInChildren<SpriteSheetAnimator>();
    }

    // State machine
    private MovementState currentState;

    #region - **We declare all of the different movement states as references to each of their private classes with all of the Enter/Exit/FrameUpdate/UpdateExit functions**
    [HideInInspector] public RunningState runningState;
    [HideInInspector] public JumpingState jumpingState;
    [HideInInspector] public FallingState fallingState;
    [HideInInspector] public GroundSlidingState groundSlidingState;
    [HideInInspector] public AirSlidingState airSlidingState;
    [HideInInspector] public DamagedState damagedState;
    [HideInInspector] public GrindingState grindingState;
    [HideInInspector] public StoppedState stoppedState;
    [HideInInspector] public DeadState deadState;

    #endregion
 
    #region - **Game/State control methods (Awake, Update, FixedUpdate, ChangeState, StopCharacter, etc.)**

    internal float _defaultGravityScale;
    private bool _active = true;     // gameplay control
    private bool _isGrounded;
    private Vector2 _groundNormal = Vector2.up;

    private bool _isPaused;
    private bool _hasPauseSnapshot;
    private Vector2 _pausedVelocity;
    private float _pausedGravityScale;
    private RigidbodyType2D _pausedBodyType;

    private int _currentHealth;
    private float _heartsTimer;
    private float _standingColliderRadius;
    private Vector2 _standingColliderOffset;
    private bool _colliderDefaultsCached;
    private float _standingHurtboxRadius;
    private Vector2 _standingHurtboxOffset;
    private bool _hurtboxDefaultsCached;

    private float _launchProtectionTimer;
    private float _edgeCooldownTimer;
    
    // cached ground info
    private Collider2D _groundCollider;
    private int _railLayer;

    // Hearts UI instances spawned under heartsRoot
    private readonly List<Image> _spawnedHearts = new List<Image>();

    [Header("Debug")]
    public bool drawEdgeProbeGizmos = true;
    private Vector2 _debugEdgeProbeOrigin;
    private Vector2 _debugEdgeProbeDir;
    private float _debugEdgeProbeMaxDistance;
    private bool _debugEdgeProbeHasHit;
    private float _debugEdgeProbeHitDistance;
    private bool _debugEdgeProbeIsNearEdge;

    public bool IsGrounded => _isGrounded;

    public Vector2 GroundNormal => _groundNormal;

    public bool IsOnRail =>
        _isGrounded &&
        _groundCollider != null &&
        _groundCollider.gameObject.layer == _railLayer;

    private PlayerInputManager Input => Singleton.Instance.playerInputManager;

    [Header("Input")]
    [Tooltip("If true, uses two-button mode: FireDown = jump, WeaponFireDown = slide. If false, single-button mode (FireDown handles jump + slide).")]
    public bool twoButtonMode = false;

    private void Awake()
    {
        if (rb == null)
            rb = GetComponent<Rigidbody2D>();

        if (circleCollider == null)
            circleCollider = GetComponent<CircleCollider2D>();

        if (spriteAnimator == null)
            spriteAnimator = GetComponentInChildren<SpriteSheetAnimator>();

        // Cache standing collider defaults
        if (circleCollider != null)
        {
            _standingColliderRadius = circleCollider.radius;
            _standingColliderOffset = circleCollider.offset;
            _colliderDefaultsCached = true;
        }

        if (hurtboxCollider != null)
        {
            _standingHurtboxRadius = hurtboxCollider.radius;
            _standingHurtboxOffset = hurtboxCollider.offset;
            _hurtboxDefaultsCached = true;
        }

        // Cache sprite renderer for damaged flag
        if (spriteRenderer == null && spriteAnimator != null)
            spriteRenderer = spriteAnimator.GetComponentInChildren<SpriteRenderer>();

        // Ensure no damaged flag at start
        SetDamagedMaterialFlag(false);

        // Captured once, before any state changes it; every state that restores gravity returns to
        // this value, so an inspector gravity change after Awake is not picked up.
        _defaultGravityScale = rb.gravityScale;
        airSlideDirection = airSlideDirection.normalized;
        // Cosine of the slope limit gives the minimum dot of a surface normal with world up; for
        // 80 degrees that is about 0.17, so a normal must lean no more than 80 degrees from up to
        // count as ground.
        _minGroundDot = Mathf.Cos(maxGroundSlopeAngle * Mathf.Deg2Rad);
        // NameToLayer returns -1 for an unknown name, and no collider layer equals -1, so IsOnRail
        // then stays false.
        _railLayer = LayerMask.NameToLayer(railLayerName);
        if (_railLayer < 0)
        {
            Debug.LogWarning($"[EmberdriftCharacterController] Rail layer '{railLayerName}' not found. Grinding will never trigger until you create that layer.");
        }

        // cache all the movement states
        runningState = new RunningState(this);
        jumpingState = new JumpingState(this);
        fallingState = new FallingState(this);
        groundSlidingState = new GroundSlidingState(this);
        airSlidingState = new AirSlidingState(this);
        damagedState = new DamagedState(this);
        grindingState = new GrindingState(this);
        stoppedState = new StoppedState(this);
        deadState = new DeadState(this);

        // Initialize hearts & UI
        _currentHealth = Mathf.Max(1, maxHealth);
        RebuildHeartsUI();
        HideHeartsImmediate();

        StopAllFx(clear: true);

        // Make sure all slide loopers start off
        if (airSlideLooper != null)
            airSlideLooper.enabled = false;
        if (groundSlideLooper != null)
            groundSlideLooper.enabled = false;
        if (grindLooper != null)
            grindLooper.enabled = false;
    }

    private void Start()
    {
        ChangeState(runningState);
    }

    private void OnDisable()
    {
        StopAllFx(clear: true);

        if (airSlideLooper != null)
            airSlideLooper.enabled = false;
        if (groundSlideLooper != null)
            groundSlideLooper.enabled = false;
        if (grindLooper != null)
            grindLooper.enabled = false;
    }

    private void Update()
    {
        if (!_active)
            return;

        HandlePause();

        if (_isPaused)
            return;

        // Read before UpdateGrounded overwrites it; ConstrainVelocityToGround uses this pair to
        // detect the frame contact was just lost.
        _wasGroundedLastFrame = _isGrounded;
        UpdateGrounded();

        // While grounded the coyote window is held full; it only counts down once contact is gone,
        // so a jump is allowed for coyoteTime seconds after leaving a ledge.
        if (_isGrounded)
        {
            _coyoteTimer = coyoteTime;
        }
        else if (_coyoteTimer > 0f)
        {
            _coyoteTimer -= Time.deltaTime;
            if (_coyoteTimer < 0f)
                _coyoteTimer = 0f;
        }
        
        if (_damageInvincibilityTimer > 0f)
        {
            _damageInvincibilityTimer -= Time.deltaTime;
            if (_damageInvincibilityTimer < 0f)
                _damageInvincibilityTimer = 0f;
        }
        // Runs every frame, so the damaged shader flag always mirrors the invincibility timer;
        // while in DeadState this clears the flag DeadState set once invincibility runs out.
        SetDamagedMaterialFlag(_damageInvincibilityTimer > 0f);

        // Ground and timers are updated first so a state's transitions read this frame's contact.
        currentState?.UpdateState();

        UpdateHeartsVisibility();
    }

    private void FixedUpdate()
    {
        if (!_active)
            return;

        // Checks the pause manager directly as well, since Update may not yet have run HandlePause
        // this frame and physics must not advance while paused.
        if (_isPaused || PauseManager.IsPaused())
            return;

        // Clamped before the state runs so a state that sets velocity itself is not overridden.
        LimitFallSpeed();
        currentState?.RunState();

        // tick launch protection
        if (_launchProtectionTimer > 0f)
        {
            _launchProtectionTimer -= Time.fixedDeltaTime;
        }

        // tick edge cooldown
        if (_edgeCooldownTimer > 0f)
        {
            _edgeCooldownTimer -= Time.fixedDeltaTime;
        }

        // Runs last so it works on the velocity the state just wrote; reordering would let the
        // state reintroduce the away-from-ground component.
        ConstrainVelocityToGround();
    }

    public void BeginRunning()
    {
        if (_currentHealth <= 0)
        {
            _currentHealth = Mathf.Max(1, maxHealth);
            RebuildHeartsUI();
        }
        ChangeState(runningState);
    }

    public void EnterStoppedState()
    {
        ChangeState(stoppedState);
    }

    public void HideCharacter()
    {
        if (spriteAnimator != null)
            spriteAnimator.enabled = false;

        if (spriteRenderer != null)
            spriteRenderer.enabled = false;

        if (circleCollider != null)
            circleCollider.enabled = false;

        if (hurtboxCollider != null)
            hurtboxCollider.enabled = false;
    }

    public void ShowCharacter()
    {
        if (spriteAnimator != null)
            spriteAnimator.enabled = true;

        if (spriteRenderer != null)
            spriteRenderer.enabled = true;

        if (circleCollider != null)
            circleCollider.enabled = true;

        if (hurtboxCollider != null)
            hurtboxCollider.enabled = true;
    }

    public void LaunchUpwards(float yVel)
    {
        if (!_active)
            return;

        // Set before the state change and the velocity write so ConstrainVelocityToGround does not
        // strip the upward launch on the next physics steps.
        _launchProtectionTimer = launchProtectionDuration;
        ChangeState(fallingState);
        // Only the vertical component is replaced; horizontal speed carries over.
        Vector2 v = rb.linearVelocity;
        v.y = yVel;
        rb.linearVelocity = v;
    }

    public void TeleportTo(Vector3 worldPosition, bool resetVelocity = true)
    {
        // Make sure it doesn't carry weird velocities into the death/respawn spot
        if (rb != null)
        {
            rb.position = worldPosition;
            if (resetVelocity)
                rb.linearVelocity = Vector2.zero;
        }
        else
        {
            transform.position = worldPosition;
        }

        // The body is rotated back to identity; the sprite's own rotation is left as it is.
        transform.rotation = Quaternion.identity;

        // Give the new spot a clean slate
        _launchProtectionTimer = 0f;
        // Clears timers so a teleport does not inherit ground-glue suppression from the old spot.
        _edgeCooldownTimer = 0f;
    }


    /// <summary>
    /// External call to damage the character (e.g. from collisions/hazards).
    /// Interrupts current motion and plays a 'damaged' reaction.
    /// </summary>
    public void Damage()
    {
        if (!_active)
            return;

        // no pingponging → ignore rapid-fire damage while invincible
        if (_damageInvincibilityTimer > 0f)
            return;

        // don't get damaged again if we're already in the damaged state
        if (currentState == damagedState || currentState == deadState)
            return;

        // Guards against a second call after health reached zero, in case the state check above is
        // bypassed.
        if (_currentHealth <= 0)
            return;

        int oldHealth = _currentHealth;
        // Mathf.Max keeps health from going negative; with the guard above it always drops by
        // exactly one here.
        _currentHealth = Mathf.Max(0, _currentHealth - 1);

        // Only trigger lose-heart logic/UI/floaters if we actually lost health
        if (_currentHealth < oldHealth)
        {
            HandleLostHealth(oldHealth, _currentHealth);
        }
        
        // start the invincibility timer
        _damageInvincibilityTimer = damageInvincibilityDuration;

        // Launch protection stops ground glue from cancelling the knockback's upward push.
        _launchProtectionTimer = launchProtectionDuration;

        // fire off damage VFX
        if (damagedVFX != null)
            damagedVFX.Spawn(rb.position, default);

        // play damage SFX
        if (damagedSFX != null)
            damagedSFX.Play(Vector3.zero);

        // play feel feedback (camera shake, rumble, RectTransform jitter)
        if (damagedFeel != null)
            damagedFeel.PlayFeedbacks();

        // Drift into Dead state once out of hearts
        if (_currentHealth <= 0)
        {
            // At zero hearts the dead state replaces the damaged reaction; both apply the same
            // launch velocity.
            ChangeState(deadState);
        }
        else
        {
            ChangeState(damagedState);
        }
    }

    private void HandleLostHealth(int oldHealth, int newHealth)
    {
        // Raised before the floater and UI update, so listeners see old and new health, e.g. 3 to
        // 2.
        EmberdriftCharacterLostHealthEvent?.Invoke(this, oldHealth, newHealth);
        // 1) Floater spawn using Singleton.Instance.floaterManager
        Sprite floaterSprite = heartFloaterSprite;
        // Falls back to the heart prefab's sprite; with neither set, no floater spawns.
        if (floaterSprite == null && heartImagePrefab != null)
            floaterSprite = heartImagePrefab.sprite;

        if (Singleton.Instance != null &&
            Singleton.Instance.floaterManager != null &&
            floaterSprite != null)
        {
            Vector2 worldPos = rb != null ? rb.position : (Vector2)transform.position;
            worldPos += heartFloaterOffset;

            Singleton.Instance.floaterManager.SpawnScaleSpriteFadeOut(
                worldPos,
                floaterSprite,
                Quaternion.identity,
                heartFloaterScale,
                heartFloaterIntensityMult,
                heartFloaterFadeTime
            );
        }

        // 2) Update hearts UI and show it
        RebuildHeartsUI();
        ShowHearts();
    }

    private void HandlePause()
    {
        bool nowPaused = PauseManager.IsPaused();

        // Acts only on edges of the pause flag, so the snapshot is taken once per pause and not
        // overwritten by the frozen values.
        if (nowPaused && !_isPaused)
        {
            OnPaused();
        }
        else if (!nowPaused && _isPaused)
        {
            OnUnpaused();
        }

        _isPaused = nowPaused;
    }

    private void OnPaused()
    {
        if (rb == null)
            return;

        // The snapshot flag stays true afterwards, so later unpauses reuse the latest snapshot.
        _hasPauseSnapshot = true;
        _pausedVelocity = rb.linearVelocity;
        _pausedGravityScale = rb.gravityScale;
        _pausedBodyType = rb.bodyType;

        rb.linearVelocity = Vector2.zero;
        rb.gravityScale = 0f;
        // Kinematic with zero velocity and gravity keeps the body from moving while paused.
        rb.bodyType = RigidbodyType2D.Kinematic;
    }

    private void OnUnpaused()
    {
        if (rb == null || !_hasPauseSnapshot)
            return;

        // Body type is restored before velocity, since the velocity must apply to the original
        // body type.
        rb.bodyType = _pausedBodyType;
        rb.gravityScale = _pausedGravityScale;
        rb.linearVelocity = _pausedVelocity;
    }

    // -------------------- Hearts UI logic --------------------

    private void RebuildHeartsUI()
    {
        if (heartsRoot == null || heartImagePrefab == null)
            return;

        // Clear existing hearts
        for (int i = heartsRoot.childCount - 1; i >= 0; i--)
        {
            Destroy(heartsRoot.GetChild(i).gameObject);
        }
        _spawnedHearts.Clear();

        // The UI is rebuilt from scratch each time, one image per remaining heart; at zero health
        // it is left empty.
        int heartsToShow = Mathf.Max(0, _currentHealth);

        for (int i = 0; i < heartsToShow; i++)
        {
            Image heart = Instantiate(heartImagePrefab, heartsRoot);
            _spawnedHearts.Add(heart);
        }
    }


    private void ShowHearts()
    {
        if (heartsRoot == null)
            return;

        heartsRoot.gameObject.SetActive(true);

        // With a duration of zero or less the timer is not armed and the hearts stay visible.
        if (heartsVisibleDuration > 0f)
            _heartsTimer = heartsVisibleDuration;
    }

    private void HideHeartsImmediate()
    {
        if (heartsRoot != null)
            heartsRoot.gameObject.SetActive(false);

        _heartsTimer = 0f;
    }

    private void UpdateHeartsVisibility()
    {
        if (heartsRoot == null)
            return;

        // activeSelf is checked so the timer only counts while the hearts are shown.
        if (!heartsRoot.gameObject.activeSelf)
            return;

        // duration <= 0 means "stay visible until state changes"
        if (heartsVisibleDuration <= 0f)
            return;

        _heartsTimer -= Time.deltaTime;
        if (_heartsTimer <= 0f)
        {
            heartsRoot.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Used by your game flow after the drift stops, to reset this back to Idle for the next level.
    /// </summary>
    public void SetActive(bool active)
    {
        _active = active;

        // Deactivating freezes motion but leaves the state machine's current state; Update and
        // FixedUpdate skip all work while inactive.
        if (!active)
        {
            rb.linearVelocity = Vector2.zero;
            rb.gravityScale = 0f;

            PlayAnimation(idleAnimation);
            StopAllFx(clear: true);

            // stop all slide loopers when deactivated
            if (airSlideLooper != null)
                airSlideLooper.enabled = false;
            if (groundSlideLooper != null)
                groundSlideLooper.enabled = false;
            if (grindLooper != null)
                grindLooper.enabled = false;
        }
        else
        {
            // Reactivation restores default gravity but not velocity, and no state is entered
            // here.
            rb.gravityScale = _defaultGravityScale;
        }
    }

    /// <summary>
    /// True while the player is in a state that's annihilating obstacles.
    /// </summary>
    public bool CanKill()
    {
        // Slide and grind states are the ones that destroy obstacles on contact.
        return
            currentState == groundSlidingState ||
            currentState == airSlidingState ||
            currentState == grindingState;
    }
    #endregion
    #region - ****Proximity to Edge Check** and Debug compensation**

    // --- edge detection helper ---
    private bool IsNearEdge(Vector2 groundNormal)
    {
        if (circleCollider == null)
            return false;

        // A near-zero normal falls back to world up to avoid normalizing a zero vector.
        if (groundNormal.sqrMagnitude < 0.0001f)
            groundNormal = Vector2.up;

        Vector2 n = groundNormal.normalized;

        // Travel tangent along the ground surface
        Vector2 tangent = new Vector2(-n.y, n.x);

        // Make tangent follow our current horizontal movement
        Vector2 v = rb.linearVelocity;
        // Only flips when actually moving; at rest the left-pointing tangent stays as is.
        if (v.sqrMagnitude > 0.0001f && Vector2.Dot(v, tangent) < 0f)
            tangent = -tangent;

        tangent = tangent.normalized;

        // Start near the player's feet, then move forward along the tangent
        float scaledRadius = circleCollider.radius * Mathf.Abs(transform.localScale.y);
        Vector2 probeOrigin =
            rb.position - n * (scaledRadius - 0.01f) + tangent * edgeProbeForwardDistance;

        // Probe downward along surface normal (i.e. "into" the ground / world-down on flat)
        Vector2 probeDir = -n;

        RaycastHit2D hit = Physics2D.CircleCast(
            probeOrigin,
            groundCheckRadius,
            probeDir,
            edgeProbeDownDistance,
            groundLayers
        );

        // ---- debug data ----
        _debugEdgeProbeOrigin = probeOrigin;
        _debugEdgeProbeDir = probeDir;
        _debugEdgeProbeMaxDistance = edgeProbeDownDistance;
        _debugEdgeProbeHasHit = hit.collider != null;
        _debugEdgeProbeHitDistance = hit.collider != null ? hit.distance : edgeProbeDownDistance;

        // No ground ahead → edge
        if (hit.collider == null)
        {
            _debugEdgeProbeIsNearEdge = true;
            return true;
        }

        // Ground ahead but slope too steep → still treat as edge
        if (Vector2.Dot(hit.normal.normalized, Vector2.up) < _minGroundDot)
        {
            _debugEdgeProbeIsNearEdge = true;
            return true;
        }

        _debugEdgeProbeIsNearEdge = false;
        return false;
    }
    
    private void OnDrawGizmosSelected()
    {
        if (!drawEdgeProbeGizmos)
            return;

        // Only draw during Play, otherwise field is not populated
        if (!Application.isPlaying)
            return;

        if (rb == null)
            return;

        // Draw a small marker at the player
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(rb.position, 0.05f);

        if (_debugEdgeProbeMaxDistance > 0f)
        {
            Vector2 start = _debugEdgeProbeOrigin;
            Vector2 end = start + _debugEdgeProbeDir.normalized * _debugEdgeProbeMaxDistance;

            // Green if we found ground (not edge), Red if edge detected
            Gizmos.color = _debugEdgeProbeIsNearEdge ? Color.red : Color.green;
            Gizmos.DrawLine(start, end);

            // Little sphere at origin of probe
            Gizmos.DrawWireSphere(start, groundCheckRadius);

            if (_debugEdgeProbeHasHit)
            {
                // Mark actual hit point
                Vector2 hitPoint =
                    start + _debugEdgeProbeDir.normalized * _debugEdgeProbeHitDistance;
                Gizmos.color = Color.yellow;
                Gizmos.DrawWireSphere(hitPoint, groundCheckRadius * 0.8f);
            }
        }
    }
    #endregion

    #region - **State-switching ChangeState function**

    // --- State handling ---

    public void ChangeState(MovementState newState)
    {
        // Re-entering the current state is a no-op, so EnterState side effects such as the jump
        // impulse never repeat from a duplicate request.
        if (newState == null || newState == currentState)
            return;

        // Exit runs before the new state is assigned and entered, so resources like loopers and
        // collider shapes are released before the next state sets its own.
        currentState?.ExitState();
        currentState = newState;
        currentState.EnterState();
    }

    #endregion

    #region - **setters for animation and fx**

    public void PlayAnimation(string animName)
    {
        if (spriteAnimator == null || string.IsNullOrEmpty(animName))
            return;

        // Every animation is started with the animator's second argument set to true.
        spriteAnimator.PlayAnimation(animName, true);
    }

    private void StopAllFx(bool clear)
    {
        var mode = clear
            ? ParticleSystemStopBehavior.StopEmittingAndClear
            : ParticleSystemStopBehavior.StopEmitting;

        if (runParticles != null)
            runParticles.Stop(true, mode);

        if (groundSlideParticles != null)
            groundSlideParticles.Stop(true, mode);

        if (airSlideParticles != null)
            airSlideParticles.Stop(true, mode);

        if (grindParticles != null)
            grindParticles.Stop(true, mode);

        // Jump is a one-shot, but let's clear it too for safety
        if (jumpParticles != null & clear)
            jumpParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
    #endregion

    #region - **Hitbox setter functions**

    public void ApplySlideColliderShape()
    {
        if (circleCollider != null)
        {
            // Standing shape is cached lazily in case Awake ran without the collider; without
            // this, Restore would never run for it.
            if (!_colliderDefaultsCached)
            {
                _standingColliderRadius = circleCollider.radius;
                _standingColliderOffset = circleCollider.offset;
                _colliderDefaultsCached = true;
            }

            circleCollider.radius = slideColliderRadius;
            circleCollider.offset = slideColliderOffset;
        }

        if (hurtboxCollider != null)
        {
            if (!_hurtboxDefaultsCached)
            {
                _standingHurtboxRadius = hurtboxCollider.radius;
                _standingHurtboxOffset = hurtboxCollider.offset;
                _hurtboxDefaultsCached = true;
            }

            hurtboxCollider.radius = slideHurtboxRadius;
            hurtboxCollider.offset = slideHurtboxOffset;
        }
    }

    public void ApplyAirSlideHurtboxShape()
    {
        if (hurtboxCollider != null)
        {
            if (!_hurtboxDefaultsCached)
            {
                _standingHurtboxRadius = hurtboxCollider.radius;
                _standingHurtboxOffset = hurtboxCollider.offset;
                _hurtboxDefaultsCached = true;
            }

            hurtboxCollider.radius = airSlideHurtboxRadius;
            hurtboxCollider.offset = airSlideHurtboxOffset;
        }
    }

    public void RestoreStandingColliderShape()
    {
        // Restore is skipped when no defaults were cached, so a collider never gets overwritten
        // with zero values.
        if (circleCollider != null && _colliderDefaultsCached)
        {
            circleCollider.radius = _standingColliderRadius;
            circleCollider.offset = _standingColliderOffset;
        }

        if (hurtboxCollider != null && _hurtboxDefaultsCached)
        {
            hurtboxCollider.radius = _standingHurtboxRadius;
            hurtboxCollider.offset = _standingHurtboxOffset;
        }
    }
    #endregion

    #region - **shader damage indicator flag control**

    private void SetDamagedMaterialFlag(bool damaged)
    {
        if (spriteRenderer == null)
            return;

        if (string.IsNullOrEmpty(damagedMaterialFloatProperty))
            return;

        // Use the sprite renderer's material instance
        Material mat = spriteRenderer.material;
        if (mat != null && mat.HasProperty(damagedMaterialFloatProperty))
        {
            mat.SetFloat(damagedMaterialFloatProperty, damaged ? 1f : 0f);
        }
    }
    #endregion

    #region - **ground constrained movement helper functions (UpdateGrounded, ConstrainVelocityToGround, MoveAlongGround, etc.)**

    private void UpdateGrounded()
    {
        // Use scaled radius so everything stays "sane" when you scale up the player
        float scaledRadius = circleCollider.radius * Mathf.Abs(transform.localScale.y);

        Vector2 castDir;
        RaycastHit2D hit;

        // --- When on the ground already, probe along OUR surface normal ---
        // so we can cling to slopes / loops instead of snapping to world-down.
        if (currentState is RunningState ||
            currentState is GroundSlidingState ||
            currentState is GrindingState)
        {
            // Direction pointing *into* the ground (opposite our normal)
            castDir = -(_groundNormal.sqrMagnitude > 0.0001f
                ? _groundNormal.normalized
                : Vector2.up);

            hit = Physics2D.CircleCast(
                rb.position + castDir * (scaledRadius - 0.01f),
                groundCheckRadius,
                castDir,
                groundCheckDistance,
                groundLayers
            );

            // Fallback: if normal probe fails (seams, tiny gaps, etc.),
            // also probe along world-down as a "just lost contact" check.
            if (!hit)
            {
                castDir = Vector2.down;
                hit = Physics2D.CircleCast(
                    rb.position + castDir * (scaledRadius - 0.01f),
                    groundCheckRadius,
                    castDir,
                    groundCheckDistance,
                    groundLayers
                );
            }
        }
        else
        {
            // In the air or other states: just use world-down
            castDir = Vector2.down;
            hit = Physics2D.CircleCast(
                rb.position + castDir * (scaledRadius - 0.01f),
                groundCheckRadius,
                castDir,
                groundCheckDistance,
                groundLayers
            );
        }

        if (hit.collider != null)
        {
            _isGrounded = true;
            _groundCollider = hit.collider;

            // First time we get any ground, just copy it
            if (_groundNormal == Vector2.zero)
            {
                _groundNormal = hit.normal;
            }
            else
            {
                // smooth normal over time instead of snapping
                float t = groundNormalSmoothSpeed * Time.deltaTime;
                // Clamped to 1 so a long frame snaps to the new normal instead of overshooting; at
                // 25/s and 60 fps t is about 0.42.
                if (t > 1f) t = 1f;

                _groundNormal = Vector2
                    .Lerp(_groundNormal, hit.normal, t)
                    .normalized;
            }
        }
        else
        {
            _isGrounded = false;
            // Losing ground resets the normal to up, which the snap logic below then uses as its
            // base normal.
            _groundNormal = Vector2.up;
            _groundCollider = null;
        }
    }

    private void LimitFallSpeed()
    {
        Vector2 v = rb.linearVelocity;
        // maxFallSpeed is negative; only downward speed beyond it is clipped, upward speed is
        // never touched.
        if (v.y < maxFallSpeed)
        {
            v.y = maxFallSpeed;
            rb.linearVelocity = v;
        }
    }
    // This is the "ground-attached" stuff from before
    // (Make sure you keep the length preservation.)
    private void ConstrainVelocityToGround()
    {
        // if we recently launched upwards, skip ground glue
        if (_launchProtectionTimer > 0f)
            return;

        // while edge cooldown is active, skip all "ground constraining" logic
        if (_edgeCooldownTimer > 0f)
            return;

        // Ground glue applies only to running, ground sliding and grinding; air states keep their
        // velocity untouched.
        if (!(currentState is RunningState) &&
            !(currentState is GroundSlidingState) &&
            !(currentState is GrindingState))
            return;

            // If we're grounded, just project velocity onto the ground plane.
            if (_isGrounded && _groundCollider != null)
            {
                // If our true current normal says this part of the ground is
                // "edge-ish", don't project/glue at all this frame.
                if (IsNearEdge(_groundNormal))
                {
                    // Arms the cooldown so the next edgeStickCooldown seconds skip all gluing and
                    // the character can leave the ledge.
                    _edgeCooldownTimer = edgeStickCooldown;
                    return;
                }

                Vector2 n = _groundNormal.sqrMagnitude > 0.0001f
                    ? _groundNormal.normalized
                    : Vector2.up;

                Vector2 v = rb.linearVelocity;

                float vDotN = Vector2.Dot(v, n);

                // Only project if we're moving AWAY from the ground (positive along normal)
                if (vDotN <= 0f)
                    return;

                // Remove the "away from the ground" component of velocity,
                // keep the along-surface component.
                v -= vDotN * n;
                rb.linearVelocity = v;
                return;
            }

        // --- FORWARD PROBE, used ONLY to justify snapping ---
        // If we have NO ground contact this frame, but we were grounded last frame,
        // we can optionally glue to the ground along our previous normal.
        if (!_isGrounded && _wasGroundedLastFrame)
        {
            if (circleCollider == null)
                return;

            // Use the last known ground normal to decide which way is "down"
            // relative to the surface (much better on loops/slopes).
            Vector2 baseNormal = _groundNormal.sqrMagnitude > 0.0001f
                ? _groundNormal
                : Vector2.up;

            // --- if the old normal says "there's an edge ahead", skip sticking ---
            if (IsNearEdge(baseNormal))
            {
                _edgeCooldownTimer = edgeStickCooldown;
                return;
            }

            Vector2 castDir = baseNormal.normalized;

            // Approximate how high our center will need to drop to reconnect
            float scaledRadius = circleCollider.radius * Mathf.Abs(transform.localScale.y);

            // Start the cast from roughly the same contact height we were at,
            // then project along castDir a bit to "catch" the surface we just left.
            Vector2 castOrigin = rb.position - castDir * (scaledRadius - 0.01f);

            RaycastHit2D snapHit = Physics2D.CircleCast(
                castOrigin,
                groundCheckRadius,
                -castDir, // snap back along the NEGATIVE of the old normal
                maxGroundSnapDistance,
                groundLayers
            );

            if (!snapHit.collider)
                return;

            // Reject surfaces that are too steep to still "feel grounded"
            if (Vector2.Dot(snapHit.normal.normalized, Vector2.up) < _minGroundDot)
                return;

            // Snap the body down/along so the circle just touches the new surface
            Vector2 snapPos = rb.position + (-castDir) * snapHit.distance;
            rb.position = snapPos;

            // We're now de-facto grounded this frame
            _isGrounded = true;
            _groundCollider = snapHit.collider;
            _groundNormal = snapHit.normal;

            // Now that we're glued, the away-from-ground component is invalid:
            // project velocity once here too.
            Vector2 vAfterSnap = rb.linearVelocity;
            float vDotSnap = Vector2.Dot(vAfterSnap, snapHit.normal.normalized);
            if (vDotSnap > 0f)
            {
                vAfterSnap -= vDotSnap * snapHit.normal.normalized;
                rb.linearVelocity = vAfterSnap;
            }
        }
    }

    /// <summary>
    /// Sets horizontal velocity along the current ground tangent and
    /// keeps the sprite parented to the ground via rotation.
    /// </summary>
    public void MoveAlongGround(float targetSpeed)
    {
        // Direction from surface normal
        Vector2 n = GroundNormal.sqrMagnitude > 0.0001f
            ? GroundNormal.normalized
            : Vector2.up;
        
        // Travel direction along surface: the tangent that points rightwards
        Vector2 tangent = new Vector2(n.y, -n.x);
        Vector2 travelDir = tangent;
        // Flipped when it points left, so travel is always rightward in x.
        if (travelDir.x < 0f)
            travelDir = -travelDir;

        // Basic velocity along travel direction
        float currentAlongDot = Vector2.Dot(rb.linearVelocity, n);
        Vector2 normalVel = n * currentAlongDot;

        Vector2 alongVel = travelDir * targetSpeed;
        rb.linearVelocity = normalVel + alongVel;

        // ----- Player parenting to the world along the ground -----
        // We only rotate the sprite, NOT the Rigidbody2D transform.
        if (spriteAnimator != null)
        {
            // Get an angle from that travel direction vector
            float targetAngle = Mathf.Atan2(travelDir.y, travelDir.x)
                                * Mathf.Rad2Deg;

            // Build a rotation for the sprite around Z so it follows the surface tangent.
            Quaternion targetRot = Quaternion.AngleAxis(targetAngle, Vector3.forward);

            // Smoothly lerp sprite rotation so fast curvature changes don't feel jittery.
            spriteAnimator.transform.rotation = Quaternion.Lerp(
                spriteAnimator.transform.rotation,
                targetRot,
                groundAlignRotationLerpSpeed * Time.deltaTime
            );
        }
    }
    // Bleeds off surface rotation (for when in the air or not doing a movement function,
    // i.e. completely at rest).
    public void RelaxSpriteRotationToUpright(float lerpSpeed = 10f)
    {
        if (spriteAnimator == null)
            return;
        
        // face all of these states upward
        Quaternion target = Quaternion.identity;
        // At the default speed 10 and 60 fps each frame covers about a sixth of the remaining
        // angle; StoppedState passes 100, which snaps upright in one frame.
        spriteAnimator.transform.rotation = Quaternion.Lerp(
                spriteAnimator.transform.rotation,
                target,
                lerpSpeed * Time.deltaTime
        );
    }
    #endregion

    #region - **private class movement state subclass definitions (per state)**

    // --- Base state definition ---

    public abstract class MovementState
    {
        protected EmberdriftCharacterController controller;

        protected MovementState(EmberdriftCharacterController controller)
        {
            this.controller = controller;
        }

        public virtual void EnterState() { }
        public virtual void ExitState() { }
        public virtual void UpdateState() { }
        public virtual void RunState() { }
    }

    public class RunningState : MovementState
    {
        public RunningState(EmberdriftCharacterController controller)
            : base(controller) { }

        public override void EnterState()
        {
            controller.rb.gravityScale = controller._defaultGravityScale;
            controller.PlayAnimation(controller.runAnimation);

            if (controller.runParticles != null)
                controller.runParticles.Play();
        }

        public override void ExitState()
        {
            if (controller.runParticles != null)
                controller.runParticles.Stop();
        }

        public override void UpdateState()
        {
            // Ground loss is checked before input, so a jump on the same frame as leaving an edge
            // goes through falling and its coyote window.
            if (!controller.IsGrounded)
            {
                controller.ChangeState(controller.fallingState);
                return;
            }

            // Rail contact takes priority over input, so landing on a rail always starts a grind.
            if (controller.IsOnRail)
            {
                controller.ChangeState(controller.grindingState);
                return;
            }

            if (controller.Input == null) return;

            bool jumpPressed = controller.Input.fireDown;
            bool slidePressed = controller.Input.weaponFireDown;

            if (controller.twoButtonMode)
            {
                // FireDown = jump, WeaponFireDown = slide
                if (jumpPressed)
                {
                    controller.ChangeState(controller.jumpingState);
                    return;
                }

                if (slidePressed)
                {
                    controller.ChangeState(controller.groundSlidingState);
                    return;
                }
            }
            else
            {
                // Single-button mode: FireDown does both jump + slide
                if (jumpPressed)
                {
                    controller.ChangeState(controller.jumpingState);
                    return;
                }
            }
        }

        public override void RunState()
        {
            controller.MoveAlongGround(controller.runSpeed);
        }
    }

    public class JumpingState : MovementState
    {
        public JumpingState(EmberdriftCharacterController controller)
            : base(controller) { }

        public override void EnterState()
        {
            controller.PlayAnimation(controller.jumpAnimation);

            controller.rb.gravityScale = controller._defaultGravityScale;

            if (controller.jumpParticles != null)
                controller.jumpParticles.Play();

            // Sets both components, so any upward slope speed is replaced with jumpVelocity and
            // horizontal with runSpeed.
            Vector2 v = controller.rb.linearVelocity;
            v.y = controller.jumpVelocity;
            v.x = controller.runSpeed;
            controller.rb.linearVelocity = v;
        }

        public override void UpdateState()
        {
            if (controller.Input != null)
            {
                bool jumpPressed = controller.Input.fireDown;
                bool slidePressed = controller.Input.weaponFireDown;

                // '&&' binds tighter than '||', so this reads as (single-button and fire) or
                // (two-button and slide).
                if (!controller.twoButtonMode && jumpPressed ||
                    controller.twoButtonMode && slidePressed)
                {
                    controller.ChangeState(controller.airSlidingState);
                    return;
                }
            }

            // Jumping hands over to falling at the apex; the same frame's press above takes
            // priority.
            if (controller.rb.linearVelocity.y <= 0f)
            {
                controller.ChangeState(controller.fallingState);
            }
        }

        public override void RunState()
        {
            Vector2 v = controller.rb.linearVelocity;
            // Horizontal speed is forced each physics step, so air control cannot change x during
            // a jump.
            v.x = controller.runSpeed;
            controller.rb.linearVelocity = v;
            controller.RelaxSpriteRotationToUpright();
        }
    }

    public class FallingState : MovementState
    {
        public FallingState(EmberdriftCharacterController controller)
            : base(controller) { }

        public override void EnterState()
        {
            controller.PlayAnimation(controller.fallAnimation);
            controller.rb.gravityScale = controller._defaultGravityScale;
        }

        public override void UpdateState()
        {
            if (controller.Input != null)
            {
                bool jumpPressed  = controller.Input.fireDown;
                bool slidePressed = controller.Input.weaponFireDown;

                // Jump window (coyote time)
                if (controller._coyoteTimer > 0f && jumpPressed)
                {
                    controller.ChangeState(controller.jumpingState);
                    return;
                }

                // AIR SLIDE instead of AIR JUMP
                if (!controller.twoButtonMode && jumpPressed ||
                    controller.twoButtonMode && slidePressed)
                {
                    controller.ChangeState(controller.airSlidingState);
                    return;
                }
            }

            // Landing is checked after input, so a press on the landing frame still starts a jump
            // or slide.
            if (controller.IsGrounded)
            {
                if (controller.IsOnRail)
                {
                    controller.ChangeState(controller.grindingState);
                    return;
                }

                controller.ChangeState(controller.runningState);
            }
        }

        public override void RunState()
        {
            controller.RelaxSpriteRotationToUpright();
        }
    }

    public class DamagedState : MovementState
    {
        private float _timer;

        public DamagedState(EmberdriftCharacterController controller)
            : base(controller) { }

        public override void EnterState()
        {
            controller.PlayAnimation(controller.damagedAnimation);
            controller.rb.gravityScale = controller._defaultGravityScale;

            // Both components are replaced by the knockback, so incoming speed is discarded; the
            // default sends the character up and back.
            Vector2 v = controller.rb.linearVelocity;
            v.x = controller.damagedLaunchVelocity.x;
            v.y = controller.damagedLaunchVelocity.y;
            controller.rb.linearVelocity = v;

            _timer = controller.damagedAirControlDelay;
            // IMPORTANT: invincibility timer was already set in Damage()
        }

        public override void ExitState()
        {
        }

        public override void UpdateState()
        {
            _timer -= Time.deltaTime;

            // Proper landing back onto the ground
            if (controller.IsGrounded && controller.rb.linearVelocity.y <= 0f)
            {
                controller.ChangeState(controller.runningState);
                return;
            }

            // If we've used all air-control time, fall out/into falling
            if (_timer <= 0f && !controller.IsGrounded)
            {
                controller.ChangeState(controller.fallingState);
                return;
            }
        }

        public override void RunState()
        {
            // Leave horizontal velocity to physics.
            controller.RelaxSpriteRotationToUpright();
        }
    }

    public class AirSlidingState : MovementState
    {
        private float _cachedGravityScale;

        public AirSlidingState(EmberdriftCharacterController controller)
            : base(controller) { }

        public override void EnterState()
        {
            controller.PlayAnimation(controller.airSlideAnimation);
            controller.ApplyAirSlideHurtboxShape();
            
            // Cache gravity so we can restore it later
            _cachedGravityScale = controller.rb.gravityScale;

            // No gravity during air slide: constant velocity path
            controller.rb.gravityScale = 0f;

            if (controller.airSlideParticles != null)
                controller.airSlideParticles.Play();

            // start air slide loop
            if (controller.airSlideLooper != null)
                controller.airSlideLooper.enabled = true;

            Vector2 dir = controller.airSlideDirection.normalized;
            // Velocity is set to the fixed direction at airSlideSpeed; with (1,-1) normalized and
            // speed 12 that is about (8.49, -8.49).
            controller.rb.linearVelocity = dir * controller.airSlideSpeed;
        }

        public override void ExitState()
        {
            controller.rb.gravityScale = _cachedGravityScale;

            if (controller.airSlideParticles != null)
                controller.airSlideParticles.Stop();

            // stop air slide loop
            if (controller.airSlideLooper != null)
                controller.airSlideLooper.enabled = false;

            // Restores the standing shape because entry swapped in the air-slide hurtbox; this
            // also runs when exiting into any state, including damage.
            controller.RestoreStandingColliderShape();
        }

        public override void UpdateState()
        {
            // Manually check for ground below so we can switch states the instant
            // we touch the surface, without waiting for physics to settle.
            if (CheckSlideHitGround())
            {
                // We just touched down mid-slide:
                // if the line we just hit is a rail, grind instead of ground-slide
                if (controller.IsOnRail)
                {
                    controller.ChangeState(controller.grindingState);
                    return;
                }

                // Otherwise, normal ground slide
                controller.ChangeState(controller.groundSlidingState);
                return;
            }
        }

        public override void RunState()
        {
            // Force constant velocity each physics step so we do NOT pick up gravity.
            Vector2 dir = controller.airSlideDirection.normalized;
            controller.rb.linearVelocity = dir * controller.airSlideSpeed;

            controller.RelaxSpriteRotationToUpright();
        }

        private bool CheckSlideHitGround()
        {
            Vector2 dir = controller.airSlideDirection.normalized;

            // Use the same scaled radius for both the feet and the full body circle,
            // so vertical space reads correctly on shrunk / boosted players.
            float fullRadius = controller.circleCollider.radius *
                               Mathf.Abs(controller.transform.localScale.y);

            // Probe starting from the center, so we keep horizontal movement
            // but check vertical clearance for the entire body.
            float maxDistance = controller.groundCheckDistance + 0.05f;

            // cast from rb.position so we're in sync with the physics body
            Vector2 start = controller.rb.position;

            RaycastHit2D hit = Physics2D.CircleCast(
                start,
                fullRadius,
                dir,
                maxDistance,
                controller.groundLayers
            );

            if (!hit)
                return false;

            // Place the body so its CENTER sits exactly where the sweep said it hit.
            // That means the full radius circle scale and where it will be in-game stay in sync.
            Vector2 snapPos = start + dir * hit.distance;
            // Writes rb.position directly; velocity is left as is for the next state to overwrite.
            controller.rb.position = snapPos; // cheap teleport, no velocity tweaks

            // Sync internal grounded state immediately
            controller._isGrounded    = true;
            controller._groundNormal  = hit.normal;
            controller._groundCollider = hit.collider;

            return true;
        }

    }

    public class GroundSlidingState : MovementState
    {
        private float _timer;
        private float _lostGroundTimer;
        /// <summary>
        /// Brief losses of contact under this many seconds, e.g. over a seam, do not end the slide.
        /// </summary>
        private const float LostGroundGraceTime = 0.05f; // like grinding

        public GroundSlidingState(EmberdriftCharacterController controller)
            : base(controller) { }

        public override void EnterState()
        {
            _timer = controller.groundSlideDuration;
            _lostGroundTimer = 0f;
            controller.PlayAnimation(controller.groundSlideAnimation);

            controller.rb.gravityScale = controller._defaultGravityScale;

            if (controller.groundSlideParticles != null)
                controller.groundSlideParticles.Play();

            if (controller.groundSlideLooper != null)
                controller.groundSlideLooper.enabled = true;

            // Applied last, after effects start; ExitState always restores it, whichever state
            // follows.
            controller.ApplySlideColliderShape();
        }

        public override void ExitState()
        {
            if (controller.groundSlideParticles != null)
                controller.groundSlideParticles.Stop();

            if (controller.groundSlideLooper != null)
                controller.groundSlideLooper.enabled = false;

            controller.RestoreStandingColliderShape();
        }

        public override void UpdateState()
        {
            _timer -= Time.deltaTime;

            // --- Ground validation with grace ---
            if (!controller.IsGrounded)
            {
                _lostGroundTimer += Time.deltaTime;

                if (_lostGroundTimer > LostGroundGraceTime)
                {
                    controller.ChangeState(controller.fallingState);
                    return;
                }
            }
            else
            {
                _lostGroundTimer = 0f;

                // Priority: if we're grounded AND on a rail, grind.
                if (controller.IsOnRail)
                {
                    controller.ChangeState(controller.grindingState);
                    return;
                }
            }

            // Only the fire button jumps out of a ground slide, in either button mode.
            if (controller.Input != null && controller.Input.fireDown)
            {
                controller.ChangeState(controller.jumpingState);
                return;
            }

            if (_timer <= 0f)
            {
                controller.ChangeState(controller.runningState);
            }
        }

        public override void RunState()
        {
            // A non-positive slide speed falls back to runSpeed so the slide never stalls.
            float speed = controller.groundSlideSpeed > 0f
                ? controller.groundSlideSpeed
                : controller.runSpeed;

            controller.MoveAlongGround(speed);
        }
    }

    public class GrindingState : MovementState
    {
        private float _timer;
        private float _lostGroundTimer;
        private const float LostGroundGraceTime = 0.05f; // tweak to taste

        public GrindingState(EmberdriftCharacterController controller)
            : base(controller) { }

        public override void EnterState()
        {
            // The grind reuses groundSlideDuration as its length; when it runs out the character
            // leaves the grind even if still on the rail.
            _timer = controller.groundSlideDuration;
            _lostGroundTimer = 0f;
            controller.PlayAnimation(controller.grindAnimation);
            controller.rb.gravityScale = controller._defaultGravityScale;

            if (controller.grindParticles != null)
                controller.grindParticles.Play();

            if (controller.grindLooper != null)
                controller.grindLooper.enabled = true;
        }

        public override void ExitState()
        {
            if (controller.grindParticles != null)
                controller.grindParticles.Stop();

            if (controller.grindLooper != null)
                controller.grindLooper.enabled = false;
        }

        public override void UpdateState()
        {
            // clock starts ticking as soon as we enter the state
            _timer -= Time.deltaTime;

            // Leaving the rail layer counts as losing ground here, even if standing on other
            // ground.
            if (!controller.IsGrounded || !controller.IsOnRail)
            {
                _lostGroundTimer += Time.deltaTime;

                if (_lostGroundTimer > LostGroundGraceTime)
                {
                    controller.ChangeState(controller.fallingState);
                    return;
                }
            }
            else
            {
                _lostGroundTimer = 0f;
            }

            if (controller.Input != null && controller.Input.fireDown)
            {
                controller.ChangeState(controller.jumpingState);
                return;
            }

            if (_timer <= 0f)
            {
                // After the timer, ground that is not a rail returns to running; still being on a
                // rail, or airborne, goes to falling.
                if (controller.IsGrounded && !controller.IsOnRail)
                {
                    controller.ChangeState(controller.runningState);
                    return;
                }

                controller.ChangeState(controller.fallingState);
            }
        }

        public override void RunState()
        {
            float speed = controller.grindSpeed > 0f
                ? controller.grindSpeed
                : controller.runSpeed;

            controller.MoveAlongGround(speed);
        }
    }

    public class StoppedState : MovementState
    {
        public StoppedState(EmberdriftCharacterController controller)
            : base(controller) { }

        public override void EnterState()
        {
            // Freeze the character in place
            if (controller.rb != null)
            {
                controller.rb.linearVelocity = Vector2.zero;
                controller.rb.gravityScale = 0f;
            }

            controller.PlayAnimation(controller.idleAnimation);
            // Lerp speed 100 rotates the sprite essentially straight to upright in one frame.
            controller.RelaxSpriteRotationToUpright(100);

            controller.StopAllFx(clear: true);

            // Just in case any loopers were still on
            if (controller.airSlideLooper != null)
                controller.airSlideLooper.enabled = false;
            if (controller.groundSlideLooper != null)
                controller.groundSlideLooper.enabled = false;
            if (controller.grindLooper != null)
                controller.grindLooper.enabled = false;
        }

        /// <summary>
        /// Default gravity is restored but velocity stays zero until the next state sets it.
        /// </summary>
        public override void ExitState()
        {
            // Restore gravity when we leave this state (e.g. on respawn)
            if (controller.rb != null)
                controller.rb.gravityScale = controller._defaultGravityScale;
        }

        public override void UpdateState()
        {
            // Do nothing; we only exist to sit around and be pretty.
        }

        public override void RunState()
        {
            // No movement, no gravity processing beyond the Rigidbody2D itself.
        }
    }

    public class DeadState : MovementState
    {
        private bool _stopEventFired;
        private float _timeInState;

        // how quickly left/right motion bleeds off so they drift down to a stop
        private const float DecelRate = 10f; // units/sec^2

        public DeadState(EmberdriftCharacterController controller)
            : base(controller) { }

        public override void EnterState()
        {
            _stopEventFired = false;
            _timeInState = 0f;

            // If rb exists, seed some horizontal nudge and let gravity take over
            if (controller.rb != null)
            {
                Vector2 v = controller.rb.linearVelocity;

                // Reuse the damage shove vector
                v.x = controller.damagedLaunchVelocity.x;
                v.y = controller.damagedLaunchVelocity.y;

                controller.rb.linearVelocity = v;
            }

            controller.PlayAnimation(controller.deadAnimation);
            // Set after the damage path already updated the flag; Update sets it from the
            // invincibility timer each frame, so it can clear again while dead.
            controller.SetDamagedMaterialFlag(true);

            // Kill all looping FX, they shouldn't run while dead/drifting away
            controller.StopAllFx(clear: true);

            // Just in case any loopers were still on
            if (controller.airSlideLooper != null)
                controller.airSlideLooper.enabled = false;
            if (controller.groundSlideLooper != null)
                controller.groundSlideLooper.enabled = false;
            if (controller.grindLooper != null)
                controller.grindLooper.enabled = false;
        }

        public override void ExitState()
        {
            controller.SetDamagedMaterialFlag(false);
        }

        public override void UpdateState()
        {
            if (controller.rb == null)
                return;

            _timeInState += Time.deltaTime;

            // --- Horizontal drift to a stop ---
            Vector2 v = controller.rb.linearVelocity;

            // MoveTowards never overshoots zero, so the drift stops without reversing direction.
            float newX = Mathf.MoveTowards(v.x, 0f, DecelRate * Time.deltaTime);
            v.x = newX;

            controller.rb.linearVelocity = v;

            // --- Fire the "now stopped" event once, after delay ---
            if (!_stopEventFired && _timeInState >= controller.deathStopDelay)
            {
                _stopEventFired = true;

                // Mark it "stopped" in physics sense
                controller.rb.linearVelocity = Vector2.zero;
                // Zero velocity and gravity freeze the body; later frames keep decelerating x from
                // zero, which leaves it at zero.
                controller.rb.gravityScale = 0f;

                // Emit the event for the level manager / game loop
                EmberdriftCharacterController
                    .DeathStateStoppingComplete?.Invoke(controller);
            }
            
            // keep rotating the sprite toward upright while dying,
            // even if the ground constraints are skipped by edgeCooldown.
            controller.RelaxSpriteRotationToUpright(DecelRate);
        }

        public override void RunState()
        {
            // gravity + rb.linearVelocity handles everything downstream
        }
    }
    #endregion
}
#endregion
