using UnityEngine;

/// <summary>
/// Timer-based spawner for pooled objects using Rigidbody or Rigidbody2D.
/// 
/// Modes:
///  - Spread:
///      * Each burst spawns `quantityPerBurst` objects at the same time.
///      * Directions are spread over `angleSpread` degrees around the base direction.
///  - Volley:
///      * Each volley spawns `quantityPerBurst` objects in the SAME direction.
///      * Spawns are separated by `timeBetweenVolleySpawns` seconds.
///      * When the volley is complete, the normal `timeBetweenBursts` resumes.
/// 
/// Also:
///  - Optional indicator LineRendererCircle:
///      * Appears `indicatorShowTime` seconds before a burst.
///      * Shrinks from `indicatorMaxRadius` down to `indicatorMinRadius` exactly when the burst/volley starts.
///      * Can also fade its alpha from 0 -> 1 using the existing LineRenderer colors.
/// </summary>
public class SpawnPooledRBOnTimer : MonoBehaviour
{
    public enum DirectionMode
    {
        WorldDirection,
        Random
    }

    public enum BurstMode
    {
        Spread,
        Volley
    }

    [Header("Pooling")]
    [Tooltip("Pool entry to spawn from.")]
    public PooledObjectData pooledObject;

    [Header("Timing")]
    [Tooltip("Time in seconds between bursts (or volleys).")]
    public float timeBetweenBursts = 1f;

    [Tooltip("How many objects to spawn in each burst/volley.")]
    public int quantityPerBurst = 1;

    [Tooltip("How the burst behaves (all at once or staggered).")]
    public BurstMode burstMode = BurstMode.Spread;

    [Tooltip("Time between individual spawns when using Volley mode.")]
    public float timeBetweenVolleySpawns = 0.1f;

    [Header("Direction / Velocity")]
    public DirectionMode directionMode = DirectionMode.WorldDirection;

    [Tooltip("Direction in world space when using WorldDirection mode.")]
    public Vector2 worldDirection = Vector2.right;

    [Tooltip("Speed magnitude of the spawned rigidbodies.")]
    public float speed = 5f;

    [Tooltip("Angle spread in degrees for Spread mode, centered around base direction.")]
    public float angleSpread = 30f;

    [Header("Indicator Circle (Optional)")]
    [Tooltip("Optional LineRendererCircle used as a countdown indicator.")]
    public LineRendererCircle indicatorCircle;

    [Tooltip("How many seconds before the burst the circle becomes visible.")]
    public float indicatorShowTime = 0.5f;

    [Tooltip("Radius when the circle first appears.")]
    public float indicatorMaxRadius = 1f;

    [Tooltip("Radius when the burst actually fires.")]
    public float indicatorMinRadius = 0.1f;

    [Tooltip("Fade the circle alpha from 0 -> 1 as it shrinks.")]
    public bool fadeIndicatorAlpha = true;

    private float _burstTimer;

    // Volley state
    private bool _inVolley;
    private int _volleySpawned;
    private float _volleyTimer;

    // Indicator visuals
    private LineRenderer _indicatorLR;
    private Color _indicatorStartColor;
    private Color _indicatorEndColor;

    private void Awake()
    {
        // The LineRenderer's colors are captured before anything fades them, and they serve as the
        // full-alpha targets for the fade.
        if (indicatorCircle != null)
        {
            _indicatorLR = indicatorCircle.GetComponent<LineRenderer>();
            if (_indicatorLR != null)
            {
                _indicatorStartColor = _indicatorLR.startColor;
                _indicatorEndColor = _indicatorLR.endColor;
            }

            indicatorCircle.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        // While paused nothing advances, so the burst timer, the volley timer and the indicator
        // all freeze where they were.
        if (PauseManager.IsPaused())
            return;

        float dt = Time.deltaTime;

        // Volley is "in progress": process it first.
        if (burstMode == BurstMode.Volley && _inVolley)
        {
            HandleVolley(dt);
        }
        else
        {
            // Counting down the normal gap between bursts.
            if (timeBetweenBursts > 0f)
            {
                // With timeBetweenBursts at zero or below the timer never advances and no burst or
                // volley ever starts.
                _burstTimer += dt;
            }

            // Time to start a burst/volley?
            if (!_inVolley && timeBetweenBursts > 0f && _burstTimer >= timeBetweenBursts)
            {
                if (burstMode == BurstMode.Spread)
                {
                    DoSpreadBurst();
                }
                else
                {
                    StartVolleyBurst();
                }
            }
        }

        UpdateIndicator();
    }

    // ------------ SPREAD: single burst, angular spread ------------

    /// <summary>
    /// All objects are spawned immediately in one frame.
    /// Angular spread is applied around the base direction.
    /// </summary>
    private void DoSpreadBurst()
    {
        if (pooledObject == null || quantityPerBurst <= 0)
        {
            ResetBurstTimer();
            HideIndicator();
            return;
        }

        Vector2 baseDir = GetBaseDirection();
        // Angle of the base direction in degrees, measured from +X counter-clockwise.
        float baseAngle = Mathf.Atan2(baseDir.y, baseDir.x) * Mathf.Rad2Deg;

        // Also guards the step division, which would divide by zero when quantityPerBurst is 1.
        if (quantityPerBurst <= 1 || angleSpread <= 0f)
        {
            // Single object, no spread.
            SpawnOne(transform.position, baseDir);
        }
        else
        {
            // Spread around base direction.
            float step = angleSpread / (quantityPerBurst - 1);
            float startAngle = baseAngle - angleSpread * 0.5f;

            for (int i = 0; i < quantityPerBurst; i++)
            {
                float angle = startAngle + step * i;
                Vector2 dir = AngleToDirection(angle);
                SpawnOne(transform.position, dir);
            }
        }

        ResetBurstTimer();
        HideIndicator();
    }

    // ------------ VOLLEY: multiple spawns over time, same direction ------------

    /// <summary>
    /// Kicks off a volley. Spawns the first object immediately (if quantityPerBurst > 0),
    /// then HandleVolley() will take care of the rest over time.
    /// </summary>
    private void StartVolleyBurst()
    {
        if (pooledObject == null || quantityPerBurst <= 0)
        {
            ResetBurstTimer();
            HideIndicator();
            return;
        }

        // The first shot counts toward the total, so HandleVolley only spawns the remaining
        // quantityPerBurst - 1.
        _inVolley = true;
        _volleySpawned = 0;
        _volleyTimer = 0f;

        // Spawn the first one immediately.
        Vector2 dir = GetBaseDirection();
        SpawnOne(transform.position, dir);
        _volleySpawned++;

        // The gap timer restarts when the volley starts. Update only advances it outside a volley,
        // so the next gap is counted from when the volley ends.
        ResetBurstTimer();
        HideIndicator();
    }

    /// <summary>
    /// Handles continuing volley spawns over time.
    /// </summary>
    private void HandleVolley(float dt)
    {
        if (!_inVolley)
            return;

        // Catches a volley of one, which is complete as soon as it starts, so it ends on the
        // following frame.
        if (_volleySpawned >= quantityPerBurst)
        {
            // Volley complete
            _inVolley = false;
            _volleyTimer = 0f;
            ResetBurstTimer();
            return;
        }

        _volleyTimer += dt;

        // If timeBetweenVolleySpawns <= 0, treat it like "spawn all remaining immediately this frame".
        if (timeBetweenVolleySpawns <= 0f)
        {
            while (_volleySpawned < quantityPerBurst)
            {
                Vector2 dir = GetBaseDirection();
                SpawnOne(transform.position, dir);
                _volleySpawned++;
            }

            _inVolley = false;
            _volleyTimer = 0f;
            ResetBurstTimer();
            return;
        }

        // Spawn as many as time allows (usually 1, but supports larger dt).
        while (_volleyTimer >= timeBetweenVolleySpawns && _volleySpawned < quantityPerBurst)
        {
            // The leftover time is carried forward rather than zeroed, so the volley keeps its
            // average rate even when frame times vary.
            _volleyTimer -= timeBetweenVolleySpawns;

            // The direction is resolved again for each shot, so in Random mode each shot in a
            // volley gets its own direction.
            Vector2 dir = GetBaseDirection();
            SpawnOne(transform.position, dir);
            _volleySpawned++;
        }

        if (_volleySpawned >= quantityPerBurst)
        {
            _inVolley = false;
            _volleyTimer = 0f;
            ResetBurstTimer();
        }
    }

    // ------------ Shared helpers ------------

    private void ResetBurstTimer()
    {
        _burstTimer = 0f;
    }

    /// <summary>
    /// Actually grabs one object from the pool and sets its rigidbody velocity.
    /// </summary>
    private void SpawnOne(Vector2 position, Vector2 direction)
    {
        if (pooledObject == null)
            return;

        GameObject obj = pooledObject.Spawn(position, default(Quaternion));
        if (obj == null)
            return;

        // A zero direction falls back to +X instead of producing a zero velocity.
        if (direction.sqrMagnitude <= 0f)
        {
            direction = Vector2.right;
        }
        else
        {
            direction = direction.normalized;
        }

        Vector2 velocity = direction * speed;

        // Prefer Rigidbody2D.
        Rigidbody2D rb2d = obj.GetComponent<Rigidbody2D>();
        if (rb2d != null)
        {
            rb2d.linearVelocity = velocity;
            return;
        }

        // 3D fallback
        Rigidbody rb3d = obj.GetComponent<Rigidbody>();
        if (rb3d != null)
        {
            // Keeps the body's current Z velocity and replaces only X and Y.
            rb3d.linearVelocity = new Vector3(velocity.x, velocity.y, rb3d.linearVelocity.z);
        }
    }

    private Vector2 GetBaseDirection()
    {
        if (directionMode == DirectionMode.Random)
        {
            Vector2 r = Random.insideUnitCircle;
            // Near-zero samples fall back to +X, so normalizing never yields a zero vector.
            if (r.sqrMagnitude <= 0.0001f)
                r = Vector2.right;

            return r.normalized;
        }
        else // WorldDirection
        {
            // A near-zero worldDirection falls back to the spawner's facing, taken from
            // transform.right.
            if (worldDirection.sqrMagnitude <= 0.0001f)
            {
                // If empty, use the spawner's facing.
                return transform.right;
            }

            return worldDirection.normalized;
        }
    }

    private static Vector2 AngleToDirection(float angleDeg)
    {
        float rad = angleDeg * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
    }

    // ---------------- Indicator logic ----------------

    private void UpdateIndicator()
    {
        if (indicatorCircle == null || timeBetweenBursts <= 0f)
            return;

        // While a volley is happening, we treat the indicator as "off" to avoid weird overlaps.
        if (_inVolley)
        {
            HideIndicator();
            return;
        }

        // Example: a 1 second gap, a 0.5 show time and the timer at 0.8 give 0.2 seconds left.
        // That puts t at 0.6, so the radius is 60% of the way from the max radius to the min
        // radius.
        float timeUntilBurst = timeBetweenBursts - _burstTimer;

        // The window is (0, indicatorShowTime]. A show time of zero or less keeps the circle
        // hidden.
        if (timeUntilBurst > 0f && timeUntilBurst <= indicatorShowTime && indicatorShowTime > 0f)
        {
            // Activate it the first frame we enter the window.
            indicatorCircle.gameObject.SetActive(true);

            // t = 0 at maxRadius (just appeared), t = 1 at minRadius (about to burst)
            float t = 1f - (timeUntilBurst / indicatorShowTime);
            t = Mathf.Clamp01(t);

            // Shrink the radius over time
            float radius = Mathf.Lerp(indicatorMaxRadius, indicatorMinRadius, t);
            indicatorCircle.SetRadius(radius, true);

            // Optionally fade alpha
            if (_indicatorLR != null && fadeIndicatorAlpha)
            {
                Color startC = _indicatorStartColor;
                Color endC = _indicatorEndColor;

                float alphaT = Mathf.Clamp01(t);
                // Alpha scales the colors captured in Awake, not the current ones, so the fade
                // never compounds from frame to frame.
                startC.a = _indicatorStartColor.a * alphaT;
                endC.a = _indicatorEndColor.a * alphaT;

                _indicatorLR.startColor = startC;
                _indicatorLR.endColor = endC;
            }
        }
        else
        {
            // Outside the window: hide it and reset to "long" radius for next time.
            HideIndicator();
        }
    }

    private void HideIndicator()
    {
        if (indicatorCircle == null)
            return;

        // Runs on every frame outside the window, resetting the alpha and the radius each time.
        indicatorCircle.gameObject.SetActive(false);

        if (_indicatorLR != null && fadeIndicatorAlpha)
        {
            Color startC = _indicatorStartColor;
            Color endC = _indicatorEndColor;

            startC.a = 0f;
            endC.a = 0f;

            _indicatorLR.startColor = startC;
            _indicatorLR.endColor = endC;
        }

        // Optionally reset to max radius so it "restarts" from a fresh state
        indicatorCircle.SetRadius(indicatorMaxRadius, true);
    }
}
