/*
 * Moves a 2D character with a NavMeshAgent and animates its sprite from the equipped skin
 * according to facing. Destinations come from mouse clicks when isPlayer is set, from an NPC being
 * followed, or from other code calling SetTargetPosition; a click can be redirected by an
 * OverworldClickTargetOverride under the pointer. Each frame, Update first honours the global path
 * block and the pause, then hands off-mesh links to a coroutine that moves the agent by hand, and
 * finally derives facing from agent velocity before running simple or bounce animation. Pause
 * handling, link traversal and ForceStop all write agent.isStopped, and _stoppedByPause and
 * _traversingLink record which of them stopped it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

[RequireComponent(typeof(NavMeshAgent))]
public class OverworldCharacter : MonoBehaviour
{
    [Header("Movement")]
    [Tooltip("Movement speed in world units per second")]
    public float speed = 5f;

    [Tooltip("How close to the target before we consider ourselves arrived")]
    public float stoppingDistance = 0.1f;

    /// <summary>
    /// Compared in squared form in Update: with 0.5 the path is re-issued only while the squared
    /// distance to the NPC exceeds 0.25.
    /// </summary>
    [Tooltip("How close to the NPC we try to stay when following.")]
    public float followStopDistance = 0.5f;
    
    /// <summary>
    /// Enables click-to-move in Update and skin loading from the skin manager in Awake;
    /// OverworldCameraZone also treats a collider with this flag as the player.
    /// </summary>
    public bool isPlayer = false;

    [Header("Following NPC")]
    [Tooltip("If true, this character will follow an NPC instead of accepting player input.")]
    public bool isFollowingNPC = false;

    [Tooltip("NPC this character should follow when isFollowingNPC is true.")]
    public OverworldNPC npcToFollow;

    [Header("Direction Sprites / Skin")]
    Skin currentSkin;

    [Header("Walk Animation")]
    [Tooltip("Frames per second for overworld walk animation (used when bounce is disabled).")] [SerializeField]
    private float walkAnimationFPS = 8f;

    [Header("Walk Bounce Animation")]
    [Tooltip("If true, walking uses a bounce animation and ties frame changes to bounce cycles.")]
    public bool useWalkBounceAnimation = false;

    [Tooltip("Transform that should visually bounce. Defaults to the SpriteRenderer's transform if not set.")]
    public Transform bounceTransform;

    [Tooltip("How many bounces per second while walking.")] [Min(0.1f)]
    public float bouncesPerSecond = 2f;

    /// <summary>
    /// Both keys of the default curve are at 0, so it gives no lift until the curve is edited.
    /// </summary>
    [Tooltip("Bounce vertical offset over a single bounce cycle (0-1). Curve value is added to the base local Y position.")]
    public AnimationCurve bounceCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 0f);

    /// <summary>
    /// Scales the curve value: a curve value of 0.2 with a multiplier of 2 lifts the sprite 0.4
    /// units.
    /// </summary>
    public float bounceHeightMultiplier = 1f;

    [Tooltip("Optional VFX spawned once per bounce cycle.")] 
    public PooledObjectData bounceVFX;
    /// <summary>
    /// Played at the same point and moment as bounceVFX, and only when bounceVFX is assigned,
    /// because both calls sit inside the same check.
    /// </summary>
    public SFXInfo walkSFX;

    [Tooltip("Where to spawn the VFX each bounce. If null, uses bounceTransform or this transform.")]
    public Transform bounceVFXSpawnTransform;


    [Tooltip("Change walk frame every X bounce cycles.\n1 = once per bounce, 0.5 = twice per bounce, 2 = once every 2 bounces.")]
    [Min(0.1f)]
    public float frameChangeCycles = 1f;

    /// <summary>
    /// Filled from GetComponent in Awake if left unassigned.
    /// </summary>
    [SerializeField] NavMeshAgent agent;

    [SerializeField] SpriteRenderer spriteRenderer;

    [Header("Environment")]
    [Tooltip("Material used when the character is in an outside scene.")]
    public Material outsideMaterial;

    [Tooltip("Material used when the character is in an inside scene.")]
    public Material insideMaterial;

    private enum FacingDirection { Down, Up, Left, Right }
    /// <summary>
    /// Selects which walk and idle sprite sets are used; reset to Down on every skin change.
    /// </summary>
    private FacingDirection _currentFacing = FacingDirection.Down;
    
    /// <summary>
    /// Time carried over toward the next frame in simple mode; the remainder is kept so frame
    /// timing does not drift.
    /// </summary>
    private float _walkAnimTimer = 0f;
    /// <summary>
    /// Frame index shared by both animation modes, always wrapped modulo the current frame array
    /// length.
    /// </summary>
    private int _walkAnimFrame = 0;

    // Bounce animation state
    private float _bounceTime = 0f;
    /// <summary>
    /// Whole bounce cycles already handled, so VFX and SFX fire once per new cycle.
    /// </summary>
    private int _lastBounceCount = 0;
    /// <summary>
    /// Frame-change steps already applied, compared against the step count derived from
    /// totalBounces.
    /// </summary>
    private int _lastFrameChangeIndex = 0;
    /// <summary>
    /// Rest local position; each frame's bounce offset is added to it rather than accumulated, so
    /// the sprite cannot drift.
    /// </summary>
    private Vector3 _bounceBaseLocalPos;
    private bool _bounceBasePosInitialized = false;

    [Header("Off-Mesh Link Traversal")]
    [Tooltip("Use custom traversal so we can control link speed (recommended).")]
    public bool customLinkTraversal = true;

    [Tooltip("Units/sec to traverse NavMeshLinks when custom traversal is on. If <= 0, uses normal movement speed.")]
    public float linkSpeed = 0f;

    /// <summary>
    /// True while TraverseOffMeshLink owns the agent; it stops Update from starting a second
    /// traversal and from releasing isStopped after a pause.
    /// </summary>
    private bool _traversingLink = false;

    /// <summary>
    /// Set only when Update stopped the agent for a pause, so the resume step releases only a stop
    /// that Update itself made.
    /// </summary>
    private bool _stoppedByPause = false;

    private void OnEnable()
    {
        // SkinEquippedEvent is static, so the subscription must be removed in OnDisable to stop a
        // disabled character from reacting.
        SkinManager.SkinEquippedEvent += SkinEquippedListener;
    }
    private void OnDisable()
    {
        SkinManager.SkinEquippedEvent -= SkinEquippedListener;

        // Disabling stops the link coroutine, so its state is released here.
        if (_traversingLink)
        {
            // Releasing the flag and the agent stop lets Update start traversals and resume
            // pathing when the character is enabled again.
            _traversingLink = false;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
                agent.isStopped = false;
        }
    }

    private void Awake()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();

        // Apply configured movement values
        agent.speed = speed;
        // Arrival in Update is judged against agent.stoppingDistance, so this value decides when
        // the path is cleared.
        agent.stoppingDistance = stoppingDistance;

        // 2D setup
        agent.updateRotation = false;
        // Keeps the agent from rotating the transform or aligning it to the NavMesh up axis, so
        // the sprite stays in the XY plane.
        agent.updateUpAxis   = false;

        // If we will handle traversal ourselves, we must disable auto-traversal
        agent.autoTraverseOffMeshLink = !customLinkTraversal;

        // A sprite renderer on a child is accepted.
        if (spriteRenderer == null)
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();

        // Setup bounce transform (defaults to sprite renderer's transform)
        if (bounceTransform == null && spriteRenderer != null)
            bounceTransform = spriteRenderer.transform;

        // If no bounce transform exists yet, HandleBounceWalkAnimation captures the base position
        // later.
        if (bounceTransform != null)
        {
            _bounceBaseLocalPos = bounceTransform.localPosition;
            _bounceBasePosInitialized = true;
        }

        // Expects Singleton.Instance.skinManager to exist whenever a player character wakes.
        if (isPlayer)
            SetSkin(Singleton.Instance.skinManager.currentSkin);
    }


    private bool CanIssuePath()
    {
        if (OverworldManager.BlockPathRequests) return false;

        return agent != null
               && agent.enabled
               && agent.isOnNavMesh;
    }



    /// <summary>
    /// Warp moves the agent without pathing; ResetPath then drops any old destination so the
    /// character does not walk back toward it.
    /// </summary>
    public void TeleportTo(Vector3 worldPos)
    {
        NavMeshAgent agent = GetComponent<NavMeshAgent>();

        if (agent != null && agent.isOnNavMesh)
        {
            agent.Warp(worldPos);

            if (agent.hasPath)
                agent.ResetPath();
        }
        else
        {
            // Fallback if agent isn't valid yet
            transform.position = worldPos;
        }
    }

    /// <summary>
    /// A zero vector stays zero after normalizing and UpdateFacing ignores it, but the idle sprite
    /// is still reapplied and the path cleared, so the character stands still.
    /// </summary>
    public void SetFacing(Vector2 dir)
    {
        UpdateFacing(dir.normalized);
        ApplyIdleSpriteForCurrentFacing();

        if (agent != null && agent.isOnNavMesh)
            agent.ResetPath();
    }
    
    private void SkinEquippedListener(Skin s)
    {
        SetSkin(s);
    }

    public void SetSkin(Skin s)
    {
        // Facing is reset to Down so the new skin shows its down idle sprite; a null skin leaves
        // the renderer's current sprite in place.
        currentSkin = s;
        _currentFacing = FacingDirection.Down;
        ApplyIdleSpriteForCurrentFacing();
    }
    
    public void StartFollowingNPC(OverworldNPC npc)
    {
        // Passing null just clears following without calling ForceStop, so any path already issued
        // keeps running.
        npcToFollow = npc;
        isFollowingNPC = (npc != null);

        if (isFollowingNPC && npcToFollow != null)
        {
            // Issues one path at once; Update then keeps re-issuing it while the NPC is out of
            // range.
            SetTargetPosition(npcToFollow.transform.position);
        }
    }

    public void StopFollowingNPC()
    {
        isFollowingNPC = false;
        npcToFollow = null;

        // ForceStop returns early while path requests are blocked, in which case the agent is not
        // stopped.
        ForceStop();
    }

    private void Update()
    {
        // While path requests are blocked, nothing runs here, including animation, so the sprite
        // freezes on its current frame.
        if (OverworldManager.BlockPathRequests) return;
        bool isPaused = PauseManager.IsPaused();
        bool isMoving = false;

        // Hard-pause this character update
        if (isPaused && !isFollowingNPC)
        {
            // Followers skip this pause block and keep walking during a pause.
            if (agent != null && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                _stoppedByPause = true;
            }

            HandleWalkAnimation(false);
            return;
        }

        // A disabled or missing agent shows the idle frame.
        if (agent == null || !agent.enabled)
        {
            HandleWalkAnimation(false);
            return;
        }

        // Resume movement that was halted by the pause.
        if (_stoppedByPause && !isPaused)
        {
            // When a link traversal is running, the coroutine releases isStopped itself at the end
            // of the link.
            _stoppedByPause = false;
            if (agent.isOnNavMesh && !_traversingLink)
                agent.isStopped = false;
        }
        // Paused characters that reach this point are always NPC followers, since the others
        // returned earlier; they wait on the link without starting the coroutine.
        if (customLinkTraversal && agent.isOnOffMeshLink && !_traversingLink)
        {
            if (!isPaused)
                StartCoroutine(TraverseOffMeshLink());

            HandleWalkAnimation(true);
            return;
        }

        // Player input -> move to mouse via NavMesh
        if (isPlayer && !isFollowingNPC)
        {
            PlayerInputManager input = Singleton.Instance.playerInputManager;

            if (input.fireDown)
            {
                // Clicks on UI never become destinations.
                if (UIBlocker.IsPointerOverUI()) return;
                if (PauseManager.IsPaused()) return;

                Vector2 clickPos = input.mousePosWorldSpace;

                // A clicked override's destination takes priority over the raw click point.
                Vector3? dest = TryGetOverrideDestination(clickPos);
                if (dest.HasValue) SetTargetPosition(dest.Value);
                else               SetTargetPosition(clickPos);
            }
        }


        // NPC follow logic
        if (isFollowingNPC && npcToFollow != null)
        {
            // Example: with followStopDistance 0.5, an NPC 0.6 away gives 0.36 > 0.25, so the path
            // is re-issued that frame.
            Vector2 npcPos    = (Vector2)npcToFollow.transform.position;
            Vector2 playerPos = (Vector2)transform.position;
            Vector2 diff      = npcPos - playerPos;

            float stopDistSqr = followStopDistance * followStopDistance;
            if (diff.sqrMagnitude > stopDistSqr)
            {
                SetTargetPosition(npcPos);
            }
        }

        // Stop / reset path when arrived
        if (!agent.pathPending)
        {
            // Clearing the path on arrival also stops HandleWalkAnimation from treating hasPath as
            // movement.
            if (agent.remainingDistance <= agent.stoppingDistance)
            {
                if (agent.hasPath)
                    agent.ResetPath();

                isMoving = false;
            }
            else
            {
                Vector2 dir = (Vector2)agent.velocity;
                // A squared velocity of 0.0001 equals a speed of 0.01 units per second; slower
                // movement counts as idle and keeps the current facing.
                if (dir.sqrMagnitude > 0.0001f)
                {
                    dir.Normalize();
                    UpdateFacing(dir);
                    isMoving = true;
                }
                else
                {
                    isMoving = false;
                }
            }
        }

        // The agent is stopped during a link, so its velocity no longer signals movement; the walk
        // animation is forced on instead.
        if (_traversingLink)
        {
            if (!isPaused)
                isMoving = true;
        }

        HandleWalkAnimation(isMoving);
    }



    /// <summary>
    /// Collects every collider at the click point. For each one, the nearest override in its parent
    /// chain is taken, and the override whose own transform is closest to the click wins. Disabled
    /// overrides and overrides without a target are skipped; the result is null when none qualify.
    /// </summary>
    private Vector3? TryGetOverrideDestination(Vector2 clickPos)
    {
        // Find ALL colliders under the click (use this if the clickable object has a useful collider setup)
        var hits = Physics2D.OverlapPointAll(clickPos);
        if (hits == null || hits.Length == 0) 
            return null;

        OverworldClickTargetOverride best = null;
        float bestDistSqr = float.MaxValue;

        for (int i = 0; i < hits.Length; i++)
        {
            if (hits[i] == null) continue;

            var ov = hits[i].GetComponentInParent<OverworldClickTargetOverride>();
            if (ov == null || !ov.enabled || ov.target == null) 
                continue;

            float d2 = ((Vector2)ov.transform.position - clickPos).sqrMagnitude;
            if (d2 < bestDistSqr)
            {
                bestDistSqr = d2;
                best = ov;
            }
        }

        if (best == null) 
            return null;

        // Passes this character's position so GetDestination keeps its Z.
        return best.GetDestination(transform.position);
    }

    public void ForceStop()
    {
        if (OverworldManager.BlockPathRequests) return;

        if (agent == null || !agent.enabled)
            return;

        // If the agent isn't on NavMesh, fix that first.
        if (!agent.isOnNavMesh)
        {
            // Tries to snap back onto the NavMesh within 2 units; if that fails, the agent is not
            // stopped at all.
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 2f, NavMesh.AllAreas))
            {
                agent.Warp(hit.position);
            }
        }

        if (agent.isOnNavMesh)
        {
            agent.ResetPath();
            // The stop persists until SetTargetPosition clears it; Update's pause-resume step does
            // not clear it.
            agent.isStopped = true;
        }
    }


    public void SetTargetPosition(Vector2 pos)
    {
        // The Vector2 overload takes its Z from the character's current position.
        SetTargetPosition(new Vector3(pos.x, pos.y, transform.position.z));
    }
    
    public void SetTargetPosition(Vector3 pos)
    {
        // Silently ignored while blocked or while the agent is disabled.
        if (OverworldManager.BlockPathRequests) return;

        if (agent == null || !agent.enabled)
            return;

        // If not on NavMesh, do not allow pathing (prevents fallback)
        if (!agent.isOnNavMesh)
        {
            // Try warping onto the NavMesh first
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 2f, NavMesh.AllAreas)) 
                agent.Warp(hit.position);
            else                                                                                     
                return;
        }

        // Z is always replaced with the character's own Z, even for Vector3 input.
        Vector3 fixedPos = new Vector3(pos.x, pos.y, transform.position.z);

        if (agent.isOnNavMesh)
            agent.SetDestination(fixedPos);

        // Clears any stop left by ForceStop, so a new destination always starts movement.
        agent.isStopped = false;
    }


    /// <summary>
    /// Picks the dominant axis and breaks ties toward vertical: (0.7, 0.7) gives Up and (-0.8, 0.3)
    /// gives Left. Animation and bounce state reset only when the facing actually changes, so a
    /// turn restarts the walk cycle.
    /// </summary>
    private void UpdateFacing(Vector2 dir)
    {
        if (dir == Vector2.zero)
            return;

        float absX = Mathf.Abs(dir.x);
        float absY = Mathf.Abs(dir.y);

        FacingDirection newFacing;

        if (absX > absY)
        {
            // Horizontal dominant
            newFacing = dir.x > 0 ? FacingDirection.Right : FacingDirection.Left;
        }
        else
        {
            // Vertical dominant
            newFacing = dir.y > 0 ? FacingDirection.Up : FacingDirection.Down;
        }

        if (newFacing != _currentFacing)
        {
            _currentFacing = newFacing;

            // Reset walk animation state
            _walkAnimTimer = 0f;
            _walkAnimFrame = 0;

            // Reset bounce state
            _bounceTime = 0f;
            _lastBounceCount = 0;
            _lastFrameChangeIndex = 0;
            if (bounceTransform != null && _bounceBasePosInitialized)
                bounceTransform.localPosition = _bounceBaseLocalPos;
        }
    }

    /// <summary>
    /// Returns the agent destination as a Vector2, so its Z is dropped.
    /// </summary>
    public Vector2 GetTargetPosition()
    {
        // The agent holds the current destination, so we can just return that.
        return agent.destination;
    }

    /// <summary>
    /// Moves the agent by hand from its current position to the link end at linkSpeed, or at speed
    /// if linkSpeed is not positive. Example: a distance of 3 at speed 5 gives a 0.6 s traversal.
    /// Paused frames do not advance progress. The link is completed and the agent released at the
    /// end.
    /// </summary>
    private IEnumerator TraverseOffMeshLink()
    {
        _traversingLink = true;

        OffMeshLinkData link = agent.currentOffMeshLinkData;

        float z = transform.position.z;

        Vector3 linkStart = link.startPos;
        Vector3 linkEnd   = link.endPos;

        linkStart.z = z;
        linkEnd.z = z;

        Vector3 startPos = transform.position;
        startPos.z = z;

        Vector3 diff = (linkEnd - startPos);
        float dist = diff.magnitude;

        if (dist < 0.001f)
        {
            agent.CompleteOffMeshLink();
            _traversingLink = false;
            yield break;
        }

        float moveSpeed = speed;
        float traverseSpeed = (customLinkTraversal && linkSpeed > 0f) ? linkSpeed : moveSpeed;
        // The 0.01 floor keeps the duration finite when both speeds are zero.
        traverseSpeed = Mathf.Max(0.01f, traverseSpeed);

        float duration = dist / traverseSpeed;
        float t = 0f;

        // Hard take over movement
        agent.isStopped = true;

        // Face direction once
        Vector2 dir = new Vector2(diff.x, diff.y).normalized;
        if (dir.sqrMagnitude > 0.0001f)
            UpdateFacing(dir);

        // Each target point is interpolated from the fixed start, and Move takes the difference
        // from the actual position, so any correction Move makes does not accumulate as error.
        while (t < 1f)
        {
            if (PauseManager.IsPaused())
            {
                yield return null;
                continue;
            }

            float delta = Time.deltaTime / Mathf.Max(0.0001f, duration);
            t = Mathf.Clamp01(t + delta);

            Vector3 targetPos = Vector3.Lerp(startPos, linkEnd, t);

            Vector3 move = (targetPos - transform.position);

            // This respects NavMesh edges/walls better than transform.position
            agent.Move(move);

            HandleWalkAnimation(true);
            yield return null;
        }

        // Snap to exact end in 2D (still respecting constraints)
        Vector3 finalMove = (linkEnd - transform.position);
        // The final step closes any gap that Move left before the link is completed.
        if (finalMove.sqrMagnitude > 0.000001f)
            agent.Move(finalMove);

        agent.isStopped = false;
        agent.CompleteOffMeshLink();

        _traversingLink = false;
    }
    
    /// <summary>
    /// Treats an existing path as movement unless paused. hasFrames requires both a skin and a
    /// non-empty frame array for the current facing.
    /// </summary>
    private void HandleWalkAnimation(bool isMoving)
    {
        if (spriteRenderer == null)
            return;

        // Treat "has path" as movement so we don't flicker walk/idle while the agent is recalculating.
        bool moving = isMoving;
        if (!moving && !PauseManager.IsPaused()
            && agent != null
            && agent.enabled
            && agent.isOnNavMesh
            && agent.hasPath)
        {
            moving = true;
        }

        // Get current walk sprites for this facing
        Sprite[] frames = GetWalkSpritesForFacing();
        bool hasFrames = (currentSkin != null && frames != null && frames.Length > 0);

        if (useWalkBounceAnimation)
        {
            HandleBounceWalkAnimation(moving, frames, hasFrames);
        }
        else
        {
            HandleSimpleWalkAnimation(moving, frames, hasFrames);
        }
    }


    /// <summary>
    /// Keeps the bounce transform at its base position and cycles frames by elapsed time. Example:
    /// 8 FPS gives 0.125 s per frame, and a 0.3 s delta advances two frames with 0.05 s left over.
    /// When idle or without frames, it shows the idle sprite and resets the timer.
    /// </summary>
    private void HandleSimpleWalkAnimation(bool isMoving, Sprite[] frames, bool hasFrames)
    {
        // Keep bounce transform at base position (if someone sets it up but disables bounce)
        if (bounceTransform != null && _bounceBasePosInitialized)
            bounceTransform.localPosition = _bounceBaseLocalPos;

        // If moving and we have walk frames, animate them like normal
        if (isMoving && hasFrames)
        {
            float fps = Mathf.Max(1f, walkAnimationFPS);
            float frameDuration = 1f / fps;

            _walkAnimTimer += Time.deltaTime;
            while (_walkAnimTimer >= frameDuration)
            {
                _walkAnimTimer -= frameDuration;
                _walkAnimFrame = (_walkAnimFrame + 1) % frames.Length;
            }

            // The clamp keeps the index valid when the frame array is shorter than the one the
            // index was advanced on, for example after a skin change.
            int index = Mathf.Clamp(_walkAnimFrame, 0, frames.Length - 1);
            spriteRenderer.sprite = frames[index];
        }
        else
        {
            // Idle / fallback frame logic
            ApplyIdleSpriteForCurrentFacing();

            _walkAnimTimer = 0f;
            _walkAnimFrame = 0;
        }
    }

    /// <summary>
    /// Derives everything from the accumulated bounce time. Example: 2 bounces per second after 1.3
    /// s gives totalBounces 2.6, bounceCount 2 and a curve position of 0.6. With frameChangeCycles
    /// 1, the frame-change index becomes 2, so the frame advances by the difference from the last
    /// index.
    /// </summary>
    private void HandleBounceWalkAnimation(bool isMoving, Sprite[] frames, bool hasFrames)
    {
        // Ensure bounce base + transform is valid even if skin loads after Awake.
        if (bounceTransform == null && spriteRenderer != null)
            bounceTransform = spriteRenderer.transform;

        if (bounceTransform != null && !_bounceBasePosInitialized)
        {
            _bounceBaseLocalPos = bounceTransform.localPosition;
            _bounceBasePosInitialized = true;
        }

        // Stopping resets the bounce phase, so the next walk starts a fresh cycle.
        if (!isMoving)
        {
            // Reset position and show idle frame
            if (bounceTransform != null && _bounceBasePosInitialized)
                bounceTransform.localPosition = _bounceBaseLocalPos;

            ApplyIdleSpriteForCurrentFacing();

            // Reset all animation state
            _walkAnimFrame = 0;
            _bounceTime = 0f;
            _lastBounceCount = 0;
            _lastFrameChangeIndex = 0;
            return;
        }

        float bounces = Mathf.Max(0.1f, bouncesPerSecond);
        _bounceTime += Time.deltaTime;

        float totalBounces = _bounceTime * bounces;
        int bounceCount = Mathf.FloorToInt(totalBounces);
        float bounceT = totalBounces - Mathf.Floor(totalBounces);

        // Apply vertical bounce
        float yOffset = (bounceCurve != null)
            ? bounceCurve.Evaluate(bounceT) * bounceHeightMultiplier
            : 0f;
        if (bounceTransform != null && _bounceBasePosInitialized)
        {
            Vector3 p = _bounceBaseLocalPos;
            p.y += yOffset;
            bounceTransform.localPosition = p;
        }

        // Trigger VFX on new bounce
        if (bounceVFX != null && bounceCount > _lastBounceCount)
        {
            Vector3 spawnPos = (bounceVFXSpawnTransform != null)
                ? bounceVFXSpawnTransform.position
                : (bounceTransform != null ? bounceTransform.position : transform.position);

           
            bounceVFX.Spawn(spawnPos, Quaternion.identity);
            walkSFX.Play(spawnPos);
        }

        _lastBounceCount = bounceCount;

        if (hasFrames && frames != null && frames.Length > 0)
        {
            float cycles = Mathf.Max(0.1f, frameChangeCycles);
            int allowedFrameChangeIndex = Mathf.FloorToInt(totalBounces / cycles);

            if (allowedFrameChangeIndex > _lastFrameChangeIndex)
            {
                // Several steps may be applied at once after a long frame, so the frame stays in
                // step with the bounce count.
                int framesToAdvance = allowedFrameChangeIndex - _lastFrameChangeIndex;
                for (int i = 0; i < framesToAdvance; i++)
                {
                    _walkAnimFrame = (_walkAnimFrame + 1) % frames.Length;
                }
                _lastFrameChangeIndex = allowedFrameChangeIndex;
            }

            int frameIndex = Mathf.Clamp(_walkAnimFrame, 0, frames.Length - 1);
            spriteRenderer.sprite = frames[frameIndex];
        }
        else
        {
            ApplyIdleSpriteForCurrentFacing();
        }
    }


    /// <summary>
    /// Returns null when no skin is set, which makes hasFrames false.
    /// </summary>
    private Sprite[] GetWalkSpritesForFacing()
    {
        if (currentSkin == null)
            return null;

        switch (_currentFacing)
        {
            case FacingDirection.Down:
                return currentSkin.walkDownSprites;
            case FacingDirection.Up:
                return currentSkin.walkUpSprites;
            case FacingDirection.Left:
                return currentSkin.walkLeftSprites;
            case FacingDirection.Right:
                return currentSkin.walkRightSprites;
            default:
                return null;
        }
    }

    /// <summary>
    /// Fallback order: the directional idle sprite, then the skin's dialogue sprite, then the
    /// renderer's current sprite.
    /// </summary>
    private Sprite GetIdleSpriteForFacing(FacingDirection facing)
    {
        if (currentSkin == null)
            return spriteRenderer != null ? spriteRenderer.sprite : null;

        Sprite directional = null;

        switch (facing)
        {
            case FacingDirection.Down:
                directional = currentSkin.downSprite;
                break;
            case FacingDirection.Up:
                directional = currentSkin.upSprite;
                break;
            case FacingDirection.Left:
                directional = currentSkin.leftSprite;
                break;
            case FacingDirection.Right:
                directional = currentSkin.rightSprite;
                break;
        }

        // Prefer correct directional sprite
        if (directional != null)
            return directional;

        // Fallback to dialogueSprite
        if (currentSkin.dialogueSprite != null)
            return currentSkin.dialogueSprite;

        // Last fallback: whatever is currently on the renderer
        return spriteRenderer != null ? spriteRenderer.sprite : null;
    }
    
    private void ApplyIdleSpriteForCurrentFacing()
    {
        if (spriteRenderer == null)
            return;

        Sprite idle = GetIdleSpriteForFacing(_currentFacing);
        // When no sprite is found, the renderer is left unchanged.
        if (idle != null)
            spriteRenderer.sprite = idle;
    }

    /// <summary>
    /// Applies the correct sharedMaterial based on the environment the character is in.
    /// </summary>
    /// <param name="isInside">True for inside scenes, false for outside scenes.</param>
    public void ApplyEnvironmentMaterial(bool isInside)
    {
        if (spriteRenderer == null)
            return;

        Material target = isInside ? insideMaterial : outsideMaterial;

        if (target != null)
        {
            // Assigns the shared material asset itself rather than a per-renderer instance; a null
            // material for the chosen environment leaves the current material.
            spriteRenderer.sharedMaterial = target;
        }
    }
}
