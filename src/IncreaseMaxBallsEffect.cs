/*
 * An item effect that calls IncreaseMaxBalls once per trigger and describes itself through a
 * localized template, with an English fallback.
 */
using UnityEngine;
using UnityEngine.Localization;


public class IncreaseMaxBallsEffect : ItemEffect
{
    /// <summary>
    /// Description template. Available tokens: 
    ///    Number increase, Ball (plural)
    /// </summary>
    private readonly LocalizedString _templateLoc = new LocalizedString("Effects", "increaseMaxBallsEffect.template");



    public override void TriggerItemEffect(TriggerContext tc)
    {
        Singleton.Instance.playerStats.IncreaseMaxBalls();
    }

    public override string GetDescription()
    {
        // Token values
        LocalizedString ballPlurLoc = LanguageManager.ballPlural;
        string ballPlural = (!ballPlurLoc.IsEmpty)
            ? ballPlurLoc.GetLocalizedString()
            : "balls";

        // The number token is fixed at 1 here rather than read from player stats; without a
        // template the text reads like 'Max balls +1'.
        if (!_templateLoc.IsEmpty)
            return _templateLoc.GetLocalizedString(new { number = 1, ballPlural });

        // Fallback if template missing
        return $"Max {ballPlural} +1";
    }
}
