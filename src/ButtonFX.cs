using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hover FX attached to buttons:
/// - Scales the root transform up when hovered using exponential easing.
/// - Lerps a material float property (e.g. _Brightness) using exponential easing.
///
/// ButtonEntered, ButtonExited and ButtonDown are called through IButtonBehavior
/// by ButtonBehaviorManager.
/// </summary>
public class ButtonFX : MonoBehaviour, IButtonBehavior
{
    [Header("SFX")]
    public SFXInfo hoverSFX;
    public SFXInfo clickSFX;

    [Header("Scale Settings")]
    [Tooltip("Optional transform to scale. If null, this component's transform will be used.")]
    public Transform scaleTarget;
    [Tooltip("How much bigger the button gets when hovered (1 = no change).")]
    float hoverScaleMultiplier = 1.15f;
    [Tooltip("How quickly the scale interpolates towards the target.")]
    public float scaleLerpSpeed = 12f;

    [Header("Material Property Settings")]
    [Tooltip("Image whose material we will animate. If null, we'll try GetComponent<Image>(). If this is null but Target Sprite Renderer is set, the sprite renderer path will be used instead.")]
    public Image targetImage;
    [Tooltip("SpriteRenderer whose material we will animate via MaterialPropertyBlock, used when working with world-space sprites instead of UI Images.")]
    public SpriteRenderer targetSpriteRenderer;
    [Tooltip("Float property name on the material/renderer to lerp (e.g. _Brightness, _GlowAmount).")]
    public string materialFloatProperty = "_Brightness";
    [Tooltip("Value when not hovered.")]
    public float normalPropertyValue = 1f;
    [Tooltip("Value when hovered.")]
    public float hoverPropertyValue = 3f;
    [Tooltip("How quickly the material property interpolates towards the target.")]
    public float propertyLerpSpeed = 12f;

    bool fxEnabled = true;

    bool isHovered;

    Vector3 originalScale;
    bool originalScaleInitialized;

    Material instancedMaterial;
    int materialPropertyID = -1;
    MaterialPropertyBlock _mpb;
    float currentPropertyValue;
    bool hasMaterialProperty;

    public bool preventUseOnHiddenCanvasGroups = true;

    CanvasGroup cg;

    void Awake()
    {
        // Resolve scale target
        if (scaleTarget == null)
        {
            scaleTarget = transform;
        }

        // Resolve material / renderer target, do not instantiate unless we know it exists
        if (targetImage == null)
        {
            targetImage = GetComponent<Image>();
        }

        if (targetSpriteRenderer == null)
        {
            targetSpriteRenderer = GetComponent<SpriteRenderer>();
        }

        // Only if a property name is configured and we actually have a target to modify
        if (!string.IsNullOrEmpty(materialFloatProperty))
        {
            materialPropertyID = Shader.PropertyToID(materialFloatProperty);

            // UI Image path
            if (targetImage != null && targetImage.material != null)
            {
                // The Image material is cloned so brightness changes affect only this button; the
                // clone is destroyed in OnDestroy.
                instancedMaterial = Instantiate(targetImage.material);
                targetImage.material = instancedMaterial;

                if (instancedMaterial.HasProperty(materialPropertyID))
                {
                    hasMaterialProperty = true;
                }
            }
            // Sprite path - do NOT instantiate, we use a shared material and property block
            else if (targetSpriteRenderer != null && targetSpriteRenderer.sharedMaterial != null)
            {
                // For sprites, we will not modify material assets or create instances.
                // Only use a material property block, so it is safe for prefabs and globally shared materials.
                var mat = targetSpriteRenderer.sharedMaterial;
                if (mat != null && mat.HasProperty(materialPropertyID))
                {
                    hasMaterialProperty = true;
                    _mpb = new MaterialPropertyBlock();
                    // Do not instantiate or modify the material itself
                }
            }

            if (hasMaterialProperty)
            {
                // Starts from the normal value so the first frames ease from normal, not from
                // zero.
                currentPropertyValue = normalPropertyValue;
                ApplyMaterialValue(currentPropertyValue);
            }
        }

        cg = GetComponent<CanvasGroup>();
    }

    void Update()
    {
        if (!fxEnabled) return;

        // Unscaled time keeps the effect animating while the game is paused with timeScale 0.
        float dt = Time.unscaledDeltaTime;

        // Scale lerp (base always expands toward hover when hovered)
        if (scaleTarget == null) return;

        // The first non-zero scale is taken as the rest scale and kept; later external scale
        // changes are not picked up.
        if (!originalScaleInitialized)
        {
            // Wait until we have sensible, non-zero layout (e.g. from Image sizes / RectTransform)
            Vector3 scale = scaleTarget.localScale;

            // Compares squared length with 1e-6, i.e. a length below 0.001 counts as zero.
            if (scale.sqrMagnitude > 0.000001f) // tiny epsilon instead of == Vector3.zero
            {
                originalScale = scale;
                originalScaleInitialized = true;
            }
            else
            {
                // Skip this frame until scale is non-zero
                return;
            }
        }

        Vector3 targetScale = isHovered ? originalScale * hoverScaleMultiplier : originalScale;
        // Lerp with dt*speed gives frame-rate-dependent exponential easing: at 60 fps and speed 12
        // each frame closes 20% of the gap. If dt*speed reaches 1 it snaps to the target.
        scaleTarget.localScale = Vector3.Lerp(scaleTarget.localScale, targetScale, dt * scaleLerpSpeed);

        // Material property lerp (only if we have a valid material and property)
        if (hasMaterialProperty)
        {
            float targetValue = isHovered ? hoverPropertyValue : normalPropertyValue;
            currentPropertyValue = Mathf.Lerp(currentPropertyValue, targetValue, dt * propertyLerpSpeed);
            ApplyMaterialValue(currentPropertyValue);
        }
    }

    // ---- IButtonBehavior hooks ----

    public void ButtonEntered()
    {
        if (!fxEnabled) return;

        if (preventUseOnHiddenCanvasGroups && cg != null)
        {
            // Hidden groups (alpha below 0.01 or disabled) get no hover or sound; in that case
            // isHovered stays as it was.
            if (cg.alpha < 0.01f || cg.isActiveAndEnabled == false)
                return;
        }

        isHovered = true;

        if (hoverSFX != null) hoverSFX.Play();
    }

    public void ButtonExited()
    {
        if (!fxEnabled) return;

        // Exit always clears hover even for hidden groups, so a button cannot stay enlarged.
        isHovered = false;
    }

    public void ButtonDown()
    {
        if (!fxEnabled) return;

        if (preventUseOnHiddenCanvasGroups && cg != null)
        {
            if (cg.alpha < 0.01f || cg.isActiveAndEnabled == false)
                return;
        }

        if (clickSFX != null) clickSFX.Play();
    }

    public void SetFXEnabled(bool enabled)
    {
        // While disabled, Entered, Exited, Down and Update all do nothing.
        fxEnabled = enabled;
        if (!fxEnabled)
        {
            isHovered = false;

            // If the rest scale was never captured the transform is left untouched, since there is
            // nothing to restore to.
            if (originalScaleInitialized && scaleTarget != null)
            {
                scaleTarget.localScale = originalScale;
            }

            if (hasMaterialProperty)
            {
                currentPropertyValue = normalPropertyValue;
                ApplyMaterialValue(currentPropertyValue);
            }
        }
    }

    void OnDisable()
    {
        // Make sure we don't stay in a weird hover state
        isHovered = false;

        // Snap the transform back immediately
        if (originalScaleInitialized && scaleTarget != null)
        {
            scaleTarget.localScale = originalScale;
        }

        if (hasMaterialProperty)
        {
            currentPropertyValue = normalPropertyValue;
            ApplyMaterialValue(currentPropertyValue);
        }
    }

    void OnDestroy()
    {
        if (instancedMaterial != null)
        {
            Destroy(instancedMaterial);
        }
    }

    void ApplyMaterialValue(float value)
    {
        if (!hasMaterialProperty) return;

        // UI Image path
        if (instancedMaterial != null)
        {
            instancedMaterial.SetFloat(materialPropertyID, value);
            return;
        }

        // Sprite path, use MaterialPropertyBlock only so we do not touch shared material or create new ones
        if (targetSpriteRenderer != null)
        {
            if (_mpb == null)
                _mpb = new MaterialPropertyBlock();

            // Reads the existing block first so other properties already set on the renderer are
            // kept.
            targetSpriteRenderer.GetPropertyBlock(_mpb);
            _mpb.SetFloat(materialPropertyID, value);
            targetSpriteRenderer.SetPropertyBlock(_mpb);
        }
    }
}
