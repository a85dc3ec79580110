/*
 * Randomizes the trigger of the item passed as itemA in the trigger context, but only for weapons
 * that allow trigger randomization, and skips the owning item unless randomizeSelf is set.
 */
using UnityEngine;
using UnityEngine.Localization;

public class RandomizeItemTriggerEffect : ItemEffect
{
    private readonly LocalizedString _templateLoc = new LocalizedString("Effects", "randomizeItemTriggerEffect.template");

    public bool randomizeSelf = false;

    public override void TriggerItemEffect(TriggerContext tc)
    {
        var other = tc.itemA;

        if (other == null)
            return;

        if (other == owningItem && !randomizeSelf)
            return;

        if (other.itemType != Item.ItemType.Weapon)
            return;

        if (!other.allowTriggerRandomization)
            return;

        other.RandomizeTrigger();
    }

    public override string GetDescription()
    {
        // Uses the localized singular item noun when that entry is set, else the English word, and
        // passes it to the template; the hard-coded sentence is returned only when the template
        // entry is empty.
        string noun = !LanguageManager.itemSingular.IsEmpty ? LanguageManager.itemSingular.GetLocalizedString() : "item";

        if (!_templateLoc.IsEmpty)
            return _templateLoc.GetLocalizedString(noun);

        return $"Randomize the trigger of the {noun}";
    }
}
