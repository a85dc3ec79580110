// Stand-in for TextMesh Pro's TMPro.TMP_Text, TextMeshProUGUI and TextMeshPro (a graphic holding its text, font and font material).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        // How many characters are drawn (typewriters reveal text by raising it).
        public int maxVisibleCharacters { get; set; } = 99999;

        // The material shared by every text of the font, unless one was set for this text.
        public virtual Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null;
            set => m_sharedMaterial = value;
        }

        // This text's own copy of its font material, made on first use; writing to it leaves other texts alone.
        Material m_instanceMaterial;
        public virtual Material fontMaterial
        {
            get
            {
                if (m_instanceMaterial == null && fontSharedMaterial != null)
                    m_sharedMaterial = m_instanceMaterial = new Material(fontSharedMaterial);
                return m_instanceMaterial;
            }
            set => m_sharedMaterial = m_instanceMaterial = value;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
