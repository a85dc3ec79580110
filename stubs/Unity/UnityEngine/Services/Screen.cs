// Stand-in for Unity's UnityEngine.Screen: a fixed 1920x1080 window unless the host calls SetResolution.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }
}
