/*
 * Sets the player-stat flag upgradedItemsCountMultipleForTags when the effect is initialized and
 * again on each trigger, and clears it when the effect is destroyed. The description comes
 * entirely from the serialized smartDesc.
 */
using UnityEngine;

[System.Serializable]
public class UpgradedItemsCountMultipleForTagsEffect : ItemEffect {
    public SmartDescription smartDesc;

    public override void InitializeItemEffect() {
        base.InitializeItemEffect();
        Singleton.Instance.playerStats.upgradedItemsCountMultipleForTags = true;
    }

    public override void DestroyItemEffect() {
        base.DestroyItemEffect();
        // The flag is set to false outright, not counted down.
        Singleton.Instance.playerStats.upgradedItemsCountMultipleForTags = false;
    }

    public override void TriggerItemEffect(TriggerContext tc) {
        // Triggering sets the flag to true again without any other action.
        Singleton.Instance.playerStats.upgradedItemsCountMultipleForTags = true;
    }

    public override string GetDescription() {
        return smartDesc.GetDescription();
    }
}
