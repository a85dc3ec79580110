/*
 * Counts activations of physical trigger objects, which arrive through a static event. It fires
 * the owning item once the count reaches requiredHits. InitializeTrigger subscribes to the event
 * and RemoveTrigger unsubscribes, so hits are only counted between those two calls.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[System.Serializable]
public class PhysicalTriggersHitTrigger : Trigger
{
    [Min(1)]
    public int requiredHits = 3;

    [Tooltip("If non-empty, only these hoops count.")]
    public List<EffectPhysicalTrigger> onlyFromTheseHoops = new();

    [Tooltip("If true, reset the counter after firing; otherwise keep accumulating.")]
    public bool resetAfterTrigger = true;

    public LocalizedString objectNameLoc;

    static SmartDescription triggerDesc = new()
    {
        templateLoc = new("Triggers", "physicalTriggersHit")
    };

    /// <summary>
    /// Hits seen since the last reset. With resetAfterTrigger false the count keeps growing, so
    /// every hit past the threshold fires again: with requiredHits 3 the item fires on hits 3, 4, 5
    /// and so on.
    /// </summary>
    int _count;

    public override void InitializeTrigger(Item item)
    {
        base.InitializeTrigger(item);
        EffectPhysicalTrigger.EffectPhysicalTriggerActivated += OnPhysicalTrigger;
    }

    public override void RemoveTrigger(Item item)
    {
        EffectPhysicalTrigger.EffectPhysicalTriggerActivated -= OnPhysicalTrigger;
    }

    public override string GetTriggerDescription()
    {
        // The description object is static and shared by every instance, so its fields are
        // overwritten right before each call.
        triggerDesc.objectLoc = objectNameLoc;
        triggerDesc.amount = requiredHits;
        return triggerDesc.GetDescription();
    }

    void OnPhysicalTrigger(EffectPhysicalTrigger hoop, Rigidbody2D rb)
    {
        if (hoop == null) return;

        // A null or empty filter accepts every hoop. A non-empty filter rejects any hoop not in it
        // before conditions are checked or the count changes.
        if (onlyFromTheseHoops != null && onlyFromTheseHoops.Count > 0
            && !onlyFromTheseHoops.Contains(hoop))
            return;
        if (!AreConditionsMet()) return;

        _count++;
        if (_count >= requiredHits)
        {
            // The ball field is null when the body has no Ball component, and the hoop's
            // GameObject is passed as the collided object.
            owningItem?.TryTriggerItem(new TriggerContext { ball = rb.GetComponent<Ball>(), point = rb.position, collidedObject = hoop.gameObject });
            if (resetAfterTrigger) _count = 0;
        }
    }
}
