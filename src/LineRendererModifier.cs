/*
 * Assigns materialOverride to the LineRenderers found under a spawned object, inactive ones
 * included.
 */
using UnityEngine;

public class LineRendererModifier : SpawnedObjectModifier
{
    public Material materialOverride;

    public override void ApplyModifier(GameObject go)
    {
        LineRenderer[] lineRendererArray = go.GetComponentsInChildren<LineRenderer>(true);
        foreach (LineRenderer renderer in lineRendererArray)
        {
            if (renderer == null) return;

            // A null override leaves each renderer's material unchanged.
            if (materialOverride != null)
            {
                renderer.material = materialOverride;
            }
        }
    }
}
