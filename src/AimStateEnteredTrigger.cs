/*
 * Fires the owning item each time the game state machine raises its event for entering the aim
 * state; RemoveTrigger must undo the subscription that InitializeTrigger adds.
 */
using UnityEngine.Localization;

public class AimStateEnteredTrigger : Trigger
{
    public override void InitializeTrigger(Item item)
    {
        base.InitializeTrigger(item);
        GameStateMachine.EnteringAimStateAction += OnAimStateEntered;
    }

    public override void RemoveTrigger(Item item)
    {
        GameStateMachine.EnteringAimStateAction -= OnAimStateEntered;
    }

    /// <summary>
    /// Passes no trigger context, unlike triggers that report collisions.
    /// </summary>
    void OnAimStateEntered()
    {
        owningItem.TryTriggerItem();
    }

    public override string GetTriggerDescription() { return templateLoc.GetLocalizedString(); }
    LocalizedString templateLoc = new LocalizedString("Triggers", "bounceStateExited");
}
