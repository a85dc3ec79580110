/*
 * Moves a tornado in a straight line from startPos to endPos at moveSpeed. While it moves, it
 * pushes cabbages (and balls, if affectBalls is set) toward its X and upward, with strength
 * falling off by vertical distance. StartTornado, called from OnSpawn, places the tornado,
 * computes direction and path length, gives each active cabbage a dynamic body with zero gravity,
 * and sets _running. Update moves the tornado and FixedUpdate applies forces only while _running
 * is set and the game is not paused. Once the path is covered, FinishTornado restores cabbage
 * gravity and dynamic state; OnDisable does the same restore if the object is disabled mid-run.
 */
using UnityEngine;

public class Tornado : MonoBehaviour, ISpawnBehavior
{
    [Header("Path")]
    public Vector2 startPos = new Vector2(-9f, 0f);
    public Vector2 endPos = new Vector2(9f, 0f);
    [Tooltip("World units per second along the straight line from start to end.")]
    public float moveSpeed = 6f;

    [Header("Influence (Cabbages & Balls)")]
    [Tooltip("Half-height of the vertical band of strong suction around the tornado's centerline (Y).")]
    public float verticalRadius = 3.5f;
    [Tooltip("If true, only objects within verticalRadius get pulled. If false, they still get a tiny pull outside.")]
    public bool hardVerticalCutoff = false; // keep false unless you want a hard filter

    [Tooltip("Base horizontal pull (as acceleration) toward the tornado X, scaled by vertical falloff.")]
    public float horizontalPull = 20f;
    [Tooltip("Base upward lift (as acceleration) scaled by vertical falloff.")]
    public float upwardLift = 5f;

    [Header("Balls")]
    [Tooltip("Also apply forces to active balls.")]
    public bool affectBalls = false;
    [Tooltip("Scales ball forces relative to cabbage forces.")]
    public float ballForceScale = 1f;

    [Header("Finish")]
    [Tooltip("Disable the GameObject when the tornado finishes its path.")]
    public bool disableOnFinish = true;

    // --- internals ---
    public void OnSpawn()
    {
        StartTornado();
    }

    private bool _running = false;
    /// <summary>
    /// Read from the first cabbage in the list only, yet it decides for every cabbage whether
    /// RestoreCabbageStates makes it undynamic again.
    /// </summary>
    private bool _baselineWasDynamic = false;
    /// <summary>
    /// Unit direction from start to end; z is zero because it is built from Vector2 values.
    /// </summary>
    private Vector3 _dir;
    private float _pathLen;
    /// <summary>
    /// Distance covered so far; Update ends the run once this reaches _pathLen.
    /// </summary>
    private float _traveled;

    public void StartTornado()
    {
        // Move to start
        transform.position = startPos;
        _traveled = 0f;

        // Direction and length along start->end
        _dir = (endPos - startPos);
        _pathLen = _dir.magnitude;
        // A start and end closer than 0.0001 give no direction to normalize, so the tornado stays
        // idle and cabbages are left untouched.
        if (_pathLen < 0.0001f) { _running = false; return; }
        _dir /= _pathLen;

        // Snapshot + prep cabbages: dynamic & no gravity
        var cabs = GameSingleton.Instance.gameStateMachine.activeCabbages;
        // An empty list or a null first entry counts as not dynamic, so restore will call
        // MakeUnDynamic on each cabbage.
        _baselineWasDynamic = (cabs.Count > 0 && cabs[0] != null && cabs[0].isDynamic);

        for (int i = 0; i < cabs.Count; i++)
        {
            var c = cabs[i];
            // Null or inactive cabbages are skipped here, but restore still handles any that are
            // active by the time it runs.
            if (c == null || !c.gameObject.activeInHierarchy) continue;
            c.MakeDynamic();
            c.SetGravity(0f);
        }

        _running = true;
        enabled = true; // ensure update/fixedupdate run
    }

    void Update()
    {
        if (!_running) return;
        if (PauseManager.IsPaused()) return;  

        // Advance along line
        float step = moveSpeed * Time.deltaTime;
        // clamp at the end
        float remain = (_pathLen - _traveled);
        // Clamping to the remaining distance stops the tornado exactly at endPos: with 0.2 left
        // and a 0.3 step, it moves 0.2.
        float move = Mathf.Min(step, remain);
        transform.position += _dir * move;
        _traveled += move;

        // The tolerance lets float rounding in _traveled still end the run.
        if (_traveled >= (_pathLen - 0.0001f))
        {
            FinishTornado();
        }
    }

    void FixedUpdate()
    {
        if (!_running) return;
        if (PauseManager.IsPaused()) return;

        var gs = GameSingleton.Instance.gameStateMachine;
        float centerY = transform.position.y;
        float centerX = transform.position.x;

        // ---- Cabbages ----
        var cabs = gs.activeCabbages;
        for (int i = 0; i < cabs.Count; i++)
        {
            var c = cabs[i];
            if (c == null || !c.gameObject.activeInHierarchy || c.rb == null) continue;

            float dy = Mathf.Abs(c.transform.position.y - centerY);
            // Example: with verticalRadius 3.5 and dy 1.75, vert is 0.5, so the cabbage gets half
            // of horizontalPull and upwardLift; dy of 3.5 or more gives 0. The Max keeps a zero
            // radius from dividing by zero.
            float vert = 1f - Mathf.Clamp01(dy / Mathf.Max(0.0001f, verticalRadius)); // 1 at center Y, 0 at/beyond band
            if (hardVerticalCutoff && vert <= 0f) continue;

            // Mathf.Sign returns 1 for zero, so a cabbage exactly at centerX is pushed toward +X.
            float dirX = Mathf.Sign(centerX - c.transform.position.x);
            Vector2 force = new Vector2(dirX * horizontalPull * vert, upwardLift * vert);
            // ForceMode2D.Force is applied over the physics step and divided by mass, so heavier
            // bodies accelerate less.
            c.rb.AddForce(force, ForceMode2D.Force);
        }

        if (!affectBalls) return;

        // ---- Balls ----
        var balls = gs.activeBalls;
        for (int i = 0; i < balls.Count; i++)
        {
            var b = balls[i];
            if (b == null || !b.gameObject.activeInHierarchy || b.rb == null) continue;

            float dy = Mathf.Abs(b.transform.position.y - centerY);
            float vert = 1f - Mathf.Clamp01(dy / Mathf.Max(0.0001f, verticalRadius));
            if (hardVerticalCutoff && vert <= 0f) continue;

            float dirX = Mathf.Sign(centerX - b.transform.position.x);
            // Uses the same falloff as for cabbages, with the whole vector then scaled by
            // ballForceScale; balls keep their own gravity and body type.
            Vector2 force = new Vector2(dirX * horizontalPull * vert, upwardLift * vert) * ballForceScale;
            b.rb.AddForce(force, ForceMode2D.Force);
        }
    }

    void OnDisable()
    {
        // FinishTornado clears _running before it deactivates the object, so the restore here does
        // not run a second time.
        if (_running)
        {
            RestoreCabbageStates();
            _running = false;
        }
    }

    private void FinishTornado()
    {
        RestoreCabbageStates();
        _running = false;

        if (disableOnFinish)
            gameObject.SetActive(false);
    }

    private void RestoreCabbageStates()
    {
        var cabs = GameSingleton.Instance.gameStateMachine.activeCabbages;
        for (int i = 0; i < cabs.Count; i++)
        {
            var c = cabs[i];
            // Restore works on whatever is in activeCabbages now, which may not be the set that
            // was prepared at start.
            if (c == null || !c.gameObject.activeInHierarchy) continue;

            // restore dynamic if it wasn't initially
            if (!_baselineWasDynamic) c.MakeUnDynamic();

            // restore gravity
            c.ResetGravity();
        }
    }
}
