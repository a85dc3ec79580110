/*
 * Returns the float configured for the current difficulty level, with entry i serving level i + 1
 * and defaultValue (1 unless set) as the fallback.
 */
using System;
using UnityEngine;

[Serializable]
public class DifficultyFloat
{
    [Tooltip("List of difficulty-value pairs.")]
    public Entry[] entries;

    [Tooltip("Fallback value if no matching difficulty is found.")]
    public float defaultValue = 1f;

    [Serializable]
    public struct Entry { public float value; }

    public float GetFloat()
    {
        Difficulty difficulty = Singleton.Instance.playerStats.currentDifficulty;

        if (entries != null)
            for (int i = 0; i < entries.Length; i++)
                if (difficulty.difficultyLevel == i + 1)
                    return entries[i].value;

        return defaultValue;
    }
}
