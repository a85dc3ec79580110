/*
 * Sets the bonk value of the first SoftBodyBonker under a spawned object, optionally multiplied by
 * a tag count.
 */
using UnityEngine;

public class SoftBodyBonkerModifier : SpawnedObjectModifier
{
    public double bonkValueSet = 0f;
    public bool multiplyByTag;
    public SpecialTag specialTag;

    public override void ApplyModifier(GameObject go)
    {
        SoftBodyBonker sBB = go.GetComponentInChildren<SoftBodyBonker>();
        if (sBB == null) return;
        // There is no skip value, so the zero default overwrites the component's value.
        double newVal = bonkValueSet;
        if (multiplyByTag)
        {
            newVal = newVal *  Singleton.Instance.itemManager.GetItemTagCount(specialTag);
        }
        sBB.bonkValue = newVal;
    }
}
