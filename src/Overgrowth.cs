/*
 * Grows a noisy vine line from a cabbage whenever that cabbage is bonked as a ball, then sends a
 * bonker along the finished vine. Initialize attaches the component to its owner and seeds the
 * noise. Each bonk's power becomes path length, ComputeNoiseSegments extends the path with
 * Perlin-steered segments, and AnimateGrowAndBonk reveals them over growDuration before spawning a
 * bonker at the tip. The sweep runs as a coroutine on a long-lived host and deactivates the bonker
 * at the end. On merges the vine follows the new cabbage, shifting every stored point by the same
 * offset.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[DisallowMultipleComponent]
public class Overgrowth : MonoBehaviour
{
    [Header("Bonker (spawned at vine tip)")]
    public PooledObjectData bonkerPrefab;
    [Min(0.1f)] public float bonkerSpawnDelay = 0.1f;
    [Min(0.1f)] public float bonkerSpeed = 6f;  // world units per second
    public double bonkerPower = 1.0; // Power of the bonker when it reaches the end

    [Header("Vine Growth Curve")]
    public AnimationCurve growthCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    [Header("Growth Settings")]
    [Tooltip("Total path length to extend per unit of bonk power.")]
    public float growthDistancePerBonk = 1.0f;
    [Tooltip("Segments sampled per world unit (higher = smoother).")]
    public float resolutionSegmentsPerUnit = 8f;

    [Header("Noise Parameters")]
    [Tooltip("Scale of the Perlin noise input.")]
    public float noiseScale = 0.5f;
    [Tooltip("Step in noise input per segment.")]
    public float noiseStep = 0.1f;
    [Tooltip("Random angle offset in radians for initial direction.")]
    public float noiseAngleOffsetRange = Mathf.PI * 2f;

    [Header("Jitter")]
    [Tooltip("Random positional jitter per segment (world units).")]
    public Vector2 positionJitterRange = new Vector2(0f, 0.02f);

    [Tooltip("Initial path length on Initialize (world units).")]
    public float initialGrowthDistance = 0f;
    [Header("Animation")]
    public float growDuration = 0.5f;
    public int maxPoints = 1024;

    [Header("Line Rendering")]
    public LineRenderer line;

    private Cabbage _owner;
    /// <summary>
    /// Advances by noiseStep per segment and is never reset after Initialize, so successive grows
    /// continue one smooth noise curve.
    /// </summary>
    private float _noiseT;
    private float _angleOffset;
    private List<Vector3> _points = new List<Vector3>();
    /// <summary>
    /// Non-null only while a grow animation runs; it holds the full target so a new grow extends
    /// that instead of the partly revealed line.
    /// </summary>
    private List<Vector3> _growTarget;
    public SFXInfo bonkSFX;
    public MoreMountains.Feedbacks.MMF_Player bonkPlayer;

    void Awake()
    {
        if (line == null)
        {
            line = gameObject.AddComponent<LineRenderer>();
        }
        // Points are world positions, so the line does not move with the transform; this is why
        // OnMerged shifts the points itself.
        line.useWorldSpace = true;
        line.positionCount = 0;
    }

    private void OnEnable()
    {
        Cabbage.CabbageMergedEventPreDestroy += OnMerged;
        Cabbage.CabbageBonkedEvent += OnBonked;
    }

    private void OnDisable()
    {
        Cabbage.CabbageMergedEventPreDestroy -= OnMerged;
        Cabbage.CabbageBonkedEvent -= OnBonked;
    }

    public void Initialize(Cabbage c)
    {
        // If we were dangling somewhere weird, ensure we’re back as a child and reset the root offset.
        _owner = c;
        transform.SetParent(_owner.transform, false);
        _points.Clear();
        _growTarget = null;
        // The vine starts at the owner's world position.
        _points.Add(_owner.transform.position);
        transform.localPosition = Vector2.zero;
        transform.localRotation = Quaternion.identity;

        _noiseT      = Random.Range(0f, noiseAngleOffsetRange);
        _angleOffset = Random.Range(0f, noiseAngleOffsetRange);

        if (initialGrowthDistance > 0f)
        {
            // Converts the distance to power so Grow maps it back: 3 units at 1.5 per bonk gives
            // power 2, which grows 3 units.
            Grow(initialGrowthDistance / growthDistancePerBonk);
        }
        else
        {
            SyncLine();
        }
    }

    private void OnBonked(BonkParams bp)
    {
        // Only ball-type bonks on this vine's own cabbage make it grow.
        if (!bp.treatAsBall || bp.bonkedCabbage != _owner)
        {
            return;
        }

        if (bonkPlayer != null)
        {
            bonkPlayer.PlayFeedbacks();
        }

        bonkSFX.Play(transform.position);

        Grow((float)bp.bonkerPower);
    }

    private void OnMerged(Cabbage.CabbageMergedParams cmp)
    {
        // The event fires for every merge; the vine reacts only when its owner is one of the two
        // merged cabbages.
        if (cmp.oldCabbageA != _owner && cmp.oldCabbageB != _owner) return;

        Vector3 before = transform.position;
        _owner = cmp.newCabbage;
        transform.SetParent(_owner.transform, false);
        // With worldPositionStays false the local position is kept, so the vine root jumps by this
        // offset, and shifting every point by it keeps the line's shape attached to the new
        // cabbage.
        Vector3 delta = transform.position - before;
        for (int i = 0; i < _points.Count; i++)
            _points[i] += delta;
        if (_growTarget != null)
        {
            for (int i = 0; i < _growTarget.Count; i++)
                _growTarget[i] += delta;
        }
        SyncLine();
    }

    // Single bonk grows proportionally to power
    public void Grow()
    {
        Grow(1f);
    }

    public void Grow(float power)
    {
        // Example: power 2, 1 unit per bonk and 8 segments per unit give distance 2, 16 segments
        // of 0.125; power 0.3 gives ceil(2.4) = 3 segments of 0.1. Power 0 adds no points but
        // still reruns the animation and sweep.
        float distance = power * growthDistancePerBonk;
        int count = Mathf.CeilToInt(distance * resolutionSegmentsPerUnit);
        float segmentLen = count > 0 ? distance / count : 0f;

        List<Vector3> newPoints = ComputeNoiseSegments(count, segmentLen);
        // Cancels a running grow or pending bonker spawn on this component; a sweep started on
        // another host keeps running.
        StopAllCoroutines();

        StartCoroutine(
            AnimateGrowAndBonk(newPoints)   // tip becomes first bonker at the end
        );
    }

    // Build noise points by distance (not count)
    private List<Vector3> ComputeNoiseSegments(int count, float segmentLen)
    {
        // During a grow the pending target is the base, so the new segments join the end of the
        // full vine rather than the partly drawn one.
        List<Vector3> basePts = _growTarget ?? _points;
        Vector3 prev = basePts.Count > 0
            ? basePts[basePts.Count - 1]
            : _owner.transform.position;
        List<Vector3> pts = new List<Vector3>(basePts);

        for (int i = 0; i < count; i++)
        {
            _noiseT += noiseStep;
            // Perlin output, roughly 0..1, scaled to a full turn plus the fixed offset; since the
            // noise input moves in small steps, neighbouring segments turn gradually.
            float angle = Mathf.PerlinNoise(_noiseT * noiseScale, 0f)
                          * 2f * Mathf.PI + _angleOffset;
            Vector3 dir = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);

            Vector3 nextPt = prev + dir * segmentLen;
            // Adds jitter in a random direction, with a size between the x and y of the jitter
            // range.
            nextPt += (Vector3)Random.insideUnitCircle
                            * Random.Range(positionJitterRange.x, positionJitterRange.y);

            pts.Add(nextPt);
            prev = nextPt;
        }

        if (pts.Count > maxPoints)
            pts.RemoveRange(0, pts.Count - maxPoints);
        return pts;
    }

    /// <summary>
    /// Animate vine growth, then spawn a bonker at the tip and sweep it along the vine.
    /// </summary>
    private IEnumerator AnimateGrowAndBonk(List<Vector3> target)
    {
        List<Vector3> start = new List<Vector3>(_points);
        _growTarget = target;
        float t = 0f;

        // ----------------------- grow phase ---------------------------------
        while (t < growDuration)
        {
            t += Time.deltaTime;
            float st = growthCurve.Evaluate(Mathf.Clamp01(t / growDuration));
            // Reveals a growing prefix of the target, which starts with the old points: start 10,
            // target 26 and curve value 0.5 show 18 points.
            int count = Mathf.RoundToInt(Mathf.Lerp(start.Count, target.Count, st));
            _points.Clear();
            _points.AddRange(target.GetRange(0, count));
            SyncLine();
            yield return null;
        }

        // The target list itself becomes the rendered list.
        _points = target;
        _growTarget = null;
        SyncLine();

        // ----------------------- bonker phase -------------------------------
        if (bonkerPrefab == null || _points.Count <= 1)
            yield break;

        yield return new WaitForSeconds(bonkerSpawnDelay);

        // spawn
        GameObject gmb = bonkerPrefab.Spawn(_points[_points.Count-1], Quaternion.identity);
        if (gmb == null)
            yield break;

        // collision ignore
        Collider2D vineCol   = _owner.GetComponent<Collider2D>();
        Collider2D bonkerCol = gmb.GetComponent<Collider2D>();
        // Keeps the bonker from colliding with the owner cabbage while it travels the vine.
        if (vineCol != null && bonkerCol != null)
            Physics2D.IgnoreCollision(vineCol, bonkerCol, true);

        // power
        Bonker b = gmb.GetComponentInChildren<Bonker>();
        if (b != null)
            b.SetBonkValue(bonkerPower);

        // RUN THE MOVEMENT ON A LONG-LIVED HOST
        // (in this usage, runs on GameSingleton which is DontDestroyOnLoad,
        // so this continues even when the ball is deactivated).
        List<Vector3> pointsCopy = new List<Vector3>(_points);
        MonoBehaviour host = (MonoBehaviour)GameSingleton.Instance ?? this;
        host.StartCoroutine(SweepAndDeactivate(gmb, pointsCopy));
    }

    /// <summary>
    /// Animate the ball along the path, then deactivate it
    /// (which triggers the Bonker's OnDisable → pool return).
    /// </summary>
    private IEnumerator SweepAndDeactivate(GameObject bonker, List<Vector3> path)
    {
        if (bonker == null || !bonker.activeInHierarchy || path == null || path.Count < 2)
        {
            if (bonker) bonker.SetActive(false);
            yield break;
        }

        var rb = bonker.GetComponent<Rigidbody2D>();
        if (rb != null)
        {
            rb.linearVelocity = Vector2.zero;
            rb.angularVelocity = 0f;
        }

        // ---- collapse near-duplicate points (prevents jams) ----
        var cleaned = new List<Vector3>(path.Count);
        cleaned.Add(path[0]);
        for (int i = 1; i < path.Count; i++)
        {
            // Points closer than 0.001 units to the last kept point are dropped.
            if ((path[i] - cleaned[cleaned.Count - 1]).sqrMagnitude > 0.000001f)
                cleaned.Add(path[i]);
        }

        if (cleaned.Count < 2)
        {
            bonker.SetActive(false);
            yield break;
        }

        // ---- build prefix lengths ----
        int n = cleaned.Count;
        // Running path length at each point: (0,0), (3,0), (3,4) give [0, 3, 7].
        float[] cum = new float[n];
        cum[0] = 0f;
        for (int i = 1; i < n; i++)
            cum[i] = cum[i - 1] + Vector3.Distance(cleaned[i - 1], cleaned[i]);

        float totalLen = cum[n - 1];
        if (totalLen <= 0f)
        {
            bonker.SetActive(false);
            yield break;
        }

        // snap to start
        if (rb) rb.MovePosition(cleaned[0]);
        else     bonker.transform.position = cleaned[0];

        float travelled = 0f;

        // watchdog: if we stop advancing for too long, bail out
        float lastProgressTime = Time.unscaledTime;
        float lastTravelled = -1f;

        while (travelled < totalLen)
        {
            if (PauseManager.IsPaused())
            {
                yield return null;
                continue;
            }

            if (!bonker.activeInHierarchy)
                yield break;

            float step = bonkerSpeed * Time.deltaTime;
            // If deltaTime is zero the step is at least 0.001, so the loop still moves toward the
            // end.
            if (step <= 0f) step = 0.001f; // tiny nudge to guarantee forward progress

            travelled = Mathf.Min(travelled + step, totalLen);

            // find segment via prefix lengths (binary search)
            int idx = System.Array.BinarySearch(cum, travelled);
            // A value that is not found comes back as the complement of the next larger index, so
            // this picks the segment's start: in [0, 3, 7], travelled 5 gives ~2 - 1 = 1, then
            // frac (5 - 3) / 4 = 0.5, the point (3,2). Travelled 7 gives index 2, which is clamped
            // to 1 with frac 1.
            if (idx < 0) idx = ~idx - 1;
            idx = Mathf.Clamp(idx, 0, n - 2);

            float segStart = cum[idx];
            float segLen   = cum[idx + 1] - segStart;
            float frac     = segLen > 1e-6f ? (travelled - segStart) / segLen : 1f;

            Vector3 pos = Vector3.Lerp(cleaned[idx], cleaned[idx + 1], frac);
            if (rb) rb.MovePosition(pos);
            else     bonker.transform.position = pos;

            // watchdog check
            if (Mathf.Abs(travelled - lastTravelled) < 1e-6f)
            {
                // no progress this frame
                if (Time.unscaledTime - lastProgressTime > 3f)
                {
                    break; // deactivate below
                }
            }
            else
            {
                lastTravelled = travelled;
                lastProgressTime = Time.unscaledTime;
            }

            yield return null;
        }

        bonker.SetActive(false);
    }

    private void SyncLine()
    {
        // Also runs when empty, so a cleared vine shows no line.
        line.positionCount = _points.Count;
        if (_points.Count > 0)
        {
            line.SetPositions(_points.ToArray());
        }
    }
}
