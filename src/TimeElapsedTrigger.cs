using System;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Fires the item every secondsBetweenTriggers of game time (only while balls bounce when onlyDuringBounceState),
/// showing the time left on the item. AddTime pushes the next firing back.
/// </summary>
[Serializable]
public class TimeElapsedTrigger : Trigger
{
    public float secondsBetweenTriggers = 5f;
    public bool onlyDuringBounceState;
    public bool showCountdown = true;
    public static Vector2 randomizeSecondsRange = new Vector2(2f, 15f);

    static SmartDescription smartDesc = new SmartDescription
    {
        templateLoc = new LocalizedString("Triggers", "timeElapsed")
    };

    [NonSerialized] float timeRemaining;

    public override void InitializeTrigger(Item item)
    {
        base.InitializeTrigger(item);
        timeRemaining = secondsBetweenTriggers;
        ShowCountdown();
    }

    public override void RemoveTrigger(Item item)
    {
        if (showCountdown && owningItem != null) owningItem.SetExtraText(string.Empty, true);
    }

    public override void Update()
    {
        base.Update();
        if (owningItem == null || secondsBetweenTriggers <= 0f || PauseManager.IsPaused()) return;
        if (onlyDuringBounceState && !GameStateMachine.IsInBounceState()) return;
        timeRemaining -= Time.deltaTime;
        if (timeRemaining <= 0f)
        {
            // The leftover carries over, so the firings keep their rhythm; a frozen slot's item just misses its turn.
            timeRemaining = Mathf.Max(timeRemaining + secondsBetweenTriggers, 0.0001f);
            owningItem.TryTriggerItem();
        }
        ShowCountdown();
    }

    /// <summary>
    /// Pushes the next firing back by seconds.
    /// </summary>
    public void AddTime(float seconds)
    {
        timeRemaining += seconds;
        ShowCountdown();
    }

    void ShowCountdown()
    {
        if (showCountdown && owningItem != null) owningItem.SetExtraText(timeRemaining.ToString("0.0"), true);
    }

    public override void RandomizeTrigger()
    {
        base.RandomizeTrigger();
        secondsBetweenTriggers = Mathf.Round(UnityEngine.Random.Range(randomizeSecondsRange.x, randomizeSecondsRange.y));
    }

    public override string GetTriggerDescription()
    {
        smartDesc.amount = secondsBetweenTriggers;
        return smartDesc.GetDescription();
    }
}
