using System.Collections;
using System.Linq;
using UnityEngine;

public class UnfreezeItemSlotsTask : DialogueTask
{
    [Tooltip("How many random frozen slots to unfreeze")]
    public int numberSlotsToUnfreeze = 1;
    public override IEnumerator RunTask(DialogueContext dc)
    {
        // Picks distinct frozen slots at random. A request of zero or less unfreezes nothing.
        Debug.Log($"UnFreezing Item Slots: QTY {numberSlotsToUnfreeze}");
        // 1) Find all slots marked as frozen
        var frozenSlots = Singleton.Instance.itemManager.itemSlots.Where(slot => slot.isFrozen).ToList();

        // Nothing to unfreeze
        if (frozenSlots.Count == 0)
            yield break;

        // 2) Decide how many to unfreeze (avoid going past available count)
        int countToUnfreeze = Mathf.Min(numberSlotsToUnfreeze, frozenSlots.Count);

        // 3) Randomly select and unfreeze one at a time
        for (int i = 0; i < countToUnfreeze; i++)
        {
            // Random index from remaining frozen slots
            int randomIndex = Random.Range(0, frozenSlots.Count);
            frozenSlots[randomIndex].UnFreezeSlot(true);

            // Remove from list so we don't unfreeze the same slot twice
            frozenSlots.RemoveAt(randomIndex);

            // Stagger so it doesn't all happen in the same frame
            yield return new WaitForSeconds(0.25f);
        }
    }
}
