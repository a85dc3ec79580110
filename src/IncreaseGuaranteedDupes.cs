/*
 * An item effect that, on trigger, adds quantity to one of two guaranteed-duplicate counters in
 * playerStats, chosen by upgraded. Its description comes from a localized template, with an
 * English sentence as the fallback.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

public class IncreaseGuaranteedDupes : ItemEffect
{
    public bool upgraded;
    public int quantity = 1;

    LocalizedString _tmplUpgraded = new LocalizedString("Effects", "increaseGuaranteedDupes.template.upgraded");
    LocalizedString _tmplBase = new LocalizedString("Effects", "increaseGuaranteedDupes.template.base");
    LocalizedString _shopLoc = new LocalizedString("Common", "shop");

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // Nothing clamps quantity, so zero or negative values go straight to the counter.
        if (upgraded)
        {
            Singleton.Instance.playerStats.AddGuaranteedDupesUpgraded(this.quantity);
        }
        else
        {
            Singleton.Instance.playerStats.AddGuaranteedDupesNonUpgraded(this.quantity);
        }
    }

    public override string GetDescription()
    {
        var shop = (!_shopLoc.IsEmpty) ? _shopLoc.GetLocalizedString() : "shop";
        var itemSing = (!LanguageManager.itemSingular.IsEmpty) ? LanguageManager.itemSingular.GetLocalizedString() : "item";
        var itemPlur = (!LanguageManager.itemPlural.IsEmpty) ? LanguageManager.itemPlural.GetLocalizedString() : "items";
        // Singular only for exactly 1; a quantity of 0 or 2 takes the plural.
        var amtItemWord = (quantity == 1) ? itemSing : itemPlur;

        var args = new { quantity, shop, itemSingular = itemSing, itemPlural = itemPlur, amtItemWord };

        if (upgraded && !_tmplUpgraded.IsEmpty) return _tmplUpgraded.GetLocalizedString(args);
        // Only the template matching upgraded is tried; if it is empty, the English sentence is
        // used even when the other template exists.
        if (!upgraded && !_tmplBase.IsEmpty) return _tmplBase.GetLocalizedString(args);

        // Fallback if template missing
        var dupWord = quantity == 1 ? "duplicates" : "duplicate";
        var levelTxt = upgraded ? "at the same level" : "at base level";
        // Example: quantity 2, not upgraded, default words gives 'Guarantee 2 shop items duplicate
        // a held item at base level'.
        return $"Guarantee {quantity} {shop} {amtItemWord} {dupWord} a held {itemSing} {levelTxt}";
    }
}
