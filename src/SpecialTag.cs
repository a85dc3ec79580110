/*
 * Stores a tag's name, localized name and icon; GetTagTitle reads only the localized string, not
 * tagName.
 */
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "SpecialTag", menuName = "Scriptable Objects/SpecialTag")]
public class SpecialTag : ScriptableObject
{
    public string tagName;
    public LocalizedString tagNameLoc;
    public Sprite tagIcon;

    public string GetTagTitle()
    {
        return tagNameLoc.GetLocalizedString();
    }
}
