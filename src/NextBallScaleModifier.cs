/*
 * When a ball is fired, spends every stack of this modifier and grows the ball's scale by
 * deltaScalePerStack per stack.
 */
using System;
using UnityEngine;

[Serializable]
public class NextBallScaleModifier : TemporaryModifier
{
    public float deltaScalePerStack = 0.25f;

    public override string GetIconText()
    {
        return "";
    }

    public override bool OnBallFiredEarly(Ball b)
    {
        if (b == null)
        {
            return manager.ConsumeOneStackAndMaybeRemove(this);
        }

        float addedScale = 0f;
        // Each call spends one stack. For example, false, false, then true gives 0.25 + 0.25 here,
        // plus 0.25 below, for a scale of 1.75.
        while(manager.ConsumeOneStackAndMaybeRemove(this) == false)
        {
            addedScale += deltaScalePerStack;
        }
        addedScale += deltaScalePerStack;

        float baseScale = 1f;
        float effectiveScale = baseScale + Mathf.Max(0f, addedScale);
        b.SetScale(effectiveScale);

        return true;
    }
}
