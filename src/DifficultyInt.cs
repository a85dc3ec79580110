/*
 * Returns the int configured for the current difficulty level, with entry i serving level i + 1.
 * Unlike the double and float versions, it falls back to defaultValue when no Singleton instance
 * exists.
 */
using System;
using UnityEngine;

[Serializable]
public class DifficultyInt
{
    [Tooltip("List of difficulty–value pairs.")]
    public Entry[] entries;

    [Tooltip("Fallback value if no matching difficulty is found.")]
    public int defaultValue;

    [Serializable]
    public struct Entry
    {
        public int value;
    }

    public int GetInt()
    {
        // difficulty stays null without a Singleton instance, which sends control to the fallback.
        Difficulty difficulty = null;
        if (Singleton.Instance != null)
            difficulty = Singleton.Instance.playerStats.currentDifficulty;

        if (difficulty != null && entries != null)
        {
            for (int i = 0; i < entries.Length; i++)
            {
                // With three entries, level 3 returns entries[2].value.
                if (difficulty.difficultyLevel == i + 1)
                    return entries[i].value;
            }
        }

        return defaultValue;
    }
}
