/*
 * Dialogue condition that holds when at least minNumber chaos cabbages are equipped; minNumber
 * defaults to 1.
 */
using UnityEngine;

public class NumberChaosCabbagesEquippedCondition : DialogueCondition
{
    public override bool IsConditionMet()
    {
        if (Singleton.Instance.chaosManager.equippedChaosCabbages.Count >= minNumber)
        {
            return true;
        }

        return false;
    }

    public int minNumber = 1;
}
