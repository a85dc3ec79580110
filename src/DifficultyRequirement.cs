/*
 * Passes when the player's current difficulty equals any entry in the configured list, so an empty
 * list never passes.
 */
using UnityEngine;
using System.Collections.Generic;


public class DifficultyRequirement : Requirement
{
    public List<Difficulty> difficulties;
    public override bool IsRequirementMet()
    {
        // Stops at the first match, so duplicate entries change nothing.
        for (int i = 0; i < difficulties.Count; i++)
        {
            if (Singleton.Instance.playerStats.currentDifficulty == difficulties[i])
                return true;
        }

        return false;
    }

    public override string GetRequirementDescription()
    {
        return "";
    }


}
