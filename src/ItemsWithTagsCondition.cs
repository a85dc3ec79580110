/*
 * Passes when the item manager reports at least minCount items carrying the given special tag,
 * counting normal items, perks or both as the flags select.
 */
using System;
using Febucci.UI;
using UnityEngine;

[Serializable]
public class ItemsWithTagsCondition : TriggerCondition
{
    public int minCount = 1;
    public bool includeNormalItems = true;
    public bool includePerks = true;
    public SpecialTag tag;

    public override bool IsConditionMet()
    {
        // A null tag places no restriction, so the condition passes.
        if (tag == null)
        {
            return true;
        }

        ItemManager itemManager = Singleton.Instance?.itemManager;
        if (itemManager == null)
        {
            // With no item manager available, no items can be counted, so the condition is treated
            // as unmet.
            return false;
        }

        int tagCount = itemManager.GetItemTagCount(tag, includeNormalItems, includePerks);
        return tagCount >= minCount;
    }

    public override string GetDescription()
    {
        SmartDescription smartDesc = new SmartDescription();
        smartDesc.templateLoc = new UnityEngine.Localization.LocalizedString("Triggers", "mustHaveTagItems");
        smartDesc.amount = minCount;
        // The current count shown in the text always includes both normal items and perks,
        // whatever the flags are set to.
        smartDesc.amount2 = Singleton.Instance.itemManager.GetItemTagCount(tag, true , true);
        smartDesc.specialTag = tag;
        return smartDesc.GetDescription();
    }
}
