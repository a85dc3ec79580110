using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;
using static GameStateMachine;

/// <summary>
/// Picks one inventory item at random with no tag filter and destroys it.
/// </summary>
public class DestroyRandomItemEffect : ItemEffect
{
    // If we want a template like "Destroy a random ___", we can store it in a separate LocalizedString
    private readonly LocalizedString templateLoc = new LocalizedString("Effects", "destroyRandomItemEffect.template");

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // get list from itemManager, for instance
        List<Item> inventory = Singleton.Instance.itemManager.GetItemsInInventory();
        // A null or empty inventory makes the effect do nothing.
        if (inventory == null || inventory.Count == 0)
        {
            // no items to destroy
            return;
        }

        // pick random index
        int index = UnityEngine.Random.Range(0, inventory.Count);
        Item itemToDestroy = inventory[index];
        if (itemToDestroy != null)
        {
            // This item is in the inventory
            Singleton.Instance.itemManager.DestroyItem(itemToDestroy, decrementCount : true);
        }
    }

    // Provide a dynamic description that references the label
    public override string GetDescription()
    {
        // If itemSingular is empty => fallback "item"
        string itemName = !LanguageManager.itemSingular.IsEmpty
            ? LanguageManager.itemSingular.GetLocalizedString()
            : "item";

        // If template is empty => fallback
        if (!templateLoc.IsEmpty)
        {
            return templateLoc.GetLocalizedString(new { itemName = itemName });
        }
        else
        {
            return $"Destroy a random {itemName}";
        }
    }
}
