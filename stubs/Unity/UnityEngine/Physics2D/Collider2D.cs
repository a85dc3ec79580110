// Stand-in for Unity's UnityEngine.Collider2D (the base of the 2D shapes that Physics2D tests and queries).
namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
    }
}
