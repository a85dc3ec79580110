using UnityEngine;
using UnityEngine.Localization;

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
    [Tooltip("When set, shown as the title in place of title.")]
    public LocalizedString titleLoc;
    [Tooltip("When set, shown as the description in place of description.")]
    public string descriptionLoc;

    public string GetTitleText(HoverableModifier hoverableModifier = null) => titleLoc != null && !titleLoc.IsEmpty ? titleLoc.GetLocalizedString() : title;

    public string GetDescriptionText(HoverableModifier hoverableModifier = null) => !string.IsNullOrEmpty(descriptionLoc) ? descriptionLoc : description;

    public string GetTypeText(HoverableModifier hoverableModifier = null) => type;

    public string GetRarityText() => rarity;

    public string GetTriggerText() => trigger;

    public Sprite GetImage() => image;

    public string GetValueText() => value;
}
