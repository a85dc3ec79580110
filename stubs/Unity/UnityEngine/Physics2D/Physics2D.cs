// Stand-in for Unity's UnityEngine.Physics2D (the plain 2D step: bodies, contacts, trigger/collision messages, queries).
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static partial class Physics2D
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        /// <summary>Shapes this close count as touching, so resting contacts stay in contact.</summary>
        const float ContactOffset = 0.01f;
        /// <summary>Approach speeds below this don't bounce.</summary>
        const float BounceThreshold = 1f;

        public static Vector2 gravity = new Vector2(0f, -9.81f);
        public static bool queriesHitTriggers = true;

        static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
        static Dictionary<(int, int), Touch> touching = new Dictionary<(int, int), Touch>();

        sealed class Touch
        {
            public Collider2D a, b;
            public bool trigger;
            public Vector2 normal, point, relativeVelocity; // normal from a to b; velocity of b relative to a
            public float separation;
        }

        static Physics2D()
        {
            Player.Resetting += () =>
            {
                touching.Clear(); ignoredPairs.Clear();
                gravity = new Vector2(0f, -9.81f); queriesHitTriggers = true;
            };
        }
        static (int, int) Key(Collider2D a, Collider2D b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (ignore) ignoredPairs.Add(Key(collider1, collider2));
            else ignoredPairs.Remove(Key(collider1, collider2));
        }

        static int Exclude(Collider2D c, Rigidbody2D body) => c.excludeLayers | (body != null ? (int)body.excludeLayers : 0);

        static bool MayTouch(Collider2D a, Rigidbody2D ba, Collider2D b, Rigidbody2D bb)
        {
            int la = a.gameObject.layer, lb = b.gameObject.layer;
            if (ignoredPairs.Contains(Key(a, b))) return false;
            return ((Exclude(a, ba) >> lb) & 1) == 0 && ((Exclude(b, bb) >> la) & 1) == 0;
        }

        static bool Is(Rigidbody2D body, RigidbodyType2D type) => body != null && body.bodyType == type;
        static bool Moves(Rigidbody2D body) => body != null && body.bodyType != RigidbodyType2D.Static;
        static Vector2 VelocityOf(Rigidbody2D body) => body == null ? Vector2.zero : body.bodyType == RigidbodyType2D.Dynamic ? body.linearVelocity : body.stepVelocity;
        static float InverseMass(Rigidbody2D body) => Is(body, RigidbodyType2D.Dynamic) ? 1f / Mathf.Max(1e-6f, body.mass) : 0f;
        static float Bounciness(Collider2D c, Rigidbody2D body)
        {
            var m = c.sharedMaterial != null ? c.sharedMaterial : body != null ? body.sharedMaterial : null;
            return m != null ? m.bounciness : 0f;
        }

        /// <summary>One step: moves the bodies, holds them at their joints, separates and bounces colliding ones, then sends Enter/Stay/Exit messages.</summary>
        public static bool Simulate(float step)
        {
            var cols = Player.Live<Collider2D>().Where(c => c.InPhysics).ToArray();
            var bodies = cols.Select(c => c.attachedRigidbody).ToArray();
            foreach (var body in Player.Live<Rigidbody2D>())
                if (body.simulated)
                {
                    Vector2 start = body.position;
                    body.Integrate(step);
                    if (body.collisionDetectionMode == CollisionDetectionMode2D.Continuous && body.bodyType == RigidbodyType2D.Dynamic)
                        Sweep(body, start, cols, bodies);
                }
            foreach (var joint in Player.Live<AnchoredJoint2D>())
                if (joint.enabled) Hold(joint, step);
            var shapes = cols.Select(c => c.WorldShape()).ToArray();
            // The shapes' half widths and heights, once: pushing a body apart moves its shapes' centres, never their extents.
            var half = shapes.Select(s => (Vector2)s.Bounds.extents).ToArray();
            var now = new Dictionary<(int, int), Touch>();
            for (int i = 0; i < cols.Length; i++)
                for (int j = i + 1; j < cols.Length; j++)
                {
                    Rigidbody2D ba = bodies[i], bb = bodies[j];
                    if (ba == null && bb == null || ba != null && ba == bb) continue;
                    bool trigger = cols[i].isTrigger || cols[j].isTrigger;
                    // Triggers need a body that isn't static on one side; collisions need a dynamic one.
                    if (trigger ? !Moves(ba) && !Moves(bb) : !Is(ba, RigidbodyType2D.Dynamic) && !Is(bb, RigidbodyType2D.Dynamic)) continue;
                    float reach = half[i].x + half[j].x + ContactOffset, reachY = half[i].y + half[j].y + ContactOffset;
                    if (Mathf.Abs(shapes[i].c.x - shapes[j].c.x) > reach || Mathf.Abs(shapes[i].c.y - shapes[j].c.y) > reachY) continue;
                    if (!MayTouch(cols[i], ba, cols[j], bb)) continue;
                    Shape.Contact(shapes[i], shapes[j], out float sep, out Vector2 n, out Vector2 point);
                    if (trigger ? sep >= 0f : sep >= ContactOffset) continue;
                    var touch = new Touch { a = cols[i], b = cols[j], trigger = trigger, normal = n, point = point, separation = sep, relativeVelocity = VelocityOf(bb) - VelocityOf(ba) };
                    now[Key(cols[i], cols[j])] = touch;
                    if (!trigger) Resolve(touch, ba, bb, bodies, shapes);
                }

            var before = touching;
            touching = now;
            foreach (var pair in now)
                Dispatch(pair.Value, before.ContainsKey(pair.Key) ? "Stay" : "Enter");
            foreach (var pair in before)
                if (!now.ContainsKey(pair.Key)) Dispatch(pair.Value, "Exit");
            return true;
        }

        /// <summary>Continuous detection for a body's circles: stops the move where one would first touch a solid collider.</summary>
        static void Sweep(Rigidbody2D body, Vector2 start, Collider2D[] cols, Rigidbody2D[] bodies)
        {
            Vector2 move = body.position - start;
            float length = move.magnitude, best = length;
            if (length <= 0f) return;
            for (int i = 0; i < cols.Length; i++)
            {
                // Only the body's non-trigger circle colliders are swept here, whereas Unity's
                // continuous detection covers every collider shape of a dynamic body.
                if (bodies[i] != body || !(cols[i] is CircleCollider2D) || cols[i].isTrigger) continue;
                var own = cols[i].WorldShape();
                for (int j = 0; j < cols.Length; j++)
                {
                    if (bodies[j] == body || cols[j].isTrigger || !MayTouch(cols[i], body, cols[j], bodies[j])) continue;
                    var other = cols[j].WorldShape();
                    other.r += own.r;
                    float t = other.Ray(own.c - move, move / length, best, out _);
                    if (t > 0f) best = t;
                }
            }
            if (best < length) body.position = start + move * (best / length);
        }

        /// <summary>Pushes dynamic bodies apart along the normal (by inverse mass) and exchanges momentum, bounced by the pair's bounciness.</summary>
        static void Resolve(Touch t, Rigidbody2D ba, Rigidbody2D bb, Rigidbody2D[] bodies, Shape[] shapes)
        {
            float wa = InverseMass(ba), wb = InverseMass(bb), w = wa + wb;
            if (w <= 0f) return;
            // The whole penetration is removed in this one step, whereas Unity's solver corrects
            // overlap gradually, scaled by Physics2D.baumgarteScale, and leaves a small linear
            // slop.
            if (t.separation < 0f)
            {
                float pen = -t.separation;
                if (wa > 0f) Push(ba, -t.normal * (pen * wa / w), bodies, shapes);
                if (wb > 0f) Push(bb, t.normal * (pen * wb / w), bodies, shapes);
            }
            // Only a normal impulse on linear velocity follows, so contacts here give no friction
            // and no spin, whereas Unity also applies the materials' friction and angular
            // impulses.
            float vn = Vector2.Dot(VelocityOf(bb) - VelocityOf(ba), t.normal);
            if (vn >= 0f) return;
            float e = -vn < BounceThreshold ? 0f : Mathf.Max(Bounciness(t.a, ba), Bounciness(t.b, bb));
            float impulse = -(1f + e) * vn / w;
            if (wa > 0f) ba.linearVelocity -= t.normal * (impulse * wa);
            if (wb > 0f) bb.linearVelocity += t.normal * (impulse * wb);
        }

        static void Push(Rigidbody2D body, Vector2 delta, Rigidbody2D[] bodies, Shape[] shapes)
        {
            body.position += delta;
            for (int k = 0; k < bodies.Length; k++)
                if (bodies[k] == body) shapes[k].c += delta;
        }

        static void Dispatch(Touch t, string phase)
        {
            if (t.trigger)
            {
                SendBoth(t.a, "OnTrigger" + phase + "2D", t.b);
                SendBoth(t.b, "OnTrigger" + phase + "2D", t.a);
                return;
            }
            SendBoth(t.a, "OnCollision" + phase + "2D", Seen(t.a, t.b, t.normal, t.relativeVelocity, t, phase));
            SendBoth(t.b, "OnCollision" + phase + "2D", Seen(t.b, t.a, -t.normal, -t.relativeVelocity, t, phase));
        }

        static Collision2D Seen(Collider2D self, Collider2D other, Vector2 normal, Vector2 relativeVelocity, Touch t, string phase)
        {
            var points = phase == "Exit" ? new ContactPoint2D[0] : new[]
            {
                new ContactPoint2D
                {
                    point = t.point, normal = normal, relativeVelocity = relativeVelocity, separation = t.separation,
                    collider = other, otherCollider = self, rigidbody = other.attachedRigidbody, otherRigidbody = self.attachedRigidbody,
                },
            };
            return new Collision2D(self, other, relativeVelocity, points);
        }

        /// <summary>Sends to the collider's object and, when the body sits on another object, to the body's too.</summary>
        static void SendBoth(Collider2D c, string message, object arg)
        {
            if (c.gameObject == null) return;
            Messages.Send(c.gameObject, message, arg);
            var body = c.attachedRigidbody;
            if (body != null && body.gameObject != c.gameObject) Messages.Send(body.gameObject, message, arg);
        }

        // ---- queries ----

        static IEnumerable<(Collider2D col, Shape shape)> Candidates(int layerMask) =>
            Player.Live<Collider2D>()
                .Where(c => c.InPhysics && (layerMask & (1 << c.gameObject.layer)) != 0 && (queriesHitTriggers || !c.isTrigger))
                .Select(c => (c, c.WorldShape()));

        static RaycastHit2D[] CastAll(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask)
        {
            Vector2 dir = direction.normalized;
            var hits = new List<RaycastHit2D>();
            foreach (var (col, shape) in Candidates(layerMask))
            {
                var grown = shape;
                grown.r += radius;
                float t = grown.Ray(origin, dir, distance, out Vector2 n);
                if (t < 0f) continue;
                Vector2 centre = origin + dir * t;
                hits.Add(new RaycastHit2D
                {
                    collider = col, distance = t, normal = n, centroid = centre,
                    point = t == 0f ? centre : centre - n * radius,
                    fraction = float.IsInfinity(distance) || distance <= 0f ? 0f : t / distance,
                });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        static RaycastHit2D First(RaycastHit2D[] hits) => hits.Length > 0 ? hits[0] : default;

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
            => First(CastAll(origin, 0f, direction, distance, layerMask));
        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
            => First(CastAll(origin, radius, direction, distance, layerMask));
        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
            => CastAll(origin, radius, direction, distance, layerMask);

        static Collider2D[] OverlapAll(Shape query, int layerMask)
        {
            var found = new List<Collider2D>();
            foreach (var (col, shape) in Candidates(layerMask))
            {
                Shape.Contact(query, shape, out float sep, out _, out _);
                if (sep <= 0f) found.Add(col);
            }
            return found.ToArray();
        }

        static Shape Circle(Vector2 point, float radius) => new Shape { c = point, ux = Vector2.right, uy = Vector2.up, r = radius };

        public static Collider2D[] OverlapPointAll(Vector2 point, int layerMask = DefaultRaycastLayers) => OverlapAll(Circle(point, 0f), layerMask);
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => OverlapAll(Circle(point, radius), layerMask);
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => OverlapCircleAll(point, radius, layerMask).FirstOrDefault();
        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers)
        {
            var all = OverlapCircleAll(point, radius, layerMask);
            int n = System.Math.Min(all.Length, results.Length);
            System.Array.Copy(all, results, n);
            return n;
        }
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers)
        {
            var rot = Quaternion.Euler(0f, 0f, angle);
            return OverlapAll(new Shape { c = point, ux = rot * Vector3.right, uy = rot * Vector3.up, h = size * 0.5f }, layerMask);
        }

        internal static int OverlapOf(Collider2D self, ContactFilter2D filter, List<Collider2D> results)
        {
            results.Clear();
            if (!self.isActiveAndEnabled) return 0;
            var shape = self.WorldShape();
            var body = self.attachedRigidbody;
            foreach (var c in Player.Live<Collider2D>())
            {
                if (c == self || !c.InPhysics || !filter.Keeps(c) || body != null && c.attachedRigidbody == body) continue;
                Shape.Contact(shape, c.WorldShape(), out float sep, out _, out _);
                if (sep < 0f) results.Add(c);
            }
            return results.Count;
        }
    }
}
