/*
 * Configures a spawned object's UnfreezeItemSlotOnBonk child: it sets the bonk count from a
 * difficulty value when one is set, then optionally picks a random unfrozen item slot, binds the
 * component to it and freezes that slot.
 */
using UnityEngine;

public class UnfreezeItemSlotOnBonkModifier : SpawnedObjectModifier
{
    [SerializeReference] public DifficultyDouble bonksToUnfreezeDiff;
    public bool assignRandomUnfrozenSlotAndFreeze = true;

    public override void ApplyModifier(GameObject go)
    {
        UnfreezeItemSlotOnBonk comp = go.GetComponentInChildren<UnfreezeItemSlotOnBonk>();

        if (comp == null)
            return;

        if (bonksToUnfreezeDiff != null)
        {
            comp.SetBonksToUnfreeze(bonksToUnfreezeDiff.GetDouble());
        }

        if (assignRandomUnfrozenSlotAndFreeze)
        {
            // The index is read while the slot is still unfrozen, so the slot given to the
            // component is the one frozen next.
            int randomIndex = Singleton.Instance.itemManager.GetRandomUnFrozenSlotIndex();
            comp.AssignSlot(randomIndex);
            Singleton.Instance.itemManager.FreezeItemSlot(randomIndex);
        }
    }
}
