/*
 * Lets one SmartDescription act as a value inside another. TryResolve hands the nested
 * description's LocalizedString to the parent without formatting it, while GetResolvedString
 * formats it into text.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

[Serializable]
public class SubSmartDesc : SmartValue
{
    [SerializeReference]
    public SmartDescription nested;

    public override bool TryResolve(object contextRoot, out object resolvedValue)
    {
        resolvedValue = null;
        if (nested == null) return false;

        // The nested description receives the same context root and a null second argument.
        var ls = nested.GetLocalizedString(contextRoot, null);
        if (ls == null || ls.IsEmpty) return false;

        resolvedValue = ls; // let the parent pass LocalizedString into variables
        return true;
    }

    public override string GetResolvedString(object contextRoot)
    {
        if (nested == null) return string.Empty;

        var ls = nested.GetLocalizedString(contextRoot, null);
        if (ls == null || ls.IsEmpty) return string.Empty;

        // Any exception thrown while formatting becomes an empty string instead of propagating.
        try
        {
            return ls.GetLocalizedString();
        }
        catch
        {
            return string.Empty;
        }
    }
}
