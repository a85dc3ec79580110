/*
 * Hangs a 2D body on a distance joint below a top point and gives the rope a random length between
 * minDistance and maxDistance. Each entry point (OnSpawn, the two context-menu actions, and
 * OnEnable when enabled) resolves the top and then calls ConfigureAnchorsAndGetRandomDistance,
 * which rewrites the joint's anchors and picks a length. It then either teleports the body
 * straight below the anchor at that length or starts DropRoutine, which grows the length from zero
 * over dropDuration while the body is kinematic. The joint, the body and the running coroutine
 * handle are shared by all of them.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
[RequireComponent(typeof(WelvezoDistanceJoint2D))]
public class PinataRopeRandomizer : MonoBehaviour, ISpawnBehavior
{
    [Header("References")]
    [Tooltip("Top anchor for the rope. If empty, uses this transform's parent.")]
    public Transform ropeTop;

    [Tooltip("If true and ropeTop has a Rigidbody2D, connect the joint to that body; otherwise use a world-space anchor at ropeTop.position.")]
    public bool attachToTopRigidbody = false;

    [Header("Distance Range")]
    public float minDistance = 1.0f;
    public float maxDistance = 3.0f;

    [Header("Behavior")]
    [Tooltip("Randomize & snap immediately on enable IF Animate On Spawn is false. If you're using pooling + ISpawnBehavior, you usually want this off.")]
    public bool randomizeOnEnable = false;

    [Tooltip("Treat joint distance as a maximum only (slack rope).")]
    public bool maxDistanceOnly = false;

    [Tooltip("Zero linear & angular velocity after each snap/animation step to avoid an initial jerk.")]
    public bool zeroVelocityOnSnap = true;

    [Header("Spawn Animation")]
    [Tooltip("If true, OnSpawn will animate the rope dropping from the top down to a random length.")]
    public bool animateOnSpawn = true;

    [Tooltip("Duration of the rope drop animation, in seconds.")]
    public float dropDuration = 0.35f;

    [Tooltip("Curve controlling how the length goes from 0 to target. X=time(0-1), Y=blend(0-1).")]
    public AnimationCurve dropCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    private WelvezoDistanceJoint2D dj;
    private Rigidbody2D rb;
    /// <summary>
    /// Handle of the running DropRoutine, or null; every animated start stops it first so only one
    /// drop moves the body at a time.
    /// </summary>
    private Coroutine dropRoutine;

    /// <summary>
    /// Editor callback when the component is added or reset; it fetches the required components so
    /// the joint defaults are written in edit mode too.
    /// </summary>
    private void Reset()
    {
        rb = GetComponent<Rigidbody2D>();
        dj = GetComponent<WelvezoDistanceJoint2D>();
        ConfigureJointDefaults();
    }

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        dj = GetComponent<WelvezoDistanceJoint2D>();
        ConfigureJointDefaults();
    }

    private void OnEnable()
    {
        // Only randomize here when not animating (for pooling you usually use OnSpawn instead).
        if (randomizeOnEnable && !animateOnSpawn)
        {
            RandomizeRopeImmediate();
        }
    }

    public void OnSpawn()
    {
        // Unlike RandomizeRopeAnimated, an inactive object gets nothing here, because a coroutine
        // cannot start on it.
        if (!gameObject.activeInHierarchy) return;

        // Stop any prior animation (safety for pooling)
        if (dropRoutine != null)
        {
            StopCoroutine(dropRoutine);
            dropRoutine = null;
        }

        if (!TryResolveTop(out var top)) return;

        float targetDistance = ConfigureAnchorsAndGetRandomDistance(top);

        // A zero or negative duration takes the snap path, so the length is applied at once
        // instead of through a coroutine.
        if (!animateOnSpawn || dropDuration <= 0f)
        {
            SnapToDistanceBelowTop(targetDistance);
            if (zeroVelocityOnSnap) ZeroVelocities();
            dj.distance = targetDistance;
            return;
        }

        // Start at length 0 (snap everything to the anchor) and animate down.
        SnapToDistanceBelowTop(0f);
        if (zeroVelocityOnSnap) ZeroVelocities();
        dj.distance = 0f;

        dropRoutine = StartCoroutine(DropRoutine(targetDistance));
    }

    [ContextMenu("Randomize Rope (Immediate)")]
    public void RandomizeRopeImmediate()
    {
        if (!TryResolveTop(out var top)) return;

        float d = ConfigureAnchorsAndGetRandomDistance(top);

        // Place the rb so the joint is already satisfied (no first-dt yank)
        SnapToDistanceBelowTop(d);

        if (zeroVelocityOnSnap)
            ZeroVelocities();

        dj.distance = d;
    }

    [ContextMenu("Randomize Rope (Animated)")]
    public void RandomizeRopeAnimated()
    {
        // Useful if you want a “drop” from the top to the randomized distance in the editor too.
        if (!gameObject.activeInHierarchy)
        {
            // Coroutines cannot run on an inactive object, so the editor action falls back to the
            // instant version.
            RandomizeRopeImmediate();
            return;
        }

        if (dropRoutine != null)
        {
            StopCoroutine(dropRoutine);
            dropRoutine = null;
        }

        if (!TryResolveTop(out var top)) return;

        float targetDistance = ConfigureAnchorsAndGetRandomDistance(top);

        // dropDuration is not checked here; DropRoutine floors it at 0.0001 s, so a zero duration
        // finishes on the first frame.
        SnapToDistanceBelowTop(0f);
        if (zeroVelocityOnSnap) ZeroVelocities();
        dj.distance = 0f;

        dropRoutine = StartCoroutine(DropRoutine(targetDistance));
    }

    private bool TryResolveTop(out Transform top)
    {
        // An assigned ropeTop wins over the parent; with neither, every caller returns without
        // touching the joint.
        top = ropeTop != null ? ropeTop : transform.parent;
        if (top == null)
        {
            Debug.LogWarning($"{nameof(PinataRopeRandomizer)} on {name}: No ropeTop and no parent found.");
            return false;
        }
        return true;
    }

    private float ConfigureAnchorsAndGetRandomDistance(Transform top)
    {
        // The corrections are written back into the serialized fields. For example, min 3 and max
        // 1 become 1 and 3, and min -2 and max 1 become 0 and 1, so d lands in [0, 1].
        if (maxDistance < minDistance)
        {
            float tmp = minDistance;
            minDistance = maxDistance;
            maxDistance = tmp;
        }

        if (minDistance < 0f) minDistance = 0f;
        if (maxDistance < 0f) maxDistance = 0f;

        float d = Random.Range(minDistance, maxDistance);

        // With attachToTopRigidbody set but no Rigidbody2D on the top, topBody is null and the
        // world-space anchor branch is used.
        var topBody = attachToTopRigidbody ? top.GetComponent<Rigidbody2D>() : null;
        dj.connectedBody = topBody;

        // The connected anchor is given in the top body's local space when attached, and as a
        // world point otherwise.
        if (topBody != null)
            dj.connectedAnchor = (Vector2)topBody.transform.InverseTransformPoint(top.position);
        else
            dj.connectedAnchor = top.position;

        dj.autoConfigureDistance = false;
        dj.maxDistanceOnly = maxDistanceOnly;

        return d;
    }

    private void SnapToDistanceBelowTop(float d)
    {
        if (dj == null || rb == null) return;

        Vector2 down = Vector2.down;

        // Anchor in connected space -> world
        Vector2 connectedWorld = dj.connectedBody != null
            ? (Vector2)dj.connectedBody.transform.TransformPoint(dj.connectedAnchor)
            : dj.connectedAnchor;

        // Our anchor offset in world space relative to rb position
        Vector2 anchorOffset = (Vector2)transform.TransformPoint(dj.anchor) - rb.position;

        // Desired rb position so anchor lands at connectedWorld + down*d
        Vector2 targetAnchorWorld = connectedWorld + down * d;

        // Only position is set, not rotation, and the drop is along world down. Example: connected
        // anchor (0, 5), d = 2, own anchor offset (0, 0.5) gives anchor target (0, 3) and rb at
        // (0, 2.5).
        rb.position = targetAnchorWorld - anchorOffset;
    }

    private System.Collections.IEnumerator DropRoutine(float targetDistance)
    {
        // Freeze physics during the scripted movement for deterministic results
        rb.bodyType = RigidbodyType2D.Kinematic;

        float t = 0f;
        // The floor avoids dividing by zero when the routine is started with a zero dropDuration.
        float duration = Mathf.Max(0.0001f, dropDuration);

        // If no curve is set, fall back to linear:
        var curve = dropCurve != null ? dropCurve : AnimationCurve.Linear(0f, 0f, 1f, 1f);

        while (t < duration)
        {
            t += Time.deltaTime;
            // Example with duration 0.35 and target 2: at t = 0.175, u is 0.5, the default
            // ease-in-out curve gives 0.5 and d is 1. Mathf.Lerp clamps blend, so curve values
            // outside 0..1 stop at 0 or target.
            float u = Mathf.Clamp01(t / duration);
            float blend = curve.Evaluate(u); // 0..1
            float d = Mathf.Lerp(0f, targetDistance, blend);

            SnapToDistanceBelowTop(d);
            dj.distance = d;

            yield return null;
        }

        // Finish exactly
        SnapToDistanceBelowTop(targetDistance);
        dj.distance = targetDistance;

        // Dynamic is always restored, whatever type the body had before, and velocity is zeroed
        // even when zeroVelocityOnSnap is off.
        rb.bodyType = RigidbodyType2D.Dynamic;

        // Make sure we end with no leftover motion
        ZeroVelocities();

        dropRoutine = null;
    }

    private void ZeroVelocities()
    {
        rb.linearVelocity = Vector2.zero;
        rb.angularVelocity = 0f;
    }

    private void ConfigureJointDefaults()
    {
        if (dj == null) return;
        dj.autoConfigureDistance = false;
        dj.maxDistanceOnly = maxDistanceOnly;
    }

    private void OnValidate()
    {
        // This only clamps negatives; the order of min and max is fixed later, when a length is
        // picked.
        if (maxDistance < 0f) maxDistance = 0f;
        if (minDistance < 0f) minDistance = 0f;

        if (dj == null) dj = GetComponent<WelvezoDistanceJoint2D>();
        ConfigureJointDefaults();
    }
}
