/*
 * Abstract base for components spawning BonkableSlots, holding the slot list and cabbage override
 * pools; subclasses define spawning and starting-slot count.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class BonkableSlotSpawner : MonoBehaviour
{
    public List<BonkableSlot> bonkableSlots = new List<BonkableSlot>();
    public List<PooledObjectData> cabbageOverridePool = new List<PooledObjectData>();

    public abstract void SpawnBonkableSlots();
    public abstract int GetTotalNumberStartingSlots();
}
