/*
 * Sets the bonk power per hit on a spawned object's Waterfall child when a positive override is
 * configured, optionally multiplied by how many items carry a special tag; otherwise the component
 * keeps its own value.
 */
using UnityEngine;

[System.Serializable]
public class WaterfallModifier : SpawnedObjectModifier
{
    public float bonkPowerOverride = -1f;
    public bool multiplyByTagCount;
    public SpecialTag specialTag;

    public override void ApplyModifier(GameObject go)
    {
        Waterfall comp = go.GetComponentInChildren<Waterfall>();

        if (comp == null)
            return;

        // The default of -1, or any value at or below zero, leaves the override off.
        if (bonkPowerOverride > 0)
        {
            if (multiplyByTagCount)
            {
                // Example: an override of 2 with 3 tagged items gives 6 per hit, and no tagged
                // items gives 0.
                float powerMultiplier = bonkPowerOverride * Singleton.Instance.itemManager.GetItemTagCount(specialTag, true, true);
                comp.bonkPowerPerHit = powerMultiplier;
            }
            else
            {
                comp.bonkPowerPerHit = bonkPowerOverride;
            }
        }
    }
}
