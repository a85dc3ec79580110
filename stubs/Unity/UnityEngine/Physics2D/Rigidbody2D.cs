// Stand-in for Unity's UnityEngine.Rigidbody2D (a plain body: gravity, velocity, forces, integrated by Physics2D.Simulate).
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    public enum ForceMode2D { Force = 0, Impulse = 1 }
    public enum CollisionDetectionMode2D { Discrete = 0, Continuous = 1 }
    [System.Flags]
    public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezePosition = 3, FreezeRotation = 4, FreezeAll = 7 }

    public sealed class Rigidbody2D : Component
    {
        Vector2 force, pendingPosition;
        float torque, pendingRotation;
        bool movePending, rotatePending;
        /// <summary>The velocity the body moved with in the last step (MovePosition moves count), for contacts.</summary>
        internal Vector2 stepVelocity;

        public RigidbodyType2D bodyType { get; set; }
        public bool simulated { get; set; } = true;
        public float gravityScale { get; set; } = 1f;
        public float mass { get; set; } = 1f;
        public Vector2 linearVelocity { get; set; }
        /// <summary>Degrees per second, counter-clockwise.</summary>
        public float angularVelocity { get; set; }
        public RigidbodyConstraints2D constraints { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0;
            set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation;
        }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }
        /// <summary>Degrees about Z.</summary>
        public float rotation
        {
            get => transform.eulerAngles.z;
            set => transform.rotation = Quaternion.Euler(0f, 0f, value);
        }

        /// <summary>The area-weighted centre of the body's colliders (its position when it has none).</summary>
        public Vector2 worldCenterOfMass
        {
            get
            {
                var cols = GetComponentsInChildren<Collider2D>().Where(c => c.attachedRigidbody == this).ToArray();
                float total = 0f; Vector2 sum = Vector2.zero;
                foreach (var c in cols)
                {
                    var s = c.WorldShape();
                    float area = 4f * s.h.x * s.h.y + Mathf.PI * s.r * s.r;
                    sum += s.c * area; total += area;
                }
                return total > 0f ? sum / total : position;
            }
        }

        public void MovePosition(Vector2 target) { pendingPosition = target; movePending = true; }
        public void MoveRotation(float angle) { pendingRotation = angle; rotatePending = true; }

        public void AddForce(Vector2 f, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) linearVelocity += f / mass;
            else force += f;
        }

        public void AddTorque(float t, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) angularVelocity += t / Inertia() * Mathf.Rad2Deg;
            else torque += t;
        }

        /// <summary>Bodies here never fall asleep, so every body is already awake.</summary>
        public void WakeUp() { }

        /// <summary>
        /// Inertia comes only from the first Collider2D found on this object, as m·r²/2 for a
        /// circle or m·(hx²+hy²)/3 for any other shape. For example, half sizes 1 and 2 with mass 3
        /// give 3·5/3 = 5. Unity builds it from all colliders attached to the body.
        /// </summary>
        float Inertia()
        {
            var c = GetComponent<Collider2D>();
            if (c == null) return mass;
            var s = c.WorldShape();
            float r2 = c is CircleCollider2D ? s.r * s.r / 2f : (s.h.x * s.h.x + s.h.y * s.h.y) / 3f;
            return Mathf.Max(1e-6f, mass * r2);
        }

        /// <summary>One step: forces, gravity and velocity for dynamic bodies, velocity or MovePosition for kinematic ones.</summary>
        internal void Integrate(float dt)
        {
            Vector2 start = position;
            if (bodyType == RigidbodyType2D.Dynamic)
            {
                linearVelocity += (Physics2D.gravity * gravityScale + force / mass) * dt;
                if (torque != 0f) angularVelocity += torque / Inertia() * Mathf.Rad2Deg * dt;
            }
            force = Vector2.zero; torque = 0f;
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0) linearVelocity = new Vector2(0f, linearVelocity.y);
            if ((constraints & RigidbodyConstraints2D.FreezePositionY) != 0) linearVelocity = new Vector2(linearVelocity.x, 0f);
            if (freezeRotation) angularVelocity = 0f;
            bool moves = bodyType != RigidbodyType2D.Static;
            movePending &= moves; rotatePending &= moves;
            if (movePending) position = pendingPosition;
            else if (moves && linearVelocity != Vector2.zero) position = start + linearVelocity * dt;
            if (rotatePending) rotation = pendingRotation;
            else if (moves && angularVelocity != 0f)
                transform.rotation = Quaternion.AngleAxis(angularVelocity * dt, Vector3.forward) * transform.rotation;
            stepVelocity = movePending ? (pendingPosition - start) / dt : moves ? linearVelocity : Vector2.zero;
            movePending = rotatePending = false;
        }
    }
}
