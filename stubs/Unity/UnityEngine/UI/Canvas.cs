// Stand-in for Unity's UnityEngine.Canvas and CanvasGroup (data holders: render mode, camera, sorting, group alpha and flags).
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        // The camera raycasts and screen conversions use: none for overlay canvases.
        internal Camera EventCamera => renderMode == RenderMode.ScreenSpaceOverlay ? null : worldCamera != null ? worldCamera : Camera.main;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get => _alpha; set => _alpha = Mathf.Clamp01(value); }
        float _alpha = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;

        // Whether every enabled group from 't' upward allows the given flag.
        internal static bool Allows(Transform t, System.Func<CanvasGroup, bool> flag)
        {
            for (; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!flag(g)) return false;
                }
            return true;
        }
    }
}
