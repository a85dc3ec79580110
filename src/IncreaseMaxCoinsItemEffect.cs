/*
 * An item effect that raises the player's coin cap by maxCoinsIncrease on each trigger and
 * describes it through a template.
 */
using UnityEngine;
using UnityEngine.Localization;

public class IncreaseMaxCoinsItemEffect : ItemEffect
{
    public int maxCoinsIncrease;

    private static SmartDescription smartDesc = new SmartDescription
    {
        templateLoc = new LocalizedString("Effects", "increaseMaxCoins"),
    };

    public override void TriggerItemEffect(TriggerContext tc)
    {
        Singleton.Instance.playerStats.IncreaseMaxCoins(maxCoinsIncrease);
    }

    public override string GetDescription()
    {       
        // smartDesc is static and shared, so amount must be set before every read.
        smartDesc.amount = maxCoinsIncrease;
        return smartDesc.GetDescription();
    }
}
