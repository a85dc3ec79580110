// Stand-in for TextMesh Pro's TMPro.TMP_FontAsset, TMP_Settings and ShaderUtilities (font assets, the global
// fallback list, and the ids of the font shader's properties).
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class TMP_Settings
    {
        static readonly List<TMP_FontAsset> fallbacks = new List<TMP_FontAsset>();
        public static List<TMP_FontAsset> fallbackFontAssets => fallbacks;
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
    }
}
