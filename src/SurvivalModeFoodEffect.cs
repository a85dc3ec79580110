/*
 * Food item for survival mode: triggering it does nothing itself, and its description fills a
 * localized template.
 */
using UnityEngine;
using UnityEngine.Localization;

public class SurvivalModeFoodEffect : ItemEffect
{
    public int foodValue = 6;

    private LocalizedString templateLoc =
        new LocalizedString("Effects", "replenishSurvivalFoodEffect.template");

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // No immediate action; Survival system reads this effect when eating.
    }

    public override string GetDescription()
    {
        string labelPlural = LanguageManager.survivalMode.GetLocalizedString();
        // The anonymous object's property names are the named arguments the template's
        // placeholders refer to.
        return templateLoc.GetLocalizedString(new { foodValue, labelPlural });
    }
}
