/*
 * Each trigger reads the shared rhythm conductor's current difficulty and sets it one higher, so
 * difficulty grows by one per trigger with no cap applied here.
 */
using UnityEngine;
using UnityEngine.Localization;

public class RhythmGameDifficultyEffect : ItemEffect
{
    private static LocalizedString templateLoc = new LocalizedString("Effects", "rhythmGameDifficultyEffect");

    public override void TriggerItemEffect(TriggerContext tc)
    {
        Singleton.Instance.rhythmConductor.SetDifficulty(Singleton.Instance.rhythmConductor.GetDifficulty() + 1);
    }

    public override string GetDescription()
    {
        return templateLoc.GetLocalizedString();
    }
}
