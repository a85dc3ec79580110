using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// An item of the inventory. Its triggers listen to game events and fire it; when it fires, its conditions are checked and
/// its effects (the holofoil ones when it is holofoil) run with the trigger's context. Items only listen and act once they
/// sit in an inventory or boss slot (ItemManager.AddItemToSlot initializes them); a frozen slot keeps its item from firing.
/// </summary>
public class Item : MonoBehaviour
{
    public enum ItemType
    {
        Item,
        Weapon,
        Consumable,
        Perk,
        Pet
    }

    /// <summary>
    /// Passed to DestroyItemPreEvent listeners, which may set stopDestroy to keep the item.
    /// </summary>
    public class DestroyItemParams
    {
        public Item item;
        public bool stopDestroy;
        public bool isBeingSentToGraveyard;
        public bool isBeingSold;
    }

    public static event Action<Item> ItemTriggeredEvent;
    public static event Action<DestroyItemParams> DestroyItemPreEvent;

    [Header("Identity")]
    public string itemName;
    public LocalizedString itemNameLoc;
    public Sprite icon;
    public ItemType itemType = ItemType.Item;
    public SpecialTag itemTag;
    [Tooltip("1 for a base item; merging two equal items gives upgradedItem at the next level.")]
    public int level = 1;
    [Tooltip("The item two of these merge into (null when it can't be upgraded).")]
    public Item upgradedItem;
    public double price = 3;
    public bool purchasable;
    public bool allowTriggerRandomization = true;

    [Header("Behaviour")]
    [SerializeReference] public List<Trigger> triggers = new List<Trigger>();
    [SerializeReference] public List<ItemEffect> effects = new List<ItemEffect>();
    [SerializeReference] public List<ItemEffect> holofoilEffects = new List<ItemEffect>();
    [SerializeReference] public List<ItemModifier> itemModifiers = new List<ItemModifier>();

    [Header("Weapon cooldown")]
    public float cooldownTime = 1f;
    [NonSerialized] public float cooldownCounter;

    [Header("State")]
    public bool isGhost;
    public bool isHolofoil;
    public bool isMysterious;
    [NonSerialized] public ItemSlot currentItemSlot;
    [NonSerialized] public ItemWrapper itemWrapper;
    [NonSerialized] public string extraText = string.Empty;
    [NonSerialized] public int timesTriggered;

    public Color ghostColor = new Color(1f, 1f, 1f, 0.5f);

    /// <summary>
    /// True while the triggers listen and the effects are set up (between InitializeItem and DestroyItem).
    /// </summary>
    public bool IsInitialized { get; private set; }

    bool isDestroyed;

    /// <summary>
    /// The effects that run when the item fires: the holofoil list for a holofoil item that has one.
    /// </summary>
    public List<ItemEffect> ActiveEffects => isHolofoil && holofoilEffects.Count > 0 ? holofoilEffects : effects;

    public void InitializeItem()
    {
        if (IsInitialized || isDestroyed) return;
        IsInitialized = true;
        foreach (ItemEffect effect in ActiveEffects) InitializeEffect(effect);
        foreach (ItemModifier modifier in itemModifiers) modifier?.InitializeModifier(this);
        // Triggers go last: a trigger may fire at once (ThisItemSpawnedTrigger), and the effects must be ready by then.
        foreach (Trigger trigger in triggers.ToList()) trigger?.InitializeTrigger(this);
        if (currentItemSlot != null && currentItemSlot.isFrozen) OnItemFrozen();
    }

    void InitializeEffect(ItemEffect effect)
    {
        if (effect == null) return;
        effect.owningItem = this;
        effect.InitializeItemEffect();
    }

    void Uninitialize()
    {
        if (!IsInitialized) return;
        IsInitialized = false;
        foreach (Trigger trigger in triggers) RemoveTriggerFully(trigger);
        foreach (ItemEffect effect in ActiveEffects) effect?.DestroyItemEffect();
        foreach (ItemModifier modifier in itemModifiers) modifier?.RemoveModifier(this);
    }

    void RemoveTriggerFully(Trigger trigger)
    {
        if (trigger == null) return;
        trigger.RemoveTrigger(this);
        trigger.RemoveConditions();
    }

    /// <summary>
    /// Fires the item: runs its effects with the context unless its slot is frozen, item triggers are off, the game is
    /// paused (unless a trigger allows it) or a trigger's conditions are not met. Returns whether the effects ran.
    /// </summary>
    public bool TryTriggerItem(TriggerContext tc = null)
    {
        if (!IsInitialized || isDestroyed) return false;
        if (currentItemSlot != null && currentItemSlot.isFrozen) return false;
        GameStateMachine gsm = GameSingleton.Instance != null ? GameSingleton.Instance.gameStateMachine : null;
        if (gsm != null && !gsm.allowItemTriggers) return false;
        if (PauseManager.IsPaused() && !triggers.Exists(t => t != null && t.AllowTriggerWhilePaused())) return false;
        if (!triggers.TrueForAll(t => t == null || t.AreConditionsMet())) return false;

        foreach (Trigger trigger in triggers)
            if (trigger != null) trigger.itemHasTriggeredThisFrame = true;
        timesTriggered++;
        if (tc == null) tc = new TriggerContext();
        foreach (ItemEffect effect in ActiveEffects.ToList())
            effect?.TriggerItemEffect(tc);
        if (itemWrapper != null && itemWrapper.triggerFeel != null) itemWrapper.triggerFeel.PlayFeedbacks();
        ItemTriggeredEvent?.Invoke(this);
        return true;
    }

    void Update()
    {
        if (cooldownCounter > 0f) cooldownCounter = Mathf.Max(0f, cooldownCounter - Time.deltaTime);
        if (!IsInitialized) return;
        foreach (Trigger trigger in triggers.ToList()) trigger?.Update();
    }

    void LateUpdate()
    {
        // One firing per frame per trigger guard: cleared once the frame's events are done.
        foreach (Trigger trigger in triggers)
            if (trigger != null) trigger.itemHasTriggeredThisFrame = false;
    }

    void OnDestroy()
    {
        Uninitialize();
    }

    public void PutOnCooldown()
    {
        cooldownCounter = cooldownTime;
    }

    public void OnItemFrozen()
    {
        if (!IsInitialized) return;
        foreach (ItemEffect effect in ActiveEffects) effect?.OnItemFrozen();
    }

    public void OnItemUnfrozen()
    {
        if (!IsInitialized) return;
        foreach (ItemEffect effect in ActiveEffects) effect?.OnItemUnfrozen();
    }

    /// <summary>
    /// Destroys the item. destroyEvent raises DestroyItemPreEvent first (a listener may stop the destroy) and counts the
    /// item out of the inventory's counts if decrementCount; chainDestroy sends it to the graveyard; destroyGameObject
    /// destroys its object (its wrapper), otherwise the object is only hidden. Returns false when a listener stopped it.
    /// </summary>
    public bool DestroyItem(bool destroyEvent = true, bool decrementCount = true, bool chainDestroy = true, bool destroyGameObject = true)
    {
        if (isDestroyed) return false;
        if (destroyEvent)
        {
            var dip = new DestroyItemParams { item = this, isBeingSentToGraveyard = chainDestroy };
            DestroyItemPreEvent?.Invoke(dip);
            if (dip.stopDestroy) return false;
        }

        Uninitialize();
        isDestroyed = true;
        ItemManager im = Singleton.Instance != null ? Singleton.Instance.itemManager : null;
        if (im != null && decrementCount) im.DecrementItemCount(this);
        if (currentItemSlot != null)
        {
            currentItemSlot.RemoveItem(this);
            currentItemSlot = null;
        }
        if (chainDestroy && Singleton.Instance != null && Singleton.Instance.itemGraveyard != null)
            Singleton.Instance.itemGraveyard.AddItemToGraveyard(this);

        GameObject root = itemWrapper != null ? itemWrapper.gameObject : gameObject;
        if (destroyGameObject) Destroy(root);
        else root.SetActive(false);
        return true;
    }

    public void SetExtraText(string text, bool skipAnimation = false)
    {
        extraText = text ?? string.Empty;
        if (itemWrapper == null) return;
        if (itemWrapper.extraText != null) itemWrapper.extraText.text = extraText;
        if (!skipAnimation && itemWrapper.extraTextFeel != null) itemWrapper.extraTextFeel.PlayFeedbacks();
    }

    /// <summary>
    /// Turns the item holofoil: its holofoil effects (when it has them) replace its effects from now on.
    /// </summary>
    public void SetHolofoil()
    {
        if (isHolofoil) return;
        bool wasInitialized = IsInitialized;
        if (wasInitialized) foreach (ItemEffect effect in ActiveEffects) effect?.DestroyItemEffect();
        isHolofoil = true;
        if (wasInitialized) foreach (ItemEffect effect in ActiveEffects) InitializeEffect(effect);
        itemWrapper?.Refresh();
    }

    public void SetGhost()
    {
        isGhost = true;
        itemWrapper?.Refresh();
    }

    /// <summary>
    /// A mysterious item hides its name, icon, trigger and effects from the player; it still works.
    /// </summary>
    public void MakeItemMysterious()
    {
        isMysterious = true;
        itemWrapper?.Refresh();
    }

    public void RandomizeEffectPowers()
    {
        foreach (ItemEffect effect in effects.Concat(holofoilEffects))
            effect?.RandomizePower();
    }

    /// <summary>
    /// Replaces each trigger with one drawn from ItemManager.randomTriggers (the same kind when the pool is empty) and
    /// rerolls its settings; a listening item goes on listening with the new trigger.
    /// </summary>
    public void RandomizeTrigger()
    {
        ItemManager im = Singleton.Instance != null ? Singleton.Instance.itemManager : null;
        for (int i = 0; i < triggers.Count; i++)
        {
            Trigger old = triggers[i];
            if (IsInitialized) RemoveTriggerFully(old);
            Trigger next = old;
            if (im != null && im.randomTriggers.Count > 0)
                next = Helpers.DeepClone(im.randomTriggers[UnityEngine.Random.Range(0, im.randomTriggers.Count)]);
            if (next == null) continue;
            next.RandomizeTrigger();
            triggers[i] = next;
            if (IsInitialized) next.InitializeTrigger(this);
        }
        itemWrapper?.Refresh();
    }

    /// <summary>
    /// The last item of this item's upgrade chain, or null when it has no upgrade.
    /// </summary>
    public Item GetHighestUpgradedItem()
    {
        Item highest = null;
        var seen = new HashSet<Item>();
        for (Item next = upgradedItem; next != null && seen.Add(next); next = next.upgradedItem)
            highest = next;
        return highest;
    }

    public Sprite GetImage()
    {
        return icon;
    }
}
