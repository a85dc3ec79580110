using UnityEngine;
using UnityEngine.Localization;

public class ThisItemSpawnedTrigger : Trigger
{
    static SmartDescription smartDesc = new()
    {
        templateLoc = new("Triggers", "thisItemSpawned")
    };

    public override void InitializeTrigger(Item item)
    {
        base.InitializeTrigger(item);
        owningItem = item;
        // Fires at once on initialization, so it fires once per spawn; the spawned item is the context's item.
        owningItem.TryTriggerItem(new TriggerContext { itemA = owningItem });
    }

    public override void RemoveTrigger(Item item)
    {

    }

    public override string GetTriggerDescription()
    {
        return smartDesc.GetDescription();
    }

    public override bool AllowTriggerWhilePaused()
    {
        return true;
    }
}
