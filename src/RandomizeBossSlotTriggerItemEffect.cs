/*
 * Randomizes the trigger of whatever item sits in the boss slot chosen by bossSlotIndex, doing
 * nothing when the manager, the slot list, the slot or its item is missing.
 */
using UnityEngine;

[System.Serializable]
public class RandomizeBossSlotTriggerItemEffect : ItemEffect
{
    [Tooltip("Which boss slot index to target.")]
    public int bossSlotIndex;

    public override void TriggerItemEffect(TriggerContext tc)
    {
        var im = Singleton.Instance?.itemManager;
        if (im == null)
            return;

        var bossSlots = im.bossSlots;
        if (bossSlots == null || bossSlots.Count == 0)
            return;

        // An index outside the list is ignored rather than clamped, so a negative or too-large
        // value makes the effect do nothing.
        if (bossSlotIndex < 0 || bossSlotIndex >= bossSlots.Count)
            return;

        var bossSlot = bossSlots[bossSlotIndex];
        if (bossSlot == null)
            return;

        var bossItem = bossSlot.currentItem;
        if (bossItem == null)
            return;

        // Randomize it
        bossItem.RandomizeTrigger();
    }

    public override string GetDescription()
    {
        return "";
    }
}
