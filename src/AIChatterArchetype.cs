/*
 * Holds designer-filled pools of localized names, skins and chat lines for one kind of AI chatter,
 * and picks a uniformly random entry from a pool on request. The pickers fall back instead of
 * throwing: names fall back to the asset's own name, and skins and lines to null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "AIChatterArchetype", menuName = "Twitch/AI Chatter Archetype")]
public class AIChatterArchetype : ScriptableObject
{
    [Header("Identity Pools")]
    public List<LocalizedString> possibleDisplayNames = new(); // Nicknames pool (supports multiple locales)
    public List<Skin> possibleSkins = new();                    // Skin pool
    
    [Header("Flavor Lines")]
    [Tooltip("Random chat blurbs the AI will say every 15–20s (localized).")]
    public List<LocalizedString> randomLines = new();           // Blurbs said on cadence
    

    public string PickName()
    {
        if (possibleDisplayNames != null && possibleDisplayNames.Count > 0)
        {
            // The integer overload of Random.Range excludes its upper bound, so the index stays
            // within 0 to Count-1.
            var pick = possibleDisplayNames[Random.Range(0, possibleDisplayNames.Count)];
            try
            {
                return pick.IsEmpty ? name : pick.GetLocalizedString();
            }
            catch
            {
                return name; // fallback if localization system isn't initialized
            }
        }
        return name;
    }

    public Skin PickSkin()
    {
        if (possibleSkins != null && possibleSkins.Count > 0)
            return possibleSkins[Random.Range(0, possibleSkins.Count)];
        return null;
    }

    public string PickRandomLine()
    {
        if (randomLines == null || randomLines.Count == 0)
            return null;

        var pick = randomLines[Random.Range(0, randomLines.Count)];
        try
        {
            // Returning null covers both an empty entry and a failed lookup, so callers have
            // nothing to say.
            return pick.IsEmpty ? null : pick.GetLocalizedString();
        }
        catch
        {
            return null;
        }
    }
}
