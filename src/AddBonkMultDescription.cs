/*
 * Builds the localized description for the add-bonk-multiplier effect: it finds the effect
 * component anywhere under the prefab, reads its base multiplier and fills the Effects/AddBonkMult
 * entry's multiplier, bonk and cabbage variables. GetDescription turns that entry into text, or
 * returns null when there is no prefab or no component.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.SmartFormat.PersistentVariables;

[Serializable]
public class AddBonkMultDescription : LocalizedDescription
{
    // Optional direct call
    public override string GetDescription(GameObject prefab)
    {
        var loc = GetLocalizedString(prefab);
        return loc != null ? loc.GetLocalizedString() : null;
    }

    // Preferred path
    public override LocalizedString GetLocalizedString(GameObject prefab = null)
    {
        if (prefab == null) return null;
        // Find the component; allow child lookup in case prefab uses nested triggers
        var effect = prefab.GetComponentInChildren<AddBonkMultOnCollide>(true);
        if (effect == null) return null;

        float val = effect.baseBonkMultAdd;

        // A fresh LocalizedString is built on every call, so variables added below never pile up
        // on a shared instance.
        var loc = new LocalizedString("Effects", "AddBonkMult");
        loc.Add("multiplier", new FloatVariable { Value = val });
        loc.Add("bonk", LanguageManager.bonkNounSingular);
        loc.Add("cabbage", LanguageManager.GetCabbageSingularForCurrentBiome());

        return loc;
    }
}
