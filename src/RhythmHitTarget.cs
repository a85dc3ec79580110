using System;
using UnityEngine;
using MoreMountains.Feedbacks;


[RequireComponent(typeof(LineRenderer))]
public class RhythmHitTarget : MonoBehaviour
{
    // -------------------
    // GAMEPLAY HIT RADIUS
    // -------------------
    [Header("Hit Detection")]
    [Tooltip("World-space radius used for gameplay hit checks (fixed).")]
    public float hitRadius = 0.6f;

    // --------------------------------
    // ANIMATED RING (THIS LINE RENDERER)
    // --------------------------------
    [Header("Animated Ring (this object's LineRenderer)")]
    [Tooltip("Visual radius at spawn (purely cosmetic).")]
    public float startVisualRadius = 1.25f;
    [Tooltip("Visual radius at hit time (purely cosmetic).")]
    public float endVisualRadius = 0.6f;
    [Range(12, 256)] public int circleSegments = 64;

    [Tooltip("Line width from spawn → hit.")]
    public float lineWidthStart = 0.08f;
    public float lineWidthEnd = 0.06f;
    [Range(0, 1)] public float alphaStart = 0.05f, alphaEnd = 1.0f;
    public Color lineColorRGB = Color.white;

    // --------------------------------
    // OPTIONAL REFERENCE RING (CHILD LR)
    // --------------------------------
    [Header("Reference Aim Ring (child LineRenderer)")]
    [Tooltip("Optional child LineRenderer that always draws a circle at endVisualRadius.")]
    public LineRenderer referenceRing;

    [Range(12, 256)] public int refSegments = 64;
    public float refLineWidth = 0.06f;                // thickness of reference ring
    [Range(0, 1)] public float refAlpha = 0.8f;      // separate alpha for ref
    public Color refColorRGB = new Color(1, 1, 1, 1); // reference ring color (defaults white)

    // -------------------------
    // ON-HIT VISUAL ANIMATION
    // -------------------------
    [Header("On-Hit Visuals")]
    [Tooltip("How long the ring should take to fade out after a hit (seconds).")]
    public float hitFadeDuration = 0.25f;

    [Tooltip("Absolute visual radius the ring grows to by the end of the hit fade.")]
    public float hitFinalRadius = 1.6f;

    [Tooltip("Judgment color for PERFECT.")]
    public Color perfectColor = new Color(1f, 0.95f, 0.3f);
    [Tooltip("Judgment color for GREAT.")]
    public Color greatColor = new Color(0.5f, 1f, 0.5f);
    [Tooltip("Judgment color for GOOD.")]
    public Color goodColor = new Color(0.6f, 0.8f, 1f);

    [Header("MMF Player")]
    [Tooltip("Optional MMF Player to play when the target is hit.")]
    public MMF_Player hitFeel;
    
    // -------------------------
    // ENUM / CALLBACKS
    // -------------------------
    public enum Judgment { Miss, Good, Great, Perfect }

    private Action<Judgment, Cabbage, Vector2> _onHit;
    private Action<Cabbage, Vector2> _onMiss;
    private Cabbage _cab;

    // Gameplay windows
    private float _perfect, _great, _good;

    // Timing
    private float _spawnSongTime;
    private float _hitStart;
    private float _hitEnd;
    private bool  _isHold;
    public float  HitStart => _hitStart;
    public float  HitEnd   => _hitEnd;
    public bool   IsHold   => _isHold;

    // Current animated visual radius
    private float _visualRadius;

    // Lifecycle
    public bool IsFinished { get; private set; }

    // time + pause
    private Func<float> _getSongTime;
    private Func<bool>  _isPaused;

    // Rendering buffers (LineRenderer points)
    private LineRenderer _mainLR;
    private Vector3[]    _mainVerts;
    private Vector3[]    _refVerts;

    // Hit-animation state
    private bool   _isHitFading;
    private float  _hitFadeElapsed;
    private Color  _hitStartColor;
    private float  _hitStartRadius;     // visual radius at hit time
    private float  _hitLineWidthAtHit;  // line width applied at hit time

    void Awake()
    {
        _mainLR = GetComponent<LineRenderer>();
        ConfigureLRDefaults(_mainLR);

        if (referenceRing) ConfigureLRDefaults(referenceRing);

        EnsureBuffers();
    }

    void OnEnable()
    {
        EnsureBuffers();
    }

    void OnValidate()
    {
        EnsureBuffers();
    }

    private static void ConfigureLRDefaults(LineRenderer lr)
    {
        if (!lr) return;
        // Vertices are built from transform.position in world space, so the rings must be redrawn
        // if the object moves.
        lr.useWorldSpace = true;
        lr.loop = false;
        lr.alignment = LineAlignment.View;
        lr.textureMode = LineTextureMode.Stretch;
    }

    private void EnsureBuffers()
    {
        // Clamped here too, because Range only limits the inspector.
        circleSegments = Mathf.Clamp(circleSegments, 12, 256);
        refSegments    = Mathf.Clamp(refSegments, 12, 256);

        // One extra point repeats the first to close the circle, since loop is off.
        if (_mainVerts == null || _mainVerts.Length != circleSegments + 1)
        {
            _mainVerts = new Vector3[circleSegments + 1];
            if (_mainLR != null) _mainLR.positionCount = _mainVerts.Length;
        }

        if (referenceRing != null)
        {
            if (_refVerts == null || _refVerts.Length != refSegments + 1)
            {
                _refVerts = new Vector3[refSegments + 1];
                referenceRing.positionCount = _refVerts.Length;
            }
        }
    }

    // Called by spawner
    public void Configure(
        RhythmConductor.Note.Kind kind,
        float tStart,
        float tEnd,
        float currentSongTime,
        float perfectWin,
        float greatWin,
        float goodWin,
        Action<Judgment, Cabbage, Vector2> onHit,
        Action<Cabbage, Vector2> onMiss,
        Cabbage cab,
        Func<float> songTimeProvider,
        Func<bool> isPausedProvider)
    {
        _isHold = kind == RhythmConductor.Note.Kind.Hold;

        _hitStart = tStart;
        // A hold's end is never earlier than its start. A reversed pair becomes a zero-length hold
        // at tStart.
        _hitEnd   = Mathf.Max(tEnd, tStart);

        _spawnSongTime = currentSongTime;

        _perfect = perfectWin;
        _great   = greatWin;
        _good    = goodWin;

        _onHit  = onHit;
        _onMiss = onMiss;
        _cab    = cab;

        // Null providers fall back to song time 0 and never paused.
        _getSongTime = songTimeProvider ?? (() => 0f);
        _isPaused    = isPausedProvider ?? (() => false);

        // Reset per-pool-use state
        IsFinished      = false;
        _isHitFading    = false;
        _hitFadeElapsed = 0f;

        _visualRadius = startVisualRadius;

        // Initial visuals
        SetMainLineWidth(lineWidthStart);
        SetMainLineColor(lineColorRGB, alphaStart);
        RedrawCircle(_mainLR, _mainVerts, circleSegments, _visualRadius);

        DrawReferenceRing();

        // Activated only after the visuals are set, so the first visible frame is already correct.
        gameObject.SetActive(true);
    }

    void Update()
    {
        if (IsFinished) return;

        // If game is paused, freeze the visual animation too (consistent with note motion).
        if (_isPaused())
            return;

        // ---- MAIN RING VISUAL REACT ----
        if (_isHitFading)
        {
            // On-hit: animate color alpha → 0, radius → hitFinalRadius
            _hitFadeElapsed += Time.deltaTime;
            // A zero or negative duration gives t = 1, so the target finishes on the first
            // unpaused frame.
            float t = hitFadeDuration > 0f ? Mathf.Clamp01(_hitFadeElapsed / hitFadeDuration) : 1f;

            // Radius grows from radius at hit → hitFinalRadius
            float r = Mathf.Lerp(_hitStartRadius, hitFinalRadius, t);

            RedrawCircle(_mainLR, _mainVerts, circleSegments, r);

            // Color: lock RGB to judgment color passed at hit-time; alpha 1 → 0
            Color c = _hitStartColor;
            c.a = Mathf.Lerp(1f, 0f, t);
            SetMainLineColor(c, c.a);

            // Done fading → finish normally
            if (t >= 1f) Finish();
            // Skips the pre-hit animation and the reference redraw while fading.
            return;
        }

        // ---- NORMAL (PRE-HIT) ANIMATION ----
        float songNow = _getSongTime();
        // The 0.01 s floor keeps the division finite when a note spawns at or after its hit time.
        // Example: spawn at 9.0 s, hit at 10.0 s, song at 9.5 s gives p = 0.5.
        float totalSingle = Mathf.Max(0.01f, _hitStart - _spawnSongTime);
        float p = totalSingle <= 0f ? 1f : Mathf.Clamp01((songNow - _spawnSongTime) / totalSingle);

        // radius + width + color over spawn→hit
        _visualRadius = Mathf.Lerp(startVisualRadius, endVisualRadius, p);
        SetMainLineWidth(Mathf.Lerp(lineWidthStart, lineWidthEnd, p));
        SetMainLineColor(lineColorRGB, Mathf.Lerp(alphaStart, alphaEnd, p));

        RedrawCircle(_mainLR, _mainVerts, circleSegments, _visualRadius);

        // ---- REFERENCE RING ----
        if (referenceRing != null)
        {
            // Redrawn every frame so the reference ring follows the transform.
            RedrawCircle(referenceRing, _refVerts, refSegments, endVisualRadius);
        }
    }

    // ---------- LineRenderer helpers ----------
    private void SetMainLineWidth(float w)
    {
        if (_mainLR == null) return;
        _mainLR.startWidth = w;
        _mainLR.endWidth   = w;
    }

    private void SetMainLineColor(Color rgb, float alpha)
    {
        if (_mainLR == null) return;

        var a = new Color(rgb.r, rgb.g, rgb.b, Mathf.Clamp01(alpha));
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(a, 0f), new GradientColorKey(a, 1f) },
            new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(a.a, 1f) }
        );
        _mainLR.colorGradient = grad;
    }

    private void DrawReferenceRing()
    {
        if (referenceRing == null) return;

        referenceRing.startWidth = refLineWidth;
        referenceRing.endWidth   = refLineWidth;

        var a = new Color(refColorRGB.r, refColorRGB.g, refColorRGB.b, Mathf.Clamp01(refAlpha));
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(a, 0f), new GradientColorKey(a, 1f) },
            new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(a.a, 1f) }
        );
        referenceRing.colorGradient = grad;

        RedrawCircle(referenceRing, _refVerts, refSegments, endVisualRadius);
    }

    private void RedrawCircle(LineRenderer lr, Vector3[] buffer, int segments, float radius)
    {
        // A buffer of the wrong size skips drawing silently, so EnsureBuffers must run after any
        // segment change.
        if (lr == null || buffer == null || buffer.Length != segments + 1) return;

        Vector3 c = transform.position;
        // Example: 64 segments gives about 0.098 rad per step.
        float step = (Mathf.PI * 2f) / segments;

        for (int i = 0; i < segments; i++)
        {
            float ang = step * i;
            buffer[i] = new Vector3(
                c.x + Mathf.Cos(ang) * radius,
                c.y + Mathf.Sin(ang) * radius,
                c.z
            );
        }
        buffer[segments] = buffer[0]; // close the loop

        lr.positionCount = buffer.Length;
        lr.SetPositions(buffer);
    }

    // ---------- HIT TEST / RESOLVE ----------

    /// <summary>
    /// Computes judgment given current song time and click position.
    /// Uses FIXED gameplay hitRadius, not visual radius.
    /// For hold notes, pick the min of |start-song| and |end-song|.
    /// </summary>
    public Judgment JudgeAt(float songNow, Vector2 clickWorldPos, out Vector2 usePos)
    {
        usePos = clickWorldPos;

        float r = hitRadius; // FIXED gameplay radius
        float dist2 = (clickWorldPos - (Vector2)transform.position).sqrMagnitude;
        // Comparing squared distances avoids a square root. A click exactly on the radius still
        // counts as inside.
        if (dist2 > r * r) return Judgment.Miss;

        // For holds, the nearer of start and end counts. Example: start 10 s, end 12 s, click at
        // 11.9 s gives dt = 0.1.
        float dStart = Mathf.Abs(songNow - _hitStart);
        float dEnd   = _isHold ? Mathf.Abs(songNow - _hitEnd) : dStart;
        float dt     = _isHold ? Mathf.Min(dStart, dEnd) : dStart;

        // Windows are tested tightest first, so this assumes perfect <= great <= good. Example:
        // windows 0.05/0.1/0.15 and dt 0.08 give Great.
        if (dt <= _perfect) return Judgment.Perfect;
        if (dt <= _great)   return Judgment.Great;
        if (dt <= _good)    return Judgment.Good;
        return Judgment.Miss;
    }

    /// <summary>
    /// Begin the visual FADE/GROW; gameplay callback fires immediately.
    /// </summary>
    public void ResolveHit(Judgment j, Vector2 worldPos)
    {
        // Notify gameplay immediately
        _onHit?.Invoke(j, _cab, worldPos);

        // Begin hit-fade visuals
        Color judgeColor = lineColorRGB;
        // Miss keeps the normal line colour.
        switch (j)
        {
            case Judgment.Perfect: judgeColor = perfectColor; break;
            case Judgment.Great:   judgeColor = greatColor;   break;
            case Judgment.Good:    judgeColor = goodColor;    break;
        }

        _isHitFading    = true;
        _hitFadeElapsed = 0f;

        // Freeze the animated state and start "grow+fade"
        _hitStartRadius = _visualRadius;

        // With t = 1 this is exactly lineWidthEnd.
        _hitLineWidthAtHit = Mathf.Lerp(lineWidthStart, lineWidthEnd, 1f); // treat as final width

        // Lock color RGB at judgment color; alpha (1→0) handled in Update
        _hitStartColor = new Color(judgeColor.r, judgeColor.g, judgeColor.b, 1f);

        // Apply the "starting" visual state immediately so the fade starts from the right look.
        SetMainLineWidth(_hitLineWidthAtHit);
        SetMainLineColor(_hitStartColor, 1f);

        // Hide reference ring immediately when we begin the fade.
        if (referenceRing) referenceRing.gameObject.SetActive(false);
    }

    /// <summary>
    /// Timeout/pass-through miss. Fires callback and finishes immediately (no fade).
    /// </summary>
    public void ResolveMiss()
    {
        // transform.position is converted to Vector2, dropping z.
        _onMiss?.Invoke(_cab, transform.position);
        Finish(); // no fade on miss
    }

    private void Finish()
    {
        // Set before the object is disabled.
        IsFinished = true;

        // Re-activate the reference ring for the next pool use
        if (referenceRing) referenceRing.gameObject.SetActive(true);

        // Return to pool
        gameObject.SetActive(false);
    }
}
