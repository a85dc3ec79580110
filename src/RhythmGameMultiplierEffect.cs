/*
 * Each trigger adds multAdd to the shared rhythm conductor's multiplier, so with the default 0.5
 * three triggers add 1.5; the description template receives multAdd as its argument.
 */
using UnityEngine;
using UnityEngine.Localization;

public class RhythmGameMultiplierEffect : ItemEffect
{
    private static LocalizedString templateLoc = new LocalizedString("Effects", "rhythmGameMultEffect");

    public double multAdd = .5;

    public override void TriggerItemEffect(TriggerContext tc)
    {
        Singleton.Instance.rhythmConductor.IncreaseMultiplier(multAdd);
    }

    public override string GetDescription()
    {
        return templateLoc.GetLocalizedString(multAdd);
    }
}
