/*
 * Counts triggers of other items that carry a required tag while the game is in its bouncing
 * state, and fires the owning item once that count reaches a quantity. InitializeTrigger
 * subscribes to static item-triggered and ball-fired events, and RemoveTrigger unsubscribes them.
 * The count resets after each firing and whenever a ball is fired.
 */
using UnityEngine;
using UnityEngine.Localization;

public class ItemsWithTagTriggered : Trigger
{
    [Tooltip("Only count triggers when the other item's tag matches this.")]
    public SpecialTag requiredTag;

    [Tooltip("How many matching-tag triggers before firing.")]
    public int quantity = 1;

    private int currentCount = 0;
    private bool isHandling = false;
    private static Vector2Int randomizeQuantityRange = new Vector2Int(1, 7);

    public override void InitializeTrigger(Item item)
    {
        base.InitializeTrigger(item);
        owningItem = item;
        Item.ItemTriggeredEvent += ItemTriggeredListener;
        GameStateMachine.BallFiredEvent += BallFiredListener;
    }

    public override void RemoveTrigger(Item item)
    {
        Item.ItemTriggeredEvent -= ItemTriggeredListener;
        GameStateMachine.BallFiredEvent -= BallFiredListener;
    }

    public override string GetTriggerDescription()
    {
        return ((LocalizedDescription)new SmartDescription
        {
            templateLoc = new LocalizedString("Triggers", "itemsWithTagTriggered"),
            amount = quantity,
            specialTag = requiredTag
        }).GetDescription(null);
    }

    private void ItemTriggeredListener(Item item)
    {
        // The owning item is skipped so its own triggers never add to the count.
        if (item.itemTag != requiredTag || item == owningItem || itemHasTriggeredThisFrame)
            return;

        if (GameSingleton.Instance?.gameStateMachine.currentState is not GameStateMachine.BouncingState)
            return;
        if (isHandling) return;

        // Set before TryTriggerItem so any nested call to this listener during that call returns
        // early.
        isHandling = true;

        currentCount++;

        // With quantity 3, the third matching trigger fires the owner and the count returns to 0.
        if (currentCount >= quantity)
        {
            owningItem.TryTriggerItem();
            currentCount = 0;
        }

        isHandling = false;
    }

    private void BallFiredListener(Ball b)
    {
        currentCount = 0;
    }

    public override void RandomizeTrigger()
    {
        requiredTag = Singleton.Instance.itemManager.GetRandomTag();
        // The int overload excludes the upper bound, so quantity falls between 1 and 6.
        quantity = Random.Range(randomizeQuantityRange.x, randomizeQuantityRange.y);
    }
}
