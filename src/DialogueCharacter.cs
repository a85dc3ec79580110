using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// A speaker: the name and portrait shown in the dialogue box, labelled expression portraits, the
/// overworld sprites for each facing, the chibi sprite, and where its eyes sit on the chibi (normalized
/// 0..1 within the sprite) for the boss-beaten spirals.
/// </summary>
[CreateAssetMenu(fileName = "DialogueCharacter", menuName = "Dialogue/Dialogue Character")]
public class DialogueCharacter : ScriptableObject
{
    public string characterName;
    public LocalizedString characterNameLoc;

    [Header("Portraits")]
    public Sprite sprite;
    public List<ExpressionSprite> sprites = new List<ExpressionSprite>();

    [Header("Overworld")]
    public Sprite upSprite;
    public Sprite downSprite;
    public Sprite leftSprite;
    public Sprite rightSprite;
    public Sprite chibiSprite;

    [Header("Boss Beat Chibi")]
    public Vector2 eyeSpiralLeft = new Vector2(0.35f, 0.6f);
    public Vector2 eyeSpiralRight = new Vector2(0.65f, 0.6f);

    [System.Serializable]
    public class ExpressionSprite
    {
        public string label;
        public Sprite sprite;
    }

    /// <summary>
    /// The localized name when one is set, otherwise characterName.
    /// </summary>
    public string GetDisplayName()
    {
        if (characterNameLoc != null && !characterNameLoc.IsEmpty)
            return characterNameLoc.GetLocalizedString();
        return characterName;
    }

    /// <summary>
    /// The chibi sprite, falling back to the down-facing sprite, then the portrait.
    /// </summary>
    public Sprite GetChibiSprite()
    {
        if (chibiSprite != null) return chibiSprite;
        if (downSprite != null) return downSprite;
        return sprite;
    }

    /// <summary>
    /// The expression portrait with this label (case-insensitive), or null when the character has none.
    /// </summary>
    public Sprite GetExpressionSpriteByLabel(string label)
    {
        if (sprites == null || string.IsNullOrEmpty(label)) return null;
        foreach (ExpressionSprite e in sprites)
        {
            if (e != null && string.Equals(e.label, label, System.StringComparison.OrdinalIgnoreCase))
                return e.sprite;
        }
        return null;
    }
}
