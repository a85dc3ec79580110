/*
 * Sets a ForceZone's multiplier to forceMultiplier, then optionally adds multPerObjectTag once per
 * counted tagged item.
 */
using System;
using UnityEngine;

[System.Serializable]
public class ForceZoneModifier : SpawnedObjectModifier
{
    public float forceMultiplier = 1f;
    public bool addMultPerObjectTags;
    public float multPerObjectTag = 0.5f;
    public SpecialTag tagToMult;

    public override void ApplyModifier(GameObject go)
    {
        ForceZone zone = go.GetComponentInChildren<ForceZone>();
        if (zone == null) return;
        // The value is assigned, replacing the component's existing multiplier; e.g. 1 plus 0.5
        // times 4 tags gives 3.
        zone.multiplier = forceMultiplier;
        if (addMultPerObjectTags)
        {
            zone.multiplier += multPerObjectTag * Singleton.Instance.itemManager.GetItemTagCount(tagToMult);
        }
    }
}
