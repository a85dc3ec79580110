using System;
using UnityEngine;

/// <summary>
/// Counts the items other than consumables destroyed this run (sent here by Item.DestroyItem) and tells listeners
/// when any item arrives.
/// </summary>
public class ItemGraveyard : MonoBehaviour
{
    public static event Action<Item> ItemAddedToGraveyardEvent;

    int nonConsumableItemCount;

    void OnEnable() => RunManager.RunStartEvent += OnRunStarted;
    void OnDisable() => RunManager.RunStartEvent -= OnRunStarted;

    // A new run starts with an empty graveyard.
    void OnRunStarted(RunManager.RunStartParams rsp) => ClearGraveyard();

    public void AddItemToGraveyard(Item item)
    {
        if (item == null) return;
        if (item.itemType != Item.ItemType.Consumable) nonConsumableItemCount++;
        ItemAddedToGraveyardEvent?.Invoke(item);
    }

    public int GetNonConsumableItemCount()
    {
        return nonConsumableItemCount;
    }

    public void ClearGraveyard()
    {
        nonConsumableItemCount = 0;
    }
}
