/*
 * Turns one random inventory item into a ghost, randomizes its effect powers, and plays the
 * optional VFX and the sound at the item's position. Only an empty or null inventory makes it
 * wait, for one second; otherwise it finishes in the same frame.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

public class GhostifyRandomItemDialogueTask : DialogueTask
{
   
    public PooledObjectData ghostifyVFX;
    public SFXInfo ghostifySFX;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        // Get all items in the player's inventory
        List<Item> inventoryItems = Singleton.Instance.itemManager.GetItemsInInventory();

        if (inventoryItems == null || inventoryItems.Count == 0)
        {
            yield return new WaitForSeconds(1f);
            yield break;
        }

        Item itemToGhostify = inventoryItems[Random.Range(0, inventoryItems.Count)];

        if (itemToGhostify != null)
        {
            itemToGhostify.SetGhost();

            //randomize powers here
            itemToGhostify.RandomizeEffectPowers();


            if (ghostifyVFX != null)
            {
                ghostifyVFX.Spawn(itemToGhostify.transform.position);
            }

            ghostifySFX.Play(itemToGhostify.transform.position);
        }
    }
}
