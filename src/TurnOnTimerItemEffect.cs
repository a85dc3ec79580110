/// <summary>
/// Switches the game's timer into its while-bouncing mode when triggered, with a length of the
/// configured duration plus the player's timer bonus, and builds a description from a localized
/// template or an English fallback.
/// </summary>
public class TurnOnTimerItemEffect : ItemEffect {
    public override void TriggerItemEffect(TriggerContext tc) {
        // The bonus is added only here and not in the description, so timerDuration 7 with
        // timerAdd 2 starts a 9-second timer while the text still reads 7.
        GameSingleton.Instance.gameStateMachine.SetTimerMode(GameStateMachine.TimerMode.whileBouncing, timerDuration + Singleton.Instance.playerStats.timerAdd);
    }

    public override string GetDescription() {
        string balls = LanguageManager.LocalizedOrFallback(LanguageManager.ballPlural, "balls");

        if(!templateLoc.IsEmpty) {
            return templateLoc.GetLocalizedString(new {
                balls, duration = timerDuration
            });
        }

        // F1 keeps one decimal, so the default 7 reads "Destroy all balls after 7.0s".
        return $"Destroy all {balls} after {timerDuration:F1}s";

    }

    public float timerDuration = 7;

    readonly UnityEngine.Localization.LocalizedString templateLoc =
        new UnityEngine.Localization.LocalizedString("Effects", "turnOnTimerItemEffect.template");
}
