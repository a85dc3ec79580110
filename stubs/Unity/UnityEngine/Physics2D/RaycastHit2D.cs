// Stand-in for Unity's UnityEngine.RaycastHit2D (the answer of a 2D ray or shape cast; true when it hit).
namespace UnityEngine
{
    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        /// <summary>Where the cast shape's centre was at the hit.</summary>
        public Vector2 centroid { get; internal set; }
        public float distance { get; internal set; }
        public float fraction { get; internal set; }

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }
}
