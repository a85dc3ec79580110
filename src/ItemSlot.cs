using TMPro;
using UnityEngine;

/// <summary>
/// A place that holds one item: an inventory slot, a boss slot or an event (shop, prize) slot. A frozen slot keeps its
/// item from firing; an untouchable slot can't be taken from or put into by the player; a locked slot holds nothing.
/// </summary>
public class ItemSlot : MonoBehaviour
{
    public enum AllowedTypes
    {
        any,
        itemOnly,
        weaponOnly,
        itemOrConsumable,
        perkOnly
    }

    public AllowedTypes allowedTypes = AllowedTypes.any;
    public Item currentItem;

    public bool isFrozen;
    public bool untouchable;
    public bool isLocked;
    public bool isEventSlot;
    public bool isBossSlot;

    [Header("Visuals")]
    public GameObject frozenVisual;
    public GameObject untouchableVisual;
    public GameObject lockedVisual;
    public TMP_Text priceText;

    void OnEnable()
    {
        UpdateVisuals();
    }

    public bool IsTypeAllowed(Item item)
    {
        if (item == null) return true;
        switch (allowedTypes)
        {
            case AllowedTypes.itemOnly: return item.itemType == Item.ItemType.Item;
            case AllowedTypes.weaponOnly: return item.itemType == Item.ItemType.Weapon;
            case AllowedTypes.itemOrConsumable: return item.itemType == Item.ItemType.Item || item.itemType == Item.ItemType.Consumable;
            case AllowedTypes.perkOnly: return item.itemType == Item.ItemType.Perk;
            default: return true;
        }
    }

    /// <summary>
    /// Puts the item (its wrapper) on this slot. Use ItemManager.AddItemToSlot, which also starts the item and raises the event.
    /// </summary>
    public void SetItem(Item item)
    {
        currentItem = item;
        if (item == null) return;
        item.currentItemSlot = this;
        Transform t = item.itemWrapper != null ? item.itemWrapper.transform : item.transform;
        t.SetParent(transform, false);
        t.localPosition = Vector3.zero;
        SetPriceText();
    }

    public void RemoveItem(Item item)
    {
        if (currentItem != item) return;
        currentItem = null;
        SetPriceText();
    }

    public void FreezeSlot()
    {
        if (isFrozen) return;
        isFrozen = true;
        if (currentItem != null) currentItem.OnItemFrozen();
        UpdateVisuals();
    }

    public void UnFreezeSlot(bool playFX = false)
    {
        if (!isFrozen) return;
        isFrozen = false;
        if (currentItem != null) currentItem.OnItemUnfrozen();
        UpdateVisuals();
        if (playFX && currentItem != null && currentItem.itemWrapper != null && currentItem.itemWrapper.triggerFeel != null)
            currentItem.itemWrapper.triggerFeel.PlayFeedbacks();
    }

    public void SetUntouchable(bool value)
    {
        untouchable = value;
        UpdateVisuals();
    }

    /// <summary>
    /// Shows the price of a purchasable item, nothing otherwise.
    /// </summary>
    public void SetPriceText()
    {
        if (priceText == null) return;
        priceText.text = currentItem != null && currentItem.purchasable ? Helpers.FormatWithSuffix(currentItem.price) : string.Empty;
    }

    /// <summary>
    /// Removes the slot and the item it holds (without events: the item was never the player's through this slot).
    /// </summary>
    public void DestroySlot()
    {
        if (currentItem != null)
            currentItem.DestroyItem(false, false, false, true);
        ItemManager im = Singleton.Instance != null ? Singleton.Instance.itemManager : null;
        if (im != null) im.ForgetSlot(this);
        Destroy(gameObject);
    }

    void UpdateVisuals()
    {
        if (frozenVisual != null) frozenVisual.SetActive(isFrozen);
        if (untouchableVisual != null) untouchableVisual.SetActive(untouchable);
        if (lockedVisual != null) lockedVisual.SetActive(isLocked);
    }
}
