/*
 * Defines the base for values that fill a named SmartFormat variable. Subclasses implement
 * TryResolve, and GetResolvedString turns the resolved object into text, giving an empty string on
 * failure. LocStringSmartValue resolves to its own LocalizedString and formats it only when text
 * is requested.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public abstract class SmartValue
{
    [Tooltip("Which SmartFormat key to set (e.g. \"amount\", \"amount2\", \"count\", \"multiplier\").")]
    public string smartString = "amount";
    /// <summary>
    /// Returns false when nothing resolves; a successful result may still be null, which the base
    /// turns into an empty string.
    /// </summary>
    public abstract bool TryResolve(object contextRoot, out object resolvedValue);

    /// <summary>Safe string result of the resolved value.</summary>
    public virtual string GetResolvedString(object contextRoot)
    {
        if (TryResolve(contextRoot, out var v))
            return v?.ToString() ?? "";
        return "";
    }
}

/// <summary>
/// Plain LocalizedString provider (non-numeric).
/// </summary>
[Serializable]
public class LocStringSmartValue : SmartValue
{
    public LocalizedString localizedString;

    public override bool TryResolve(object contextRoot, out object resolvedValue)
    {
        resolvedValue = null;
        // An empty reference counts as unresolved, so callers get false rather than an empty
        // LocalizedString.
        if (localizedString == null || localizedString.IsEmpty) return false;
        resolvedValue = localizedString;
        return true;
    }

    public override string GetResolvedString(object contextRoot)
    {
        return (localizedString != null && !localizedString.IsEmpty)
            ? localizedString.GetLocalizedString()
            : "";
    }
}
