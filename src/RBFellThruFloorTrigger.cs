/*
 * Counts down each time GameStateMachine reports a rigidbody falling through the floor. When the
 * countdown reaches zero it fires the owning item and restarts at everyXTimes. The countdown is
 * also restored when leaving the bounce state if resetOnShot is set, and before the board is
 * populated if resetOnRoundStart is set. With showCountdown on, every change is copied into the
 * item's extra text. The three subscriptions made in InitializeTrigger are undone in
 * RemoveTrigger.
 */
using UnityEngine;
using UnityEngine.Localization;

public class RBFellThruFloorTrigger : Trigger
{
    /// <summary>
    /// Kept as a double, but it is shown with F0 formatting and cast to int for the plural
    /// description.
    /// </summary>
    public double everyXTimes = 1;
    /// <summary>
    /// Falls left before the next firing; set from everyXTimes at initialization and by both reset
    /// listeners.
    /// </summary>
    double currentCountdown = 1;
    public bool ballOnly = false;
    public bool showCountdown = false;
    public bool resetOnShot = true;
    public bool resetOnRoundStart = true;

    static LocalizedString templateLoc = new("Triggers", "objectFellThruFloor");
    static LocalizedString templateLocPlural = new("Triggers", "objectFellThruFloorMulti");
    static SmartDescription templateLocBall = new()
    {
        templateLoc = new("Triggers", "ballFellThruFloor")
    };


    public override void InitializeTrigger(Item item)
    {
        base.InitializeTrigger(item);
        currentCountdown = everyXTimes;
        if (showCountdown)
            owningItem.SetExtraText($"{currentCountdown:F0}", true);
        GameStateMachine.rbFellThroughFloorEvent += RBFellThruFloorListener;
        GameStateMachine.ExitingBounceStateAction += ExitingBounceStateListener;
        GameStateMachine.PreBoardPopulateAction += PreBoardPopulateListener;
    }

    public override void RemoveTrigger(Item item)
    {
        GameStateMachine.rbFellThroughFloorEvent -= RBFellThruFloorListener;
        GameStateMachine.ExitingBounceStateAction -= ExitingBounceStateListener;
        GameStateMachine.PreBoardPopulateAction -= PreBoardPopulateListener;
    }

    void RBFellThruFloorListener(Rigidbody2D rb, Item spawnerItem)
    {
        // Don't let items spawned by this item reduce the countdown
        if (spawnerItem != null && spawnerItem.itemName == owningItem.itemName)
            return;

        // A falling body may be a ball, a cabbage or neither, so both components are looked up;
        // ballOnly drops non-ball bodies before the countdown moves.
        var ball = rb.GetComponent<Ball>();
        var cabbage = rb.GetComponent<Cabbage>();
        if (ballOnly && ball == null) return;

        // With everyXTimes 3, the first two falls leave 2 and then 1, and the third reaches 0,
        // fires, and restarts at 3. An everyXTimes of 0 or less fires on every fall.
        currentCountdown--;
        if (currentCountdown <= 0)
        {
            // The normal is the reverse of the body's velocity, and the point is its position at
            // the moment it falls.
            TriggerContext context = new()
            {
                ball = ball,
                cabbage = cabbage,
                normal = -rb.linearVelocity,
                point = rb.position,
                relativeVelocity = rb.linearVelocity
            };
            owningItem.TryTriggerItem(context);
            currentCountdown = everyXTimes;
        }

        if (showCountdown)
            owningItem.SetExtraText($"{currentCountdown:F0}", true);
    }

    public override string GetTriggerDescription()
    {
        // Only an exact value of 1 uses the singular wording, and only that branch has a
        // ball-specific text. The plural template gets the count truncated to an int.
        if (everyXTimes == 1)
        {
            if (ballOnly)
                return templateLocBall.GetDescription();
            return templateLoc.GetLocalizedString();
        }
        return templateLocPlural.GetLocalizedString(new object[] {(int)everyXTimes });
    }

    void ExitingBounceStateListener()
    {
        if (resetOnShot)
        {
            currentCountdown = everyXTimes;
            if (showCountdown)
                owningItem.SetExtraText($"{currentCountdown:F0}", true);
        }
    }

    void PreBoardPopulateListener()
    {
        if (resetOnRoundStart)
        {
            currentCountdown = everyXTimes;
            if (showCountdown)
                owningItem.SetExtraText($"{currentCountdown:F0}", true);
        }
    }

    public override void RandomizeTrigger()
    {
        base.RandomizeTrigger();
        // Integer Random.Range excludes its upper bound, so the result is a whole number from 1 to
        // 9.
        everyXTimes = Random.Range(1, 10);
    }
}
