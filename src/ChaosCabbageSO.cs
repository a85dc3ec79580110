using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// A chaos cabbage: a perk item won from a pet and kept in the save once collected.
/// </summary>
[CreateAssetMenu(fileName = "ChaosCabbage", menuName = "Scriptable Objects/ChaosCabbage")]
public class ChaosCabbageSO : ScriptableObject
{
    [Tooltip("Id kept in the save and in run records.")]
    public string dataName;
    [Tooltip("Plain name, used when displayNameLoc is empty.")]
    public string displayName;
    public LocalizedString displayNameLoc;
    [Tooltip("The perk item given to the player.")]
    public Item item;
    [Tooltip("The pet whose chaos cabbage this is.")]
    public PetDefinition pet;
}
