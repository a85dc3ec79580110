using UnityEngine;

// Ensure this always has a LineRenderer
[RequireComponent(typeof(LineRenderer))]
public class CatenaryLineRenderer : MonoBehaviour
{
    [Tooltip("Catenary parameter 'a' (sag). Larger => flatter. Must be > 0.")]
    public float a = 1f;

    [Tooltip("Number of segments to draw.")]
    public int segments = 24;

    public Transform startPoint;
    public Transform endPoint;

    [Tooltip("Optional: add some thickness based on distance (multiplies LineRenderer width).")]
    public bool scaleWidthWithLength = false;

    public float baseWidth = 0.035f;
    public float widthLengthFactor = 0.015f;

    private LineRenderer _lr;

    void Awake()
    {
        _lr = this.GetComponent<LineRenderer>(); // grab LineRenderer on the same object
    }

    /// <summary>
    /// LateUpdate reads endpoints after they have moved in Update.
    /// </summary>
    void LateUpdate()
    {
        // A non-positive a would divide by zero inside Cosh, and fewer than two segments would
        // divide by zero at segments - 1. The line then keeps last frame's points.
        if (!startPoint || !endPoint || _lr == null || a <= 0f || segments < 2)
            return;

        Vector3 p0 = startPoint.position;
        Vector3 p1 = endPoint.position;

        Vector3 chord = p1 - p0;
        float L = chord.magnitude;

        // If endpoints coincide, draw a degenerate segment
        if (L < 1e-5f)
        {
            _lr.positionCount = 2;
            _lr.SetPosition(0, p0);
            _lr.SetPosition(1, p1);
            return;
        }

        // Construct orthonormal 2D frame:
        // u = along-chord, v = "vertical-ish" but perpendicular to u
        Vector3 u = chord.normalized;

        // Choose a world up; if too aligned with u, use another axis
        Vector3 worldUp = Vector3.up;
        // When the chord is nearly vertical, its cross product with up nearly vanishes. The sag
        // then bends along world right instead of down.
        if (Mathf.Abs(Vector3.Dot(u, worldUp)) > 0.98f)
            worldUp = Vector3.right;

        // Make v orthogonal to u
        Vector3 v = Vector3.Cross(u, worldUp);
        // Cross twice so v is world up with its along-chord part removed, so negative heights hang
        // toward the ground.
        v = Vector3.Cross(v.normalized, u); // ensure orthogonality and normalization
        v = v.normalized;

        // Solve for x0 using the analytic catenary relation.
        // d = a*(cosh((L - x0)/a) - cosh(x0/a))
        // Let delta = dot(p1 - p0, v) - (y1 - y0) = deltaH - deltaY
        float deltaH = Vector3.Dot(p1 - p0, v);   // offset along v
        // v is perpendicular to the chord, so deltaH is zero apart from rounding. With delta zero
        // the root is x0 = L/2, a symmetric sag. Example: a=1, L=2 gives x0=1 and a dip of
        // cosh(1)-1 ≈ 0.54.
        float deltaY = 0f;
        float delta = deltaH - deltaY;

        // Solve x0 via bisection on F(x0) - delta = 0.
        float x0 = SolveX0_Bisect(delta, L, a);

        // Compute y00 so the curve starts at p0
        float y00 = deltaY - a * Cosh((-x0) / a);

        // Sample and draw
        _lr.positionCount = segments;

        for (int i = 0; i < segments; i++)
        {
            // segments counts points, not spans. The first is at s=0 and the last at s=L, so 24
            // gives 23 spans.
            float s = (i / (float)(segments - 1)) * L;            // distance along u
            float y = a * Cosh((s - x0) / a) + y00;               // height along v

            Vector3 world = p0 + u * s + v * y;
            _lr.SetPosition(i, world);
        }

        // Optional: thickness variation
        if (scaleWidthWithLength)
        {
            // Example: L=4 gives 0.035 + 0.015*4 = 0.095. When the flag is off, the inspector
            // widths stay.
            float width = baseWidth + widthLengthFactor * L;
            _lr.startWidth = width;
            _lr.endWidth = width;
        }
    }

    // Numeric helper functions
    static float Cosh(float v) => 0.5f * (Mathf.Exp(v) + Mathf.Exp(-v));

    // Solve for x0 such that F(x0) = delta, where
    // F(x0) = a*(cosh((L - x0)/a) - cosh(x0/a))
    static float SolveX0_Bisect(float delta, float L, float a)
    {
        // Search range for x0: use a modest bracket and expand as needed
        float lo = 0f;
        // F falls steadily as x0 grows, because its slope is -(sinh((L-x0)/a)+sinh(x0/a)) < 0. Any
        // sign change therefore brackets the one root.
        float hi = L;

        float fLo = F(lo, L, a) - delta;
        float fHi = F(hi, L, a) - delta;

        // If signs don't bracket, expand once
        if (Mathf.Sign(fLo) == Mathf.Sign(fHi))
        {
            lo *= 2f; hi *= 2f;
            fLo = F(lo, L, a) - delta;
            fHi = F(hi, L, a) - delta;
        }

        // If still no bracket, just return mid as a safety net
        if (Mathf.Sign(fLo) == Mathf.Sign(fHi))
            return 0.5f * (lo + hi);

        // 64 halvings is more than float precision can use, so the loop usually exits early on the
        // tolerance.
        for (int iter = 0; iter < 64; iter++)
        {
            float mid = 0.5f * (lo + hi);
            float fMid = F(mid, L, a) - delta;

            if (Mathf.Abs(fMid) < 1e-5f) return mid;

            if (Mathf.Sign(fMid) == Mathf.Sign(fLo))
            {
                lo = mid; fLo = fMid;
            }
            else
            {
                hi = mid; fHi = fMid;
            }
        }
        return 0.5f * (lo + hi);
    }

    // F(x0) = a*(cosh((L - x0)/a) - cosh(x0/a))
    static float F(float x0, float L, float a)
        => a * (Cosh((L - x0) / a) - Cosh(x0 / a));
}
