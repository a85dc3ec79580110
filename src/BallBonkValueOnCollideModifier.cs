/*
 * Sets the bonk value add on the first IncreaseBallBonkValueOnCollide under a spawned object,
 * optionally multiplied by the tag count the item manager reports.
 */
using System;
using UnityEngine;

public class BallBonkValueOnCollideModifier : SpawnedObjectModifier
{
    public float bonkValueAdd = 0f;
    public bool multiplyByObjectTags;
    public SpecialTag tagToMultiply;

    public override void ApplyModifier(GameObject go)
    {
        IncreaseBallBonkValueOnCollide increaseBonk = go.GetComponentInChildren<IncreaseBallBonkValueOnCollide>();
        if (increaseBonk == null) return;
        // Magnitudes of 0.01 or less count as unset, but negative values still apply; e.g. -2 with
        // a tag count of 4 gives -8.
        if (Math.Abs(bonkValueAdd) > 0.01f)
        {
            double newVal = bonkValueAdd;
            if (multiplyByObjectTags)
            {
                newVal *= Singleton.Instance.itemManager.GetItemTagCount(tagToMultiply);
            }
            increaseBonk.bonkValueAdd = newVal;
        }
    }
}
