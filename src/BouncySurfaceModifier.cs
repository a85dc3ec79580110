/*
 * Toggles and tunes the first BouncySurface under a spawned object.
 */
using UnityEngine;

public class BouncySurfaceModifier : SpawnedObjectModifier
{
    public bool enableBouncySurface = true;
    public float bounceFactor = -1f;

    public override void ApplyModifier(GameObject go)
    {
        BouncySurface bOS = go.GetComponentInChildren<BouncySurface>();
        if (bOS == null) return;
        // Written whenever the component exists, so this modifier can disable the surface;
        // bounceFactor applies only when positive.
        bOS.enableBouncySurface = enableBouncySurface;
        if (bounceFactor > 0)
            bOS.bounceFactor = bounceFactor;
    }
}
