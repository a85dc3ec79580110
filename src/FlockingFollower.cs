/*
 * Steers a Rigidbody2D toward a chosen Ball by setting its velocity on each physics step. That
 * velocity sums a PID term on the offset to the ball (scaled by targetWeight), boid cohesion,
 * alignment and separation over a shared flock list, and Perlin noise, clamped to maxSpeed. The
 * ball comes from a trigger contact or, with requireTriggerEnter off, a random pick in OnSpawn;
 * Ball.BallDisabledEvent releases it. Flock lists are built per PooledObjectData from the pool
 * manager and cached statically until a board clear. Child bonk components are switched on while a
 * ball is chased.
 */
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class FlockingFollower : MonoBehaviour, ISpawnBehavior
{
    // ---- PID gains ----
    [Header("PID Gains")]
    public float Kp = 5f;
    public float Ki = 0f;
    public float Kd = 0.1f;

    [Header("Pooled Object")]
    [Tooltip("The PooledObjectData this follower belongs to")]
    public PooledObjectData pooledObjectData;

    public Collider2D triggerCollider;

    [Header("Flocking Weights")]
    public float cohesionWeight = 1.0f;
    public float alignmentWeight = 1.0f;
    public float separationWeight = 1.5f;
    public float targetWeight = 2.0f;
    /// <summary>
    /// Only members closer than this, and not at the exact same point, add to the separation push.
    /// </summary>
    public float separationDistance = 1.0f;

    [Header("Speed Limits")]
    public float maxSpeed = 10f;

    [Header("Noise")]
    [Tooltip("Strength of random noise added to velocity")]
    public float noiseStrength = 1f;
    [Tooltip("Frequency of noise variation")]
    public float noiseFrequency = 1f;

    [Header("Flock Members")]
    [Tooltip("Other flockers in this pooled group")]
    public List<FlockingFollower> flockers;

    [Header("Detection")]
    public bool requireTriggerEnter = true;
    /// <summary>
    /// Only checked in OnBallDisabled; OnSpawn turns the components off whenever it ends without a
    /// target.
    /// </summary>
    public bool disableBonkerWhileNotChasing = true;

    [Header("Feedback")]
    public MMF_Player startFollowFeel;

    private Rigidbody2D rb;
    private Ball currentBall;
    private Vector2 integral;
    private Vector2 lastError;
    /// <summary>
    /// Position in the Perlin field, randomized per follower so followers do not wobble in sync.
    /// </summary>
    private float noiseTimer;

    private Bonker bonker;
    private AddBonkMultOnCollide addBonkMult;
    
    // Cache by prefab: Data -> cached list
    private static readonly Dictionary<PooledObjectData, List<FlockingFollower>> s_PoolCache
        = new Dictionary<PooledObjectData, List<FlockingFollower>>();

    // Scratch buffer for GC-free pool refresh
    private static readonly List<FlockingFollower> s_BuildScratch
        = new List<FlockingFollower>(64);

    // One-time hook to clear caches between sessions/resets
    private static bool s_ClearHooked;

    /// <summary>
    /// Runs before the first scene loads, so static state left from a previous play session is
    /// cleared and the next Awake subscribes the clear hook again.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_PoolCache.Clear();
        s_BuildScratch.Clear();
        s_ClearHooked = false;
    }

    /// <summary>
    /// Subscribes ClearCachedLists to the board-clear event at most once, guarded by s_ClearHooked.
    /// </summary>
    private static void EnsureClearHook()
    {
        if (s_ClearHooked) return;
        GameStateMachine.ClearBoardAction += ClearCachedLists;
        s_ClearHooked = true;
    }

    /// <summary>
    /// Only forces the next Awake to rebuild; lists already assigned to live followers stay
    /// referenced by them.
    /// </summary>
    private static void ClearCachedLists()
    {
        s_PoolCache.Clear();
    }
    
    void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        integral = Vector2.zero;
        lastError = Vector2.zero;
        noiseTimer = Random.Range(0f, 100f);

        bonker = GetComponentInChildren<Bonker>();
        addBonkMult = GetComponentInChildren<AddBonkMultOnCollide>();
        
        EnsureClearHook();
        
        flockers = GetOrBuildCachedFlockers();
    }

    void OnEnable()
    {
        Ball.BallDisabledEvent += OnBallDisabled;
    }

    void OnDisable()
    {
        Ball.BallDisabledEvent -= OnBallDisabled;
    }

    private void PopulateFlockers()
    {
        // Find ALL FlockingFollowers in the scene
        var found = FindObjectsByType<FlockingFollower>(FindObjectsSortMode.None);

        // Convert to a List<FlockingFollower>
        flockers = new List<FlockingFollower>(found);
    }

    /// <summary>
    /// The empty lists returned when pooledObjectData or the pool manager is missing are not
    /// cached, so a later Awake tries again.
    /// </summary>
    private List<FlockingFollower> GetOrBuildCachedFlockers()
    {
        // Guard: nothing to build from
        if (pooledObjectData == null)
            return new List<FlockingFollower>(0);

        // Try cache first
        if (s_PoolCache.TryGetValue(pooledObjectData, out var cached)
            && cached != null)
        {
            // Quick validity check: if any entry is null, we consider it dirty
            bool anyNull = false;
            // A destroyed Unity object compares equal to null, so one destroyed member marks the
            // cached list stale and it is rebuilt.
            for (int i = 0; i < cached.Count; i++)
            {
                if (cached[i] == null) { anyNull = true; break; }
            }
            if (!anyNull) return cached;      // ✅ cache hit
            // else: rebuild path below
        }

        // Need a pool manager to query the group
        var poolManager = GameSingleton.Instance
            ? GameSingleton.Instance.objectPoolManager
            : null;
        if (poolManager == null)
            return new List<FlockingFollower>(0);

        // Build into scratch (no GC), then materialize a right-sized list
        s_BuildScratch.Clear();
        // The shared static scratch list is filled, then copied, so the cached list is never the
        // buffer the next rebuild clears.
        poolManager.GetComponentsInPoolNonAlloc(pooledObjectData, s_BuildScratch);

        var built = new List<FlockingFollower>(s_BuildScratch.Count);
        for (int i = 0; i < s_BuildScratch.Count; i++)
        {
            var f = s_BuildScratch[i];
            if (f != null) built.Add(f); // defensive: keep only non-null
        }

        s_PoolCache[pooledObjectData] = built;
        return built;
    }
    
    void OnTriggerEnter2D(Collider2D other)
    {
        // The first ball contacted is kept until OnBallDisabled releases it.
        if (currentBall != null) return;
        if (requireTriggerEnter == false) return;
        Ball ball = other.GetComponent<Ball>();
        if (ball != null)
        {
            currentBall = ball;
            // Resetting the PID state keeps the previous chase's accumulated offset and last error
            // out of the new one.
            integral = Vector2.zero;
            lastError = Vector2.zero;
            noiseTimer = Random.Range(0f, 100f);
            if (startFollowFeel != null) startFollowFeel.PlayFeedbacks();
            SetComponents(true);
        }
    }

    void FixedUpdate()
    {
        if (currentBall == null) return;

        Vector2 pos = rb.position;

        // PID component
        Vector2 toTarget = (Vector2)currentBall.transform.position - pos;
        // Example with Kp 5, Ki 0, Kd 0.1 and an offset of (2,0) unchanged since the last step:
        // derivative is (0,0), pidVel is (10,0), and targetWeight 2 makes it (20,0), which the
        // clamp later cuts to length 10.
        integral += toTarget * Time.fixedDeltaTime;
        Vector2 derivative = (toTarget - lastError) / Time.fixedDeltaTime;
        Vector2 pidVel =  Kp * toTarget + Ki * integral + Kd * derivative;  
        lastError = toTarget;

        // Flocking vectors
        Vector2 cohesion = ComputeCohesion(pos);
        Vector2 alignment = ComputeAlignment();
        Vector2 separation = ComputeSeparation(pos);

        Vector2 boidVel =
            cohesion * cohesionWeight +
            alignment * alignmentWeight +
            separation * separationWeight;

        // Noise offset
        noiseTimer += Time.fixedDeltaTime * noiseFrequency;
        // PerlinNoise returns about 0..1, so subtracting 0.5 and doubling gives each axis roughly
        // -noiseStrength..+noiseStrength; sampling along separate axes keeps x and y independent.
        Vector2 noise = new Vector2(
            Mathf.PerlinNoise(noiseTimer, 0f) - 0.5f,
            Mathf.PerlinNoise(0f, noiseTimer) - 0.5f
        ) * 2f * noiseStrength;

        // Combine and clamp
        Vector2 totalVel = boidVel + pidVel * targetWeight + noise;
        rb.linearVelocity = Vector2.ClampMagnitude(totalVel, maxSpeed);
        
    }

    Vector2 ComputeCohesion(Vector2 pos)
    {
        // Inactive members are skipped; with none active the result is zero, otherwise a unit
        // vector toward their average position.
        if (flockers == null || flockers.Count == 0) return Vector2.zero;
        Vector2 center = Vector2.zero;
        int count = 0;
        foreach (var f in flockers)
        {
            if (f.gameObject.activeInHierarchy)
            {
                center += f.rb.position;
                count++;
            }
        }
        if (count == 0) return Vector2.zero;
        center /= count;
        return (center - pos).normalized;
    }

    Vector2 ComputeAlignment()
    {
        // Returns only the direction of the active members' average velocity, so a slow flock
        // pulls as strongly as a fast one.
        if (flockers == null || flockers.Count == 0) return Vector2.zero;
        Vector2 avg = Vector2.zero;
        int count = 0;
        foreach (var f in flockers)
        {
            if (f.gameObject.activeInHierarchy)
            {
                avg += f.rb.linearVelocity;
                count++;
            }
        }
        if (count == 0) return Vector2.zero;
        avg /= count;
        return avg.normalized;
    }

    Vector2 ComputeSeparation(Vector2 pos)
    {
        Vector2 steer = Vector2.zero;
        int neighbors = 0;
        foreach (var f in flockers)
        {
            if (f.gameObject.activeInHierarchy)
            {
                Vector2 diff = pos - f.rb.position;
                float dist = diff.magnitude;
                // The dist > 0 test skips a member at exactly this position, such as this
                // follower's own entry, and avoids dividing by zero.
                if (dist < separationDistance && dist > 0f)
                {
                    // Dividing the unit direction by distance favours closer neighbours: at 0.5
                    // units the push has length 2, at 0.25 it has length 4.
                    steer += diff.normalized / dist;
                    neighbors++;
                }
            }
        }
        if (neighbors == 0) return Vector2.zero;
        // Averaged then normalized, so only the direction remains and separationWeight alone sets
        // its strength.
        steer /= neighbors;
        return steer.normalized;
    }

    void OnBallDisabled(Ball b)
    {
        if (b == currentBall)
        {
            currentBall = null;
            // Velocity is zeroed here because FixedUpdate stops writing it once there is no ball.
            rb.linearVelocity = Vector2.zero;
            if (disableBonkerWhileNotChasing) SetComponents(false);
        }
    }

    /// <summary>
    /// Clears the target on pool spawn; with requireTriggerEnter on, the follower idles with
    /// components off until a trigger contact.
    /// </summary>
    public void OnSpawn()
    {
        currentBall = null;
        if (requireTriggerEnter == false && GameSingleton.Instance != null)
        {
            Ball ball = GameSingleton.Instance.gameStateMachine.GetRandomActiveBall();
            if (ball == null)
            {
                // Returns without calling SetComponents, so the bonk components keep their
                // previous state.
                return;
            }
            currentBall = ball;
        }
        if (currentBall == null)
        {
            SetComponents(false);
            return;
        }
        SetComponents(true);
    }

    /// <summary>
    /// Sets the child bonk components' enabled flags; a missing child is ignored.
    /// </summary>
    void SetComponents(bool on)
    {
        if (bonker != null) bonker.bonkerEnabled = on;
        if (addBonkMult != null) addBonkMult.addBonkMultEnabled = on;
    }
}
