// Stand-in for Unity's UnityEngine.Screen: a fixed 1920x1080 window.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }
}
