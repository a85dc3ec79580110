using System;
using UnityEngine;

/// <summary>
/// A modifier that lasts a while (until its stacks are spent or the run ends), held by the
/// TemporaryModifierManager as a deep-cloned instance with an icon. The manager passes game events to each
/// instance; a handler that answers true has the instance removed. Subclasses override the events they use.
/// </summary>
[Serializable]
public abstract class TemporaryModifier
{
    [Tooltip("Shown on the modifier's icon in the HUD.")]
    public Sprite icon;
    [Tooltip("If true, adding it again adds stacks to the active one with the same stacking key.")]
    public bool stackable = true;

    /// <summary>The manager holding this instance (set by InitializeModifier).</summary>
    [NonSerialized] public TemporaryModifierManager manager;

    public virtual void InitializeModifier(TemporaryModifierManager manager, TMPro.TMP_Text iconText)
    {
        this.manager = manager;
    }

    /// <summary>Modifiers of the same type stack together.</summary>
    public virtual string GetStackingKey() => GetType().FullName;

    /// <summary>Text for the icon; empty shows the stack count.</summary>
    public virtual string GetIconText() => string.Empty;

    public virtual void OnStacksAdded(int stacksAdded) { }

    public virtual bool OnBallFiredEarly(Ball b) => false;
    public virtual bool OnBoardFinishedPopulating(GameStateMachine gsm) => false;
    public virtual bool OnItemAddedToSlot(Item item, ItemSlot slot) => false;
    public virtual bool OnItemPurchased(Item item) => false;

    /// <summary>A temporary modifier ends with the run.</summary>
    public virtual bool OnRunEnded() => true;

    /// <summary>Applies the stacks at once instead of waiting for an event; false when it can't.</summary>
    public virtual bool TryApplyInstant(GameStateMachine gsm, int stacksToApply) => false;

    /// <summary>Called when the manager drops this instance: forgets the manager.</summary>
    public virtual void RemoveModifier()
    {
        manager = null;
    }
}
