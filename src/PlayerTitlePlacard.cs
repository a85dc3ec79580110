using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// A name card placard the player can unlock; the save knows it by titleName.
/// </summary>
[CreateAssetMenu(fileName = "PlayerTitlePlacard", menuName = "Scriptable Objects/PlayerTitlePlacard")]
public class PlayerTitlePlacard : ScriptableObject
{
    public string titleName;
    [Tooltip("Shown in unlock notices; titleName is used when empty.")]
    public LocalizedString displayName;
}
