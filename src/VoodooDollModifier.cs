/*
 * Keeps a growing bonk multiplier for a voodoo-doll item and copies it onto each spawned
 * AddBonkMultOnCollide component. While initialized it listens for item destruction: each
 * qualifying item sent to the graveyard adds a per-item amount, optionally scaled by a tag count,
 * and may cancel that destruction. When the owning item takes part in a merge, it waits once for
 * the merge result and hands its multiplier to any voodoo modifier on the resulting item that
 * holds a lower value. InitializeModifier starts the counting and RemoveModifier stops it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

// Vodoo Dolls have a unique localization because it has 2 bonk multipliers
public class VoodooDollModifier : SpawnedObjectModifier
{
    /// <summary>
    /// These static templates are shared by all instances, and OverrideEffectDescription writes its
    /// amounts into them just before reading the text.
    /// </summary>
    static SmartDescription voodooDescription = new SmartDescription
    {
        templateLoc = new LocalizedString("Effects", "voodooDoll.desc"),
    };

    static SmartDescription voodooDescriptionTag = new SmartDescription
    {
        templateLoc = new LocalizedString("Effects", "voodooDollTag.desc"),
    };

    public double initialBonkMultAdd;
    /// <summary>
    /// Running total, reset to initialBonkMultAdd on initialize and changed only by AddBonkMult and
    /// by a merge carrying over a larger value.
    /// </summary>
    private double bonkMultAdd;
    public double bonkMultAddPerItemDestroyed = 0.5;
    public bool stopDestroy;
    public bool multiplyByTag;
    public SpecialTag tagToMult;
    public List<Item.ItemType> validItemTypes = new List<Item.ItemType>();

    public override void ApplyModifier(GameObject go)
    {
        AddBonkMultOnCollide comp = go.GetComponentInChildren<AddBonkMultOnCollide>();
        if (comp == null)
            return;
        // The value is copied at spawn time, so later increases reach only objects spawned after
        // them.
        comp.baseBonkMultAdd = (float)bonkMultAdd;
    }

    public override void InitializeModifier(Item oItem, ItemEffect oItemEffect)
    {
        base.InitializeModifier(oItem, oItemEffect);

        bonkMultAdd = initialBonkMultAdd;

        // Both events are static, so every initialized instance hears every item's destruction and
        // merge, which is why the handlers check the owning item.
        Item.DestroyItemPreEvent += OnItemDestroyed;
        ItemManager.ItemsMergedEvent += OnItemsMerged;
    }

    public override void RemoveModifier()
    {
        base.RemoveModifier();

        Item.DestroyItemPreEvent -= OnItemDestroyed;
        ItemManager.ItemsMergedEvent -= OnItemsMerged;
    }

    void OnItemDestroyed(Item.DestroyItemParams dip)
    {
        // The doll's own destruction never feeds its own multiplier.
        if (dip.item == owningItem)
            return;

        if (dip.stopDestroy)
            return;

        // An empty list accepts every item type.
        if (validItemTypes.Count > 0 && !validItemTypes.Contains(dip.item.itemType))
            return;

        if (!dip.isBeingSentToGraveyard)
            return;

        if (dip.isBeingSold)
            return;

        // Destruction was not already stopped here, so this cancels it only when stopDestroy is
        // set.
        dip.stopDestroy = stopDestroy;

        AddBonkMult();
    }

    void AddBonkMult()
    {
        double bonkMultToInc = bonkMultAddPerItemDestroyed;
        if (multiplyByTag)
        {
            // Example: 0.5 per item with 4 tagged items adds 2.0; with no tagged items it adds
            // nothing.
            bonkMultToInc *= Singleton.Instance.itemManager.GetItemTagCount(tagToMult, true, true);
        }

        bonkMultAdd += bonkMultToInc;
        if (owningItem == null)
            return;

        // One decimal place, so a total of 2.5 shows as a purple 2.5x.
        owningItem.SetExtraText(string.Format("<color=purple>{0:F1}x</color>", bonkMultAdd), true);
    }

    public override bool OverrideEffectDescription(out string newDescription, int quantity)
    {
        SmartDescription desc = voodooDescription;
        if (multiplyByTag)
        {
            desc = voodooDescriptionTag;
        }
        
        // The text reflects this instance's current values because they are written into the
        // shared template; quantity is not used.
        desc.amount = (float)bonkMultAdd;
        desc.amount2 = (float)bonkMultAddPerItemDestroyed;
        desc.specialTag = tagToMult;
        newDescription = desc.GetDescription(null);
        return true;
    }

    void OnItemsMerged(Item dragged, Item inSlot)
    {
        if (owningItem == null)
            return;

        // If this item is involved in a merge
        if (dragged != owningItem && inSlot != owningItem)
            return;

        // Listens only for the next merge result, since the handler removes itself on its first
        // call.
        ItemManager.ItemResultedFromMergeEvent += OnItemResultedFromMerge;
    }

    void OnItemResultedFromMerge(Item item)
    {
        // Unsubscribing first makes this run once per merge.
        ItemManager.ItemResultedFromMergeEvent -= OnItemResultedFromMerge;

        List<ItemEffect> allEffects = new List<ItemEffect>();
        allEffects.AddRange(item.effects);
        allEffects.AddRange(item.holofoilEffects);
        // OR if when merging this item becomes a different item
        // update the new item with the bonk mult of this item that got merged away
        foreach (ItemEffect itemEffect in allEffects)
        {
            if (itemEffect is SpawnPooledObjectItemEffect spawnEffect)
            {
                foreach (SpawnedObjectModifier objMod in spawnEffect.objectModifiers)
                {
                    if (objMod is VoodooDollModifier voodoMod)
                    {
                        // Only raises the value, so merging a 3.0x doll with a 1.5x one leaves
                        // 3.0x on the result, while a higher existing value is kept.
                        if (voodoMod.bonkMultAdd < bonkMultAdd)
                        {
                            voodoMod.bonkMultAdd = bonkMultAdd;
                            item.SetExtraText(string.Format("<color=purple>{0:F1}x</color>", bonkMultAdd), true);
                        }
                    }
                }
            }
        }
    }
}
