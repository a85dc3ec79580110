/*
 * Configures the first SplittingObject under a spawned object: its split limit, copy count and
 * bonk value, each skipped at zero or below. The item manager's tag count for specialTag is read
 * once. Per flag, it is either added to the split limit or multiplied into the copies and the bonk
 * value.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

[System.Serializable]
public class SplittingObjectModifier : SpawnedObjectModifier
{
    public int maxNumberSplits = -1;
    public int numberCopies = -1;
    public double bonkValue = -1;
    /// <summary>
    /// FormerlySerializedAs lets data saved under the listed name load into this field, and the tag
    /// count is added here, not multiplied.
    /// </summary>
    [FormerlySerializedAs("multMaxSplitsByTag")] public bool addMaxSplitsByTag;
    public bool multNumberCopiesByTag;
    public bool multBonkValueByTag;
    public SpecialTag specialTag;
    

    public override void ApplyModifier(GameObject go)
    {
        SplittingObject splittingObject = go.GetComponentInChildren<SplittingObject>();
        if (splittingObject == null) return;
        float tagMult = Singleton.Instance.itemManager.GetItemTagCount(specialTag);
        if (maxNumberSplits > 0)
        {
            if (addMaxSplitsByTag)
            {
                // E.g. 2 splits with a tag count of 3 gives 5.
                splittingObject.maxNumberSplits = Mathf.RoundToInt(maxNumberSplits + tagMult);
            }
            else
            {
                splittingObject.maxNumberSplits = maxNumberSplits;
            }
        }
        if (numberCopies > 0)
        {
            if (multNumberCopiesByTag)
            {
                // E.g. 2 copies with a tag count of 1.5 rounds 3.0 to 3, and a tag count of 0
                // gives 0 copies.
                splittingObject.numberOfCopies = Mathf.RoundToInt(numberCopies * tagMult);
            }
            else
            {
                splittingObject.numberOfCopies = numberCopies;
            }
        }

        if (bonkValue > 0)
        {
            if (multBonkValueByTag)
            {
                // Not rounded, so fractional tag counts carry through.
                splittingObject.bonkValue = bonkValue * tagMult;
            }
            else
            {
                splittingObject.bonkValue = bonkValue;
            }
        }
    }
}
