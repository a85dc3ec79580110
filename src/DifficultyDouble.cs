/*
 * Returns the double configured for the current difficulty level: entry i serves level i + 1, and
 * any level with no entry gets defaultValue.
 */
using System;
using UnityEngine;

[Serializable]
public class DifficultyDouble
{
    [Tooltip("List of difficulty-value pairs.")]
    public Entry[] entries;

    [Tooltip("Fallback value if no matching difficulty is found.")]
    public double defaultValue = 0;

    [Serializable]
    public struct Entry { public double value; }

    public double GetDouble()
    {
        Difficulty difficulty = Singleton.Instance.playerStats.currentDifficulty;

        // A null array skips straight to the fallback; level 3 with only two entries also returns
        // defaultValue.
        if (entries != null)
            for (int i = 0; i < entries.Length; i++)
                if (difficulty.difficultyLevel == i + 1)
                    return entries[i].value;

        return defaultValue;
    }
}
