/*
 * Overrides the quantity on the first ExplodeAfterTime under a spawned object.
 */
using UnityEngine;

public class ExplodeAfterTimeModifier : SpawnedObjectModifier
{
    public int explodeQuantity = -1;

    public override void ApplyModifier(GameObject go)
    {
        ExplodeAfterTime explodeAfterTime = go.GetComponentInChildren<ExplodeAfterTime>();
        if (explodeAfterTime == null) return;
        // Zero or negative leaves the component's quantity unchanged.
        if (explodeQuantity > 0)
        {
            explodeAfterTime.quantity = explodeQuantity;
        }
    }
}
