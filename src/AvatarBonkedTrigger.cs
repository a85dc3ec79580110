/*
 * Counts avatar bonks and fires the owning item once every everyXHit qualifying bonks, passing the
 * ball, contact point, normal and bonked avatar as context. InitializeTrigger subscribes to the
 * bonk event and registers a collider for the item with the avatar game mode. RemoveTrigger undoes
 * both steps, and each method skips the collider step when no game mode is present.
 */
using UnityEngine;
using UnityEngine.Localization;

public class AvatarBonkedTrigger : Trigger
{
    [Header("When to trigger")]
    [Tooltip("Trigger after this many avatar bonks (1 = every bonk).")]
    public int everyXHit = 1;

    [Tooltip("If true, only bonks caused by the ball will count.")]
    public bool onlyByBall;

    [Tooltip("Randomize range used by RandomizeTrigger().")]
    public static Vector2Int randomizeEveryXHitRange = new Vector2Int(1, 10);

    /// <summary>
    /// Counts qualifying bonks since the last firing; it is reset to zero on initialize and after
    /// each firing.
    /// </summary>
    private int _hitCounter;
    private bool _isHandling;

    public override void InitializeTrigger(Item item)
    {
        base.InitializeTrigger(item);
        _hitCounter = 0;

        ChatterAvatar.ChatterAvatarBonkedEvent += OnAvatarBonked;

        var gameMode = Singleton.Instance?.gameModeAvatarsFeature;
        if (gameMode == null)
            return;

        //Create a collider for the given item
        gameMode.AddColliderItem(item);
    }

    public override void RemoveTrigger(Item item)
    {
        ChatterAvatar.ChatterAvatarBonkedEvent -= OnAvatarBonked;

        var gameMode = Singleton.Instance?.gameModeAvatarsFeature;
        if (gameMode == null)
            return;

        //Remove the collider for the given item
        gameMode.RemoveColliderItem(item);
    }

    SmartDescription everyXChattersHitSmartDesc = new SmartDescription { templateLoc = new LocalizedString("Triggers", "twitchChatterBonked") };
    SmartDescription everyXChattersHitByBallSmartDesc = new SmartDescription { templateLoc = new LocalizedString("Triggers", "twitchChatterBonkedByBall") };
    public override string GetTriggerDescription()
    {
        // The ball-only template is used when onlyByBall is set, and either template shows
        // everyXHit as its amount.
        var desc = everyXChattersHitSmartDesc;
        if (onlyByBall) desc = everyXChattersHitByBallSmartDesc;

        desc.amount = everyXHit;

        return desc.GetDescription();
    }
    void OnAvatarBonked(BonkParams bp)
    {
        // The flag is set below before counting, so at most one bonk is counted per frame for this
        // trigger.
        if (itemHasTriggeredThisFrame)
            return;

        // prevent re-entrant handling of the same bonk while processing
        if (_isHandling)
            return;

        var bonked = bp.bonkedAvatar;
        if (bonked == null)
            return;

        // If restricted to ball-only bonks, skip non-ball bonks
        if (onlyByBall && !bp.treatAsBall)
            return;

        _isHandling = true;
        itemHasTriggeredThisFrame = true;

        // count one bonk
        _hitCounter++;

        // if we've reached the threshold, fire and reset
        if (_hitCounter >= everyXHit)
        {
            // With everyXHit 3, the third, sixth and ninth qualifying bonks fire; a value of zero
            // or less fires on every bonk.
            TriggerContext context = new TriggerContext
            {
                ball = bp.ball,
                normal = bp.normal,
                point = bp.collisionPos,
                collidedObject = bonked.gameObject,
                chatterAvatar = bp.bonkedAvatar
            };
            owningItem.TryTriggerItem(context);
            // Because _isHandling is still true while TryTriggerItem runs, a bonk raised during
            // that call is dropped rather than counted.
            _hitCounter = 0;
        }

        _isHandling = false;
    }

    public override void RandomizeTrigger()
    {
        base.RandomizeTrigger();
        // Unity's integer Random.Range excludes its upper bound, so the default range of 1 to 10
        // yields 1 through 9.
        everyXHit = Random.Range(randomizeEveryXHitRange.x, randomizeEveryXHitRange.y);
    }

}
