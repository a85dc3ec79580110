/*
 * Uses the description of whichever trigger the item's first effect currently selects, if that
 * effect is an EffectChangeOnSlotChange. A holofoil item reads its holofoil effect list instead.
 * If the effect has the wrong type, or it or its trigger is missing, the description is an empty
 * string.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization;

public class EffectChangeOnSlotTriggerDescription : Trigger
{

    public override void InitializeTrigger(Item item)
    {
        base.InitializeTrigger(item);
    }

    public override void RemoveTrigger(Item item)
    {
    }

    public override string GetTriggerDescription()
    {
        EffectChangeOnSlotChange effectToCheck;
        if (owningItem.isHolofoil)
            effectToCheck = owningItem.holofoilEffects[0] as EffectChangeOnSlotChange;
        else
            effectToCheck = owningItem.effects[0] as EffectChangeOnSlotChange;

        if (effectToCheck == null)
            return "";

        var info = effectToCheck.GetCurrentEffectInfo();
        if (info == null)
            return "";


        if (info.trigger == null)
            return "";

        return info.trigger.GetTriggerDescription();
    }

}
