using UnityEngine;

/// <summary>
/// ItemEffect that spawns a laser from one of several positions along a line OR along a circle.
/// For each trigger, it picks the next point in sequence (wraps), or a random one if random mode is enabled.
/// The laser is aimed perpendicular (linear) or radially (circle).
/// </summary>
[System.Serializable]
public class LaserArrayItemEffect : ItemEffect
{
    public enum ArrayGeometry
    {
        Linear,
        Circle
    }

    [Header("Spawn")]
    public PooledObjectData laserPooledObject;

    [Min(0f)]
    public float laserDurationOverride = -1f; // < 0 = leave prefab's holdDuration alone

    [Header("Geometry")]
    public ArrayGeometry arrayGeometry = ArrayGeometry.Linear;



    // ---- Circle settings ----
    public Vector2 circleCenter = Vector2.zero;

    [Min(0.05f)]
    public float circleRadius = 3.5f;

    [Min(1)]
    public int circlePointCount = 8;

    public float startAngleDeg = 0f;
    public bool clockwise = false;

    [Header("Direction")]
    [Tooltip("Invert the perpendicular/radial direction by 180°")]
    public bool flipDirection = false;

    [Header("Indexing")]
    [Tooltip("If true, each trigger picks a random point index instead of advancing sequentially.")]
    public bool randomizeIndex = false;

    [Header("Space")]
    [Tooltip("If true, positions are relative to owning item's transform.")]
    public bool useOwnerTransformAsOrigin = false;

    [Min(1)]
    public int linePointCount = 6;
    public Vector2 lineStart = new Vector2(-3f, 0f);
    public Vector2 lineEnd = new Vector2(+3f, 0f);

    /// <summary>
    /// Persists between triggers and is reset only by InitializeItemEffect. It advances in random
    /// mode too, though only sequential mode reads it.
    /// </summary>
    private int _stepIndex = 0;

    public override void InitializeItemEffect()
    {
        base.InitializeItemEffect();
        _stepIndex = 0;
    }

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (laserPooledObject == null) return;

        Vector2 spawnPos;
        float spawnAngleDeg;

        switch (arrayGeometry)
        {
            case ArrayGeometry.Linear:
                {
                    // Clamped so the modulo and random range never see zero points. Example: 6
                    // points, index 2 gives t = 2/5 = 0.4, which on the default line from (-3,0)
                    // to (3,0) spawns at (-0.6,0).
                    int count = Mathf.Max(1, linePointCount);

                    // Pick index (random or sequential)
                    int pointIndex = randomizeIndex
                        ? Random.Range(0, count)
                        : (_stepIndex % count);

                    // Compute interpolation t along the line (avoid div-by-zero if one point)
                    float t = (count == 1) ? 0f : (pointIndex / (float)(count - 1));

                    // Optionally transform line endpoints to the owner's space
                    Vector2 A = lineStart;
                    Vector2 B = lineEnd;

                    // TransformPoint applies the owner's position, rotation and scale, so the line
                    // and its perpendicular turn and stretch with the owner.
                    if (useOwnerTransformAsOrigin && owningItem != null && owningItem.transform != null)
                    {
                        A = owningItem.transform.TransformPoint(lineStart);
                        B = owningItem.transform.TransformPoint(lineEnd);
                    }

                    // Line direction
                    Vector2 dir = (B - A);
                    // Perpendicular to the line (normalized), optionally flipped
                    Vector2 perp = new Vector2(-dir.y, dir.x).normalized; // 90° CCW of line dir
                    // Unity's normalized returns zero for a near-zero vector, so this catches
                    // coincident endpoints.
                    if (perp.sqrMagnitude < 0.0001f)
                    {
                        // If endpoints are identical or degenerate, default to straight up
                        perp = Vector2.up;
                    }

                    // Point on the line
                    spawnPos = Vector2.Lerp(A, B, t);

                    // Fire perpendicular, optionally flipped
                    Vector2 fireDir = flipDirection ? -perp : perp;
                    // For the default horizontal line the perpendicular is (0,1), giving 90°;
                    // flipping gives -90°.
                    spawnAngleDeg = Mathf.Atan2(fireDir.y, fireDir.x) * Mathf.Rad2Deg;
                    break;
                }

            case ArrayGeometry.Circle:
            // Any value other than Linear takes the circle path.
            default:
                {
                    int count = Mathf.Max(1, circlePointCount);

                    // Pick index (random or sequential)
                    int pointIndex = randomizeIndex
                        ? Random.Range(0, count)
                        : (_stepIndex % count);

                    // Example: 8 points give 45° steps; counter-clockwise from 0°, index 3 sits at
                    // 135°, about (-2.47, 2.47) from the centre at radius 3.5.
                    float stepAngle = 360f / count;
                    float signedStep = clockwise ? -stepAngle : stepAngle;

                    Vector2 center = circleCenter;
                    Transform baseT = (useOwnerTransformAsOrigin && owningItem != null)
                        ? owningItem.transform
                        : null;

                    // Only the centre moves into owner space; radius and angles stay in world
                    // units, so owner rotation and scale do not affect the ring.
                    if (baseT != null)
                    {
                        center = baseT.TransformPoint(circleCenter);
                    }

                    float angleDeg = startAngleDeg + pointIndex * signedStep;
                    float angleRad = angleDeg * Mathf.Deg2Rad;
                    Vector2 radial = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
                    spawnPos = center + (radial * circleRadius);

                    Vector2 fireDir = flipDirection ? -radial : radial;
                    spawnAngleDeg = Mathf.Atan2(fireDir.y, fireDir.x) * Mathf.Rad2Deg;
                    break;
                }
        }

        // Spawn & activate
        GameObject go = laserPooledObject.Spawn(spawnPos, Quaternion.Euler(0f, 0f, spawnAngleDeg));
        // Returning here also skips the index advance, so the same point is used again on the next
        // trigger.
        if (go == null) return;

        Laser2D laser = go.GetComponent<Laser2D>();
        if (laser != null)
        {
            laser.ActivateLaser(spawnPos, spawnAngleDeg);
            if (laserDurationOverride >= 0f)
            {
                laser.holdDuration = laserDurationOverride;
            }
        }

        _stepIndex++;
    }

    public override string GetDescription()
    {
        string mode = randomizeIndex ? "random" : "sequential";
        switch (arrayGeometry)
        {
            case ArrayGeometry.Linear:
                return $"Fires a {mode} laser from points along a line, perpendicular to it.";
            case ArrayGeometry.Circle:
            default:
                // Flipping the radial direction aims lasers at the centre, hence "inward".
                return $"Fires a {mode} laser from points on a circle, pointing {(flipDirection ? "inward" : "outward")}.";
        }
    }
}
