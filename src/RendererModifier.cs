/*
 * Assigns materialOverride to the Renderers found under a spawned object, inactive ones included.
 */
using UnityEngine;

public class RendererModifier : SpawnedObjectModifier
{
    public Material materialOverride;

    public override void ApplyModifier(GameObject go)
    {
        Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null) return;

            // Renderer also covers SpriteRenderer and LineRenderer, so this overlaps with the
            // modifiers for those types.
            if (materialOverride != null)
            {
                renderer.material = materialOverride;
            }
        }
    }
}
