/*
 * Stays true for windowSeconds after any ball is fired. It listens to static GameStateMachine
 * events from InitializeCondition onward, stamping the fire time and clearing it when the bounce
 * state ends. It can also write a countdown or an expiry symbol to the owning item's extra text on
 * every Update and on each event. RemoveCondition must run to unhook the static events.
 */
using System;
using Febucci.UI;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public class WithinTimeAfterShotCondition : TriggerCondition
{
    [Tooltip("How long after a shot this condition should stay true.")]
    [SerializeReference] public DifficultyFloat windowSeconds;

    /// <summary>
    /// The sentinel makes the elapsed time very large, so the window starts expired. At Time.time
    /// 5, the elapsed time is 1004.
    /// </summary>
    private float _lastFiredTime = -999f;
    /// <summary>
    /// Prevents adding the handlers twice.
    /// </summary>
    private bool _subscribed;

    [Header("UI / Extra Text")]
    [Tooltip("If true, writes the remaining time to the owning item's extra text each frame.")]
    public bool writeRemainingToExtraText = true;

    [Tooltip("Show a red X when the window has expired (instead of leaving it blank).")]
    public bool showRedXWhenExpired = true;

    [Tooltip("Text shown when expired (ignored if showRedXWhenExpired is false).")]
    public string expiredSymbol = "<color=red>X</color>";

    /// <summary>
    /// Shared by every instance, so GetDescription sets amount just before it formats.
    /// </summary>
    private static SmartDescription smartDesc = new SmartDescription()
    {
        templateLoc = new LocalizedString("Triggers", "WithinTimeAfterShotCondition")
    };

    public override void InitializeCondition(Trigger trigger)
    {
        base.InitializeCondition(trigger);
        Subscribe();
        _lastFiredTime = -999f;
        UpdateExtraText();
    }

    public override void RemoveCondition()
    {
        base.RemoveCondition();
        Unsubscribe();
        ClearExtraText();
    }

    public override bool IsConditionMet()
    {
        // A window of zero or less never passes.
        if (windowSeconds.GetFloat() <= 0f) return false;
        return (Time.time - _lastFiredTime) <= windowSeconds.GetFloat();
    }

    public override string GetDescription()
    {
        smartDesc.amount = windowSeconds.GetFloat();
        return smartDesc.GetDescription();
    }

    public override void Update()
    {
        if (!writeRemainingToExtraText)
        {
            return;
        }
        if (owningItem == null)
        {
            return;
        }
        UpdateExtraText();
    }

    private void Subscribe()
    {
        if (_subscribed) return;
        GameStateMachine.BallFiredEvent += OnBallFired;
        GameStateMachine.ExitingBounceStateAction += OnExitedBounce;
        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        GameStateMachine.BallFiredEvent -= OnBallFired;
        GameStateMachine.ExitingBounceStateAction -= OnExitedBounce;
        _subscribed = false;
    }

    private void OnBallFired(Ball b)
    {
        _lastFiredTime = Time.time;
        UpdateExtraText();
    }

    private void OnExitedBounce()
    {
        // Leaving the bounce state ends the window early.
        _lastFiredTime = -999f;
        UpdateExtraText();
    }

    private void UpdateExtraText()
    {
        // Example: with a window of 2, a shot at 10 and a current time of 10.7, this gives 1.3 and
        // shows "1.3".
        float remaining = Mathf.Max(0f, windowSeconds.GetFloat() - (Time.time - _lastFiredTime));
        if (remaining > 0f)
        {
            // Show seconds with one decimal like timers
            SetExtraText(remaining.ToString("0.0"));
        }
        else
        {
            if (showRedXWhenExpired)
            {
                // An empty symbol falls back to the default red X.
                SetExtraText(string.IsNullOrEmpty(expiredSymbol) ? "<color=red>X</color>" : expiredSymbol);
            }
            else
            {
                SetExtraText(string.Empty);
            }
        }
    }

    private void ClearExtraText()
    {
        SetExtraText(string.Empty);
    }

    private void SetExtraText(string text, bool playFeel = false)
    {
        if (owningItem == null) return;
        // The item receives the negation of playFeel, so the default call passes true.
        owningItem.SetExtraText(text, !playFeel);
    }
}
