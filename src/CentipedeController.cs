/*
 * Spawns a pooled centipede and runs it around a rectangle each frame. The head is steered by
 * scoring a fan of sampled directions, using how far each can go before a Cabbage collider plus
 * how closely it follows the current heading, and its turning is limited to a set rate. The head
 * drops breadcrumb points into a trail, and each segment eases toward the trail point at its own
 * spacing behind the head. Update watches the segments, and when the count of active segments
 * drops from above zero to zero it hides the head, plays effects and swaps each active cabbage for
 * another pooled prefab. SpawnOrRespawn and DespawnAll share the trail, segment list and state
 * flags. The game state machine's pre-board-populate event also calls DespawnAll.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CentipedeController : MonoBehaviour
{
    [Header("Build")]
    [Min(1)] public int segmentCount = 10;
    /// <summary>
    /// Segment i aims for the trail point (i + 1) * segmentSpacing behind the head, so with 0.35
    /// the first segment sits 0.35 back and the tenth sits 3.5 back.
    /// </summary>
    [Min(0.05f)] public float segmentSpacing = 0.35f;

    [Header("Prefabs (Pooled)")]
    public PooledObjectData headPrefab;
    public PooledObjectData segmentPrefab;

    [Header("Movement")]
    [Min(0.01f)] public float headSpeed = 2.75f;
    /// <summary>
    /// Caps how fast the heading can rotate, in degrees per second. At 360 and 60 fps the heading
    /// turns at most 6 degrees per frame.
    /// </summary>
    [Min(1f)] public float turnRateDeg = 360f;

    [Header("Snaking / Steering")]
    [Min(0.25f)] public float lookAhead = 2.5f;
    /// <summary>
    /// OnValidate forces this to an odd number, so the middle sample points straight along the
    /// current heading.
    /// </summary>
    [Range(3, 31)] public int steeringSamples = 13;
    [Range(10, 180)] public float sampleConeDeg = 130f;
    /// <summary>
    /// Radius of each probe circle. PickSpawnPosition uses 1.5 times this value as its clearance
    /// radius.
    /// </summary>
    [Min(0.01f)] public float agentRadius = 0.25f;
    [Min(0.05f)] public float clearanceStep = 0.25f;
    /// <summary>
    /// Added to a sample's score times the clamped dot product with the current heading. A straight
    /// ray with 2.0 free scores 2.65, which beats a 90-degree ray with 2.4 free.
    /// </summary>
    [Min(0f)] public float forwardBias = 0.65f;
    [Range(0f, 1f)] public float wanderInfluence = 0.35f;
    /// <summary>
    /// The Perlin offset spans plus or minus this many degrees. It is then scaled by
    /// wanderInfluence, so 35 and 0.35 give at most about 12.25 degrees.
    /// </summary>
    [Range(0f, 90f)] public float wanderJitterDeg = 35f;

    [Header("Obstacle Query")]
    public LayerMask obstacleMask = ~0;

    [Header("Bounds")]
    public bool useManualBounds = false;
    public Vector2 manualCenter = Vector2.zero;
    public Vector2 manualSize = new(8f, 6f);

    public Vector2 autoBoundsPadding = new(0.5f, 0.5f);
    /// <summary>
    /// Update and SpawnOrRespawn recompute this every time, so edits made in the Inspector at
    /// runtime are overwritten.
    /// </summary>
    public Rect currentBounds;

    [Header("Orientation")]
    [Tooltip("Rotate head to velocity + this offset (e.g., -90 if sprite up = +Y).")]
    public float headRotationOffset = -90f;
    public float segmentRotationOffset = -90f;

    [Header("On All Segments Deactivated")]
    public PooledObjectData headSplodeVFX;
    public SFXInfo allSegmentsClearedSFX;
    public UnityEngine.Localization.LocalizedString allSegmentsClearedNotification;
    [Tooltip("What to convert every active cabbage into.")]
    public PooledObjectData convertToCabbage;

    [Header("Lifecycle")]
    public bool spawnOnEnable = true;
    public bool returnToPoolOnDisable = true;
    [Tooltip("Prevents instant merges on freshly spawned cabbages.")]
    [Min(0f)] public float newCabbageColliderDisableTime = 0.05f;

    public bool drawDebug = true;
    public bool drawSteerRays = false;

    // Runtime
    Transform _head;
    readonly List<Transform> _segments = new();
    /// <summary>
    /// The oldest point is at index 0 and new head positions are appended at the end.
    /// GetPointAtDistanceBack walks it from the end backward.
    /// </summary>
    readonly List<Vector3> _trail = new(); // points in world space
    Vector3 _lastTrailPos;
    /// <summary>
    /// Trail length that the segments need. TrimTrailIfNeeded keeps a little more than this.
    /// </summary>
    float _maxNeededTrailLength;
    GameStateMachine _gsm;
    ObjectPoolManager _pool;
    /// <summary>
    /// Holds -1 right after a spawn, meaning no count has been taken yet, so the first frame cannot
    /// look like a drop to zero.
    /// </summary>
    int _lastAliveSegments = -1;

    public Vector2 currentHeading;

    /// <summary>
    /// Used as the Perlin x coordinate. It is randomized per enable, so separate centipedes wander
    /// on different noise rows.
    /// </summary>
    float _noiseSeed;
    bool _conversionTriggered;
    bool _isShuttingDown;

    void OnEnable()
    {
        _gsm = GameSingleton.Instance?.gameStateMachine;
        _pool = GameSingleton.Instance?.objectPoolManager;
        _noiseSeed = Random.value * 1000f;

        // Runs before the flag resets below.
        if (spawnOnEnable) SpawnOrRespawn();

        // reset
        _conversionTriggered = false;
        _isShuttingDown = false;

        // This is a static event, so each OnEnable subscription needs the matching unsubscribe in
        // OnDisable.
        GameStateMachine.PreBoardPopulateAction += HandlePreBoardPopulate;
    }

    void OnDisable()
    {
        GameStateMachine.PreBoardPopulateAction -= HandlePreBoardPopulate;
        if (returnToPoolOnDisable) DespawnAll();
    }


    /// <summary>
    /// One buffer shared by every instance for all overlap queries. Overlaps beyond 48 per query
    /// are not seen.
    /// </summary>
    static readonly Collider2D[] _hits = new Collider2D[48];

    void Update()
    {
        if (_head == null) return;
        // While paused, the head, trail and segments freeze, and the all-cleared check does not
        // run.
        if (Singleton.Instance?.pauseManager?.isPaused == true) return;
        currentBounds = ComputeRoamBounds();

        // Init heading
        if (currentHeading.sqrMagnitude < 1e-4f) currentHeading = Vector2.right;

        Vector2 pos = _head.position;
        float bestFree;
        Vector2 chosen = ChooseBestDirection(pos, currentHeading, out bestFree);

        // Turn smoothing (rotate current heading toward chosen)
        float maxRad = turnRateDeg * Mathf.Deg2Rad * Time.deltaTime;
        currentHeading = RotateTowards(currentHeading, chosen, maxRad);

        // Move
        var next = pos + (currentHeading.normalized * headSpeed * Time.deltaTime);

        // Clamp to bounds
        next.x = Mathf.Clamp(next.x, currentBounds.xMin, currentBounds.xMax);
        next.y = Mathf.Clamp(next.y, currentBounds.yMin, currentBounds.yMax);

        // Velocity comes from the clamped step. When pressed against an edge it can be near zero,
        // and the head then keeps its last rotation.
        Vector2 velocity = (next - pos) / Mathf.Max(Time.deltaTime, 0.0001f);
        if (velocity.sqrMagnitude > 1e-6f)
        {
            float angle = Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg + headRotationOffset;
            _head.rotation = Quaternion.Euler(0, 0, angle);
        }

        _head.position = next;

        // Trail: add if we've moved enough
        if (_trail.Count == 0 || Vector3.Distance(_lastTrailPos, _head.position) > 0.05f)
        {
            _trail.Add(_head.position);
            _lastTrailPos = _head.position;
            TrimTrailIfNeeded();
        }

        // Segments follow trail
        for (int i = 0; i < _segments.Count; i++)
        {
            float targetDist = (i + 1) * segmentSpacing;
            Vector3 targetPoint = GetPointAtDistanceBack(targetDist);

            var seg = _segments[i];
            // Exponential smoothing: frame-rate independent, unconditional stability
            const float followSmooth = 10f; // higher = snappier
            // This is the per-frame blend fraction. At 60 fps it is 1 - e^(-10/60), about 0.154,
            // so a segment closes roughly 15% of its gap each frame.
            float follow = 1f - Mathf.Exp(-followSmooth * Time.deltaTime);
            seg.position = Vector3.Lerp(seg.position, targetPoint, follow);
            // The segment faces a trail point 0.1 units closer to the head than its own target,
            // which is never closer than 0.01 back.
            Vector2 dir = (GetPointAtDistanceBack(Mathf.Max(0.01f, targetDist - 0.1f)) - seg.position);
            if (dir.sqrMagnitude > 1e-4f)
            {
                float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + segmentRotationOffset;
                seg.rotation = Quaternion.Euler(0, 0, angle);
            }
        }

        // Detect when all segments are now inactive
        if (!_isShuttingDown && !_conversionTriggered)
        {
            int aliveCount = 0;
            for (int i = 0; i < _segments.Count; i++)
            {
                var s = _segments[i];
                // Segments that are destroyed or deactivated elsewhere both count as no longer
                // alive.
                if (s && s.gameObject.activeInHierarchy) aliveCount++;
            }

            // Trigger on the transition from >0 to 0 alive
            if (_lastAliveSegments == -1)
            {
                // initialize on first frame after spawn
                _lastAliveSegments = aliveCount;
            }
            // Fires only on a change from a positive count to zero. Staying at zero, or spawning
            // with no segments, does not fire it.
            if (aliveCount == 0 && _lastAliveSegments > 0)
            {
                OnAllSegmentsDeactivated();
            }
            _lastAliveSegments = aliveCount;
        }
    }
    public void SpawnOrRespawn()
    {
        // All three flags are reset so the detection in Update re-initializes. DespawnAll then
        // sets _isShuttingDown back to true.
        _conversionTriggered = false;
        _isShuttingDown = false;
        _lastAliveSegments = -1;
        // Clear existing
        DespawnAll();

        // Resolve references if not yet available
        if (_pool == null) _pool = GameSingleton.Instance?.objectPoolManager;

        // If this returns early, the previous centipede has already been despawned and nothing
        // replaces it.
        if (_pool == null || headPrefab == null || segmentPrefab == null)
        {
            Debug.LogWarning("CentipedeController: Missing pool or prefabs.");
            return;
        }

        // Bounds are computed before the spawn point is chosen, because PickSpawnPosition reads
        // currentBounds.
        currentBounds = ComputeRoamBounds();

        // Spawn head
        var spawnPos = PickSpawnPosition();
        var sposition = (Vector3)spawnPos;
        var headGo = _pool.Spawn(headPrefab, sposition, Quaternion.identity);
        _head = headGo ? headGo.transform : null;

        // Random fresh heading on spawn
        currentHeading = UnityEngine.Random.insideUnitCircle.normalized;
        // insideUnitCircle can return a vector too short to normalize. Vector2.right is the
        // fallback.
        if (currentHeading.sqrMagnitude < 1e-4f) currentHeading = Vector2.right;

        // Spawn segments
        _segments.Clear();
        for (int i = 0; i < segmentCount; i++)
        {
            var segGo = _pool.Spawn(segmentPrefab, sposition, Quaternion.identity);
            // A failed spawn is skipped, so _segments can end up shorter than segmentCount.
            if (segGo) _segments.Add(segGo.transform);
        }

        // Initialize trail behind spawn
        _trail.Clear();
        _lastTrailPos = sposition;
        _trail.Add(sposition);

        // With 10 segments at 0.35 spacing this is 11 * 0.35 + 1 = 4.85.
        _maxNeededTrailLength = (segmentCount + 1) * segmentSpacing + 1.0f;
        var back = -currentHeading.normalized * 0.02f;
        for (float d = 0f; d < _maxNeededTrailLength; d += 0.05f)
        {
            // The loop adds 97 points at offsets 0.02 * d for d = 0 to 4.8, covering about 0.097
            // units behind the spawn point. Any segment target beyond that resolves to _trail[0].
            _trail.Add(sposition + (Vector3)(back * d));
        }
    }

    public void DespawnAll()
    {
        // Set before the pool check, so the all-cleared detection stops even when no pool exists.
        _isShuttingDown = true;
        if (_pool == null) return;

        if (_head != null && headPrefab != null)
            _pool.ReturnToPool(headPrefab, _head.gameObject);

        foreach (var seg in _segments)
            if (seg != null && segmentPrefab != null)
                _pool.ReturnToPool(segmentPrefab, seg.gameObject);

        // References are dropped whether or not they were returned, and Update then exits early
        // until the next spawn.
        _head = null;
        _segments.Clear();
        _trail.Clear();
    }

    private void HandlePreBoardPopulate()
    {
        DespawnAll();
    }
    void OnAllSegmentsDeactivated()
    {
        // Set first, so Update stops counting segments until SpawnOrRespawn clears the flag.
        _conversionTriggered = true;

        if (headSplodeVFX != null)
        {
            headSplodeVFX.Spawn((Vector2)_head.position, default(Quaternion));
        }

        //Deactivate the head
        _head.gameObject.SetActive(false);

        if (allSegmentsClearedSFX != null)
            allSegmentsClearedSFX.Play(_head ? _head.position : transform.position);

        if (!allSegmentsClearedNotification.IsEmpty)
        {
            Singleton.Instance.uiManager.ShowNotification(allSegmentsClearedNotification.GetLocalizedString());
        }

        // Convert all active cabbages
        if (convertToCabbage != null)
        {
            ConvertAllCabbages(convertToCabbage);
        }
        else
        {
            Debug.LogWarning("CentipedeController: convertToCabbage is not assigned.");
        }
    }
    void ConvertAllCabbages(PooledObjectData target)
    {
        // References are resolved again here in case OnEnable ran before GameSingleton was
        // available.
        if (_gsm == null) _gsm = GameSingleton.Instance?.gameStateMachine;
        if (_pool == null) _pool = GameSingleton.Instance?.objectPoolManager;

        if (_pool == null)
        {
            Debug.LogWarning("CentipedeController: ObjectPoolManager missing; cannot convert cabbages.");
            return;
        }

        // Snapshot array to avoid modifications while iterating
        List<Cabbage> list = null;
        // The list is copied because the removals and AddActiveCabbage below change the state
        // machine's collection while it is being looped over.
        if (_gsm != null && _gsm.activeCabbages != null && _gsm.activeCabbages.Count > 0)
        {
            list = new List<Cabbage>(_gsm.activeCabbages);
        }
        else
        {
            // When the tracked list is empty or missing, this falls back to a scene search for
            // Cabbage objects that are active.
            list = new List<Cabbage>(Object.FindObjectsByType<Cabbage>(FindObjectsInactive.Exclude, FindObjectsSortMode.None));
        }

        foreach (var c in list)
        {
            if (c == null) continue;
            if (!c.gameObject.activeInHierarchy) continue;

            // Capture transform before returning
            var pos = c.transform.position;
            // Position and rotation are read before FullReset and Remove run, so the replacement
            // takes the cleared cabbage's placement.
            var rot = c.transform.rotation;

            // Reset and remove the cabbage
            c.FullReset();
            c.Remove();

            // Spawn target prefab at same pos/rot
            var newGo = _pool.Spawn(target, pos, rot);
            if (newGo == null) continue;

            // Track new cabbage
            var newCab = newGo.GetComponent<Cabbage>();
            // Registered through GameSingleton directly rather than through _gsm.
            GameSingleton.Instance.gameStateMachine.AddActiveCabbage(newCab);

            // Prevent instant merges on spawn
            if (newCabbageColliderDisableTime > 0f)
            {
                var col = newGo.GetComponent<Collider2D>();
                if (col != null)
                {
                    col.enabled = false;
                    // The coroutine runs on this controller, not on the new cabbage.
                    StartCoroutine(ReenableCollider(col, newCabbageColliderDisableTime));
                }
            }
        }
    }
    IEnumerator ReenableCollider(Collider2D col, float delay)
    {
        yield return new WaitForSeconds(delay);
        if (col != null) col.enabled = true;
    }


    // ------------ Steering ------------

    Vector2 ChooseBestDirection(Vector2 pos, Vector2 currentDir, out float bestFreeDist)
    {
        // Base angle (degrees)
        float baseAngle = Mathf.Atan2(currentDir.y, currentDir.x) * Mathf.Rad2Deg;

        // Perlin-driven small offset
        float wander = (Mathf.PerlinNoise(_noiseSeed, Time.time * 0.45f) - 0.5f) * 2f * wanderJitterDeg;

        // Sample fan angles within cone
        float half = sampleConeDeg * 0.5f;

        // If every sample scores negative infinity, the current heading is kept. In practice the
        // first sample always wins at least once, because every real score beats negative
        // infinity.
        var bestDir = currentDir;
        bestFreeDist = 0f;
        float bestScore = float.NegativeInfinity;

        // The result is never below 3, so the samples == 1 branch below is never taken.
        int samples = Mathf.Max(3, steeringSamples);
        for (int i = 0; i < samples; i++)
        {
            float t = (samples == 1) ? 0.5f : (i / (float)(samples - 1));
            // With 13 samples and a 130-degree cone, the angles step about 10.83 degrees from -65
            // to +65, and index 6 lands on 0.
            float rel = Mathf.Lerp(-half, half, t);
            // add tiny per-sample random
            rel += Random.Range(-2f, 2f);

            // The wander offset is the same for every sample in a frame. Only the random value of
            // plus or minus 2 degrees differs per ray.
            float angleDeg = baseAngle + rel + wander * wanderInfluence;
            float a = angleDeg * Mathf.Deg2Rad;
            Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));

            // Distance to bounds along dir (fast, uniform scoring)
            float distB = DistanceToBounds(pos, dir, currentBounds); // +inf if never hits
            // Rays that leave the rectangle sooner get a shorter free distance, which steers the
            // head away from walls.
            float far = Mathf.Min(lookAhead, distB);

            // Probe obstacles only within min(lookAhead, distToBounds)
            float freeD = ProbeFreeDistance(pos, dir, far, agentRadius, clearanceStep);

            // Forward alignment bonus
            float align = Mathf.Max(0f, Vector2.Dot(currentDir, dir));
            float score = freeD + forwardBias * align;

            // A strict comparison means ties keep the earlier sample, which is the one with the
            // lower relative angle.
            if (score > bestScore)
            {
                bestScore = score;
                bestDir = dir;
                bestFreeDist = freeD;
            }
        }

        // For a sample that won, bestDir is already unit length. Normalizing here also covers a
        // currentDir that is not.
        return bestDir.normalized;
    }

    /// <summary>
    /// Marches outward in steps of size step. On the first Cabbage hit it returns the midpoint of
    /// that step: with step 0.25 and a hit at 0.5, it returns 0.375. With no hit it returns
    /// maxDist, and with maxDist of 0 it returns 0 without probing. The first probe sits one step
    /// out even when maxDist is smaller.
    /// </summary>
    float ProbeFreeDistance(Vector2 pos, Vector2 dir, float maxDist, float radius, float step)
    {
        float acc = 0f;
        while (acc < maxDist)
        {
            acc += step;
            Vector2 test = pos + dir * acc;

            int n = Physics2D.OverlapCircleNonAlloc(test, radius, _hits, obstacleMask);
            for (int i = 0; i < n; i++)
            {
                var c = _hits[i];
                if (c == null) continue;
                if (c.GetComponent<Cabbage>() != null)
                    return acc - (step * 0.5f);
            }
        }
        return maxDist;
    }

    /// <summary>
    /// Gives the ray parameter to the nearer rectangle edge. From (0,0) in a rectangle from -5 to 5
    /// with direction (0.6, 0.8), tx is 8.33 and ty is 6.25, so it returns 6.25.
    /// </summary>
    static float DistanceToBounds(Vector2 pos, Vector2 dir, Rect r)
    {
        float tx = dir.x > 0f
            ? (r.xMax - pos.x) / dir.x
            : (pos.x - r.xMin) / (-dir.x);

        float ty = dir.y > 0f
            ? (r.yMax - pos.y) / dir.y
            : (pos.y - r.yMin) / (-dir.y);

        // A zero direction component divides by zero. The resulting infinity of either sign
        // becomes MaxValue, so the other axis decides.
        if (float.IsInfinity(tx)) tx = float.MaxValue;
        if (float.IsInfinity(ty)) ty = float.MaxValue;

        float min = Mathf.Min(tx, ty);
        // A position outside the rectangle can give a negative distance. Clamping to zero means
        // probing stops immediately.
        return min < 0f ? 0f : min; // should never be negative if pos is in bounds
    }

    static Vector2 RotateTowards(Vector2 from, Vector2 to, float maxRadiansDelta)
    {
        from.Normalize(); to.Normalize();

        // Signed angle so the heading turns the short way, clamped per frame
        float delta = Mathf.Clamp(Mathf.Deg2Rad * Vector2.SignedAngle(from, to), -maxRadiansDelta, maxRadiansDelta);

        // This is the standard 2D rotation of from by delta radians.
        float sin = Mathf.Sin(delta), cos = Mathf.Cos(delta);
        return new Vector2(from.x * cos - from.y * sin,
                        from.x * sin + from.y * cos).normalized;
    }

    // ------------ Bounds & Spawn ------------

    Rect ComputeRoamBounds()
    {
        if (useManualBounds) return RectFromCenterSize(manualCenter, manualSize);

        // Auto bounds are the box around all live bonkable slot positions, grown by
        // autoBoundsPadding on each side.
        if (_gsm != null && _gsm.bonkableSlots != null && _gsm.bonkableSlots.Count > 0)
        {
            float minX = float.PositiveInfinity, minY = float.PositiveInfinity;
            float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;

            for (int i = 0; i < _gsm.bonkableSlots.Count; i++)
            {
                var slot = _gsm.bonkableSlots[i];
                if (!slot) continue;
                var p = slot.transform.position;
                if (p.x < minX) minX = p.x;
                if (p.x > maxX) maxX = p.x;
                if (p.y < minY) minY = p.y;
                if (p.y > maxY) maxY = p.y;
            }

            // Every slot entry was null or destroyed, so the default 10 by 10 box centered on the
            // origin is used.
            if (float.IsInfinity(minX) || float.IsInfinity(minY))
                return new Rect(-5, -5, 10, 10);

            minX -= autoBoundsPadding.x; maxX += autoBoundsPadding.x;
            minY -= autoBoundsPadding.y; maxY += autoBoundsPadding.y;

            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        // Fallback: tiny area near origin
        return new Rect(-5, -5, 10, 10);
    }

    /// <summary>
    /// Tries up to 50 random points inside currentBounds. If none is clear, it returns the center
    /// even when a cabbage sits there.
    /// </summary>
    Vector2 PickSpawnPosition()
    {
        var r = currentBounds;
        for (int tries = 0; tries < 50; tries++)
        {
            var p = new Vector2(Random.Range(r.xMin, r.xMax), Random.Range(r.yMin, r.yMax));
            if (IsClearOfCabbages(p, agentRadius * 1.5f)) return p;
        }
        // fallback
        return r.center;
    }

    /// <summary>
    /// Returns false as soon as any overlapping collider has a Cabbage component. Other masked
    /// colliders do not block.
    /// </summary>
    bool IsClearOfCabbages(Vector2 p, float radius)
    {
        int n = Physics2D.OverlapCircleNonAlloc(p, radius, _hits, obstacleMask);
        for (int i = 0; i < n; i++)
        {
            var c = _hits[i];
            if (c == null) continue;
            if (c.GetComponent<Cabbage>() != null) return false;
        }
        return true;
    }

    // ------------ Trail & Snake ------------

    Vector3 GetPointAtDistanceBack(float distBack)
    {
        // Walk backward along trail
        if (_trail.Count == 0) return _head ? _head.position : transform.position;

        // Starting at the newest point, this adds up segment lengths until the running total
        // reaches distBack, then interpolates inside that segment. With points 0.05 apart and
        // distBack 0.12, it lerps 40% along the third segment back. A distBack longer than the
        // whole trail returns _trail[0].
        float acc = 0f;
        for (int i = _trail.Count - 1; i > 0; i--)
        {
            var a = _trail[i];
            var b = _trail[i - 1];
            float seg = Vector3.Distance(a, b);
            if (acc + seg >= distBack)
            {
                float t = (distBack - acc) / seg;
                return Vector3.Lerp(a, b, t);
            }
            acc += seg;
        }
        // If not enough trail, return oldest known point
        return _trail[0];
    }

    void TrimTrailIfNeeded()
    {
        // With 4.85 needed length and 0.35 spacing, this keeps about 5.55 units of trail.
        float need = _maxNeededTrailLength + (segmentSpacing * 2f);
        float acc = 0f;
        int keepFrom = 0;

        for (int i = _trail.Count - 1; i > 0; i--)
        {
            acc += Vector3.Distance(_trail[i], _trail[i - 1]);
            // The point just past the needed length is kept as the new oldest point. Everything
            // before it is removed.
            if (acc > need) { keepFrom = i - 1; break; }
        }
        // Nothing is removed unless at least two leading points are surplus.
        if (keepFrom > 1)
            _trail.RemoveRange(0, keepFrom);
    }

    // ------------ Debug ------------

    void OnDrawGizmosSelected()
    {
        if (!drawDebug) return;

        // In edit mode the bounds are computed live. During play the rectangle from Update is
        // drawn.
        var b = Application.isPlaying ? currentBounds
            : (useManualBounds ? RectFromCenterSize(manualCenter, manualSize)
                               : ComputeRoamBounds());

        // Bounds box
        Gizmos.color = new Color(0, 1, 1, 0.12f);
        Gizmos.DrawCube(b.center, b.size);
        Gizmos.color = new Color(0, 1, 1, 0.9f);
        Gizmos.DrawWireCube(b.center, b.size);

        // Heading ray
        if (_head)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(_head.position, _head.position + (Vector3)(currentHeading.normalized * lookAhead));
        }

        if (drawSteerRays && _head)
        {
            float baseAngle = Mathf.Atan2(currentHeading.y, currentHeading.x) * Mathf.Rad2Deg;
            float half = sampleConeDeg * 0.5f;
            int samples = Mathf.Max(3, steeringSamples);
            Gizmos.color = new Color(1, 1, 1, 0.25f);
            for (int i = 0; i < samples; i++)
            {
                float t = (samples == 1) ? 0.5f : (i / (float)(samples - 1));
                // These rays leave out the random per-sample offset and the wander offset, so they
                // only approximate the directions actually sampled.
                float rel = Mathf.Lerp(-half, half, t);
                float ang = (baseAngle + rel) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                Gizmos.DrawLine(_head.position, _head.position + (Vector3)(dir * lookAhead));
            }
        }

        // Trail
        Gizmos.color = new Color(1, 1, 1, 0.35f);
        // Draws the trail from oldest to newest, including the short prefilled section behind the
        // spawn point.
        for (int i = 1; i < _trail.Count; i++)
        {
            Gizmos.DrawLine(_trail[i - 1], _trail[i]);
        }
    }

    // ------------ Utils ------------

    static Rect RectFromCenterSize(Vector2 c, Vector2 size)
    {
        var h = size * 0.5f;
        // A size of 8 by 6 around the origin gives a rectangle from (-4, -3) to (4, 3).
        return Rect.MinMaxRect(c.x - h.x, c.y - h.y, c.x + h.x, c.y + h.y);
    }

    void OnValidate()
    {
        // Keeps the manual rectangle from collapsing to zero or negative size.
        if (manualSize.x < 0.01f) manualSize.x = 0.01f;
        if (manualSize.y < 0.01f) manualSize.y = 0.01f;
        // An even count is bumped to the next odd number, so 12 becomes 13 and the cone gets a
        // center ray. The Range cap of 31 is already odd, so it stays in range.
        if ((steeringSamples % 2) == 0) steeringSamples += 1; // keep odd for symmetrical cone
    }
}
