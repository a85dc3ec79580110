/// <summary>
/// Base for item modifiers; InitializeModifier stores the owning item, which serialization skips.
/// </summary>
[System.Serializable]
public abstract class ItemModifier
{
    [System.NonSerialized]
    public Item owningItem;

    public virtual void InitializeModifier(Item item)
    {
        owningItem = item;
    }

    public virtual void RemoveModifier(Item item)
    {
    }
}
