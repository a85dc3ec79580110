using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;

/// <summary>
/// Holds the player's item slots (the inventory grid, row by row, and the perk slots) and the boss's slots; makes items
/// with their wrappers, puts them in slots (which starts them), moves, merges and destroys them, freezes and unfreezes
/// slots, and answers queries by kind and tag.
/// </summary>
public class ItemManager : MonoBehaviour
{
    public static event Action<Item, ItemSlot> ItemAddedToSlotEvent;
    public static event Action<Item> ItemPurchasedEvent;
    public static event Action<Item, Item> ItemsMergedEvent;
    public static event Action<Item> ItemResultedFromMergeEvent;

    [Header("Slots")]
    public List<ItemSlot> itemSlots = new List<ItemSlot>();
    public List<ItemSlot> perkSlots = new List<ItemSlot>();
    public List<ItemSlot> bossSlots = new List<ItemSlot>();
    [Tooltip("Columns of the inventory grid (itemSlots are listed row by row).")]
    public int columns = 4;
    public ItemSlot itemSlotPrefab;
    public ItemWrapper itemWrapperPrefab;
    public Transform bossSlotParent;

    [Header("Randomization")]
    [Tooltip("Triggers that Item.RandomizeTrigger draws from.")]
    [SerializeReference] public List<Trigger> randomTriggers = new List<Trigger>();
    [Tooltip("Tags that GetRandomTag draws from (the inventory's tags when empty).")]
    public List<SpecialTag> allTags = new List<SpecialTag>();

    /// <summary>
    /// How many of each item (by name) the player has taken this run.
    /// </summary>
    readonly Dictionary<string, int> itemCounts = new Dictionary<string, int>();

    bool IsPlayerSlot(ItemSlot slot) => itemSlots.Contains(slot) || perkSlots.Contains(slot);
    bool IsOwnedSlot(ItemSlot slot) => IsPlayerSlot(slot) || bossSlots.Contains(slot);

    /// <summary>
    /// Makes an item from its prefab inside a new wrapper at the position (under parent when given).
    /// </summary>
    public Item GenerateItemWithWrapper(Item itemPrefab, Vector2 position, Transform parent = null)
    {
        if (itemPrefab == null) return null;
        ItemWrapper wrapper = itemWrapperPrefab != null ? Instantiate(itemWrapperPrefab, parent) : NewWrapper(itemPrefab.name, parent);
        wrapper.transform.position = position;
        Item item = Instantiate(itemPrefab, wrapper.transform);
        item.transform.localPosition = Vector3.zero;
        item.itemWrapper = wrapper;
        wrapper.item = item;
        wrapper.Refresh();
        return item;
    }

    /// <summary>
    /// A wrapper built in place when no wrapper prefab is set: icon, trigger feel and extra text.
    /// </summary>
    static ItemWrapper NewWrapper(string name, Transform parent)
    {
        var go = new GameObject(name + " Wrapper");
        if (parent != null) go.transform.SetParent(parent, false);
        var wrapper = go.AddComponent<ItemWrapper>();
        wrapper.iconRenderer = go.AddComponent<SpriteRenderer>();
        wrapper.triggerFeel = wrapper.extraTextFeel = go.AddComponent<MMF_Player>();
        var text = new GameObject("Extra text", typeof(TextMeshPro));
        text.transform.SetParent(go.transform, false);
        wrapper.extraText = text.GetComponent<TextMeshPro>();
        return wrapper;
    }

    /// <summary>
    /// Puts the item in the slot. An item put in an inventory, perk or boss slot starts listening to its triggers.
    /// When the slot already holds an equal item they merge; another item blocks it. Returns whether it went in.
    /// </summary>
    public bool AddItemToSlot(Item item, ItemSlot slot)
    {
        if (item == null || slot == null || slot.isLocked || !slot.IsTypeAllowed(item)) return false;
        if (slot.currentItem == item) return true;
        if (slot.currentItem != null)
            return CanMerge(item, slot.currentItem) && MergeItems(item, slot.currentItem) != null;

        if (item.currentItemSlot != null) item.currentItemSlot.RemoveItem(item);
        slot.SetItem(item);
        if (IsOwnedSlot(slot) && !item.IsInitialized)
        {
            if (IsPlayerSlot(slot)) itemCounts[item.itemName ?? ""] = GetItemCount(item.itemName) + 1;
            item.InitializeItem();
        }
        ItemAddedToSlotEvent?.Invoke(item, slot);
        return true;
    }

    /// <summary>
    /// The player's move of an item onto a slot: untouchable and locked slots refuse it; an item taken from an event slot
    /// (shop, prize) is bought first when purchasable; onto an occupied inventory slot it merges or swaps.
    /// </summary>
    public bool TryMoveItem(Item item, ItemSlot target)
    {
        if (item == null || target == null || target.isLocked || target.untouchable || !IsPlayerSlot(target)) return false;
        ItemSlot from = item.currentItemSlot;
        if (from != null && from.untouchable) return false;
        bool buying = from == null || !IsOwnedSlot(from);
        if (buying && item.purchasable)
        {
            PlayerStats stats = Singleton.Instance != null ? Singleton.Instance.playerStats : null;
            if (stats == null || stats.coins < item.price) return false;
            if (!target.IsTypeAllowed(item) || target.currentItem != null && !CanMerge(item, target.currentItem)) return false;
            stats.AddCoins(-item.price, false);
            item.purchasable = false;
            ItemPurchasedEvent?.Invoke(item);
            return AddItemToSlot(item, target);
        }
        Item other = target.currentItem;
        if (other != null && !CanMerge(item, other))
        {
            if (buying || !from.IsTypeAllowed(other) || !target.IsTypeAllowed(item)) return false;
            from.RemoveItem(item);
            target.RemoveItem(other);
            from.SetItem(other);
            target.SetItem(item);
            ItemAddedToSlotEvent?.Invoke(other, from);
            ItemAddedToSlotEvent?.Invoke(item, target);
            return true;
        }
        return AddItemToSlot(item, target);
    }

    /// <summary>
    /// Equal items of one level merge; once hybrid merging is allowed, two different items of one level do too.
    /// </summary>
    public bool CanMerge(Item a, Item b)
    {
        return a != null && b != null && a != b && (a.itemName == b.itemName || Singleton.Instance.playerStats.hybridMergingAllowed)
            && a.level == b.level && b.upgradedItem != null;
    }

    /// <summary>
    /// Merges the dragged item into the one in a slot: both go, the upgraded item takes the slot (holofoil if either was).
    /// </summary>
    public Item MergeItems(Item dragged, Item inSlot)
    {
        if (!CanMerge(dragged, inSlot)) return null;
        ItemSlot slot = inSlot.currentItemSlot;
        ItemsMergedEvent?.Invoke(dragged, inSlot);
        bool holo = dragged.isHolofoil || inSlot.isHolofoil;
        Item upgradePrefab = inSlot.upgradedItem;
        dragged.DestroyItem(false, true, false, true);
        inSlot.DestroyItem(false, true, false, true);
        Item merged = GenerateItemWithWrapper(upgradePrefab, slot != null ? (Vector2)slot.transform.position : Vector2.zero, slot != null ? slot.transform : null);
        if (holo) merged.SetHolofoil();
        if (slot != null) AddItemToSlot(merged, slot);
        ItemResultedFromMergeEvent?.Invoke(merged);
        return merged;
    }

    static ItemSlot FirstFreeSlot(IEnumerable<ItemSlot> slots, Item item)
        => slots.FirstOrDefault(s => s != null && s.currentItem == null && !s.isLocked && s.IsTypeAllowed(item));

    /// <summary>
    /// The player's press on an item offered outside their slots (shop, prize): it goes to the first free inventory or perk
    /// slot that takes it and that the player may touch, bought first when purchasable (TryMoveItem).
    /// </summary>
    public bool TakeItem(Item item)
    {
        return item != null && !IsOwnedSlot(item.currentItemSlot) && TryMoveItem(item, FirstFreeSlot(itemSlots.Concat(perkSlots).Where(s => s != null && !s.untouchable), item));
    }

    /// <summary>
    /// Moves the item into the first free inventory slot, gliding there over duration seconds. False when none is free.
    /// </summary>
    public bool MoveItemToEmptyInventorySlot(Item item, float duration)
    {
        ItemSlot free = FirstFreeSlot(itemSlots, item);
        if (item == null || free == null) return false;
        Transform t = item.itemWrapper != null ? item.itemWrapper.transform : item.transform;
        Vector3 start = t.position;
        if (t.gameObject.activeSelf == false) t.gameObject.SetActive(true);
        if (!AddItemToSlot(item, free)) return false;
        if (duration > 0f && isActiveAndEnabled) StartCoroutine(Glide(t, start, free.transform, duration));
        return true;
    }

    IEnumerator Glide(Transform t, Vector3 start, Transform slot, float duration)
    {
        for (float e = 0f; e < duration && t != null && slot != null; e += Time.deltaTime)
        {
            t.position = Vector3.Lerp(start, slot.position, e / duration);
            yield return null;
        }
        if (t != null && slot != null) t.position = slot.position;
    }

    public bool DestroyItem(Item item, bool sendToGraveyard = true, bool decrementCount = false)
    {
        return item != null && item.DestroyItem(true, decrementCount, sendToGraveyard, true);
    }

    public void DecrementItemCount(Item item)
    {
        string key = item.itemName ?? "";
        if (itemCounts.TryGetValue(key, out int n) && n > 0) itemCounts[key] = n - 1;
    }

    public int GetItemCount(string itemName)
    {
        return itemCounts.TryGetValue(itemName ?? "", out int n) ? n : 0;
    }

    bool ValidIndex(int index) => index >= 0 && index < itemSlots.Count && itemSlots[index] != null;

    public void FreezeItemSlot(int index)
    {
        if (ValidIndex(index)) itemSlots[index].FreezeSlot();
    }

    public void UnfreezeItemSlot(int index)
    {
        if (ValidIndex(index)) itemSlots[index].UnFreezeSlot(true);
    }

    public void SetSlotUntouchable(int index, bool untouchable)
    {
        if (ValidIndex(index)) itemSlots[index].SetUntouchable(untouchable);
    }

    public Item GetItemInSlot(int index)
    {
        return ValidIndex(index) ? itemSlots[index].currentItem : null;
    }

    public int GetRandomFrozenSlotIndex() => RandomSlotIndex(true);

    public int GetRandomUnFrozenSlotIndex() => RandomSlotIndex(false);

    int RandomSlotIndex(bool frozen)
    {
        var indices = Enumerable.Range(0, itemSlots.Count).Where(i => itemSlots[i] != null && !itemSlots[i].isLocked && itemSlots[i].isFrozen == frozen).ToList();
        return indices.Count == 0 ? -1 : indices[UnityEngine.Random.Range(0, indices.Count)];
    }

    static List<Item> ItemsIn(List<ItemSlot> slots) => slots.Where(s => s != null && s.currentItem != null).Select(s => s.currentItem).ToList();

    public List<Item> GetItemsInInventory() => ItemsIn(itemSlots);

    public List<Item> GetNormalItems() => GetItemsInInventory().Where(i => i.itemType == Item.ItemType.Item).ToList();

    public List<Item> GetWeapons() => GetItemsInInventory().Where(i => i.itemType == Item.ItemType.Weapon).ToList();

    public List<Item> GetNormalItemsAndConsumables()
        => GetItemsInInventory().Where(i => i.itemType == Item.ItemType.Item || i.itemType == Item.ItemType.Consumable).ToList();

    public List<Item> GetItemsAndPerks()
        => GetItemsInInventory().Where(i => i.itemType != Item.ItemType.Consumable).Concat(ItemsIn(perkSlots)).ToList();

    public List<Item> GetItemsConsumablesAndPerks() => GetItemsInInventory().Concat(ItemsIn(perkSlots)).ToList();

    /// <summary>
    /// How many of the player's items carry the tag; an upgraded item counts its level when the player has the perk for it.
    /// </summary>
    public int GetItemTagCount(SpecialTag itemTag, bool includeNormalItems = true, bool includePerks = true)
    {
        return GetItemTagCount(new List<SpecialTag> { itemTag }, includeNormalItems, includePerks);
    }

    public int GetItemTagCount(List<SpecialTag> itemTags, bool includeNormalItems = true, bool includePerks = true)
    {
        if (itemTags == null) return 0;
        bool byLevel = Singleton.Instance != null && Singleton.Instance.playerStats != null && Singleton.Instance.playerStats.upgradedItemsCountMultipleForTags;
        var items = new List<Item>();
        if (includeNormalItems) items.AddRange(GetItemsInInventory());
        if (includePerks) items.AddRange(ItemsIn(perkSlots));
        int count = 0;
        foreach (Item item in items)
            if (item.itemTag != null && itemTags.Contains(item.itemTag))
                count += byLevel ? Mathf.Max(1, item.level) : 1;
        return count;
    }

    public SpecialTag GetRandomTag()
    {
        List<SpecialTag> pool = allTags.Count > 0 ? allTags : GetItemsAndPerks().Select(i => i.itemTag).Where(t => t != null).Distinct().ToList();
        return pool.Count == 0 ? null : pool[UnityEngine.Random.Range(0, pool.Count)];
    }

    /// <summary>
    /// Starts a boss fight's item area: boss slots are spawned under parent (or bossSlotParent).
    /// </summary>
    public void EnterBossMode(Transform parent)
    {
        if (parent != null) bossSlotParent = parent;
    }

    public ItemSlot SpawnBossSlot(Transform parent, bool setUntouchable)
    {
        if (itemSlotPrefab == null) return null;
        Transform under = parent != null ? parent : bossSlotParent != null ? bossSlotParent : transform;
        ItemSlot slot = Instantiate(itemSlotPrefab, under);
        slot.isBossSlot = true;
        slot.SetUntouchable(setUntouchable);
        bossSlots.Add(slot);
        return slot;
    }

    /// <summary>
    /// Removes every boss slot with its item.
    /// </summary>
    public void ClearBossSlots()
    {
        foreach (ItemSlot slot in bossSlots.ToList())
            if (slot != null) slot.DestroySlot();
        bossSlots.Clear();
    }

    public void ForgetSlot(ItemSlot slot)
    {
        itemSlots.Remove(slot);
        perkSlots.Remove(slot);
        bossSlots.Remove(slot);
    }
}
