/*
 * Draws a circle outline with the attached LineRenderer by placing evenly spaced points around
 * centerOffset, and can copy the same radius and center onto a CircleCollider2D. OnEnable and
 * Rebuild call EnsureLine first so _lr is set before it is used. Rebuild sets the point count and
 * positions, then calls SyncCollider when matchCircleCollider is on. SetRadius clamps at zero and
 * rebuilds unless rebuildNow is false.
 */
using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
[ExecuteAlways]
public class LineRendererCircle : MonoBehaviour
{
    [Header("Circle")] [Min(0f)] public float radius = 1f;

    [Tooltip("Number of segments used to approximate the circle (higher = smoother).")]
    [Range(3, 512)]
    public int segments = 64;

    [Tooltip("Offset for the circle center (local space).")]
    public Vector2 centerOffset = Vector2.zero;

    [Tooltip("Automatically rebuild the circle whenever values change (editor/runtime).")]
    public bool autoUpdate = true;

    [Header("Renderer")]
    [Tooltip("Force the LineRenderer to draw in local space (recommended).")]
    public bool forceLocalSpace = true;

    [Tooltip("Use LineRenderer.loop to close the circle (no need to repeat first vertex).")]
    public bool useLoop = true;

    [Header("Optional Collider Sync")]
    [Tooltip("If true, updates target CircleCollider2D to match this circle's radius and center offset.")]
    public bool matchCircleCollider;

    public CircleCollider2D targetCollider;

    [Tooltip("Extra padding added to collider radius (local units).")]
    public float colliderRadiusPadding = 0f;

    private LineRenderer _lr;

    // ---------- Unity Lifecycle ----------
    void Reset()
    {
        // Unity calls Reset when the component is added or reset in the editor; it sets the line
        // up as a thin, closed, local-space loop.
        _lr = GetComponent<LineRenderer>();
        if (_lr == null) _lr = gameObject.AddComponent<LineRenderer>();
        _lr.widthMultiplier = 0.05f;
        _lr.useWorldSpace = false;
        _lr.loop = true;
        // seed defaults
        segments = 64;
        radius = 1f;
    }

    void OnEnable()
    {
        EnsureLine();
        if (autoUpdate) Rebuild();
    }

    void EnsureLine()
    {
        if (_lr == null) _lr = GetComponent<LineRenderer>();
        if (_lr == null) _lr = gameObject.AddComponent<LineRenderer>();
    }

    // ---------- Public API ----------
    public void SetRadius(float newRadius, bool rebuildNow = true)
    {
        radius = Mathf.Max(0f, newRadius);
        if (rebuildNow) Rebuild();
    }

    // ---------- Build ----------
    public void Rebuild()
    {
        EnsureLine();
        if (forceLocalSpace) _lr.useWorldSpace = false;
        _lr.loop = useLoop;

        // With loop off, one extra point repeats the first vertex to close the shape; for example,
        // 64 segments gives 65 points, and the last one uses i % segments = 0, so it lands at
        // angle 0.
        int pointCount = useLoop ? segments : segments + 1; // if not looping, close manually
        _lr.positionCount = pointCount;

        float step = (Mathf.PI * 2f) / segments;

        Vector3 center = new Vector3(centerOffset.x, centerOffset.y, 0f);

        for (int i = 0; i < pointCount; i++)
        {
            // Points run counterclockwise from local +X in the XY plane with z at 0.
            float angle = step * (useLoop ? i : i % segments);
            float x = Mathf.Cos(angle) * radius;
            float y = Mathf.Sin(angle) * radius;

            _lr.SetPosition(i, new Vector3(x, y, 0f) + center);
        }

        if (matchCircleCollider)
        {
            SyncCollider();
        }
    }

    public void SyncCollider()
    {
        if (targetCollider == null) return;
        targetCollider.offset = centerOffset;
        // Padding may be negative; the sum is clamped so the collider radius never drops below
        // zero.
        targetCollider.radius = Mathf.Max(0f, radius + colliderRadiusPadding);
    }
}
