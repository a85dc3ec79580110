// Stand-in for Unity's UnityEngine.Collision2D and ContactPoint2D (what a collision message carries, seen from the receiver).
using System.Collections.Generic;

namespace UnityEngine
{
    public struct ContactPoint2D
    {
        public Vector2 point { get; internal set; }
        /// <summary>The receiver's surface normal: from the receiving collider toward the other one (as the game's BouncySurface and SpawnRBOnBonk read it).</summary>
        public Vector2 normal { get; internal set; }
        public Vector2 relativeVelocity { get; internal set; }
        public float separation { get; internal set; }
        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
        public Rigidbody2D rigidbody { get; internal set; }
        public Rigidbody2D otherRigidbody { get; internal set; }
    }

    public class Collision2D
    {
        readonly ContactPoint2D[] points;

        internal Collision2D(Collider2D self, Collider2D other, Vector2 relativeVelocity, ContactPoint2D[] points)
        {
            otherCollider = self; collider = other;
            otherRigidbody = self.attachedRigidbody; rigidbody = other.attachedRigidbody;
            this.relativeVelocity = relativeVelocity;
            this.points = points;
        }

        /// <summary>The incoming collider (the one this object hit).</summary>
        public Collider2D collider { get; }
        /// <summary>The receiving object's own collider.</summary>
        public Collider2D otherCollider { get; }
        public Rigidbody2D rigidbody { get; }
        public Rigidbody2D otherRigidbody { get; }
        public GameObject gameObject => rigidbody != null ? rigidbody.gameObject : collider.gameObject;
        /// <summary>The incoming body's velocity relative to the receiver's, at the moment of contact.</summary>
        public Vector2 relativeVelocity { get; }
        public int contactCount => points.Length;
        public ContactPoint2D[] contacts => (ContactPoint2D[])points.Clone();
        public ContactPoint2D GetContact(int index) => points[index];
    }
}
