using System.Collections.Generic;
using UnityEngine;

public class StaggeredRowSpawner : MonoBehaviour
{
    // --- Source selection for pooling ---
    public enum PoolSource { GameSingleton, Singleton, MarbleSingleton }

    [Header("Pool & Prefab")]
    [Tooltip("The pooled object to spawn each grid point.")]
    public PooledObjectData pooledPrefab;
    public PoolSource poolSource = PoolSource.MarbleSingleton;
    public Direction direction;

    public Vector2 objectScale = new Vector2(1f, 1f);

    [Header("Layout (Local Space)")]
    [Min(0.01f)] public float widthX = 6f;         // total width along X
    [Min(0.01f)] public float xSpacing = 1f;       // spacing between points along X
    [Min(0.01f)] public float ySpacing = 1f;       // spacing between rows along Y

    [Tooltip("How much to offset odd rows along X, as a percent of xSpacing.")]
    [Range(0f, 1f)] public float staggerPercent = 0.5f; // 0..1

    [Tooltip("Center rows around local X=0. If false, rows start at local X=0 and fill positive X.")]
    public bool centerOnOriginX = true;

    [Header("Movement")]
    [Tooltip("Units per second along local Y (positive moves toward local +Y).")]
    public float speed = 2f; // units/sec, along local Y

    [Header("Lifecycle")]
    [Tooltip("How far (in local Y) from the origin to despawn objects.")]
    [Min(0.1f)] public float despawnDistance = 12f;

    [Tooltip("Start spawning rows over time on Start().")]
    public bool autoStart = true;

    [Tooltip("Maximum active instances spawned by THIS spawner. 0 = unlimited.")]
    public int maxActive = 0;

    [Header("Prewarm")]
    [Tooltip("If true, do the prewarm on OnEnable().")]
    public bool prewarmOnEnable = true;

    [Tooltip("Spawn this many rows immediately when the component is enabled, spaced by ySpacing behind the origin along the opposite of movement direction.")]
    public int prewarmRows = 0;

    [Tooltip("If true, prewarm stops early when reaching maxActive.")]
    public bool prewarmRespectMaxActive = true;

    [Header("Gizmos")]
    public bool drawGizmos = true;
    public Color gizmoColor = new Color(0.15f, 0.9f, 0.9f, 0.4f);
    public Color despawnLineColor = new Color(1f, 0.3f, 0.3f, 0.9f);

    [Min(1)] public int previewRows = 3;

    public bool IsRunning { get; private set; }

    // runtime tracking
    private struct Spawned
    {
        public GameObject go;
        public PooledObjectData pod;
    }
    
    // Track what this spawner created, so we can size the prewarm spacing and enforce maxActive.
    private readonly List<Spawned> _live = new List<Spawned>();
    
    // Tiny accumulator for time-based row generation.
    private float _rowAccumulator; // accumulates time to spawn periodic rows
    private int _rowsSpawned;      // how many rows have been spawned over time

    void OnEnable()
    {
        if (prewarmOnEnable && prewarmRows > 0 && pooledPrefab != null)
        {
            PrewarmNow();
        }
    }

    void Start()
    {
        if (autoStart)
            StartSpawning();
    }

    void OnDisable()
    {
        // Optional cleanup of everything this spawner tracked
        DespawnAll();
    }

    /// <summary>Begin spawning rows continuously (time-based).</summary>
    public void StartSpawning()
    {
        IsRunning = true;
        _rowAccumulator = 0f;
    }

    /// <summary>Stop spawning new rows. Optionally despawn all existing ones.</summary>
    public void StopSpawning(bool despawnExisting = false)
    {
        IsRunning = false;
        if (despawnExisting) DespawnAll();
    }

    public enum Direction
    {
        PositiveY,
        NegativeY
    }

    void Update()
    {
        if (!IsRunning) return;
        
        if (PauseManager.IsPaused()) return;

        // 1) Move & despawn
        if (_live.Count > 0)
        {
            // Movement and despawn both follow the chosen direction, while spawning uses the
            // magnitude of speed; a negative speed moves objects against the direction and away
            // from the despawn line.
            float sign = direction == Direction.PositiveY ? +1f : -1f;
            float dy = sign * speed * Time.deltaTime;
            
            // Move along local Y (converted to world via transform.TransformDirection)
            Vector3 worldDelta = transform.TransformDirection(new Vector3(0f, dy, 0f));

            // iterate backwards so we can safely remove
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                var s = _live[i];
                // Objects destroyed elsewhere are dropped from tracking without being returned to
                // the pool.
                if (s.go == null) { _live.RemoveAt(i); continue; }

                s.go.transform.position += worldDelta;

                // Compute local Y each frame (robust against rotation/scaling on self)
                float localY = transform.InverseTransformPoint(s.go.transform.position).y;

                bool shouldDespawn =
                    (direction == Direction.PositiveY) ? localY >= despawnDistance
                                                       : localY <= -despawnDistance;

                if (shouldDespawn)
                {
                    ReturnToPool(s);
                    _live.RemoveAt(i);
                }
            }
        }

        // 2) Time-based row spawning
        _rowAccumulator += Mathf.Abs(speed) * Time.deltaTime;
        // One row is due per ySpacing of travel, so rows stay evenly spaced whatever the speed;
        // several can spawn in one long frame.
        while (_rowAccumulator >= ySpacing)
        {
            // A full cap leaves the accumulator where it is, so the held-back rows come out in a
            // burst once space frees up.
            if (maxActive > 0 && _live.Count >= maxActive) break;
            
            SpawnOneRowAtOrigin();
            _rowAccumulator -= ySpacing;
        }
    }

    void SpawnOneRowAtOrigin()
    {
        SpawnRowAtLocalY(0f, _rowsSpawned);
        _rowsSpawned++;
    }

    void SpawnRowAtLocalY(float yLocal, int rowIndex)
    {
        if (pooledPrefab == null) return;

        // Local X extents
        float half = widthX * 0.5f;
        float xStart = centerOnOriginX ? -half : 0f;
        // Odd rows shift right by a fraction of xSpacing. Example: xSpacing 1 and staggerPercent
        // 0.5 give offsets 0, 0.5, 0, 0.5.
        float staggerShiftLocal = (rowIndex % 2 == 1) ? (staggerPercent * xSpacing) : 0f;

        // The small epsilon keeps a point that sits exactly on the far edge. Example: width 6 and
        // spacing 1 give 7 columns on even rows; with a shift of 0.5 they give 6.
        int columns = Mathf.CeilToInt((widthX - staggerShiftLocal + 0.0001f) / xSpacing);
        if (columns < 1) columns = 1;

        for (int c = 0; c < columns; c++)
        {
            float xLocal = xStart + staggerShiftLocal + c * xSpacing;
            if (centerOnOriginX)
            {
                // Points outside the width are skipped; the tolerance matches the epsilon used in
                // the column count.
                if (xLocal < -half - 0.0001f) continue;
                if (xLocal >  half + 0.0001f) break;
            }
            else
            {
                if (xLocal < -0.0001f) continue;
                if (xLocal > (widthX + 0.0001f)) break;
            }

            Vector3 pos = new Vector3(xLocal, yLocal, 0f);
            Vector3 world = transform.TransformPoint(pos);
            GameObject instance = pooledPrefab.Spawn(world, Quaternion.identity);
            if(instance != null)
            {
                // The prefab data is stored with the instance so it returns to the pool it came
                // from.
                _live.Add(new Spawned{go = instance, pod = pooledPrefab});
                // Scale is set after Spawn, so it replaces any scale the pool gives the instance.
                instance.transform.localScale = objectScale;
            }
        }
    }

    void PrewarmNow()
    {
        if (pooledPrefab == null || prewarmRows <= 0) return;

        // Place rows where they would already be if the spawner had been running,
        // i.e. further along the movement direction:
        // For PositiveY movement: rows at yLocal = +(n * ySpacing) for n = 1..prewarmRows
        // For NegativeY movement: rows at yLocal = -(n * ySpacing) for n = 1..prewarmRows
        float prewarmSign = (direction == Direction.PositiveY) ? +1f : -1f;

        // Respect despawnDistance so prewarmed rows are not despawned right away
        int maxRowsWithinBounds = Mathf.Max(
            0,
            Mathf.FloorToInt((despawnDistance - 0.001f) / Mathf.Max(0.0001f, ySpacing))
        );

        int toSpawn = Mathf.Min(prewarmRows, maxRowsWithinBounds);

        // Optional: also respect maxActive for THIS spawner
        if (prewarmRespectMaxActive && maxActive > 0)
        {
            // Prewarm caps by rows but compares against maxActive, which counts objects, so one
            // row can push the live count past the limit.
            int remaining = Mathf.Max(0, maxActive - _live.Count);
            toSpawn = Mathf.Min(toSpawn, remaining);
        }

        // Spawn prewarm rows
        for (int n = 1; n <= toSpawn; n++)
        {
            float yLocal = prewarmSign * n * ySpacing;
            // Also track how many "would have been" spawned so overall staggering stays consistent
            int rowIndex = _rowsSpawned + (n - 1);
            SpawnRowAtLocalY(yLocal, rowIndex);
        }

        // Keep the “time-based” cadence coherent: we prewarmed, so advance the counter
        // that decides which row we’ll spawn next at the origin.
        _rowsSpawned += toSpawn;
    }

    void ReturnToPool(Spawned s)
    {
        var mgr = GetMgr();
        // If the chosen singleton or its manager is missing, the object is neither returned nor
        // destroyed, and DespawnAll still clears tracking.
        mgr?.ReturnToPoolDeferred(s.pod, s.go);
    }

    void DespawnAll()
    {
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            var s = _live[i];
            if (s.go != null)
                ReturnToPool(s);
        }
        _live.Clear();
    }

    void OnDrawGizmos()
    {
        if (!drawGizmos) return;

        Gizmos.matrix = transform.localToWorldMatrix; // draw in local space
        Gizmos.color = gizmoColor;

        // Horizontal extents
        float half = widthX * 0.5f;
        Vector3 left  = centerOnOriginX ? new Vector3(-half, 0, 0) : new Vector3(0, 0, 0);
        Vector3 right = centerOnOriginX ? new Vector3( half, 0, 0) : new Vector3(widthX, 0, 0);

        // Baseline
        Gizmos.DrawLine(left, right);

        // Movement direction marker
        Vector3 dir = (direction == Direction.PositiveY) ? Vector3.up : Vector3.down;
        Gizmos.DrawLine(Vector3.zero, dir * Mathf.Min(despawnDistance, 2f));
        
        // little arrow cap
        Vector3 tip = dir * Mathf.Min(despawnDistance, 2f);
        // Builds the arrow cap by rotating the back-pointing stub 25° one way and then 50° back,
        // giving two barbs 25° either side of the shaft.
        Vector3 headL = Quaternion.Euler(0,0,25) * (-dir * 0.3f);
        Gizmos.DrawLine(tip, tip + headL);
        Gizmos.DrawLine(tip, tip + (Quaternion.Euler(0,0,-50) * headL));

        // Draw a preview of upcoming rows (simulate current row + few nexts)
        int rowsToPreview = Mathf.Max(1, previewRows);
        for (int r = 0; r < rowsToPreview; r++)
        {
            // The preview draws row 0 at the origin and later rows ahead in the movement
            // direction, matching where spawned rows will travel.
            float yLocal = r * ySpacing * ((direction == Direction.PositiveY) ? 1f : -1f);

            // stagger pattern along X on odd rows
            float shift = (r % 2 == 1) ? (staggerPercent * xSpacing) : 0f;

            // draw a handful of small spheres to show spacing/stagger
            int columns = Mathf.CeilToInt((widthX - shift + 0.0001f) / xSpacing);
            if (columns < 1) columns = 1;

            for (int c = 0; c < columns; c++)
            {
                float xBase = centerOnOriginX ? -half : 0f;
                float x = xBase + shift + c * xSpacing;
                if (centerOnOriginX)
                {
                    if (x < -half - 0.0001f) continue;
                    if (x >  half + 0.0001f) break;
                }
                else
                {
                    if (x < -0.0001f) continue;
                    if (x > (widthX + 0.0001f)) break;
                }
                Gizmos.DrawSphere(new Vector3(x, yLocal, 0f), 0.06f);
            }
        }

        // Despawn threshold lines
        Gizmos.color = despawnLineColor;
        float thresh = (direction == Direction.PositiveY) ? despawnDistance : -despawnDistance;
        left  = new Vector3(centerOnOriginX ? -half : 0f, thresh, 0);
        right = new Vector3(centerOnOriginX ?  half : widthX, thresh, 0);
        Gizmos.DrawLine(left, right);
    }
    
    ObjectPoolManager GetMgr()
    {
        switch (poolSource)
        {
            case PoolSource.GameSingleton:
                return GameSingleton.Instance?.objectPoolManager;
            case PoolSource.Singleton:
                return Singleton.Instance?.objectPoolManager;
            case PoolSource.MarbleSingleton:
                return MarbleSingleton.Instance?.objectPoolManager;
            default:
                return null;
        }
    }
}
