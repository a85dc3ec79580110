using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What fires an item. A subclass listens to a game event from InitializeTrigger until RemoveTrigger and calls
/// owningItem.TryTriggerItem when its event comes; the item then checks every trigger's conditions.
/// </summary>
[Serializable]
public abstract class Trigger
{
    [NonSerialized] public Item owningItem;

    /// <summary>
    /// Set when the owning item fired this frame (or a subclass counted an event this frame); the item clears it in its
    /// LateUpdate.
    /// </summary>
    [NonSerialized] public bool itemHasTriggeredThisFrame;

    [SerializeReference] public List<TriggerCondition> conditions = new List<TriggerCondition>();

    public virtual void InitializeTrigger(Item item)
    {
        owningItem = item;
        itemHasTriggeredThisFrame = false;
        foreach (TriggerCondition condition in conditions)
            condition?.InitializeCondition(this);
    }

    public abstract void RemoveTrigger(Item item);

    public void RemoveConditions()
    {
        foreach (TriggerCondition condition in conditions)
            condition?.RemoveCondition();
    }

    /// <summary>
    /// Rerolls the trigger's settings (called by Item.RandomizeTrigger); a trigger without settings keeps them.
    /// </summary>
    public virtual void RandomizeTrigger()
    {
        itemHasTriggeredThisFrame = false;
    }

    public abstract string GetTriggerDescription();

    public virtual bool AllowTriggerWhilePaused()
    {
        return false;
    }

    public bool AreConditionsMet()
    {
        foreach (TriggerCondition condition in conditions)
            if (condition != null && !condition.IsConditionMet()) return false;
        return true;
    }

    /// <summary>
    /// Runs each frame while the owning item listens (from Item.Update).
    /// </summary>
    public virtual void Update()
    {
        foreach (TriggerCondition condition in conditions)
            condition?.Update();
    }
}
