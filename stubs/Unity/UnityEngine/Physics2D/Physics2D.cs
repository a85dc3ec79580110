// Stand-in for Unity's UnityEngine.Physics2D (placeholder until the 2D physics stand-in lands here).
namespace UnityEngine
{
    public static partial class Physics2D
    {
        public static bool Simulate(float step) => true;
    }
}
