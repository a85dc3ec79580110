/*
 * Asset holding a list of rhythm entries, searched linearly for the first whose FMOD event GUID
 * matches.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "SCK/Rhythm Database")]
public class RhythmDatabase : ScriptableObject
{
    public List<RhythmInfo> entries = new List<RhythmInfo>();

    /// <summary>Find by FMOD Event reference (GUID match).</summary>
    public RhythmInfo FindByEvent(FMODUnity.EventReference ev)
    {
        foreach (var b in entries)
            if (b.fmodEvent.Guid == ev.Guid)
                return b;
        // No entry matched, including when the list is empty.
        return null;
    }

}
