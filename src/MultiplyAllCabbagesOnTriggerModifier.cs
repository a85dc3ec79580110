/*
 * Sets the score multiplier on the first MultiplyAllCabbagesOnTrigger under a spawned object and
 * can clear both of its kill-on-collide flags.
 */
using UnityEngine;

public class MultiplyAllCabbagesOnTriggerModifier : SpawnedObjectModifier
{
    [SmartValueInclude]
    public double mult = -1d;
    public bool forceNoKillOnCollide = false;

    public override void ApplyModifier(GameObject go)
    {
        // mult is the configured multiplier, negative meaning skip.
        MultiplyAllCabbagesOnTrigger multiplyAll = go.GetComponentInChildren<MultiplyAllCabbagesOnTrigger>();
        if (multiplyAll == null) return;
        // Zero is a valid multiplier here, and a false forceNoKillOnCollide leaves the kill flags
        // as they were.
        if (mult >= 0d)
            multiplyAll.scoreMultiplier = mult;
        if (forceNoKillOnCollide)
        {
            multiplyAll.killOtherOnCollide = false;
            multiplyAll.killThisOnCollide = false;
        }
    }
}
