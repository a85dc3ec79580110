/*
 * Counts cabbage bonks down from requiredCount and, at zero, replaces the owning item with a new
 * instance of targetItemPrefab. InitializeModifier sets the counter, shows it in the item's extra
 * text and subscribes to Cabbage.CabbageBonkedEvent. RemoveModifier unsubscribes and clears the
 * text, so the two calls must be paired or the static event keeps calling this handler. Each bonk
 * decrements the counter and refreshes the text; the bonk that reaches zero calls TryTransform,
 * which copies holofoil, purchasable and mysterious state onto the replacement and slots it where
 * the old item was.
 */
using UnityEngine;

[System.Serializable]
public class TransformIntoItemModifier : ItemModifier
{
    // What countdown sources are supported
    public enum CountdownMode
    {
        CabbagesBonked
    }

    [Header("Countdown")]
    public CountdownMode mode = CountdownMode.CabbagesBonked;

    [Min(1)]
    public int requiredCount = 10;

    [Tooltip("Show remaining count in the item's extra text area.")]
    public bool showCountdownInExtraText = true;

    [Header("Target & Presentation")]
    [Tooltip("What this item should transform into when the countdown hits zero.")]
    public Item targetItemPrefab;

    public bool preserveHolofoil = true;
    public bool preservePurchasableState = true;
    public bool preserveMysterious = true;

    [Header("FX (optional)")]
    public SFXInfo transformSFX;
    public PooledObjectData transformVFX;

    /// <summary>
    /// Runtime-only counter, set again on each InitializeModifier.
    /// </summary>
    [System.NonSerialized] private int _remaining;

    public override void InitializeModifier(Item item)
    {
        base.InitializeModifier(item);

        // Max covers a requiredCount below 1 set outside the inspector's Min: 0 becomes 1, so a
        // single bonk triggers.
        _remaining = Mathf.Max(1, requiredCount);
        RefreshExtraText();

        if (mode == CountdownMode.CabbagesBonked)
        {
            Cabbage.CabbageBonkedEvent += OnCabbageBonked;
        }
    }

    public override void RemoveModifier(Item item)
    {
        if (mode == CountdownMode.CabbagesBonked)
        {
            Cabbage.CabbageBonkedEvent -= OnCabbageBonked;
        }

        if (showCountdownInExtraText && owningItem != null)
        {
            owningItem.SetExtraText(string.Empty, true);
        }

        base.RemoveModifier(item);
    }

    private void OnCabbageBonked(BonkParams p)
    {
        // Once the counter is at zero, further bonks are ignored, so TryTransform runs at most
        // once per initialization.
        if (owningItem == null || _remaining <= 0) return;

        // Count down
        _remaining--;
        RefreshExtraText();

        if (_remaining <= 0)
        {
            TryTransform();
        }
    }

    private void RefreshExtraText()
    {
        if (!showCountdownInExtraText || owningItem == null) return;
        owningItem.SetExtraText($"{_remaining}", true);
    }

    /// <summary>
    /// Preserves slot, optional state, plays FX/SFX, destroys this item,
    /// and spawns the replacement in the same slot.
    /// </summary>
    private void TryTransform()
    {
        if (owningItem == null || targetItemPrefab == null) return;

        // Save presentation state so the replacement looks/behaves consistent
        ItemSlot oldSlot = owningItem.currentItemSlot;
        // These flags are read before DestroyItem, because the replacement is created after the
        // old item is gone.
        bool wasHolo = owningItem.isHolofoil;
        bool wasPurchasable = owningItem.purchasable;
        bool wasMystery = owningItem.isMysterious;

        // Optional presentation before destroy
        if (transformSFX != null) transformSFX.Play(Vector3.zero);
        if (transformVFX != null) transformVFX.Spawn(owningItem.transform.position, default(Quaternion));

        // Vacate and destroy current item
        owningItem.DestroyItem(false, false, false, false);

        // Spawn replacement at (or near) the old slot
        var itemWrapper = owningItem.itemWrapper;
        // Spawns at the wrapper's position when there is one, otherwise at the slot's.
        Vector2 spawnPos = itemWrapper != null ? itemWrapper.transform.position : oldSlot.transform.position;
        // Parent falls back from the old slot to the wrapper's parent, and to the scene root when
        // neither exists.
        Transform parent = oldSlot != null ? oldSlot.transform : (owningItem.itemWrapper != null ? owningItem.itemWrapper.transform.parent : null);

        Item newItem = Singleton.Instance.itemManager.GenerateItemWithWrapper(targetItemPrefab, spawnPos, parent);

        // Re-apply presentation/state
        if (preserveHolofoil && wasHolo) newItem.SetHolofoil();
        if (preservePurchasableState) newItem.purchasable = wasPurchasable;
        if (preserveMysterious && wasMystery) { newItem.MakeItemMysterious(); }

        // Slot it (if manager didn't already)
        if (oldSlot != null)
        {
            Singleton.Instance.itemManager.AddItemToSlot(newItem, oldSlot);
            oldSlot.SetPriceText(); // make sure price/extra text refresh
        }
    }
}
