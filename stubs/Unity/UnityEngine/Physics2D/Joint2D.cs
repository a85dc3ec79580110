// Stand-in for Unity's 2D joints (Joint2D, AnchoredJoint2D, DistanceJoint2D, SpringJoint2D): a distance or spring
// joint holds its body's anchor at its distance from the connected body's anchor (or a world point) in each physics
// step; a spring by its frequency and damping ratio (0 Hz is stiff), a distance joint rigidly or, max-distance-only,
// as a rope.
namespace UnityEngine
{
    public class Joint2D : Behaviour
    {
        public Rigidbody2D connectedBody { get; set; }
        public bool enableCollision { get; set; }
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
    }

    public class AnchoredJoint2D : Joint2D
    {
        public Vector2 anchor { get; set; }
        public Vector2 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;

        /// <summary>Whether the auto-configured anchor and distance were taken, once, at the joint's first step.</summary>
        internal bool configured;
        internal virtual float Distance { get => 0f; set { } }
        internal virtual bool AutoDistance => false;
        internal virtual bool MaxOnly => false;
        internal virtual float Frequency => 0f;
        internal virtual float Damping => 0f;
        internal Vector2 AnchorPoint => transform.TransformPoint(anchor);
        internal Vector2 ConnectedPoint => connectedBody != null ? (Vector2)connectedBody.transform.TransformPoint(connectedAnchor) : connectedAnchor;
    }

    public sealed class DistanceJoint2D : AnchoredJoint2D
    {
        public float distance { get; set; } = 1f;
        public bool autoConfigureDistance { get; set; } = true;
        public bool maxDistanceOnly { get; set; }
        internal override float Distance { get => distance; set => distance = value; }
        internal override bool AutoDistance => autoConfigureDistance;
        internal override bool MaxOnly => maxDistanceOnly;
    }

    public sealed class SpringJoint2D : AnchoredJoint2D
    {
        public float distance { get; set; } = 1f;
        public bool autoConfigureDistance { get; set; } = true;
        public float frequency { get; set; } = 1f;
        public float dampingRatio { get; set; }
        internal override float Distance { get => distance; set => distance = value; }
        internal override bool AutoDistance => autoConfigureDistance;
        internal override float Frequency => frequency;
        internal override float Damping => dampingRatio;
    }

    public static partial class Physics2D
    {
        /// <summary>
        /// One step of a joint: the bodies meet along the line between the anchors with an impulse that brings them toward
        /// the distance. A spring is solved implicitly over the step (stiffness and damping from the frequency and ratio on
        /// the pair's reduced mass); a stiff joint is put back at the distance and stops moving along the line.
        /// </summary>
        static void Hold(AnchoredJoint2D joint, float dt)
        {
            var a = joint.GetComponent<Rigidbody2D>();
            Rigidbody2D b = joint.connectedBody;
            if (a == null || !a.simulated) return;
            if (!joint.configured)
            {
                joint.configured = true;
                // Held to a connected body, the joint pulls toward its connected anchor (the body's origin unless set);
                // held to the world, toward where its anchor started.
                if (joint.autoConfigureConnectedAnchor && b == null) joint.connectedAnchor = joint.AnchorPoint;
                if (joint.AutoDistance) joint.Distance = Vector2.Distance(joint.AnchorPoint, joint.ConnectedPoint);
            }
            float wa = InverseMass(a), wb = InverseMass(b), w = wa + wb;
            Vector2 line = joint.ConnectedPoint - joint.AnchorPoint;
            float length = line.magnitude, stretch = length - joint.Distance;
            if (w <= 0f || length < 1e-6f || joint.MaxOnly && stretch <= 0f) return;
            Vector2 n = line / length;
            float separating = Vector2.Dot(VelocityOf(b) - VelocityOf(a), n), impulse;
            if (joint.Frequency > 0f)
            {
                float omega = 2f * Mathf.PI * joint.Frequency, k = omega * omega / w, c = 2f * joint.Damping * omega / w;
                float gamma = 1f / (dt * (c + dt * k));
                impulse = -(separating + stretch * dt * k * gamma) / (w + gamma);
            }
            else
            {
                a.position += n * (stretch * wa / w);
                if (wb > 0f) b.position -= n * (stretch * wb / w);
                impulse = joint.MaxOnly && separating < 0f ? 0f : -separating / w;
            }
            a.linearVelocity -= n * (impulse * wa);
            if (wb > 0f) b.linearVelocity += n * (impulse * wb);
        }
    }
}
