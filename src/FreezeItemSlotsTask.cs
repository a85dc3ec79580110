/*
 * Freezes up to numberSlotsToFreeze randomly chosen item slots that are not frozen yet, and can
 * also mark them untouchable. It pauses a quarter second after each slot.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

public class FreezeItemSlotsTask : DialogueTask
{
    [Tooltip("How many random unfrozen slots to freeze")]
    public int numberSlotsToFreeze = 1;
    public bool alsoMakeUntouchable = false;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        
        Debug.Log($"Freezing Item Slots: QTY {numberSlotsToFreeze}");

        // Get unfrozen slots
        var unfrozenSlots = Singleton.Instance.itemManager.itemSlots
            .Where(slot => !slot.isFrozen)
            .ToList();

        // Freeze a random number of them
        int countToFreeze = Mathf.Min(numberSlotsToFreeze, unfrozenSlots.Count);

        // The count is capped at the number of unfrozen slots, so asking for 5 when 2 are
        // available freezes 2 and then ends.
        for (int i = 0; i < countToFreeze; i++)
        {
            int index = Random.Range(0, unfrozenSlots.Count);
            ItemSlot slot = unfrozenSlots[index];
            slot.FreezeSlot();
            if (alsoMakeUntouchable)
            {
                slot.SetUntouchable(true);
            }

            unfrozenSlots.RemoveAt(index); // Prevent re-freezing the same slot

            // The pause also follows the last slot, so the task ends 0.25 s after the final
            // freeze.
            yield return new WaitForSeconds(.25f);
        }
    }
}
