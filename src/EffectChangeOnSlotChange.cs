using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An effect whose trigger and effect depend on the inventory slot the item sits in: slot index i uses
/// effectInfos[i % count]. When the item moves, the old slot's trigger stops listening and the new one starts; when it
/// fires, the current slot's effect runs.
/// </summary>
[Serializable]
public class EffectChangeOnSlotChange : ItemEffect
{
    [Serializable]
    public class SlotEffectInfo
    {
        [SerializeReference] public Trigger trigger;
        [SerializeReference] public ItemEffect effect;
    }

    public List<SlotEffectInfo> effectInfos = new List<SlotEffectInfo>();

    [NonSerialized] SlotEffectInfo activeInfo;

    public override void InitializeItemEffect()
    {
        base.InitializeItemEffect();
        ItemManager.ItemAddedToSlotEvent += OnItemAddedToSlot;
        Activate(GetCurrentEffectInfo());
    }

    public override void DestroyItemEffect()
    {
        ItemManager.ItemAddedToSlotEvent -= OnItemAddedToSlot;
        Activate(null);
        base.DestroyItemEffect();
    }

    /// <summary>
    /// The entry for the owning item's current slot (the first one when it is outside the inventory).
    /// </summary>
    public SlotEffectInfo GetCurrentEffectInfo()
    {
        if (effectInfos.Count == 0) return null;
        ItemManager im = Singleton.Instance != null ? Singleton.Instance.itemManager : null;
        int index = owningItem != null && im != null ? im.itemSlots.IndexOf(owningItem.currentItemSlot) : -1;
        return effectInfos[Mathf.Max(0, index) % effectInfos.Count];
    }

    void OnItemAddedToSlot(Item item, ItemSlot slot)
    {
        if (item != owningItem) return;
        SlotEffectInfo info = GetCurrentEffectInfo();
        if (info != activeInfo) Activate(info);
    }

    void Activate(SlotEffectInfo info)
    {
        if (activeInfo != null)
        {
            if (activeInfo.trigger != null)
            {
                activeInfo.trigger.RemoveTrigger(owningItem);
                activeInfo.trigger.RemoveConditions();
            }
            activeInfo.effect?.DestroyItemEffect();
        }
        activeInfo = info;
        if (info == null) return;
        if (info.effect != null)
        {
            info.effect.owningItem = owningItem;
            info.effect.powerMult = powerMult;
            info.effect.InitializeItemEffect();
        }
        info.trigger?.InitializeTrigger(owningItem);
    }

    public override void TriggerItemEffect(TriggerContext tc)
    {
        activeInfo?.effect?.TriggerItemEffect(tc);
    }

    public override string GetDescription()
    {
        SlotEffectInfo info = GetCurrentEffectInfo();
        return info != null && info.effect != null ? info.effect.GetDescription() : "";
    }

    public override void OnItemFrozen()
    {
        activeInfo?.effect?.OnItemFrozen();
    }

    public override void OnItemUnfrozen()
    {
        activeInfo?.effect?.OnItemUnfrozen();
    }
}
