using UnityEngine;
using UnityEngine.Serialization;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Spawns a set of OrderedBonkable targets in a Circle or Box-perimeter layout.
/// Tracks the order each was hit. Fires global AllOrderedBonkablesHitEvent when the
/// sequence completes, then optionally despawns them.
/// </summary>
[CreateAssetMenu(menuName = "Scriptables/ItemEffect/OrderedBonkSequenceEffect")]
public class OrderedBonkSequenceEffect : ItemEffect
{
    /// <summary>
    /// Layout used to place the targets around the spawn center.
    /// </summary>
    public enum SpawnGeometry { Circle, BoxPerimeter }

    // ─── Inspector ─────────────────────────────────────────────────────

    [Header("Spawn Setup")]
    [Tooltip("Pooled object that contains an OrderedBonkable somewhere on it.")]
    public PooledObjectData orderedBonkablePooled;

    [Tooltip("How many ordered bonkables to spawn, based on current difficulty.")]
    public DifficultyInt countByDifficulty;

    /// <summary>
    /// FormerlySerializedAs keeps values that were saved under the old field name "count".
    /// </summary>
    [FormerlySerializedAs("count")]
    [Tooltip("Legacy fallback if countByDifficulty is not set.")]
    public int legacyFallbackCount = 6;
    public SpawnGeometry geometry = SpawnGeometry.Circle;

    [Tooltip("Radius of the circle/arc.")]
    public float radius = 3f;
    /// <summary>
    /// The span is taken modulo 360, so both 0 and 360 mean a full circle; e.g. X 350, Y 10 gives a
    /// 20° arc.
    /// </summary>
    [Tooltip("Angular span in degrees. X = start, Y = end. If (Y - X) wraps to 360°, it becomes a full circle.")]
    public Vector2 angleRange = new Vector2(0f, 360f);

    [Tooltip("Width/Height of the box.")]
    public Vector2 boxSize = new Vector2(6f, 4f);

    [Header("Transforms")]
    [Tooltip("Center of the shape; if null, uses the owning item's position.")]
    public Transform centerOverride;

    /// <summary>
    /// Applies only in full-circle mode; an arc starts at angleRange.x instead.
    /// </summary>
    [Tooltip("If not using an arc, the first point starts here (deg). Also used as a base when angleRange spans 360°.")]
    public float startAngleDeg = 0f;

    [Tooltip("Direction of placement along the arc/circle.")]
    public bool clockwise = false;

    /// <summary>
    /// The top edge length counts as 0, so the points are spread over bottom, right and left only.
    /// </summary>
    [Tooltip("Exclude the TOP edge when distributing along the box perimeter.")]
    public bool excludeBoxTop = false;

    [Header("Orientation")]
    [Tooltip("Rotate each spawned target to face the center of the shape.")]
    public bool faceInward = true;

    [Tooltip("Extra Z rotation (degrees) applied to every item after its base rotation (use this to fix sprite facing).")]
    public float rotationOffsetDeg = 0f;

    [Header("Sequence Rules")]
    [Tooltip("If true, a wrong hit resets progress to the beginning. If false, wrong hits are ignored.")]
    public bool resetOnWrongHit = true;
    [Tooltip("If true, assigns the order numbers randomly to the spawned objects.")]
    public bool randomizeIndices = false;
    
    [Header("On Complete")]
    [Tooltip("If true, after all are hit, plays a staggered VFX/SFX and deactivates all objects in reverse order.")]
    public bool deactivateOnComplete = false;

    [Tooltip("Delay (seconds) between each object's deactivation (reverse order).")]
    public float completeDeactivateStagger = 0.05f;

    [Tooltip("Per-object VFX played (at that object's position) when deactivating on complete.")]
    public PooledObjectData completeDeactivateVFX;

    [Tooltip("Per-object SFX played when deactivating on complete.")]
    public SFXInfo completeDeactivateSFX;

    public float completeScreenShakeAmount;

    // ─── Runtime ───────────────────────────────────────────────────────

    // Local list only for the object instances we spawned this time
    private readonly List<OrderedBonkable> spawned = new List<OrderedBonkable>();
    
    // The master array that maps the index a bonkable says it is (0-5) to its actual GameObject in the scene.
    private List<OrderedBonkable> orderToOb = new List<OrderedBonkable>();

    // The next order index we expect to be hit (0-5)
    private int nextIndexToHit = 0;
    
    /// <summary>
    /// Guards Subscribe and Unsubscribe so the static hit event is never subscribed twice.
    /// </summary>
    private bool listening;
    
    // Sets how many bonkables were actually spawned this trigger (needed when ResolveCount > _orderToOb.Count)
    private int activeCount = 0;

    // The staggered teardown, stopped when its targets are despawned or the effect is destroyed.
    private Coroutine deactivateRoutine;

    // Raised globally when a sequence has been completed
    public static event SequenceEvent AllOrderedBonkablesHitEvent;
    /// <summary>
    /// Static and global, so every listener is notified whenever any instance completes its
    /// sequence.
    /// </summary>
    public delegate void SequenceEvent();
    
    // ─── Lifetime ──────────────────────────────────────────────────────

    public override void InitializeItemEffect()
    {
        base.InitializeItemEffect();
        Subscribe();
    }

    public override void DestroyItemEffect()
    {
        // Unsubscribed first so no hit callback arrives while the targets are being returned to
        // the pool.
        Unsubscribe();
        if (deactivateRoutine != null && GameSingleton.Instance != null)
            GameSingleton.Instance.gameStateMachine.StopCoroutine(deactivateRoutine);

        // Clean up any leftovers just in case
        if (orderedBonkablePooled != null && spawned.Count > 0)
        {
            // Runs only when a pooled asset is set and something is spawned; otherwise orderToOb
            // is not cleared here.
            var pool = GameSingleton.Instance.objectPoolManager;
            foreach (var ob in spawned)
            {
                if (ob != null)
                    pool.ReturnToPool(orderedBonkablePooled, ob.gameObject);
            }
            spawned.Clear();
            orderToOb.Clear();
        }

        base.DestroyItemEffect();
    }

    // ─── Trigger ───────────────────────────────────────────────────────

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // Without a pooled asset nothing can be spawned, so the previous layout stays in place.
        if (orderedBonkablePooled == null) return;

        // Fresh spawn each time for this effect instance
        DespawnAll();
        
        // Resolve at trigger-time
        activeCount = ResolveCount();
        // ResolveCount already returns at least 1; this is a second guard that keeps at least one
        // target.
        if (activeCount <= 0) activeCount = 1;
        
        // Every trigger starts a new sequence from index 0.
        nextIndexToHit = 0;

        // Determine spawn origin
        Vector3 center =
            centerOverride != null ? centerOverride.position :
            owningItem != null     ? owningItem.transform.position :
                                     Vector3.zero;

        // Compute positions/rotations
        var positions = new List<Vector3>(activeCount);
        var rotations = new List<Quaternion>(activeCount);

        // Both helpers clear the lists and fill exactly activeCount entries, except a zero-size
        // box, which leaves them empty.
        switch (geometry)
        {
            case SpawnGeometry.Circle:
                CalcCircle(center, radius, activeCount, startAngleDeg, clockwise, angleRange, faceInward, rotationOffsetDeg, positions, rotations);
                break;
            case SpawnGeometry.BoxPerimeter:
                CalcBoxPerimeter(center, boxSize, activeCount, excludeBoxTop, faceInward, rotationOffsetDeg, positions, rotations);
                break;
        }

        // Spawn from pool and put into local `spawned` list
        spawned.Clear();
        for (int i = 0; i < positions.Count; i++)
        {
            var go = orderedBonkablePooled.Spawn(positions[i], rotations[i]);
            // Includes inactive children, because the pooled prefab may keep the component on a
            // disabled child.
            var ob = go.GetComponentInChildren<OrderedBonkable>(true);
            // Stores the pool asset on the target so it can be returned to the right pool.
            ob.pooledObjectRef = orderedBonkablePooled;
            spawned.Add(ob);
        }

        // Pre-sized with nulls so slots can be filled by assigned index in any order.
        orderToOb = new List<OrderedBonkable>(new OrderedBonkable[activeCount]);

        // Assign sequence indices and fill orderToOb
        if (randomizeIndices)
        {
            // Create a randomized list of integers [0..activeCount-1]
            List<int> randomIndices = new List<int>(activeCount);
            for (int i = 0; i < activeCount; i++) randomIndices.Add(i);

            // Shuffle the indices
            for (int i = randomIndices.Count - 1; i > 0; i--)
            {
                // Fisher–Yates shuffle: Range with an int upper bound excludes it, so j falls in
                // 0..i and every permutation is equally likely.
                int j = UnityEngine.Random.Range(0, i + 1);
                (randomIndices[i], randomIndices[j]) = (randomIndices[j], randomIndices[i]);
            }

            for (int i = 0; i < spawned.Count && i < activeCount; i++)
            {
                int assignedIdx = randomIndices[i];
                var ob = spawned[i];
                if (ob == null) continue;
                ob.SetIndex(assignedIdx);
                orderToOb[assignedIdx] = ob;
            }
        }
        else
        {
            for (int i = 0; i < spawned.Count && i < activeCount; i++)
            {
                var ob = spawned[i];
                if (ob == null) continue;
                ob.SetIndex(i);
                orderToOb[i] = ob;
            }
        }
        
        //Initial visual setup: first active, others inactive
        for (int i = 0; i < orderToOb.Count; i++)
        {
            var ob = orderToOb[i];
            if (ob != null)
                ob.SetActiveVisual(i == 0);
        }
    }

    public override string GetDescription() => "";

    // ─── Despawn helper ────────────────────────────────────────────────
    private void DespawnAll()
    {
        if (deactivateRoutine != null && GameSingleton.Instance != null)
            GameSingleton.Instance.gameStateMachine.StopCoroutine(deactivateRoutine);

        // If no pooled object is set, just clear lists so we don't keep dead refs
        if (orderedBonkablePooled == null)
        {
            spawned.Clear();
            orderToOb.Clear();
            activeCount = 0;
            return;
        }

        // Uses Singleton rather than GameSingleton, unlike DestroyItemEffect.
        var pool = Singleton.Instance.objectPoolManager;
        for (int i = 0; i < spawned.Count; i++)
        {
            if (spawned[i] != null)
                pool.ReturnToPool(orderedBonkablePooled, spawned[i].gameObject);
        }
        spawned.Clear();
        orderToOb.Clear();
        activeCount = 0;
    }
    
    private void Subscribe()
    {
        if (listening) return;
        OrderedBonkable.OrderedBonkableHitEvent += OnOrderedBonkableHit;
        listening = true;
    }

    private void Unsubscribe()
    {
        if (!listening) return;
        OrderedBonkable.OrderedBonkableHitEvent -= OnOrderedBonkableHit;
        listening = false;
    }

    // Handles incoming index callbacks; validates order and advances sequence.
    private void OnOrderedBonkableHit(int hitIndex)
    {
        // No sequence is running (before the first trigger or after teardown), so no hit counts.
        if (activeCount <= 0) return;

        // CASE 1: Correct hit
        if (hitIndex == nextIndexToHit)
        {
            // Bounds-checked because a hit event can arrive after the lists were cleared, for
            // example after completion.
            var ob = (hitIndex >= 0 && hitIndex < orderToOb.Count) ? orderToOb[hitIndex] : null;
            if (ob != null)
            {
                ob.ConfirmHit();
                ob.SetActiveVisual(false);
            }

            // Advance our expected index
            nextIndexToHit++;

            // If we’ve hit all configured slots, the sequence is complete
            if (nextIndexToHit >= activeCount || nextIndexToHit >= orderToOb.Count)
            {
                 // Raised before the teardown starts, so listeners still find the targets in
                 // place.
                 AllOrderedBonkablesHitEvent?.Invoke();
                 
                // If configured, start the deactivate-in-reverse coroutine
                if (deactivateOnComplete && GameSingleton.Instance != null)
                {
                    deactivateRoutine = GameSingleton.Instance.gameStateMachine.StartCoroutine(CoDeactivateReverse());
                }
                else
                {
                    // Fallback: reset for next round
                    nextIndexToHit = 0;
                }
            }
            else
            {
                // Otherwise, activate the next one in sequence
                var nextOb = orderToOb[nextIndexToHit];
                if (nextOb != null)
                {
                    nextOb.SetActiveVisual(true);
                }
            }
        }
        // CASE 2: Wrong hit
        else
        {
            // Every index that is not the expected one counts as wrong, including hits on targets
            // already cleared or on another instance's targets, because the event is shared.
            if (resetOnWrongHit)
            {
                // Reset back to the start
                nextIndexToHit = 0;

                // Every target is made hittable again (targets already hit included), and only index
                // 0 shows as active:
                for (int i = 0; i < orderToOb.Count; i++)
                {
                    var ob = orderToOb[i];
                    if (ob != null)
                    {
                        ob.SetIndex(i);
                        ob.SetActiveVisual(i == 0);
                    }
                }
            }
            // else: ignore this hit entirely (maintain the current sequence state)
        }
    }

    // ─── Explicitly deactivate (reverse index). ────────────────────────────────────------
    private IEnumerator CoDeactivateReverse()
    {
        // Reverse order: the last target in the sequence disappears first.
        for (int i = orderToOb.Count - 1; i >= 0; i--)
        {
            var ob = orderToOb[i];
            if (ob != null)
            {
                // 1) Spawn VFX at its position (if any)
                if (completeDeactivateVFX != null)
                {
                    completeDeactivateVFX.Spawn((Vector2)ob.transform.position, Quaternion.identity);
                }

                // 2) Play SFX (if any)
                if (completeDeactivateSFX != null)
                {
                    completeDeactivateSFX.Play(ob.transform.position);
                }
                
                // Small amounts are treated as zero so no shake call is made.
                if (completeScreenShakeAmount > 0.01f)
                {
                    Singleton.Instance.screenShaker.ShakeScreen(completeScreenShakeAmount);
                }
                
                // 3) Deactivate object
                var pool = Singleton.Instance.objectPoolManager;
                if (orderedBonkablePooled != null)
                {
                    pool.ReturnToPool(orderedBonkablePooled, ob.gameObject);
                }
                else
                {
                    // fail safe
                    ob.gameObject.SetActive(false);
                }
            }

            // stagger
            if (completeDeactivateStagger > 0f)
                yield return new WaitForSeconds(completeDeactivateStagger);
        }

        // reset state after all off
        spawned.Clear();
        orderToOb.Clear();
        nextIndexToHit = 0;
        activeCount = 0;
    }

    // ─── Count resolution ──────────────────────────────────────────────
    private int ResolveCount()
    {
        // A set difficulty table overrides legacyFallbackCount; both results are clamped to at
        // least 1.
        if (countByDifficulty != null)
        {
            // Pull the current difficulty’s int and clamp to at least 1
            int diffValue = countByDifficulty.GetInt();
            return Mathf.Max(1, diffValue);
        }
        return Mathf.Max(1, legacyFallbackCount);
    }

    // ─── Placement helpers ─────────────────────────────────────────────

    private static void CalcCircle(
        Vector3 center,
        float radius,
        int count,
        float startAngleDeg,
        bool clockwise,
        Vector2 angleRange,
        bool faceInward,
        float rotationOffsetDeg,
        List<Vector3> positions,
        List<Quaternion> rotations)
    {
        positions.Clear();
        rotations.Clear();

        // If the range spans a full circle, distribute evenly from startAngleDeg
        float span = Mathf.Repeat(angleRange.y - angleRange.x, 360f);
        bool isFullCircle = Mathf.Approximately(span, 0f) || Mathf.Abs(span - 360f) < 0.0001f;

        if (isFullCircle)
        {
            // Evenly spaced with no duplicate at the end; e.g. 6 targets gives steps of 60°
            // starting at startAngleDeg.
            float step = 360f / Mathf.Max(1, count);
            for (int i = 0; i < count; i++)
            {
                float ang = startAngleDeg + (clockwise ? -i * step : i * step);
                float rad = ang * Mathf.Deg2Rad;
                Vector3 p = center + new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0f) * radius;

                positions.Add(p);

                // Facing inward points the target's +X axis at the center; otherwise it keeps the
                // radial angle, which faces outward.
                float rZ = faceInward ? Mathf.Atan2((center - p).normalized.y, (center - p).normalized.x) * Mathf.Rad2Deg
                                      : ang;
                rZ += rotationOffsetDeg;
                rotations.Add(Quaternion.Euler(0f, 0f, rZ));
            }
        }
        else
        {
            // Arc distribution across provided range
            float step = (span) / Mathf.Max(1, count - 1 <= 0 ? 1 : count - 1);
            for (int i = 0; i < count; i++)
            {
                // A single target sits at angleRange.x.
                float offset = (count <= 1) ? 0f : i * step;
                float ang = clockwise
                    ? Mathf.Repeat(angleRange.x - offset, 360f)
                    : Mathf.Repeat(angleRange.x + offset, 360f);

                float rad = ang * Mathf.Deg2Rad;
                Vector3 p = center + new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0f) * radius;

                positions.Add(p);

                float rZ = faceInward ? Mathf.Atan2((center - p).normalized.y, (center - p).normalized.x) * Mathf.Rad2Deg
                                      : ang;
                rZ += rotationOffsetDeg;
                rotations.Add(Quaternion.Euler(0f, 0f, rZ));
            }
        }
    }

    private static void CalcBoxPerimeter(
        Vector3 center,
        Vector2 size,
        int count,
        bool excludeTop,
        bool faceInward,
        float rotationOffsetDeg,
        List<Vector3> positions,
        List<Quaternion> rotations)
    {
        positions.Clear();
        rotations.Clear();

        float width  = Mathf.Abs(size.x);
        float height = Mathf.Abs(size.y);

        float halfW = width * 0.5f;
        float halfH = height * 0.5f;

        // Edge lengths (bottom, right, [top], left)
        float bottom = width, right = height, top = excludeTop ? 0f : width, left = height;
        float perim  = bottom + right + top + left;
        if (perim <= 0) return;

        // Evenly spaced by arc length, starting at the bottom-left corner. For a 6×4 box with 6
        // targets the perimeter is 20, so points fall every 3.33 units.
        float seg = perim / Mathf.Max(1, count);

        for (int i = 0; i < count; i++)
        {
            float d = i * seg;

            Vector3 localOffset;
            Vector3 outward;

            // Walks bottom, right, top and left in order; a distance past the earlier edges lands
            // on the left edge.
            if (d < bottom)
            {
                // Bottom edge (left→right), from (-halfW, -halfH) to (+halfW, -halfH)
                localOffset = new Vector3(-halfW + d, -halfH, 0f);
                outward = Vector3.down;
            }
            else if (d < bottom + right)
            {
                // Right edge (bottom→top), from (+halfW, -halfH) to (+halfW, +halfH)
                float t = d - bottom;
                localOffset = new Vector3(halfW, -halfH + t, 0f);
                outward = Vector3.right;
            }
            else if (d < bottom + right + top && top > 0f)
            {
                // Top edge (right→left), from (+halfW, +halfH) to (-halfW, +halfH)
                float t = d - (bottom + right);
                localOffset = new Vector3(halfW - t, halfH, 0f);
                outward = Vector3.up;
            }
            else
            {
                // Left edge (top→bottom), from (-halfW, +halfH) to (-halfW, -halfH)
                float t = d - (bottom + right + top);
                localOffset = new Vector3(-halfW, halfH - t, 0f);
                outward = Vector3.left;
            }

            Vector3 p = center + localOffset;
            positions.Add(p);

            float rZ;
            if (faceInward)
            {
                Vector3 dir = (center - p).normalized;
                rZ = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            }
            else
            {
                // Align with the direction of travel along the current edge
                Vector3 face = (outward == Vector3.down)  ? Vector3.right :
                               (outward == Vector3.right) ? Vector3.up :
                               (outward == Vector3.up)    ? Vector3.left :
                                                            Vector3.down;
                rZ = Mathf.Atan2(face.y, face.x) * Mathf.Rad2Deg;
            }

            rZ += rotationOffsetDeg;
            rotations.Add(Quaternion.Euler(0f, 0f, rZ));
        }
    }
}
