using UnityEngine;

/// <summary>
/// Hover information set directly on an object (title, description, type and image), shown by the hover panel like an
/// item's.
/// </summary>
public class HoverableComponent : MonoBehaviour, IHoverable
{
    public string title;
    [TextArea] public string description;
    public string type;
    public string rarity;
    public string trigger;
    public string value;
    public Sprite image;

    public string GetTitleText(HoverableModifier hoverableModifier = null) => title;

    public string GetDescriptionText(HoverableModifier hoverableModifier = null) => description;

    public string GetTypeText(HoverableModifier hoverableModifier = null) => type;

    public string GetRarityText() => rarity;

    public string GetTriggerText() => trigger;

    public Sprite GetImage() => image;

    public string GetValueText() => value;
}
