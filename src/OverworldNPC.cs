/*
 * Moves a 2D overworld NPC in one of three ways, chosen by movementType: it stays still, walks to
 * a single NavMeshAgent destination set by SetTargetPosition (the MoveTo helpers call it), or
 * cycles through waypointLoop with a hold at each point. While the agent is enabled, Update hands
 * each frame to UpdateWaypointLoop or UpdateNavMeshMovement, and these share isMoving,
 * waitingAtWaypoint and the hold timer. Reaching a destination either starts a hold (loop mode) or
 * calls StopMovement. Facing follows agent velocity while moving and stoppedFacingMode while idle,
 * and each facing change swaps in a sprite from the assigned DialogueCharacter. When
 * OverworldManager raises LeavingOverworldScene, Kill returns the object to the pool if OnSpawn
 * marked it as pooled.
 */
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Overworld NPC that can move around using NavMeshAgent or by following a
/// simple waypoint loop, plus 4-directional facing based on movement.
/// </summary>
public class OverworldNPC : MonoBehaviour, ISpawnBehavior
{
    [Tooltip("Movement speed in world units per second.")]
    public float speed = 5f;

    [Header("Movement")]
    [Tooltip("How this NPC moves in the overworld.")]
    public MovementType movementType = MovementType.NoMovement;

    /// <summary>
    /// If this is left empty, Awake uses a NavMeshAgent on the same GameObject. With no agent at
    /// all, SetTargetPosition and the loop do nothing, and Update only runs idle facing.
    /// </summary>
    [Tooltip("Optional NavMeshAgent used when MovementType is NavMeshAgent (and WayPointLoop internally).")]
    public NavMeshAgent navAgent;

    /// <summary>
    /// ApplyMovementConfig copies this into the agent's stoppingDistance, and arrival adds a 0.05
    /// margin: with the default 0.1, the NPC counts as arrived once remainingDistance is 0.15 or
    /// less.
    /// </summary>
    [Tooltip("How close to the destination before we consider the NPC arrived.")]
    public float navStoppingDistance = 0.1f;

    [Header("Waypoint Loop")]
    [Tooltip("Waypoints this NPC will loop through in order.")]
    public NPCWaypoint[] waypointLoop;

    [Tooltip("Movement speed used while following the waypoint loop. If <= 0, falls back to 'speed'.")]
    public float waypointLoopSpeed;

    /// <summary>
    /// BeginWaypointHold clamps a negative value to 0. Even at 0, the hold lasts until the next
    /// Update, which counts the timer below zero and advances.
    /// </summary>
    [Tooltip("Time to wait at each waypoint before moving on (seconds).")]
    public float waypointHoldTime = 1.0f;

    [Header("Collision")]
    [Tooltip("Which layers to stop on collision")]
    public LayerMask collisionLayers;

    [Tooltip("Distance to bump back on collision")]
    public float bumpBackDistance = 0.5f;

    public bool IsMoving => isMoving;

    [Tooltip("Direction to face when idle if using SingleDirection mode.")]
    public FacingDirection singleDirection = FacingDirection.Down;

    /// <summary>
    /// A value of 0 or less freezes Rotate mode, because UpdateStoppedFacing then skips the timer
    /// and the sprite update.
    /// </summary>
    [Tooltip("How often to rotate to the next facing when idle (seconds).")]
    public float stoppedRotationPeriod = 1.0f;

    [Tooltip("How often to pick a new random facing when idle (seconds).")]
    public float stoppedRotationPeriodRandom = 2.5f;

    [Header("Stopped Facing")]
    [Tooltip("How this NPC should face when not moving.")]
    public StoppedFacingMode stoppedFacingMode = StoppedFacingMode.SingleDirection;

    public enum FacingDirection
    {
        Up,
        Down,
        Left,
        Right
    }

    public enum MovementType
    {
        NoMovement,
        NavMeshAgent,
        WayPointLoop
    }

    public enum StoppedFacingMode
    {
        SingleDirection,
        Rotate,
        RotateRandom,
        FacePlayer,
        KeepLast
    }

    /// <summary>
    /// The last facing applied. Rotate and RotateRandom step from this value, and
    /// UpdateStoppedFacingImmediate reapplies it in those modes.
    /// </summary>
    FacingDirection currentFacing = FacingDirection.Down;

    Rigidbody2D rb;
    Animator animator;
    SpriteRenderer spriteRenderer;

    /// <summary>
    /// The last destination handed to the agent by SetTargetPosition or SetLoopDestination, seeded
    /// with the spawn position in Awake.
    /// </summary>
    Vector2 targetPosition;
    Vector2 moveDir;
    /// <summary>
    /// Set true when a destination is issued and cleared on arrival, on a hold or by StopMovement.
    /// Arrival handling fires only while it is true, and idle facing runs only while it is false.
    /// </summary>
    bool isMoving;

    /// <summary>
    /// Counts idle seconds for the Rotate modes. The other modes reset it, so switching into a
    /// rotate mode waits a full period before the first turn.
    /// </summary>
    float idleFacingTimer;

    /// <summary>
    /// Index of the waypoint currently being walked to. It can rest on a null slot until
    /// GetCurrentValidWaypoint or AdvanceToNextWaypoint steps past it.
    /// </summary>
    int currentWaypointIndex;
    bool waitingAtWaypoint;
    float waypointHoldTimer;

    /// <summary>
    /// True when at least one entry is non-null: [null, A] gives true, [null, null] gives false.
    /// The skip loops below rely on this to land on a real waypoint.
    /// </summary>
    bool HasValidWaypointLoop
    {
        get
        {
            if (waypointLoop == null || waypointLoop.Length == 0)
                return false;

            for (int i = 0; i < waypointLoop.Length; i++)
            {
                if (waypointLoop[i] != null)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Sets the sprite source and applies the idle facing at once. A null argument clears character
    /// and leaves the current sprite in place.
    /// </summary>
    public void InitializeFromDialogueCharacter(DialogueCharacter dialogueCharacter)
    {
        character = dialogueCharacter;
        if (character != null)
            UpdateStoppedFacingImmediate();
    }

    /// <summary>
    /// Set only by OnSpawn. While it is false, Kill does nothing, so NPCs placed in the scene
    /// survive LeavingOverworldScene.
    /// </summary>
    private bool isSpawnedFromPool;
    public PooledObjectData thisPooledOjbect;
    [Header("Character")]
    [Tooltip("DialogueCharacter asset that provides this NPC's overworld sprites.")]
    public DialogueCharacter character;


    /// <summary>
    /// Sets the Rigidbody2D up for top-down movement by zeroing gravity and locking rotation, then
    /// looks up components. ApplyMovementConfig runs after the agent lookup so the inspector's
    /// movementType enables or disables the agent before the first Update.
    /// </summary>
    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        if (rb != null)
        {
            rb.gravityScale = 0f;
            rb.freezeRotation = true;
        }

        animator = GetComponent<Animator>();
        spriteRenderer = GetComponentInChildren<SpriteRenderer>();

        if (navAgent == null)
            navAgent = GetComponent<NavMeshAgent>();

        ApplyMovementConfig();

        targetPosition = rb != null ? rb.position : (Vector2)transform.position;
        moveDir = Vector2.zero;

        currentWaypointIndex = 0;
        waitingAtWaypoint = false;
        waypointHoldTimer = 0f;
    }


    /// <summary>
    /// The subscription is paired with the removal in OnDisable, so an instance reused from the
    /// pool keeps a single handler. The sprite refresh only happens in play mode.
    /// </summary>
    private void OnEnable()
    {
        if (Application.isPlaying && character != null)
            UpdateStoppedFacingImmediate();
        OverworldManager.LeavingOverworldScene += OnLeavingOverworldScene;
    }
    private void OnDisable()
    {
        OverworldManager.LeavingOverworldScene -= OnLeavingOverworldScene;
    }

    /// <summary>
    /// In the two agent modes, enables the agent and applies speed and stopping distance. In
    /// NoMovement, clears the agent's path and disables it. Speed example: with speed 5 and
    /// waypointLoopSpeed 2, the agent gets 2 in WayPointLoop and 5 in NavMeshAgent mode, and gets
    /// speed in loop mode when waypointLoopSpeed is 0 or less.
    /// </summary>
    void ApplyMovementConfig()
    {
        if (navAgent == null)
            return;

        if (movementType == MovementType.NavMeshAgent ||
            movementType == MovementType.WayPointLoop)
        {
            if (!navAgent.enabled)
                navAgent.enabled = true;

            // Keeps the agent from rotating the transform or realigning its up axis, so the sprite
            // stays flat in the XY plane.
            navAgent.updateRotation = false;
            navAgent.updateUpAxis = false;

            float usedSpeed = speed;
            if (movementType == MovementType.WayPointLoop && waypointLoopSpeed > 0f)
                usedSpeed = waypointLoopSpeed;

            navAgent.speed = usedSpeed;
            navAgent.stoppingDistance = navStoppingDistance;
        }
        else
        {
            if (navAgent.enabled)
            {
                navAgent.ResetPath();
                navAgent.enabled = false;
            }
        }
    }

    /// <summary>
    /// In the agent modes with an enabled agent, the update methods handle idle facing themselves,
    /// so this returns early. Otherwise (NoMovement, or no usable agent) only idle facing runs.
    /// </summary>
    void Update()
    {
        if (movementType == MovementType.NavMeshAgent ||
            movementType == MovementType.WayPointLoop)
        {
            if (navAgent != null && navAgent.enabled)
            {
                if (movementType == MovementType.WayPointLoop)
                    UpdateWaypointLoop();
                else
                    UpdateNavMeshMovement();
                return;
            }
        }

        if (!isMoving)
            UpdateStoppedFacing(Time.deltaTime);
    }

    private void OnLeavingOverworldScene()
    {
        Kill();
    }

    /// <summary>
    /// Runs a small state machine. While holding, it counts down, applies idle facing and then
    /// advances. While not moving, it asks again for the current waypoint. UpdateNavMeshMovement
    /// then handles walking and arrival, and it also carries the whole update when the loop has no
    /// valid waypoint.
    /// </summary>
    void UpdateWaypointLoop()
    {
        if (navAgent != null)
        {
            // Applied again every frame so a change to either speed field takes effect while
            // looping. The 0.01 tolerance avoids writing the same value over and over.
            float sharedSpeed = waypointLoopSpeed > 0f ? waypointLoopSpeed : speed;
            if (Mathf.Abs(navAgent.speed - sharedSpeed) > 0.01f)
                navAgent.speed = sharedSpeed;
        }

        if (!HasValidWaypointLoop)
        {
            UpdateNavMeshMovement();
            return;
        }

        if (waitingAtWaypoint)
        {
            waypointHoldTimer -= Time.deltaTime;
            isMoving = false;
            UpdateStoppedFacing(Time.deltaTime);

            if (waypointHoldTimer <= 0f)
            {
                waitingAtWaypoint = false;
                AdvanceToNextWaypoint();
            }

            return;
        }

        // Covers the first frame and any frame after a blocked or failed path request: the
        // destination is requested again each frame until one succeeds and sets isMoving.
        if (!isMoving)
        {
            if (!OverworldManager.BlockPathRequests)
            {
                if (!navAgent.isOnNavMesh)
                {
                    // Snaps the agent to the NavMesh if there is a point within 2 units. If not,
                    // the whole frame is skipped, including UpdateNavMeshMovement.
                    if (NavMesh.SamplePosition(transform.position, out var hit, 2f, NavMesh.AllAreas))
                        navAgent.Warp(hit.position);
                    else
                        return;
                }

                NPCWaypoint currentWaypoint = GetCurrentValidWaypoint();
                if (currentWaypoint != null)
                    SetLoopDestination(currentWaypoint.transform.position);
            }
        }

        UpdateNavMeshMovement();
    }

    /// <summary>
    /// Resets an out-of-range index to 0, then steps forward past null slots with wraparound,
    /// taking at most Length steps. The new index is kept. Example: [A, null, B] at index 1 moves
    /// to index 2 and returns B.
    /// </summary>
    NPCWaypoint GetCurrentValidWaypoint()
    {
        if (!HasValidWaypointLoop)
            return null;

        if (currentWaypointIndex < 0 || currentWaypointIndex >= waypointLoop.Length)
            currentWaypointIndex = 0;

        int safety = 0;
        int count = waypointLoop.Length;
        NPCWaypoint current = waypointLoop[currentWaypointIndex];

        while (current == null && safety < count)
        {
            currentWaypointIndex = (currentWaypointIndex + 1) % count;
            current = waypointLoop[currentWaypointIndex];
            safety++;
        }

        return current;
    }

    /// <summary>
    /// Always moves at least one slot, then keeps skipping nulls for up to Length steps. Example:
    /// [A, null, B] from index 0 goes to 1 (null) and then 2 (B). A loop with one valid waypoint
    /// wraps back to the same point.
    /// </summary>
    void AdvanceToNextWaypoint()
    {
        if (!HasValidWaypointLoop)
            return;

        int count = waypointLoop.Length;
        if (count == 0)
            return;

        int safety = 0;
        do
        {
            currentWaypointIndex = (currentWaypointIndex + 1) % count;
            safety++;
        }
        while (safety < count && waypointLoop[currentWaypointIndex] == null);

        NPCWaypoint next = waypointLoop[currentWaypointIndex];
        if (next != null)
            SetLoopDestination(next.transform.position);
    }

    /// <summary>
    /// Stops the agent without clearing its path, since the next SetLoopDestination restarts it.
    /// The idle sprite is applied at once instead of on the next frame.
    /// </summary>
    void BeginWaypointHold()
    {
        waitingAtWaypoint = true;
        waypointHoldTimer = Mathf.Max(0f, waypointHoldTime);
        isMoving = false;

        if (navAgent != null)
            navAgent.isStopped = true;

        if (animator != null)
            animator.SetBool("isWalking", false);

        UpdateStoppedFacingImmediate();
    }

    /// <summary>
    /// In loop mode, arrival starts a hold, and the guard prevents a running hold from restarting.
    /// In other modes, arrival ends movement and leaves the NPC in NoMovement.
    /// </summary>
    void OnNavDestinationReached()
    {
        if (movementType == MovementType.WayPointLoop)
        {
            if (!waitingAtWaypoint)
                BeginWaypointHold();
        }
        else
        {
            StopMovement();
        }
    }

    /// <summary>
    /// Expects navAgent to be non-null, which both callers ensure. Nothing is decided while a path
    /// is still being computed. Past the arrival threshold, the NPC counts as moving and faces
    /// along the agent's velocity.
    /// </summary>
    void UpdateNavMeshMovement()
    {
        // Halts the agent but leaves isMoving as it is, so the check below restarts the agent once
        // path requests are allowed again.
        if (OverworldManager.BlockPathRequests)
        {
            navAgent.isStopped = true;
            if (animator != null)
                animator.SetBool("isWalking", false);
            return;
        }

        if (!navAgent.isOnNavMesh)
        {
            if (NavMesh.SamplePosition(transform.position, out var hit, 2f, NavMesh.AllAreas))
                navAgent.Warp(hit.position);
            else
                return;
        }

        if (isMoving && navAgent.isStopped)
            navAgent.isStopped = false;

        if (!navAgent.pathPending)
        {
            if (navAgent.remainingDistance <= navAgent.stoppingDistance + 0.05f)
            {
                if (isMoving)
                    OnNavDestinationReached();
            }
            else
            {
                isMoving = true;

                Vector2 desiredVelocity = navAgent.velocity;
                // Skips speeds under 0.01. A zero vector would otherwise map to Down in
                // UpdateSpriteFromMoveDir and make the facing flicker.
                if (desiredVelocity.sqrMagnitude > 0.0001f)
                {
                    moveDir = desiredVelocity.normalized;
                    UpdateSpriteFromMoveDir(moveDir);
                }

                if (animator != null)
                    animator.SetBool("isWalking", true);
            }
        }

        // Needed here because Update returns before its own idle-facing call in the agent modes.
        if (!isMoving)
            UpdateStoppedFacing(Time.deltaTime);
    }

    /// <summary>
    /// Stop movement and switch to NoMovement, which disables the NavMeshAgent.
    /// After this, the NPC will no longer move until SetTargetPosition re-enables it.
    /// </summary>
    void StopMovement()
    {
        isMoving = false;
        waitingAtWaypoint = false;
        waypointHoldTimer = 0f;

        // Only calls ResetPath when the agent is on a NavMesh, warping it there first if a point
        // within 2 units exists.
        if (movementType == MovementType.NavMeshAgent ||
            movementType == MovementType.WayPointLoop)
        {
            if (navAgent != null && navAgent.enabled)
            {
                if (!navAgent.isOnNavMesh)
                {
                    if (NavMesh.SamplePosition(transform.position, out var hit, 2f, NavMesh.AllAreas))
                        navAgent.Warp(hit.position);
                }

                if (navAgent.isOnNavMesh)
                {
                    navAgent.ResetPath();
                    navAgent.isStopped = true;
                }
            }
        }

        if (rb != null)
        {
            rb.linearVelocity = Vector2.zero;
        }

        if (animator != null)
        {
            animator.SetBool("isWalking", false);
        }

        // Must come before ApplyMovementConfig, which reads movementType to decide whether to
        // disable the agent.
        movementType = MovementType.NoMovement;
        ApplyMovementConfig();
        UpdateStoppedFacingImmediate();
    }

    /// <summary>
    /// Forces NavMeshAgent mode, which cancels any waypoint hold and enables the agent;
    /// currentWaypointIndex is kept. If path requests are blocked or no NavMesh point lies within 2
    /// units, no destination is set and isMoving is left unchanged. The initial facing uses the
    /// straight-line direction until the agent's velocity takes over.
    /// </summary>
    public void SetTargetPosition(Vector2 targetPos)
    {
        if (movementType != MovementType.NavMeshAgent)
        {
            movementType = MovementType.NavMeshAgent;
            waitingAtWaypoint = false;
            waypointHoldTimer = 0f;
            ApplyMovementConfig();
        }
        else
        {
            ApplyMovementConfig();
        }

        if (navAgent != null && navAgent.enabled)
        {
            if (!OverworldManager.BlockPathRequests)
            {
                if (!navAgent.isOnNavMesh)
                {
                    if (NavMesh.SamplePosition(transform.position, out var hit, 2f, NavMesh.AllAreas))
                        navAgent.Warp(hit.position);
                    else
                        return;
                }

                // Only x and y come from the target; z stays at the NPC's own depth.
                Vector3 dest = new Vector3(targetPos.x, targetPos.y, transform.position.z);
                navAgent.isStopped = false;
                navAgent.SetDestination(dest);

                targetPosition = targetPos;
                isMoving = true;

                Vector2 pos = rb != null ? rb.position : (Vector2)transform.position;
                Vector2 dir = targetPos - pos;

                // A target closer than about 0.03 units leaves the facing and the walking
                // animation unchanged.
                if (dir.sqrMagnitude > 0.001f)
                {
                    moveDir = dir.normalized;
                    UpdateSpriteFromMoveDir(moveDir);
                    if (animator != null)
                        animator.SetBool("isWalking", true);
                }
            }
        }
    }

    /// <summary>
    /// Mirrors SetTargetPosition but keeps movementType. ApplyMovementConfig re-enables the agent
    /// and reapplies the loop speed before the path request.
    /// </summary>
    void SetLoopDestination(Vector2 targetPos)
    {
        if (navAgent == null)
            return;

        ApplyMovementConfig();

        if (OverworldManager.BlockPathRequests)
            return;

        if (!navAgent.isOnNavMesh)
        {
            if (NavMesh.SamplePosition(transform.position, out var hit, 2f, NavMesh.AllAreas))
                navAgent.Warp(hit.position);
            else
                return;
        }

        Vector3 dest = new Vector3(targetPos.x, targetPos.y, transform.position.z);
        navAgent.isStopped = false;
        navAgent.SetDestination(dest);

        targetPosition = targetPos;
        isMoving = true;

        Vector2 pos = rb != null ? rb.position : (Vector2)transform.position;
        Vector2 dir = targetPos - pos;

        if (dir.sqrMagnitude > 0.001f)
        {
            moveDir = dir.normalized;
            UpdateSpriteFromMoveDir(moveDir);
            if (animator != null)
                animator.SetBool("isWalking", true);
        }
    }

    public void MoveToWaypoint(string waypointName)
    {
        MoveToWaypoint(waypointName, Vector2.zero);
    }

    /// <summary>
    /// Resolves the waypoint by name through OverworldManager and walks to its position plus
    /// offset. Because this goes through SetTargetPosition, any waypoint loop stops.
    /// </summary>
    public void MoveToWaypoint(string waypointName, Vector2 offset)
    {
        OverworldManager overworldManager = Singleton.Instance?.overworldManager;
        if (overworldManager == null) { Debug.LogWarning($"{name}: MoveToWaypoint called but no OverworldManager found."); return; }

        NPCWaypoint waypoint = overworldManager.GetNPCWaypoint(waypointName);
        if (waypoint == null) { Debug.LogWarning($"{name}: No NPCWaypoint named '{waypointName}' found in current overworld scene."); return; }

        SetTargetPosition((Vector2)waypoint.transform.position + offset);
    }

    public void MoveToPlayerCharacter()
    {
        MoveToPlayerCharacter(Vector2.zero);
    }

    /// <summary>
    /// The player's position is read once, so the NPC heads to where the player stood and does not
    /// follow them.
    /// </summary>
    public void MoveToPlayerCharacter(Vector2 offset)
    {
        OverworldCharacter player = Singleton.Instance?.overworldManager?.player;
        if (player == null) { Debug.LogWarning($"{name}: MoveToPlayerCharacter called but no player found."); return; }

        SetTargetPosition((Vector2)player.transform.position + offset);
    }

    /// <summary>
    /// Picks the dominant axis, and ties go to the vertical one. Example: (0.6, -0.8) gives Down,
    /// and (0.7, 0.7) gives Up.
    /// </summary>
    void UpdateSpriteFromMoveDir(Vector2 dir)
    {
        float absX = Mathf.Abs(dir.x);
        float absY = Mathf.Abs(dir.y);

        FacingDirection fd;
        if (absX > absY)
        {
            fd = dir.x > 0 ? FacingDirection.Right : FacingDirection.Left;
        }
        else
        {
            fd = dir.y > 0 ? FacingDirection.Up : FacingDirection.Down;
        }

        SetFacing(fd);
    }

    /// <summary>
    /// Fetches the renderer again if it is missing. Without a character, the sprite is set to null.
    /// </summary>
    void SetFacing(FacingDirection fd)
    {
        currentFacing = fd;

        if (spriteRenderer == null)
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();

        if (spriteRenderer != null)
        {
            spriteRenderer.sprite = GetSpriteForFacing(fd);
        }
    }

    /// <summary>
    /// Any missing directional sprite falls back to character.sprite.
    /// </summary>
    Sprite GetSpriteForFacing(FacingDirection fd)
    {
        if (character == null)
            return null;

        switch (fd)
        {
            case FacingDirection.Up:
                return character.upSprite != null ? character.upSprite : character.sprite;
            case FacingDirection.Down:
                return character.downSprite != null ? character.downSprite : character.sprite;
            case FacingDirection.Left:
                return character.leftSprite != null ? character.leftSprite : character.sprite;
            case FacingDirection.Right:
                return character.rightSprite != null ? character.rightSprite : character.sprite;
            default:
                return character.sprite;
        }
    }

    /// <summary>
    /// Runs once per idle frame. Rotate turns clockwise each period, and RotateRandom picks a
    /// different facing each period. Example: with period 1 at 60 fps, the turn happens after about
    /// 60 frames. Every mode except KeepLast reapplies the sprite each frame.
    /// </summary>
    void UpdateStoppedFacing(float deltaTime)
    {
        switch (stoppedFacingMode)
        {
            case StoppedFacingMode.SingleDirection:
                SetFacing(singleDirection);
                idleFacingTimer = 0f;
                break;

            case StoppedFacingMode.Rotate:
            case StoppedFacingMode.RotateRandom:
                {
                    float period = stoppedFacingMode == StoppedFacingMode.Rotate ?
                        stoppedRotationPeriod : stoppedRotationPeriodRandom;

                    if (period <= 0f)
                        break;

                    idleFacingTimer += deltaTime;

                    if (idleFacingTimer >= period)
                    {
                        idleFacingTimer = 0f;
                        if (stoppedFacingMode == StoppedFacingMode.Rotate)
                        {
                            currentFacing = GetNextFacing(currentFacing);
                        }
                        else
                        {
                            currentFacing = GetRandomFacing(currentFacing);
                        }
                    }

                    SetFacing(currentFacing);
                    break;
                }

            case StoppedFacingMode.FacePlayer:
                FaceTowardsPlayer();
                idleFacingTimer = 0f;
                break;

            case StoppedFacingMode.KeepLast:
                // Intentionally do nothing; keep whatever sprite is currently set.
                break;
        }
    }

    /// <summary>
    /// One-off version used after stopping or on initialisation. It does not advance the rotation
    /// timer.
    /// </summary>
    void UpdateStoppedFacingImmediate()
    {
        switch (stoppedFacingMode)
        {
            case StoppedFacingMode.SingleDirection:
                SetFacing(singleDirection);
                break;

            case StoppedFacingMode.Rotate:
            case StoppedFacingMode.RotateRandom:
                SetFacing(currentFacing);
                break;

            case StoppedFacingMode.FacePlayer:
                FaceTowardsPlayer();
                break;

            case StoppedFacingMode.KeepLast:
                // Do nothing; character.sprite remains as-is until something else calls SetFacing.
                break;
        }
    }

    /// <summary>
    /// Clockwise order: Up, Right, Down, Left.
    /// </summary>
    FacingDirection GetNextFacing(FacingDirection fd)
    {
        switch (fd)
        {
            case FacingDirection.Up:    return FacingDirection.Right;
            case FacingDirection.Right: return FacingDirection.Down;
            case FacingDirection.Down:  return FacingDirection.Left;
            case FacingDirection.Left:  return FacingDirection.Up;
            default:                     return FacingDirection.Down;
        }
    }

    /// <summary>
    /// Random.Range over ints excludes the upper bound, so each roll is one of the four facings.
    /// After 10 rolls that all match the excluded value, that value is returned.
    /// </summary>
    FacingDirection GetRandomFacing(FacingDirection exclude)
    {
        int count = System.Enum.GetValues(typeof(FacingDirection)).Length;
        FacingDirection fd = exclude;
        int safety = 0;

        while (fd == exclude && safety < 10)
        {
            fd = (FacingDirection)Random.Range(0, count);
            safety++;
        }

        return fd;
    }

    /// <summary>
    /// Uses the same dominant-axis rule as UpdateSpriteFromMoveDir. With no player, it falls back
    /// to singleDirection. When the two positions overlap, the current sprite is kept unless none
    /// is set.
    /// </summary>
    void FaceTowardsPlayer()
    {
        OverworldCharacter player = Singleton.Instance?.overworldManager?.player;
        if (player == null)
        {
            SetFacing(singleDirection);
            return;
        }

        Vector2 dir = (Vector2)player.transform.position - (Vector2)transform.position;
        if (dir.sqrMagnitude < 0.0001f)
        {
            if (spriteRenderer == null || spriteRenderer.sprite == null)
                SetFacing(singleDirection);
            return;
        }

        float absX = Mathf.Abs(dir.x);
        float absY = Mathf.Abs(dir.y);

        FacingDirection fd;
        if (absX > absY)
            fd = dir.x > 0 ? FacingDirection.Right : FacingDirection.Left;
        else
            fd = dir.y > 0 ? FacingDirection.Up : FacingDirection.Down;

        SetFacing(fd);
    }

    /// <summary>
    /// For an NPC not spawned from the pool, this does nothing.
    /// </summary>
    public void Kill()
    {
        if (isSpawnedFromPool)
            Singleton.Instance.objectPoolManager.ReturnToPool(thisPooledOjbect, this.gameObject);
    }

    public void OnSpawn()
    {
        isSpawnedFromPool = true;
    }
    
}
