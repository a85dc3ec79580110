/*
 * Defines a cabbage variant that adds a bonk multiplier of 1 after base initialization.
 */
using UnityEngine;

public class RainbowCabbageVariant : CabbageVariant
{
    public override void Initialize(Cabbage cabbage)
    {
        base.Initialize(cabbage);
        cabbage.AddBonkMultiplier(1.0);
    }
}
