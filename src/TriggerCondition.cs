/*
 * Base for conditions owned by a Trigger. InitializeCondition stores the trigger and its item for
 * subclasses to use, while RemoveCondition and Update are optional hooks.
 */
using System;

[Serializable]
public abstract class TriggerCondition
{
    protected Trigger owningTrigger;
    protected Item owningItem;


    public abstract bool IsConditionMet();
    public abstract string GetDescription();

    public virtual void InitializeCondition(Trigger trigger)
    {
        owningTrigger = trigger;
        owningItem = trigger.owningItem;
    }

    public virtual void RemoveCondition()
    {
    }

    public virtual void Update()
    {
    }
}
