using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// A name card title effect the player can unlock; the save knows it by titleName.
/// </summary>
[CreateAssetMenu(fileName = "PlayerTitleEffect", menuName = "Scriptable Objects/PlayerTitleEffect")]
public class PlayerTitleEffect : ScriptableObject
{
    public string titleName;
    [Tooltip("Shown in unlock notices; titleName is used when empty.")]
    public LocalizedString displayName;
}
