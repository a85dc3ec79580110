/*
 * Unfreezes up to numberSlots randomly picked frozen item slots, optionally clearing each one's
 * untouchable flag as well. The description picks a singular or plural template from two static
 * SmartDescription objects that every instance shares, writing the amount onto the chosen one just
 * before reading it.
 */
using UnityEngine;

public class UnfreezeItemSlotsEffect : ItemEffect {
    public int numberSlots = 1;
    public bool alsoRemoveUntouchable = true;

    public override void TriggerItemEffect(TriggerContext tc) {

        for(var i = 0; i < numberSlots; ++i) {
            var slotIndex = Singleton.Instance.itemManager.GetRandomFrozenSlotIndex();
            
            // A negative index means no frozen slot is left, so the loop stops early: numberSlots
            // 3 with one frozen slot unfreezes just that one.
            if(slotIndex < 0) return;

            Singleton.Instance.itemManager.UnfreezeItemSlot(slotIndex);
            if(alsoRemoveUntouchable) {
                Singleton.Instance.itemManager.SetSlotUntouchable(slotIndex, false);
            }
            
        }
    }

    /// <summary>
    /// Static, so every instance shares it; GetDescription overwrites amount on each call before
    /// reading the text.
    /// </summary>
    static SmartDescription smartDescSingular = new SmartDescription() {
        templateLoc = new UnityEngine.Localization.LocalizedString("Effects", "unfreezeSlotEffect.Singular")
    };
    static SmartDescription smartDescPlural = new SmartDescription() {
        templateLoc = new UnityEngine.Localization.LocalizedString("Effects", "unfreezeSlotEffect.Plural")
    };
    public override string GetDescription() {
        var desc = smartDescSingular;
        // Only counts above 1 use the plural template; 1, 0 or a negative count all use the
        // singular one.
        if(numberSlots > 1) {
            desc = smartDescPlural;
        }

        desc.amount = numberSlots;

        return desc.GetDescription();
    }
}
