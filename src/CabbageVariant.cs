using UnityEngine;

/// <summary>
/// A variant look and effect a cabbage can carry, placed under the cabbage prefab and listed in
/// Cabbage.variants. SetVariant shows the matching one and calls Initialize; SetNoVariant hides it.
/// Subclasses add their effect on top of the base setup.
/// </summary>
public class CabbageVariant : MonoBehaviour
{
    public CabbageVariantType variantType;

    [Tooltip("Optional sprite the cabbage shows while it carries this variant.")]
    public Sprite variantSprite;

    [Tooltip("Optional material the cabbage uses while it carries this variant.")]
    public Material variantMaterial;

    protected Cabbage cabbage;
    Sprite originalSprite;
    Material originalMaterial;

    public virtual void Initialize(Cabbage cabbage)
    {
        this.cabbage = cabbage;
        SetShown(true);
        if (cabbage.sr != null)
        {
            originalSprite = cabbage.sr.sprite;
            originalMaterial = cabbage.sr.sharedMaterial;
            if (variantSprite != null) cabbage.sr.sprite = variantSprite;
            if (variantMaterial != null) cabbage.sr.sharedMaterial = variantMaterial;
        }
    }

    /// <summary>
    /// Restores the cabbage's own look and hides this variant.
    /// </summary>
    public virtual void Remove()
    {
        if (cabbage != null && cabbage.sr != null)
        {
            if (variantSprite != null && originalSprite != null) cabbage.sr.sprite = originalSprite;
            if (variantMaterial != null && originalMaterial != null) cabbage.sr.sharedMaterial = originalMaterial;
        }
        SetShown(false);
        cabbage = null;
    }

    /// <summary>
    /// A variant on its own child object is shown and hidden with it; one on the cabbage's own
    /// object only enables and disables itself, so the cabbage stays in play.
    /// </summary>
    void SetShown(bool shown)
    {
        if (GetComponent<Cabbage>() != null) enabled = shown;
        else gameObject.SetActive(shown);
    }
}
