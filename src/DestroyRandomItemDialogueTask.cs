/*
 * Picks one inventory item at random and destroys it through the item manager, then waits one
 * second. An empty or null inventory still waits the same second, so the dialogue pacing does not
 * change.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

public class DestroyRandomItemDialogueTask : DialogueTask
{
    public override IEnumerator RunTask(DialogueContext dc)
    {
        // Get all items in the player's inventory
        List<Item> inventoryItems = Singleton.Instance.itemManager.GetItemsInInventory();

        if (inventoryItems == null || inventoryItems.Count == 0)
        {
            yield return new WaitForSeconds(1f);
            yield break;
        }

        // Random.Range with ints excludes the upper bound, so a count of 4 gives an index from 0
        // to 3.
        Item itemToDestroy = inventoryItems[Random.Range(0, inventoryItems.Count)];

        if (itemToDestroy != null)
        {
            Singleton.Instance.itemManager.DestroyItem(itemToDestroy, true, false);
        }

        yield return new WaitForSeconds(1f);
    }
}
