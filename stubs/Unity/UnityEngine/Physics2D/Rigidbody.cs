// Stand-in for Unity's UnityEngine.Rigidbody (the 3D body, a data holder: the game only sets its velocity).
namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }
}
