// Stand-in for URP's UnityEngine.Rendering.Universal.Light2D and renderer data (data holders: keep what is set).
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public sealed class Light2D : Behaviour
    {
        public enum LightType { Parametric = 0, Freeform = 1, Sprite = 2, Point = 3, Global = 4 }

        public LightType lightType { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    // A renderer's switchable feature (post effects and the like); game features derive from it.
    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    // Renderer asset holding its features in order.
    public abstract class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new();
    }
    public class Renderer2DData : ScriptableRendererData { }
}
