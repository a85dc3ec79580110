/*
 * Marks the next purchased item as holofoil and spends one stack. A null purchase leaves the
 * stacks untouched.
 */
using System;
using UnityEngine;

[Serializable]
public class NextItemHolofoilModifier : TemporaryModifier
{
    public override bool OnItemPurchased(Item item)
    {
        if (item == null)
        {
            return false;
        }

        item.SetHolofoil();
        return manager.ConsumeOneStackAndMaybeRemove(this);
    }
}
