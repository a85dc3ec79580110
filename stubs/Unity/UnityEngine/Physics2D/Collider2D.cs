// Stand-in for Unity's UnityEngine.Collider2D, CircleCollider2D and BoxCollider2D (shapes in world space through the transform).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }

        /// <summary>The body this collider moves with: its own or the nearest parent's.</summary>
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public Bounds bounds => WorldShape().Bounds;

        public bool OverlapPoint(Vector2 point) => WorldShape().Distance(point, out _) <= 0f;
        /// <summary>The nearest point on the shape (the point itself when it lies inside).</summary>
        public Vector2 ClosestPoint(Vector2 position) => WorldShape().Closest(position);
        /// <summary>Colliders overlapping this one (not those on the same body), filtered; returns their count.</summary>
        public int Overlap(ContactFilter2D filter, List<Collider2D> results) => Physics2D.OverlapOf(this, filter, results);

        internal bool InPhysics
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                var body = attachedRigidbody;
                return body == null || body.simulated;
            }
        }

        internal virtual Vector2 HalfSize => Vector2.zero;
        internal virtual float Radius => 0f;

        internal Shape WorldShape()
        {
            var t = transform;
            Vector3 scale = t.lossyScale;
            float sx = Mathf.Abs(scale.x), sy = Mathf.Abs(scale.y);
            Vector2 ux = ((Vector2)(t.rotation * Vector3.right)).normalized, uy = ((Vector2)(t.rotation * Vector3.up)).normalized;
            if (ux == Vector2.zero) ux = Vector2.right;
            if (uy == Vector2.zero) uy = Vector2.up;
            Vector2 h = HalfSize;
            return new Shape
            {
                c = t.TransformPoint(offset), ux = ux, uy = uy,
                h = new Vector2(h.x * sx, h.y * sy), r = Radius * Mathf.Max(sx, sy),
            };
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal override float Radius => radius;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        internal override Vector2 HalfSize => size * 0.5f;
    }

    /// <summary>A collider's shape in world space: a box (centre, axes, half extents) grown by a radius; a circle has no box.</summary>
    internal struct Shape
    {
        public Vector2 c, ux, uy, h;
        public float r;

        public Vector2 Local(Vector2 p) { var d = p - c; return new Vector2(Vector2.Dot(d, ux), Vector2.Dot(d, uy)); }
        public Vector2 WorldDir(Vector2 l) => ux * l.x + uy * l.y;
        /// <summary>Half of the shape's extent along a world direction.</summary>
        public float Extent(Vector2 n) => Mathf.Abs(Vector2.Dot(ux, n)) * h.x + Mathf.Abs(Vector2.Dot(uy, n)) * h.y + r;

        public Bounds Bounds => new Bounds(c, new Vector3(Extent(Vector2.right) * 2f, Extent(Vector2.up) * 2f, 0f));

        /// <summary>Signed distance from a point to the surface (negative inside) and the outward normal there.</summary>
        public float Distance(Vector2 p, out Vector2 normal)
        {
            var l = Local(p);
            var d = l - new Vector2(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y));
            if (d.sqrMagnitude > 1e-12f) { float m = d.magnitude; normal = WorldDir(d / m); return m - r; }
            float dx = h.x - Mathf.Abs(l.x), dy = h.y - Mathf.Abs(l.y);
            if (dx < dy) { normal = ux * Mathf.Sign(l.x); return -dx - r; }
            normal = uy * Mathf.Sign(l.y); return -dy - r;
        }

        public Vector2 Closest(Vector2 p) { float s = Distance(p, out var n); return s <= 0f ? p : p - n * s; }

        /// <summary>How two shapes meet: separation (negative when overlapping), the normal from a to b, a contact point.</summary>
        public static void Contact(Shape a, Shape b, out float sep, out Vector2 n, out Vector2 point)
        {
            if (b.h == Vector2.zero)
            {
                float dist = a.Distance(b.c, out n);
                sep = dist - b.r;
                point = b.c - n * (b.r + sep / 2f);
                return;
            }
            if (a.h == Vector2.zero) { Contact(b, a, out sep, out n, out point); n = -n; return; }
            sep = float.NegativeInfinity; n = Vector2.up;
            foreach (var u in new[] { a.ux, a.uy, b.ux, b.uy })
            {
                float dc = Vector2.Dot(b.c - a.c, u), s = Mathf.Abs(dc) - a.Extent(u) - b.Extent(u);
                if (s > sep) { sep = s; n = u * Mathf.Sign(dc); }
            }
            var t = Vector2.Perpendicular(n);
            float at = Vector2.Dot(a.c, t), bt = Vector2.Dot(b.c, t), ae = a.Extent(t), be = b.Extent(t);
            float mid = (Mathf.Max(at - ae, bt - be) + Mathf.Min(at + ae, bt + be)) / 2f;
            point = t * mid + n * (Vector2.Dot(a.c, n) + a.Extent(n) + sep / 2f);
        }

        /// <summary>Distance along a unit direction to where a ray first meets the shape (0 when it starts inside), or -1.</summary>
        public float Ray(Vector2 origin, Vector2 dir, float max, out Vector2 normal)
        {
            if (Distance(origin, out _) <= 0f) { normal = -dir; return 0f; }
            Vector2 o = Local(origin), d = new Vector2(Vector2.Dot(dir, ux), Vector2.Dot(dir, uy)), bn = Vector2.zero;
            float best = float.PositiveInfinity;
            Slab(o, d, new Vector2(h.x + r, h.y), ref best, ref bn);
            Slab(o, d, new Vector2(h.x, h.y + r), ref best, ref bn);
            if (r > 0f)
                for (int i = 0; i < 4; i++)
                {
                    var k = o - new Vector2(i < 2 ? h.x : -h.x, i % 2 == 0 ? h.y : -h.y);
                    float b = Vector2.Dot(k, d), disc = b * b - (Vector2.Dot(k, k) - r * r);
                    if (disc < 0f) continue;
                    float tc = -b - Mathf.Sqrt(disc);
                    if (tc >= 0f && tc < best) { best = tc; bn = (k + d * tc) / r; }
                }
            normal = WorldDir(bn);
            return best <= max ? best : -1f;
        }

        static void Slab(Vector2 o, Vector2 d, Vector2 e, ref float best, ref Vector2 bn)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            Vector2 nn = Vector2.zero;
            for (int k = 0; k < 2; k++)
            {
                if (Mathf.Abs(d[k]) < 1e-9f) { if (Mathf.Abs(o[k]) > e[k]) return; continue; }
                float t1 = (-e[k] - o[k]) / d[k], t2 = (e[k] - o[k]) / d[k], s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; nn = k == 0 ? new Vector2(s, 0f) : new Vector2(0f, s); }
                tmax = Mathf.Min(tmax, t2);
            }
            if (tmin > tmax || tmin < 0f || tmin >= best) return;
            best = tmin; bn = nn;
        }
    }
}
