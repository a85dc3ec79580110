/*
 * Fires the owning item with no context whenever the game state machine signals it is leaving the
 * bounce state, and describes itself with a localized string. The event handler is attached on
 * initialize and detached on remove.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization;

public class BounceStateExitedTrigger : Trigger
{
    LocalizedString templateLoc = new LocalizedString("Triggers", "bounceStateExited");
    public override void InitializeTrigger(Item item)
    {
        base.InitializeTrigger(item);

        GameStateMachine.ExitingBounceStateAction += OnBounceStateExited;
    }

    public override void RemoveTrigger(Item item)
    {
        // Only the event is detached here; the base removal is not called.
        GameStateMachine.ExitingBounceStateAction -= OnBounceStateExited;
    }

    private void OnBounceStateExited()
    {
        owningItem.TryTriggerItem(null);
    }

    public override string GetTriggerDescription()
    {
        return templateLoc.GetLocalizedString();
    }
}
