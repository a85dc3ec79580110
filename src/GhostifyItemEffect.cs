/*
 * Turns the item in the trigger context into a ghost with re-rolled effect powers, then has the
 * item manager move it into an empty inventory slot. The description is built from localized
 * pieces, each with an English fallback when its entry is unset, nesting the ghost word and item
 * word into the ghost item name before filling the main template.
 */
using UnityEngine;

public class GhostifyItemEffect : ItemEffect
{
    [Header("Localization")]
    private readonly UnityEngine.Localization.LocalizedString templateLoc = new UnityEngine.Localization.LocalizedString { TableReference = "Effects", TableEntryReference = "ghostifyItemEffect.template" };
    private readonly UnityEngine.Localization.LocalizedString exceptClauseLoc = new UnityEngine.Localization.LocalizedString { TableReference = "Effects", TableEntryReference = "ghostifyItemEffect.exceptClause" };
    private readonly UnityEngine.Localization.LocalizedString ghostWordLoc = new UnityEngine.Localization.LocalizedString { TableReference = "Effects", TableEntryReference = "ghost" };
    private readonly UnityEngine.Localization.LocalizedString ghostItemNameLoc = new UnityEngine.Localization.LocalizedString { TableReference = "Effects", TableEntryReference = "ghostifyItemEffect.ghostItemName" };

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // Without a context or an item A nothing happens; otherwise the ghost flag is set first,
        // then powers are re-rolled, then the item is moved.
        if (tc?.itemA == null) return;
        Item itemToGhostify = tc.itemA;

        itemToGhostify.SetGhost();
        itemToGhostify.RandomizeEffectPowers(); // Randomize power of ghost item effects

        Singleton.Instance.itemManager.MoveItemToEmptyInventorySlot(itemToGhostify, 0.5f);
    }

    public override string GetDescription()
    {
        string itemWord = !LanguageManager.itemSingular.IsEmpty ? LanguageManager.itemSingular.GetLocalizedString() : "item";
        string ghostWord = !ghostWordLoc.IsEmpty ? ghostWordLoc.GetLocalizedString() : "<ghost>ghost</ghost>";
        // The ghost item name is formatted from the two words already resolved above, so the ghost
        // markup in the fallback ghost word carries into it.
        string ghostItemName = !ghostItemNameLoc.IsEmpty
            ? ghostItemNameLoc.GetLocalizedString(new { ghostWord, itemWord })
            : $"{ghostWord} {itemWord}";

        // A set clause is left-trimmed and given exactly one leading space, so the template or
        // fallback can place it straight after the preceding word.
        string exceptClause = !exceptClauseLoc.IsEmpty ? (" " + exceptClauseLoc.GetLocalizedString().TrimStart()) : " (except by selling)";

        if (!templateLoc.IsEmpty)
        {
            return templateLoc.GetLocalizedString(new { itemWord, ghostItemName, exceptClause });
        }

        // Fallback string if localization is not set up
        return $"If an {itemWord} is destroyed{exceptClause}, instead turn it into a {ghostItemName} with randomized effect power.";
    }
}
