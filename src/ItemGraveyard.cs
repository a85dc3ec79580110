using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Remembers the items destroyed this run (sent here by Item.DestroyItem) and tells listeners when one arrives.
/// </summary>
public class ItemGraveyard : MonoBehaviour
{
    [Serializable]
    public class GraveyardEntry
    {
        public Item.ItemType itemType;
    }

    public static event Action<Item> ItemAddedToGraveyardEvent;

    public List<GraveyardEntry> entries = new List<GraveyardEntry>();

    void OnEnable() => RunManager.RunStartEvent += OnRunStarted;
    void OnDisable() => RunManager.RunStartEvent -= OnRunStarted;

    // A new run starts with an empty graveyard.
    void OnRunStarted(RunManager.RunStartParams rsp) => ClearGraveyard();

    public void AddItemToGraveyard(Item item)
    {
        if (item == null) return;
        entries.Add(new GraveyardEntry { itemType = item.itemType });
        ItemAddedToGraveyardEvent?.Invoke(item);
    }

    public int GetNonConsumableItemCount()
    {
        return entries.FindAll(e => e.itemType != Item.ItemType.Consumable).Count;
    }

    public void ClearGraveyard()
    {
        entries.Clear();
    }
}
