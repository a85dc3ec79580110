// Stand-in for Unity's UnityEngine.PhysicsMaterial2D (bounciness and friction of a collider or body).
namespace UnityEngine
{
    public sealed class PhysicsMaterial2D : Object
    {
        public PhysicsMaterial2D() { }
        public PhysicsMaterial2D(string name) { this.name = name; }

        public float bounciness { get; set; }
    }
}
