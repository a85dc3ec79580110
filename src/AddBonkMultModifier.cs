/*
 * Configures the first AddBonkMultOnCollide found on a spawned object or its children. The bonk
 * add can be scaled by the item manager's tag count, and the bounce limit can be overridden.
 */
using UnityEngine;

public class AddBonkMultModifier : SpawnedObjectModifier
{
    [SmartValueInclude]
    public float bonkMultAdd = -1f;
    public int setBouncesBeforeDestroy = -1;
    public bool multiplyByTag;
    public SpecialTag tagToMult;

    public override void ApplyModifier(GameObject go)
    {
        AddBonkMultOnCollide addBonkMod = go.GetComponentInChildren<AddBonkMultOnCollide>();
        if (addBonkMod == null) return;
        // Only positive values apply, so the -1 default keeps the component's own value; e.g. 0.5
        // with a tag count of 3 sets 1.5.
        if (bonkMultAdd > 0f)
        {
            float newVal = bonkMultAdd;
            if (multiplyByTag)
            {
                newVal = newVal * Singleton.Instance.itemManager.GetItemTagCount(tagToMult);
            }
            addBonkMod.baseBonkMultAdd = newVal;
        }

        // Zero is accepted as an override here, unlike bonkMultAdd.
        if (setBouncesBeforeDestroy >= 0)
            addBonkMod.bouncesBeforeDestroy = setBouncesBeforeDestroy;
    }
}
