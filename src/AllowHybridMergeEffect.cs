/*
 * Item effect that, when triggered, turns on hybrid merging in the shared player stats and
 * describes itself with localized text from the Effects table.
 */
using UnityEngine.Localization;

public class AllowHybridMergeEffect : ItemEffect
{
    public override void TriggerItemEffect(TriggerContext tc)
    {
        Singleton.Instance.playerStats.AllowHybridMerging();
    }

    public override string GetDescription()
    {
        LocalizedString locString = new LocalizedString("Effects", "allowHybridMerge");
        return locString.GetLocalizedString();
    }
}
