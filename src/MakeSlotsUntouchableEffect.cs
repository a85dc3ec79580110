/*
 * When triggered, marks up to numSlots randomly chosen item slots untouchable, and reverts them
 * when the effect is destroyed. Only active slots that are not event, boss or already untouchable
 * are candidates. The candidates are shuffled and the first numSlots are changed and recorded in
 * _affectedSlots. DestroyItemEffect walks that list to undo them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;

public class MakeSlotsUntouchableEffect : ItemEffect
{
    public int numSlots = 8;

    /// <summary>
    /// This list grows with every trigger, so repeated triggers add more slots and destroy reverts
    /// all of them.
    /// </summary>
    private readonly List<ItemSlot> _affectedSlots = new();

    /// <summary>
    /// Being static, this description is shared by every instance, so its amount reflects whichever
    /// instance last called GetDescription.
    /// </summary>
    private static SmartDescription smartDesc = new()
    {
        templateLoc = new LocalizedString("Effects", "makeSlotsUntouchable")
    };

    public override void TriggerItemEffect(TriggerContext tc)
    {
        ItemManager im = Singleton.Instance?.itemManager;
        if (im == null || im.itemSlots == null || im.itemSlots.Count == 0)
            return;

        // Gather eligible slots (not event/boss, not already untouchable, and active)
        var eligible = im.itemSlots
            .Where(s => s != null &&
                        s.gameObject.activeInHierarchy &&
                        !s.isEventSlot &&
                        !s.isBossSlot &&
                        !s.untouchable)
            .ToList();

        if (eligible.Count == 0)
            return;

        // Fisher-Yates shuffle
        for (int i = 0; i < eligible.Count; i++)
        {
            // The integer Range excludes its maximum, so j runs from i to Count-1 and each
            // ordering is equally likely.
            int j = UnityEngine.Random.Range(i, eligible.Count);
            (eligible[i], eligible[j]) = (eligible[j], eligible[i]);
        }

        // Example: numSlots 8 with 5 eligible slots changes all 5.
        int count = Mathf.Min(numSlots, eligible.Count);
        for (int i = 0; i < count; i++)
        {
            var slot = eligible[i];
            if (slot == null) continue;

            slot.SetUntouchable(true);
            _affectedSlots.Add(slot);
        }
    }

    public override void DestroyItemEffect()
    {
        // Revert anything this instance set
        for (int i = 0; i < _affectedSlots.Count; i++)
        {
            var slot = _affectedSlots[i];
            if (slot != null)
                slot.SetUntouchable(false);
        }
        _affectedSlots.Clear();

        base.DestroyItemEffect();
    }

    public override string GetDescription()
    {
        smartDesc.amount = numSlots;
        return smartDesc.GetDescription(null);
    }
}
