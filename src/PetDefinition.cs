using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// One pet the player can own and take on runs: its save id, names, the four facing sprites used in the overworld
/// and the item that stands for it (its icon is shown when the pet is picked).
/// </summary>
[CreateAssetMenu(fileName = "PetDefinition", menuName = "Pets/PetDefinition")]
public class PetDefinition : ScriptableObject
{
    [Tooltip("Id kept in the save and in run records.")]
    public string dataName;
    [Tooltip("Plain name, used when displayNameLoc is empty.")]
    public string displayName;
    public LocalizedString displayNameLoc;

    [Header("Sprites")]
    public Sprite downSprite;
    public Sprite leftSprite;
    public Sprite rightSprite;
    public Sprite upSprite;

    [Tooltip("The item standing for this pet; its icon shows the pet in dialogue.")]
    public Item itemPrefab;
    [Tooltip("Spawned in the overworld while the pet is owned.")]
    public GameObject overworldPrefab;

    /// <summary>The localized name when set, otherwise the plain displayName.</summary>
    public string GetDisplayName()
    {
        if (displayNameLoc != null && !displayNameLoc.IsEmpty) return displayNameLoc.GetLocalizedString();
        return displayName;
    }
}
