using System;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public class LocStringSingularPluralSmartValue : SmartValue
{
    [Header("Uses the previous DoubleLinked or DoubleConstant to determine plural")]
    public LocalizedString singular;
    public LocalizedString plural;

    public bool oneMeansSingular = true;

    public override bool TryResolve(object contextRoot, out object resolvedValue)
    {
        // This type doesn't directly resolve a numeric; it relies on a previous numeric.
        resolvedValue = null;
        // Always false, so generic resolve passes skip this value. The noun is chosen through
        // TryResolveUsingPrevious.
        return false;
    }

    /// <summary>Chooses singular or plural once the numeric is known.</summary>
    public bool TryResolveUsingPrevious(double? previousNumeric, out LocalizedString chosen)
    {
        chosen = null;
        if (!previousNumeric.HasValue)
        {
            // No numeric context; fall back to plural as a default label.
            chosen = plural.IsEmpty ? (singular.IsEmpty ? null : singular) : plural;
            return chosen != null && !chosen.IsEmpty;
        }

        // Uses a 0.0001 tolerance, so 1.00005 counts as one and 0.9 does not.
        bool isOne = Math.Abs(previousNumeric.Value - 1.0) < 0.0001;
        // With oneMeansSingular off the choice flips: 1 picks plural and every other value picks
        // singular.
        bool useSingular = oneMeansSingular ? isOne : !isOne;

        chosen = (useSingular ? singular : plural);
        // Fallback if the chosen one is empty:
        if (chosen == null || chosen.IsEmpty)
            chosen = useSingular ? plural : singular;

        // False only when neither form has text.
        return chosen != null && !chosen.IsEmpty;
    }

    public override string GetResolvedString(object contextRoot)
    {
        // Last-ditch static string if someone uses this outside a numeric context.
        if (plural != null && !plural.IsEmpty) return plural.GetLocalizedString();
        if (singular != null && !singular.IsEmpty) return singular.GetLocalizedString();
        return "";
    }
}
