/*
 * Overrides the quantity and the kill-bonk count on the first BonkableExploder under a spawned
 * object, then switches the exploder active or inactive.
 */
using System;
using UnityEngine;

[System.Serializable]
public class BonkableExploderModifier : SpawnedObjectModifier
{
    public int quantityOverride = -1;
    public int healthOverride = -1;
    public bool exploderActive = true;

    public override void ApplyModifier(GameObject go)
    {
        BonkableExploder exploder = go.GetComponentInChildren<BonkableExploder>();
        if (exploder == null) return;
        // Zero or negative leaves the exploder's own value.
        if (quantityOverride > 0)
        {
            exploder.quantity = quantityOverride;
        }
        if (healthOverride > 0)
        {
            exploder.numberOfBonksToKill.defaultValue = healthOverride;
        }
        // This runs whenever an exploder exists, so the true default activates it even when no
        // override applies.
        if (exploderActive)
            exploder.SetExploderActive();
        else
            exploder.SetExploderInactive();
    }
}
