/*
 * Draws a sine wave on the attached LineRenderer between two transforms, tapering to zero at both
 * ends. LateUpdate advances a running phase and builds a unit direction from start to end plus a
 * perpendicular to displace along. It then writes evenly spaced points whose offset is sine times
 * amplitude times an envelope. OnValidate clamps the inspector values and keeps the point count in
 * step with segments.
 */
using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
public class SineWaveLineRenderer : MonoBehaviour
{
    [Header("Endpoints")]
    public Transform startPoint;
    public Transform endPoint;

    [Header("Wave Shape")]
    [Tooltip("Peak amplitude at mid-span before tapering.")]
    public float amplitude = 0.35f;

    [Tooltip("How many full sine cycles along the length.")]
    public float cycles = 2.0f;

    [Tooltip("Use sin(pi*t)^power as the envelope. Higher = tighter taper near ends.")]
    public float envelopePower = 1.0f;

    [Tooltip("Extra uniform scale applied to amplitude (handy for global tuning).")]
    public float amplitudeScale = 1.0f;

    [Header("Animation")]
    [Tooltip("Radians per second added to phase (wiggle speed).")]
    public float phaseSpeed = 4.0f;

    [Tooltip("Initial phase offset in radians.")]
    public float phaseOffset = 0.0f;

    [Header("Orientation")]
    [Tooltip("If true, pick a stable perpendicular wave-up. If false, use customWaveUp.")]
    public bool autoWaveUp = true;

    [Tooltip("Direction the wave displaces toward when autoWaveUp is false.")]
    public Vector3 customWaveUp = Vector3.up;

    [Header("Rendering")]
    public int segments = 32;

    LineRenderer _lr;
    float _phase;

    void Awake()
    {
        _lr = GetComponent<LineRenderer>();
        _phase = phaseOffset;
        if (_lr.positionCount != segments)
            _lr.positionCount = Mathf.Max(2, segments);
    }

    void OnValidate()
    {
        segments = Mathf.Max(2, segments);
        if (_lr == null) _lr = GetComponent<LineRenderer>();
        if (_lr != null) _lr.positionCount = segments;
        amplitude = Mathf.Max(0f, amplitude);
        cycles = Mathf.Max(0f, cycles);
        envelopePower = Mathf.Max(0.01f, envelopePower);
        amplitudeScale = Mathf.Max(0f, amplitudeScale);
    }

    void LateUpdate()
    {
        if (startPoint == null || endPoint == null || _lr == null) return;

        // Animate
        if (phaseSpeed != 0f)
            _phase += phaseSpeed * Time.deltaTime;

        Vector3 p0 = startPoint.position;
        Vector3 p1 = endPoint.position;
        Vector3 d = p1 - p0;
        float length = d.magnitude;

        // Coinciding endpoints give no direction to build the wave on, so a straight two-point
        // line is drawn instead.
        if (length < 1e-6f)
        {
            _lr.positionCount = 2;
            _lr.SetPosition(0, p0);
            _lr.SetPosition(1, p1);
            return;
        }

        Vector3 forward = d / length;

        // Choose a stable perpendicular "wave up"
        Vector3 perp;
        if (autoWaveUp)
        {
            // Up is swapped for right when the span is within about 18 degrees of vertical,
            // because a cross product with a near-parallel vector is close to zero.
            Vector3 worldUp = Vector3.up;
            // If nearly parallel, pick another axis
            if (Mathf.Abs(Vector3.Dot(worldUp, forward)) > 0.95f)
                worldUp = Vector3.right;

            // The second cross product gives a vector perpendicular to forward that lies in the
            // plane of forward and the chosen up axis.
            Vector3 w = Vector3.Cross(forward, worldUp);
            // Ensure orthogonal and stable
            w = Vector3.Cross(w.normalized, forward);
            perp = w.normalized;
            if (perp.sqrMagnitude < 1e-6f) perp = Vector3.up;
        }
        else
        {
            // Project custom up to be perpendicular to forward
            Vector3 tmp = customWaveUp - Vector3.Dot(customWaveUp, forward) * forward;
            // Subtracting the part along forward keeps only the sideways part of customWaveUp; if
            // that part is too short, Vector3.up is used.
            perp = (tmp.sqrMagnitude > 1e-6f) ? tmp.normalized : Vector3.up;
        }

        _lr.positionCount = segments;

        // Generate points
        for (int i = 0; i < segments; i++)
        {
            // t runs from 0 at the first point to 1 at the last; with 32 segments, point 8 sits at
            // t = 8/31.
            float t = i / (segments - 1f);
            float a = t * length;

            // Phase across cycles; plus time phase for motion
            float sineArg = (t * Mathf.PI * 2f * cycles) + _phase;

            // Independent taper so customers can tune shape without touching sine
            float envelope = Mathf.Pow(Mathf.Sin(Mathf.PI * t), envelopePower);

            // sin(pi*t) is 0 at both ends and 1 mid-span, so the line meets both endpoints
            // exactly, and a higher envelopePower narrows the bulge.
            float offset = Mathf.Sin(sineArg) * amplitude * amplitudeScale * envelope;

            Vector3 pos = p0 + forward * a + perp * offset;
            _lr.SetPosition(i, pos);
        }
    }
}
