/*
 * Sets the points given by the first SoftBodyGivePointsOnFallThruBottom under a spawned object,
 * optionally multiplied by a tag count.
 */
using UnityEngine;

[System.Serializable]
public class SoftBodyFallThruFloorModifier : SpawnedObjectModifier
{
    public double points = 0f;
    public bool multiplyByTag;
    public SpecialTag specialTag;

    public override void ApplyModifier(GameObject go)
    {
        SoftBodyGivePointsOnFallThruBottom sBB = go.GetComponentInChildren<SoftBodyGivePointsOnFallThruBottom>();
        if (sBB == null) return;
        // Applied unconditionally; e.g. 5 points with a tag count of 2 gives 10, and a tag count
        // of 0 gives 0.
        double newVal = points;
        if (multiplyByTag)
        {
            newVal = newVal * Singleton.Instance.itemManager.GetItemTagCount(specialTag);
        }
        sBB.pointsToGive = newVal;
    }
}
