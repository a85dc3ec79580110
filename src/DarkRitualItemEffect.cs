using System.Collections;
using System.Collections.Generic;    
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using static GameStateMachine;


/// <summary>
/// Queues a ritual whenever a round goal is missed. If an item lacking tagToExclude exists, one is
/// sacrificed at random and the round score is multiplied. TriggerItemEffect does nothing.
/// </summary>
public class DarkRitualItemEffect : ItemEffect
{
    public double roundScoreMultiplier = 1.5;
    public SpecialTag tagToExclude;

    public SFXInfo ritualActivateSFX;
    public SFXInfo sacrificeSFX;
        
    /// <summary>
    /// Static, so all instances share one template; GetDescription overwrites its fields on every
    /// call before reading it.
    /// </summary>
    static SmartDescription descriptionTemplate = new SmartDescription
    {
        templateLoc = new LocalizedString("Effects", "darkRitual.desc"),
    };

    // Localized name for the item
    static LocalizedString darkRitualLoc = new LocalizedString("Item Names", "darkRitual");

    // Notification shown after the round score has been increased
    static LocalizedString roundScoreIncreasedLoc = new LocalizedString("Effects", "darkRitualScoreIncreased");

    public override void InitializeItemEffect()
        {
        // These tasks run if the round goal isn't met.
        GameStateMachine.RoundGoalNotMetPreTaskEvent += OnRoundGoalNotMet;
        base.InitializeItemEffect();
        }

    /// <summary>
    /// Unsubscribes from the round-goal-not-met event.
    /// </summary>
    public override void DestroyItemEffect()
        {
        // Must remove the same handler added in InitializeItemEffect, or a destroyed effect keeps
        // queuing rituals.
        GameStateMachine.RoundGoalNotMetPreTaskEvent -= OnRoundGoalNotMet;
        base.DestroyItemEffect();
        }

    /// <summary>
    /// This is the actual event callback. 
    /// Because it's a proper method, we can unsubscribe it in DestroyItemEffect.
    /// </summary>
    private void OnRoundGoalNotMet(ref List<IEnumerator> tasks)
    {
        // Only queued here, so it runs alongside the other pre-tasks; the coroutine rechecks the
        // goal itself.
        tasks.Add(DarkRitualCoroutine());
    }

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // We do nothing directly here, 
        // because the effect is applied AFTER the round if the goal isn't met.
    }

    public override string GetDescription()
    {
        descriptionTemplate.specialTag = tagToExclude;
        descriptionTemplate.amount = (float)roundScoreMultiplier;
        return descriptionTemplate.GetDescription();
    }

    public IEnumerator DarkRitualCoroutine()
    {
        if (GameSingleton.Instance == null)
        {
            yield break; // can’t proceed without a reference
        }

        double oldRoundScore = GameSingleton.Instance.gameStateMachine.currentRoundScore;

        // An earlier task may already have raised the score to the goal, in which case nothing is
        // sacrificed.
        if (oldRoundScore >= GameSingleton.Instance.gameStateMachine.roundGoal) 
        {
            yield break;
        }
        // ------------------------------------------------
        // 1) Find valid items to destroy:
        //    Must not carry 'tagToExclude'.
        // ------------------------------------------------
        var allItems = Singleton.Instance.itemManager.GetItemsInInventory();
        // Items carrying the excluded tag are never chosen.
        List<Item> nonDarkItems = allItems.Where(x => x.itemTag != tagToExclude).ToList();

        if (nonDarkItems.Count == 0)
        {
            // Nothing to sacrifice.
            yield break;
        }

        Singleton.Instance.uiManager.ShowNotification($"<dark>Dark Ritual</dark>");
        ritualActivateSFX.Play();
        yield return new WaitForSeconds(1.5f);

        // 2) Pick a random item to destroy
        int randIndex = Random.Range(0, nonDarkItems.Count);
        Item sacrificedItem = nonDarkItems[randIndex];

        // 3) Destroy that item
        sacrificedItem.DestroyItem(destroyEvent: true, decrementCount: true, chainDestroy: true, destroyGameObject: false);
        sacrificeSFX.Play();
        yield return new WaitForSeconds(0.5f);

        // 4) Increase round score
        GameSingleton.Instance.gameStateMachine.MultiplyRoundScore(roundScoreMultiplier);
        // The gain is the difference from the score read before the ritual, e.g. 1000 becoming
        // 1500 shows 500.
        var scoreIncrease = GameSingleton.Instance.gameStateMachine.currentRoundScore - oldRoundScore; 
        var scoreIncreaseString = Helpers.FormatWithSuffix(scoreIncrease);
        var darkRitualText = roundScoreIncreasedLoc.GetLocalizedString(new { scoreIncrease = scoreIncreaseString });

        Singleton.Instance.uiManager.ShowNotification( "<dark>" + darkRitualText + "</dark>" );

        yield return new WaitForSeconds(2.1f);
    }
}
