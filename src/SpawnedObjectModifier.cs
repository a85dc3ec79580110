/*
 * Base for modifiers applied to individual spawned objects. InitializeModifier records the owning
 * item and effect, and ApplyModifier is called with each object to change.
 */
using UnityEngine;
using UnityEngine.UIElements;

[System.Serializable]
public abstract class SpawnedObjectModifier
{
    protected Item owningItem;
    protected ItemEffect owningItemEffect;

    public virtual void InitializeModifier(Item oItem, ItemEffect oItemEffect)
    {
        owningItem = oItem;
        owningItemEffect = oItemEffect;
    }

    public abstract void ApplyModifier(GameObject go);

    public virtual void RemoveModifier()
    {

    }

    /// <summary>
    /// The default reports no override and returns an empty description.
    /// </summary>
    public virtual bool OverrideEffectDescription(out string newDescription, int quantity = 1)
    {
        newDescription = "";
        return false;
    }
}
