/*
 * Fires the owning item when the category quiz manager accepts a chatter's answer, passing that
 * chatter's avatar and position as context. It can limit each username to one firing per board,
 * using a set that is cleared when the board finishes populating. It also shows the quiz countdown
 * as the item's extra text. All five handlers are attached in InitializeTrigger and detached in
 * RemoveTrigger.
 */
using System.Collections.Generic;
using UnityEngine;

public class ChatCategoriesTrigger : Trigger
{
    [Tooltip("If true, each chatter can only trigger this once per board.")]
    public bool oncePerChatterPerBoard = true;

    static SmartDescription triggerDescShot = new SmartDescription
    {
        templateLoc = new UnityEngine.Localization.LocalizedString("Triggers", "twitchChatterCategoryCorrect.shot")
    };

    static SmartDescription triggerDescRound = new SmartDescription
    {
        templateLoc = new UnityEngine.Localization.LocalizedString("Triggers", "twitchChatterCategoryCorrect.round")
    };

    /// <summary>
    /// Usernames that have fired this board. A name is added even when oncePerChatterPerBoard is
    /// false, so turning the limit on mid-board still counts earlier answers.
    /// </summary>
    readonly HashSet<string> _chatterTriggeredThisBoard = new HashSet<string>();

    public override void InitializeTrigger(Item owningItem)
    {
        base.InitializeTrigger(owningItem);

        CategoryQuizManager.OnBrainStackConsumed += AnswerAcceptedListener;
        CategoryQuizManager.QuizTimerStarted += OnQuizTimerStarted;
        CategoryQuizManager.QuizTimerUpdated += OnQuizTimerUpdated;
        CategoryQuizManager.QuizTimerEnded += OnQuizTimerEnded;
        GameStateMachine.BoardFinishedPopulatingAction += ResetBoardCounters;
    }

    public override void RemoveTrigger(Item owningItem)
    {
        CategoryQuizManager.OnBrainStackConsumed -= AnswerAcceptedListener;
        CategoryQuizManager.QuizTimerStarted -= OnQuizTimerStarted;
        CategoryQuizManager.QuizTimerUpdated -= OnQuizTimerUpdated;
        CategoryQuizManager.QuizTimerEnded -= OnQuizTimerEnded;
        GameStateMachine.BoardFinishedPopulatingAction -= ResetBoardCounters;

        // The handlers are gone, so no end event will clear a countdown still shown on the item;
        // it is cleared here instead.
        if (this.owningItem != null)
            this.owningItem.SetExtraText(string.Empty, true);
    }

    public override string GetTriggerDescription()
    {
        // The quiz manager's timing setting is read on each call, so the text follows whichever
        // timing is active now.
        if (Singleton.Instance.categoriesQuizManager.quizTiming == CategoryQuizManager.QuizTiming.DuringShot)
            return triggerDescShot.GetDescription(null);
        else
            return triggerDescRound.GetDescription(null);
    }

    private void ResetBoardCounters()
    {
        _chatterTriggeredThisBoard.Clear();
    }

    private void AnswerAcceptedListener(ChatterAvatar av, string answerText)
    {
        if (av == null || av.chatterInfo == null) return;

        string username = av.chatterInfo.username;

        // Repeats are matched by username, not by avatar. A second accepted answer from the same
        // name on one board returns here without firing.
        if (oncePerChatterPerBoard && _chatterTriggeredThisBoard.Contains(username))
            return;

        _chatterTriggeredThisBoard.Add(username);

        // The point is the avatar's world position cast to Vector2, which drops z.
        TriggerContext context = new TriggerContext
        {
            chatterAvatar = av,
            point = (Vector2)av.transform.position,
            itemA = owningItem
        };

        owningItem.TryTriggerItem(context);
    }

    public override bool AllowTriggerWhilePaused()
    {
        return false;
    }

    //Displaying timer

    private void OnQuizTimerStarted(float duration)
    {
        if (owningItem == null)
            return;

        // The countdown starts at the full duration, so a duration of 5 shows "5.0".
        owningItem.SetExtraText(duration.ToString("0.0"), skipAnimation: true);
    }

    private void OnQuizTimerUpdated(float timeRemaining)
    {
        if (owningItem == null)
            return;

        // Negative remaining time is clamped to zero. For example, -0.03 becomes 0, which shows an
        // empty string rather than "0.0".
        float shownTime = Mathf.Max(0f, timeRemaining);

        // Keep formatting consistent during decimals too
        owningItem.SetExtraText(shownTime > 0f ? shownTime.ToString("0.0") : string.Empty, skipAnimation: true);
    }

    private void OnQuizTimerEnded()
    {
        if (owningItem == null)
            return;

        owningItem.SetExtraText(string.Empty, skipAnimation: true);
    }

}
