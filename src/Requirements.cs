/*
 * Requirements report whether a condition holds and describe it as text, and all of them share an
 * optional filter on which saved runs count. The base class resolves the filter's run name,
 * mapping empty names to "default", and compares run records against it without regard to case.
 * SavedIntRequirement compares a saved integer against a target value. RequirementUtils maps
 * difficulty levels to localized names.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;

// -----------------------------
// Base Requirement
// -----------------------------
[Serializable]
public abstract class Requirement
{
    [Header("Run Filter")]
    [Tooltip("If set, the requirement only counts runs that came from this RunData (matched by runDataName). " +
             "If left empty, any run qualifies.")]
    public RunData requiredRunData;

    public abstract bool IsRequirementMet();
    public abstract string GetRequirementDescription();

    /// <summary>
    /// Empty or missing names map to "default" on both sides, so a filter with an empty runDataName
    /// matches records whose name is null or empty.
    /// </summary>
    protected string RequiredRunDataName =>
        string.IsNullOrEmpty(requiredRunData?.runDataName) ? "default" : requiredRunData.runDataName;

    protected bool MatchesRequiredRun(SaveManager.RunRecord r)
    {
        if (requiredRunData == null) return true; // no filter -> all runs matched
        var runName = string.IsNullOrEmpty(r.runDataName) ? "default" : r.runDataName;
        // Case is ignored, so a record named "RunA" matches a filter named "runa".
        return runName.Equals(RequiredRunDataName, StringComparison.OrdinalIgnoreCase);
    }
}

[Serializable]
public class SavedIntRequirement : Requirement
{
    public enum ComparisonType
    {
        GreaterThanOrEqualTo,
        LessThan,
        EqualTo
    }

    [Header("Saved Int Requirement")]
    [Tooltip("The SavedIntVariable to read from SaveManager.")]
    public SavedIntVariable savedInt;

    [Tooltip("How to compare the current value to the target value.")]
    public ComparisonType comparison;

    [Tooltip("The value to compare the saved int against.")]
    public int targetValue;

    [Header("Description")]
    [Tooltip("Smart description used to present this requirement in UI.")]
    public SmartDescription smartDescription;
    public SmartDescription SmartDescription => smartDescription;

    public override bool IsRequirementMet()
    {
        // Without an assigned saved int the requirement is never met, whatever the comparison.
        if (savedInt == null) return false;

        var value = savedInt.GetValue();

        switch (comparison)
        {
            case ComparisonType.GreaterThanOrEqualTo:
                return value >= targetValue;
            case ComparisonType.LessThan:
                return value < targetValue;
            case ComparisonType.EqualTo:
                return value == targetValue;
            default:
                return false;
        }
    }

    public override string GetRequirementDescription()
    {
        // An assigned smart description takes precedence, and the generated text below is used
        // only when none is set.
        if (smartDescription != null)
            return ((LocalizedDescription)smartDescription).GetDescription(null);

        string comparisonText = comparison switch
        {
            ComparisonType.GreaterThanOrEqualTo => "greater than",
            ComparisonType.LessThan => "less than",
            ComparisonType.EqualTo => "equal to",
            _ => "compared to"
        };

        // For example, a LessThan comparison with target 5 and no savedInt gives "Saved int
        // '<null>' must be less than 5."
        var name = savedInt != null ? savedInt.dataName : "<null>";
        return $"Saved int '{name}' must be {comparisonText} {targetValue}.";
    }
}

public static class RequirementUtils
{
    public static string DifficultyName(int level)
    {
        // Levels 0 and 1 both give the easy name, and any level outside 0 to 3, such as 4 or -1,
        // gets the unlocalized text "Level 4" or "Level -1".
        return level switch
        {
            0 => LanguageManager.difficultyEasy.GetLocalizedString(),
            1 => LanguageManager.difficultyEasy.GetLocalizedString(),
            2 => LanguageManager.difficultyMedium.GetLocalizedString(),
            3 => LanguageManager.difficultyHard.GetLocalizedString(),
            _ => $"Level {level}" // safe fallback
        };
    }
}
