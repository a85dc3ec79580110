using UnityEngine.Localization;

/// <summary>
/// Fires when another item is about to be destroyed on its way to the graveyard (not sold), with that item as the
/// context's itemA. When the item fires, the destroy is stopped: its effect (GhostifyItemEffect) decides what becomes
/// of the other item.
/// </summary>
public class ItemDestroyedTrigger : Trigger
{
    static SmartDescription smartDesc = new()
    {
        templateLoc = new("Triggers", "itemDestroyed")
    };

    public override void InitializeTrigger(Item item)
    {
        base.InitializeTrigger(item);
        Item.DestroyItemPreEvent += ItemDestroyedListener;
    }

    public override void RemoveTrigger(Item item)
    {
        Item.DestroyItemPreEvent -= ItemDestroyedListener;
    }

    void ItemDestroyedListener(Item.DestroyItemParams dip)
    {
        if (dip.stopDestroy || dip.item == owningItem || !dip.isBeingSentToGraveyard || dip.isBeingSold) return;
        if (owningItem.TryTriggerItem(new TriggerContext { itemA = dip.item })) dip.stopDestroy = true;
    }

    public override string GetTriggerDescription()
    {
        return smartDesc.GetDescription();
    }
}
