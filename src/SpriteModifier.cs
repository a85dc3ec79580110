/*
 * Applies a sprite, a material and an optional color to SpriteRenderers under a spawned object. It
 * changes either every renderer, inactive children included, or only the first active one found.
 */
using UnityEngine;

public class SpriteModifier : SpawnedObjectModifier
{
    public Sprite spriteOverride;
    public Color newColor = Color.white;
    public Material materialOverride;
    public bool overrideColor;
    public bool allSprites = true;

    public override void ApplyModifier(GameObject go)
    {
        if (allSprites)
        {
            SpriteRenderer[] rendererArray = go.GetComponentsInChildren<SpriteRenderer>(true);
            foreach (SpriteRenderer renderer in rendererArray)
            {
                ApplySpriteChanges(renderer);
            }
        }
        else
        {
            // May be null when no renderer exists; ApplySpriteChanges checks for that.
            SpriteRenderer sprite = go.GetComponentInChildren<SpriteRenderer>();
            ApplySpriteChanges(sprite);
        }
    }

    private void ApplySpriteChanges(SpriteRenderer sr)
    {
        if (sr == null) return;

        if (spriteOverride != null)
        {
            sr.sprite = spriteOverride;
        }
        if (materialOverride != null)
        {
            sr.material = materialOverride;
        }
        // Color is guarded by a flag rather than a null check, because Color is a struct with no
        // unset value.
        if (overrideColor)
        {
            sr.color = newColor;
        }
    }
}
