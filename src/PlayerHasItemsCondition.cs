/*
 * Decides whether a dialogue condition holds by fetching the item manager's list for the chosen
 * slot type and comparing its size with a required count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class PlayerHasItemsCondition : DialogueCondition
{
    public ItemSlot.AllowedTypes allowedTypes;
    /// <summary>
    /// A quantity of zero or less makes the condition always true, since a list count is never
    /// negative.
    /// </summary>
    public int quantity = 1;

    public override bool IsConditionMet()
    {
        List<Item> check = null;
        
        switch (allowedTypes)
        {
            case ItemSlot.AllowedTypes.any:
                check = Singleton.Instance.itemManager.GetItemsConsumablesAndPerks();
                break;
            case ItemSlot.AllowedTypes.itemOnly:
                check = Singleton.Instance.itemManager.GetNormalItems();
                break;
            case ItemSlot.AllowedTypes.weaponOnly:
                check = Singleton.Instance.itemManager.GetWeapons();
                break;
            case ItemSlot.AllowedTypes.itemOrConsumable:
                check = Singleton.Instance.itemManager.GetNormalItemsAndConsumables();
                break;
            case ItemSlot.AllowedTypes.perkOnly:
                // Perks are found by filtering the full list by type. For example, five entries
                // with two perks give a count of 2.
                check = Singleton.Instance.itemManager.GetItemsConsumablesAndPerks().FindAll(i => i.itemType == Item.ItemType.Perk);
                break;
            default:
                // Any enum value without a case throws here, so the count check never runs on a
                // null list.
                throw new ArgumentOutOfRangeException();
        }

        // Met when the chosen list holds at least quantity entries.
        return check.Count >= quantity;
    }
}
