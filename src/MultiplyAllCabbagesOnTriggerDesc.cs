/*
 * Describes the multiply-all-cabbages effect as text by formatting the component's score
 * multiplier into either the override template or the Effects/multiply_all_cabbages entry. It
 * offers no LocalizedString form.
 */
using UnityEngine;
using UnityEngine.Localization;

public class MultiplyAllCabbagesOnTriggerDesc : LocalizedDescription
{
    [Tooltip("Optional override. If empty, uses Effects/multiply_all_cabbages")]
    public LocalizedString template;

    public override string GetDescription(GameObject prefab)
    {
        // A missing prefab or component yields an empty string, not null.
        if (prefab == null) return string.Empty;

        var comp = prefab.GetComponentInChildren<MultiplyAllCabbagesOnTrigger>(true);
        if (comp == null) return string.Empty;

        double val = comp.scoreMultiplier;

        // Key: "Effects/multiply_all_cabbages"
        var loc = !template.IsEmpty
            ? template
            : new LocalizedString("Effects", "multiply_all_cabbages");

        // The anonymous object supplies the multiplier argument; for example, a scoreMultiplier of
        // 2 is passed as 2.0.
        return loc.GetLocalizedString(new { multiplier = val });
    }

    // No substitutions → return null
    public override LocalizedString GetLocalizedString(GameObject prefab = null)
    {
        return null;
    }
}
