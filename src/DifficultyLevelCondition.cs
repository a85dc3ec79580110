/*
 * Dialogue condition that holds when the current difficulty level is at least minDifficultyLevel,
 * which defaults to 1.
 */
using UnityEngine;

public class DifficultyLevelCondition : DialogueCondition
{
    public override bool IsConditionMet()
    {
        if (Singleton.Instance.playerStats.currentDifficulty.difficultyLevel >= minDifficultyLevel)
        {
            return true;
        }

        return false;
    }

    public int minDifficultyLevel = 1;
}
