/*
 * Multiplies the current round score by the configured factor scaled by powerMult. Its localized
 * description comes from the "multiplyRoundScore" entry in the "Effects" table.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;

[System.Serializable]
public class MultiplyRoundScoreEffect : ItemEffect
{
    [Tooltip("Base multiplier applied to the current round score.")]
    public double multiple = 2;

    /// <summary>
    /// Static, so all instances share one SmartDescription; GetDescription overwrites its amount on
    /// each call before reading it.
    /// </summary>
    private static SmartDescription smartDesc = new SmartDescription
    {
        templateLoc = new LocalizedString(new TableReference("Effects"), new TableEntryReference("multiplyRoundScore"))
    };
    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (GameSingleton.Instance == null ||
            GameSingleton.Instance.gameStateMachine == null)
        {
            return;
        }

        double finalMult = multiple * powerMult;
        // A zero or negative product is skipped, so this effect never zeroes the score or flips
        // its sign; multiple 2 with powerMult 1.5 gives 3.
        if (finalMult <= 0)
        {
            return;
        }

        GameSingleton.Instance.gameStateMachine.MultiplyRoundScore(finalMult);
    }

    public override string GetDescription()
    {
        double currentVal = multiple * powerMult;
        // Narrowed to float for display in the description.
        smartDesc.amount = (float)(currentVal);
        return ((LocalizedDescription)smartDesc).GetDescription(null);
    }

    /// <summary>
    /// Empty override, so randomizing power leaves multiple unchanged.
    /// </summary>
    public override void RandomizePower()
    {
    }
}
