using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Hover information set directly on an object: its title, description, type and image.
/// </summary>
public class HoverableComponent : MonoBehaviour
{
    public string title;
    [TextArea] public string description;
    public string type;
    public Sprite image;
    [Tooltip("When set, shown as the title in place of title.")]
    public LocalizedString titleLoc;
    [Tooltip("When set, shown as the description in place of description.")]
    public string descriptionLoc;
}
