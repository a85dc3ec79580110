/*
 * When triggered, makes the trigger context's itemA mysterious and does nothing if itemA is null.
 * Its description is an empty string.
 */
using UnityEngine;
using UnityEngine.Localization;

public class MakeItemMysteriousEffect : ItemEffect
{
    private readonly LocalizedString _templateLoc = new LocalizedString("Effects", "makeItemMysteriousEffect.template");
    private readonly LocalizedString _itemSingLoc = new LocalizedString("Common", "item");
    private readonly LocalizedString _itemPluralLoc = new LocalizedString("Common", "item.plural");

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (tc.itemA == null)
        {
            return;
        }

        tc.itemA.MakeItemMysterious();
    }

    public override string GetDescription()
    {
        return "";
    }
}
