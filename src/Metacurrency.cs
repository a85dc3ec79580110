/*
 * Defines an asset for one metacurrency: its icon, localized UI name, text sprite tag and the ID
 * used when saving amounts.
 */
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(menuName = "Welvezo/Metacurrency", fileName = "NewMetacurrency")]
public class Metacurrency : ScriptableObject
{
    [Header("Visuals & Display")]
    public Sprite icon;
    [Tooltip("Localized display name for UI.")]
    public LocalizedString displayName;
    public string tmpSpriteTag;

    [Tooltip("Stable ID used for saving (e.g. \"cabbage\", \"honeycomb\"). If left empty, defaults to the asset name.")]
    public string dataName;

    private void OnValidate()
    {
        // OnValidate runs when the asset is edited in the editor, so once dataName is filled,
        // later renames of the asset no longer change the saved ID.
        if (string.IsNullOrEmpty(dataName))
        {
            dataName = name;
        }
    }
}
