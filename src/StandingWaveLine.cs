using UnityEngine;

[ExecuteAlways]
[RequireComponent(typeof(LineRenderer))]
public class StandingWaveLine : MonoBehaviour, ISpawnBehavior
{
    [Header("Endpoints (optional)")]
    public Transform startPoint;
    public Transform endPoint;

    [Header("Wave Shape")]
    [Min(3)] public int segments = 64;                 

    [Tooltip("Starting peak offset from the center line (world units). On spawn, amplitude resets to this.")]
    public float startAmplitude = 0.25f;

    [Tooltip("Current runtime amplitude. This value decays over time if decayOverTime > 0.")]
    public float amplitude = 0.25f;

    [Tooltip("Standing-wave mode number (nodes at ends). n = 1,2,3...")]
    [Min(1)] public int modeNumber = 1;                

    [Tooltip("Oscillation frequency in Hz.")]
    public float frequency = 1f;                       

    [Tooltip("Additional phase (radians).")]
    public float phase = 0f;                           

    [Tooltip("Optional amplitude envelope along the length (x: 0→1, y: 0→1).")]
    public AnimationCurve envelope = AnimationCurve.Linear(0, 1, 1, 1);

    [Header("Runtime")]
    [Tooltip("Use unscaled time (ignores Time.timeScale) for both motion and decay.")]
    public bool useUnscaledTime = false;

    [Tooltip("Linear decay of amplitude per second. 0 = no decay. (A = max(0, A - rate*dt))")]
    public float decayOverTime = 0f;

    private LineRenderer lr;
    private Vector3[] posBuf;

    void OnEnable()
    {
        lr = GetComponent<LineRenderer>();
        EnsureBuffer();
        
        // initialize amplitude from startAmplitude in play mode; in editor, keep the value editable.
        if (!Application.isPlaying)
        {
            // In the editor a zero startAmplitude takes the current amplitude so the line is not
            // flattened on enable.
            if (Mathf.Approximately(startAmplitude, 0f))
                startAmplitude = Mathf.Max(startAmplitude, amplitude);
        }
        // Every enable resets the decayed amplitude to the starting value.
        amplitude = startAmplitude;

        ApplyOnce(0f); // initialize
    }

    void OnValidate()
    {
        if (segments < 3) segments = 3;
        if (modeNumber < 1) modeNumber = 1;

        if (lr == null) lr = GetComponent<LineRenderer>();
        EnsureBuffer();

        // Only enforce default when we don't already have a meaningful startAmplitude.
        if (startAmplitude <= 0f && amplitude > 0f)
            startAmplitude = amplitude;

        ApplyOnce(0f); // initialize
    }

    void EnsureBuffer()
    {
        if (lr == null) return;
        // Resizes both buffers together so SetPositions always gets exactly positionCount points.
        if (posBuf == null || posBuf.Length != segments)
            posBuf = new Vector3[segments];
        if (lr.positionCount != segments)
            lr.positionCount = segments;
    }

    void Update()
    {
        if (PauseManager.IsPaused()) return;

        float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        float t    = useUnscaledTime ? Time.unscaledTime    : Time.time;

        // amplitude decay (clamped at zero)
        if (decayOverTime > 0f && amplitude > 0f)
        {
            amplitude = Mathf.Max(0f, amplitude - decayOverTime * dt);
        }

        ApplyOnce(t);
    }

    /// <summary>
    /// Called by the pool spawner immediately after Instantiate/Reuse.
    /// Sets amplitude = startAmplitude and updates positions.
    /// </summary>
    public void OnSpawn()
    {
        amplitude = startAmplitude;
        float t = useUnscaledTime ? Time.unscaledTime : Time.time;
        ApplyOnce(t);
    }

    /// <summary>
    /// Write world-space positions into LineRenderer buffer and apply once.
    /// Supports world/local LR modes. No garbage, reuses posBuf.
    /// </summary>
    private void ApplyOnce(float timeNow)
    {
        if (lr == null) return;
        EnsureBuffer();

        // Resolve endpoints (prefer explicit references)
        Vector3 A, B;
        if (startPoint != null && endPoint != null)
        {
            A = startPoint.position;
            B = endPoint.position;
        }
        else if (lr.positionCount >= 2)
        {
            // LR has enough points; treat them as endpoints if needed
            A = lr.useWorldSpace ? lr.GetPosition(0) : transform.TransformPoint(lr.GetPosition(0));
            B = lr.useWorldSpace ? lr.GetPosition(lr.positionCount - 1) : transform.TransformPoint(lr.GetPosition(lr.positionCount - 1));
        }
        else
        {
            // Default world segment if nothing provided
            A = transform.position + Vector3.left * 0.5f;
            B = transform.position + Vector3.right * 0.5f;
        }

        Vector3 AtoB = B - A;
        float L = AtoB.magnitude;

        // Degenerate line (A==B) or no length: collapse to A (avoid x→0 singularity)
        if (L <= 1e-6f)
        {
            for (int i = 0; i < segments; i++)
                posBuf[i] = A;
            CommitPositions();
            return;
        }

        Vector3 dir = AtoB / L;
        // 2D-safe normal (perp to direction in XY-plane)
        Vector3 normal = new Vector3(-dir.y, dir.x, 0f);
        if (normal.sqrMagnitude < 1e-6f)
        {
            // direction is (near) vertical; use horizontal normal
            normal = Vector3.Cross(dir, Vector3.forward).normalized;
            if (normal.sqrMagnitude < 1e-6f)
                normal = Vector3.up;
        }

        // Temporal factor (constant along x for standing-wave test)
        float temporal = Mathf.Cos(2f * Mathf.PI * frequency * timeNow + phase);

        int n = segments;
        for (int i = 0; i < n; i++)
        {
            float x = (n == 1) ? 0f : (float)i / (n - 1); // normalized across the line
            Vector3 basePos = Vector3.Lerp(A, B, x);

            float env  = (envelope != null) ? Mathf.Max(0f, envelope.Evaluate(x)) : 1f;
            // Mode n gives n half-waves with n+1 nodes. Example: n = 2 has a node at the midpoint,
            // x = 0.5.
            float spatial = Mathf.Sin(modeNumber * Mathf.PI * x); // pins ends when sin(0) = sin(nπ) = 0
            float offset  = amplitude * env * spatial * temporal;

            Vector3 worldPos = basePos + normal * offset;

            // Convert to local space if the LineRenderer is not in world space
            posBuf[i] = lr.useWorldSpace ? worldPos : transform.InverseTransformPoint(worldPos);
        }

        // Explicitly pin the end vertices to exact endpoints (visual guard)
        posBuf[0]         = lr.useWorldSpace ? A : transform.InverseTransformPoint(A);
        posBuf[n - 1]     = lr.useWorldSpace ? B : transform.InverseTransformPoint(B);

        CommitPositions();
    }

    void CommitPositions()
    {
        lr.SetPositions(posBuf);
    }
}
