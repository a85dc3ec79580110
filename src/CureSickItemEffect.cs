/*
 * Asks the survival manager to cure sickness when triggered, and describes itself with a localized
 * string from the Effects table, falling back to fixed English text if that entry is empty.
 */
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Cures the player's dysentery.
/// </summary>
public class CureSickItemEffect : ItemEffect
{
    private LocalizedString loc = new LocalizedString("Effects", "cureDysentery");

    public override void TriggerItemEffect(TriggerContext tc)
    {
        Singleton.Instance.survivalManager.CureSick();
    }

    public override string GetDescription()
    {
        if (loc != null && !loc.IsEmpty)
        {
            return loc.GetLocalizedString();
        }

        return $"Cure dysentery";
    }
}
