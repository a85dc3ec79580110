using System;
using UnityEngine;

/// <summary>
/// What an item does. The owning item sets owningItem and calls InitializeItemEffect when it starts listening,
/// TriggerItemEffect each time it fires and DestroyItemEffect when it stops.
/// </summary>
[Serializable]
public abstract class ItemEffect
{
    [NonSerialized] public Item owningItem;

    [Tooltip("Scales the effect's strength; ghost items get a random one.")]
    public double powerMult = 1;

    public static Vector2 randomPowerRange = new Vector2(0.25f, 3f);

    public virtual void InitializeItemEffect()
    {
    }

    public abstract void TriggerItemEffect(TriggerContext tc);

    public virtual void DestroyItemEffect()
    {
    }

    public abstract string GetDescription();

    /// <summary>
    /// Draws a new powerMult (two decimals) from randomPowerRange.
    /// </summary>
    public virtual void RandomizePower()
    {
        powerMult = Math.Round(UnityEngine.Random.Range(randomPowerRange.x, randomPowerRange.y), 2);
    }

    public virtual void OnItemFrozen()
    {
    }

    public virtual void OnItemUnfrozen()
    {
    }
}
