/*
 * Item effect that turns on survival mode through the singleton survival manager and builds a
 * three-line description: a title, a food bullet and a virus bullet. The shared labels are
 * resolved first and then passed into each template.
 */
using UnityEngine;
using UnityEngine.Localization;

public class SurvivalModeItemEffect : ItemEffect
{
    private readonly LocalizedString titleLoc =
        new LocalizedString("Effects", "survivalModeItemEffect.title");

    private readonly LocalizedString bulletFoodLoc =
        new LocalizedString("Effects", "survivalModeItemEffect.bullet.food");

    private readonly LocalizedString bulletVirusLoc =
        new LocalizedString("Effects", "survivalModeItemEffect.bullet.virus");

    public override void TriggerItemEffect(TriggerContext tc)
    {
        Singleton.Instance.survivalManager.EnableSurvivalMode();
    }

    public override string GetDescription()
    {
        // Each LocalizedString is checked with IsEmpty, and an empty reference falls back to
        // built-in English text.
        string survivalLabel = !LanguageManager.survivalMode.IsEmpty
            ? LanguageManager.survivalMode.GetLocalizedString()
            : "survival mode";

        string ballSingular = !LanguageManager.ballSingular.IsEmpty
            ? LanguageManager.ballSingular.GetLocalizedString()
            : "ball";

        string shop = !LanguageManager.shop.IsEmpty
            ? LanguageManager.shop.GetLocalizedString()
            : "shop";

        // Fallbacks mix: an empty title reference still embeds a localized survival label if that
        // one is set.
        string title = !titleLoc.IsEmpty
            ? titleLoc.GetLocalizedString(new { survivalLabel })
            : $"Enable {survivalLabel}:";

        string bulletFood = !bulletFoodLoc.IsEmpty
            ? bulletFoodLoc.GetLocalizedString(new { ballSingular })
            : $"- Food meter decreases every time {ballSingular} is fired. Eat food to replenish.";

        string bulletVirus = !bulletVirusLoc.IsEmpty
            ? bulletVirusLoc.GetLocalizedString(new { ballSingular, shop })
            : $"- Viruses occasionally spawn on board. Hitting them with {ballSingular} causes dysentery that depletes health every turn. Consume medkit from {shop} to cure.";

        // Lines are joined with newlines, with no trailing newline.
        return $"{title}\n{bulletFood}\n{bulletVirus}";
    }
}
