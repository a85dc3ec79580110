// Stand-in for Unity's UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, RawImage, Text): data holders of what UI code sets.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        static Material defaultMat;
        protected Material m_Material;
        protected Color m_Color = Color.white;

        // The shared material UI draws with when none is set.
        public static Material defaultGraphicMaterial => defaultMat ??= new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set => m_Material = value; }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>
        /// Counts the transforms above the graphic, unlike Unity, where depth is the draw order
        /// that the canvas assigns and is -1 before the graphic is drawn.
        /// </summary>
        public int depth { get { int d = 0; for (var t = transform.parent; t != null; t = t.parent) d++; return d; } }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }
}
