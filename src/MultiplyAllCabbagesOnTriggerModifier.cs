using UnityEngine;

public class MultiplyAllCabbagesOnTriggerModifier : SpawnedObjectModifier
{
    [SmartValueInclude]
    public double mult = -1d;
    public bool forceNoKillOnCollide = false;

    public override void ApplyModifier(GameObject go)
    {
        // The local shadows the field; this.mult is the configured multiplier, negative meaning
        // skip.
        MultiplyAllCabbagesOnTrigger mult = go.GetComponentInChildren<MultiplyAllCabbagesOnTrigger>();
        if (mult == null) return;
        if (this.mult >= 0d)
            mult.scoreMultiplier = this.mult;
        if (forceNoKillOnCollide)
        {
            mult.killOtherOnCollide = false;
            mult.killThisOnCollide = false;
        }
    }
}
