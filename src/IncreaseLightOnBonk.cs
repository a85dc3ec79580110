/*
 * Brightens a cabbage on each bonk through three linked outputs. The first is a Light2D intensity
 * tweened upward by lightIntensityPerBonk along a curve. The second is the points and multiplier
 * text colors, with their outline and underlay, scaled by a 0..1 brightness. The third is a float
 * property pushed to renderers through a MaterialPropertyBlock. OnBonk only records tween start
 * and end values, while Tick advances the tweens each frame, derives brightness from the light
 * when syncing or from its own tween otherwise, and then maps the light to the material value.
 * Init sets the text references, light, property ID and renderers that Tick relies on.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal; // for Light2D
using TMPro;

public class IncreaseLightOnBonk : CabbageBehavior
{
    [Tooltip("Light that brightens when this cabbage is bonked.")]
    public Light2D targetLight;

    [Tooltip("Starting Light2D.intensity. Used at Init and FullReset.")]
    public float startLightIntensity = 0f;

    [Tooltip("How much to add to Light2D.intensity per bonk.")]
    public float lightIntensityPerBonk = 0.6f;

    [Tooltip("Maximum allowed Light2D.intensity at the END of the animation.")]
    public float maxLightIntensity = 6f;
    
    [Tooltip("Clamp to Max only at the end (allows overshoot during the animation).")]
    public bool clampAtEndOnly = true;

    [Tooltip("Duration (seconds) for the light intensity animation per bonk.")]
    public float lightAnimDuration = 0.25f;

    [Tooltip("Curve value 0 => start, 1 => target. Values >1 or <0 allow overshoot/undershoot.")]
    public AnimationCurve lightAnimCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Range(0f, 1f)]
    [Tooltip("Starting brightness (0 = black, 1 = original color).")]
    public float startBrightness = 0f;

    [Tooltip("How much brightness to add per bonk, if not syncing to light.")]
    public float brightnessPerBonk = 0.2f;

    [Tooltip("If true, brightness follows Light2D intensity via a mapping.")]
    public bool syncBrightnessToLight = true;

    [Tooltip("Light intensity mapped to brightness=1 when syncing.")]
    public float lightIntensityForFullBrightness = 3f;
    
    [Tooltip("Also tint the outline/underlay colors to match brightness.")]
    public bool affectOutlineAndUnderlay = true;
    
    [Tooltip("Use the SAME curve & duration as the light for brightness animation.")]
    public bool useSameAnimForBrightness = true;

    [Tooltip("Duration (seconds) for the brightness animation per bonk.")]
    public float brightnessAnimDuration = 0.25f;

    [Tooltip("Curve value 0 => start, 1 => target. Values >1 or <0 allow overshoot.")]
    public AnimationCurve brightnessAnimCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Tooltip("Renderers whose materials receive the _Brightness update (ignored if auto-find is on).")]
    public Renderer[] materialRenderers;

    [Tooltip("Enable controlling a material float (e.g., _Brightness) alongside the light.")]
    public bool controlMaterialBrightness = true;

    [Tooltip("The material brightness at start and on full reset (0..1).")]
    public float startMaterialBrightness = 0.2f;

    [Tooltip("Output range for the material property value.")]
    public float matBrightnessMin = 0.0f;

    [Tooltip("Output range for the material property value.")]
    public float matBrightnessMax = 1.0f;

    [Tooltip("If true, auto-discovers child renderers on Init.")]
    public bool autoFindMaterialRenderers = true;

    [Tooltip("Float property name on the material to set.")]
    public string materialBrightnessProperty = "_Brightness";

    [Tooltip("If true, compute material brightness from the light intensity mapping each frame.")]
    public bool materialSyncsToLight = true;

    [Tooltip("Light intensity that corresponds to material brightness = matBrightnessMax.")]
    public float materialLightIntensityForFull = 3f;

    // --- internals ---
    TMP_Text _pointsTMP;
    TMP_Text _multTMP;

    Color _pointsBase;
    Color _multBase;
    // Each text's outline and underlay colours, from its font material.
    Color[] _pointsExtrasBase;
    Color[] _multExtrasBase;
    /// <summary>
    /// Stays true after the first capture, so later calls from OnFullReset keep the original colors
    /// instead of capturing already-darkened ones.
    /// </summary>
    bool _cachedBase;

    float _brightness;

    // Light animation state
    bool _lightTweenActive = false;
    float _lightTweenElapsed = 0f;
    float _lightStart = 0f;
    /// <summary>
    /// Kept after a tween ends; the material fallback in Tick reads them.
    /// </summary>
    float _lightEnd = 0f;

    // Brightness animation state (only used if sync is off)
    bool _brightTweenActive = false;
    float _brightTweenElapsed = 0f;
    float _brightStart = 0f;
    float _brightEnd = 0f;

    // Material brightness
    MaterialPropertyBlock _mpb;
    int _brightnessPropID;

    public override void Init(Cabbage c)
    {
        base.Init(c);

        // With no cabbage, both texts stay null and ApplyBrightness skips them.
        _pointsTMP = cabbage != null ? cabbage.pointsText : null;
        _multTMP   = cabbage != null ? cabbage.pointMultText : null;

        CacheBaseColors();

        // Initialize light
        if (targetLight != null)
        {
            targetLight.intensity = startLightIntensity;
            if (!clampAtEndOnly)
                targetLight.intensity = Mathf.Min(targetLight.intensity, maxLightIntensity);
        }

        // Initialize brightness (from start)
        _brightness = Mathf.Clamp01(startBrightness);
        // Runs after the light is set, so when syncing, brightness reads the start intensity.
        ApplyBrightness(GetCurrentBrightness());

        // Cache property id
        _brightnessPropID = Shader.PropertyToID(materialBrightnessProperty);
        if (_mpb == null) _mpb = new MaterialPropertyBlock();

        // Auto-find renderers if requested/needed
        if (controlMaterialBrightness)
        {
            // Auto-find replaces any assigned array and includes inactive children; an empty or
            // null array also triggers it.
            if (autoFindMaterialRenderers || materialRenderers == null || materialRenderers.Length == 0)
                materialRenderers = GetComponentsInChildren<Renderer>(true);

            // initialize from the starting setting
            UpdateMaterialBrightness(Mathf.Clamp01(startMaterialBrightness), force: true);
        }
    }

    public override void OnFullReset()
    {
        base.OnFullReset();

        CacheBaseColors();

        _brightness = Mathf.Clamp01(startBrightness);
        ApplyBrightness(GetCurrentBrightness());

        _lightTweenActive = false;
        _brightTweenActive = false;

        if (targetLight != null)
        {
            targetLight.intensity = startLightIntensity;
            if (!clampAtEndOnly)
                targetLight.intensity = Mathf.Min(targetLight.intensity, maxLightIntensity);
        }

        if (controlMaterialBrightness)
        {
            UpdateMaterialBrightness(Mathf.Clamp01(startMaterialBrightness), force: true);
        }
    }

    public override void OnBonk(ref BonkParams bp)
    {
        // LIGHT: snapshot & set animation target
        if (targetLight != null)
        {
            // Starts from the current intensity, even mid-tween, so quick bonks chain: at 1.2
            // mid-tween, the next bonk targets 1.8.
            _lightStart = targetLight.intensity;
            _lightEnd = _lightStart + lightIntensityPerBonk;
            _lightTweenElapsed = 0f;
            _lightTweenActive = true;
        }

        // BRIGHTNESS: only animate separately when NOT syncing to light
        if (syncBrightnessToLight && targetLight != null)
        {
            _brightTweenActive = false; // driven by light each frame
        }
        else
        {
            _brightStart = _brightness;
            // The target is capped at 1, so 0.9 + 0.2 gives 1.
            _brightEnd = Mathf.Clamp01(_brightStart + brightnessPerBonk);
            _brightTweenElapsed = 0f;
            _brightTweenActive = true;
        }
    }

    public override void Tick()
    {
        var dt = Time.deltaTime;

        // --- LIGHT tween update
        var tLight01 = 1f;
        if (_lightTweenActive && targetLight != null)
        {
            _lightTweenElapsed += dt;
            // The floor avoids dividing by zero; a zero duration reaches the end on the first
            // frame.
            float lt = Mathf.Max(0.0001f, lightAnimDuration);
            float t01 = Mathf.Clamp01(_lightTweenElapsed / lt);

            // If wraparound occurred mid-tween, we didn't hard-cancel; we clamp at the end
            float curveVal = lightAnimCurve != null ? lightAnimCurve.Evaluate(t01) : t01;
            tLight01 = curveVal;

            // Unclamped, so curve values above 1 overshoot: a start of 1, an end of 1.6 and a
            // curve value of 1.2 give 1.72.
            float newIntensity = Mathf.LerpUnclamped(_lightStart, _lightEnd, curveVal);
            if (!clampAtEndOnly) newIntensity = Mathf.Min(newIntensity, maxLightIntensity);
            targetLight.intensity = newIntensity;

            if (t01 >= 1f)
            {
                if (clampAtEndOnly)
                    targetLight.intensity = Mathf.Min(targetLight.intensity, maxLightIntensity);

                _lightTweenActive = false;
                tLight01 = 1f; 
            }
        }

        // --- Compute brightness
        if (syncBrightnessToLight && targetLight != null)
        {
            // Recomputed every frame from the live intensity, including the clamp applied at the
            // end of the tween.
            _brightness = Mathf.Clamp01(targetLight.intensity / Mathf.Max(0.0001f, lightIntensityForFullBrightness));
            ApplyBrightness(_brightness);
        }
        else
        {
            if (_brightTweenActive)
            {
                _brightTweenElapsed += dt;
                // Takes the light's duration and curve when useSameAnimForBrightness is set.
                float dur = Mathf.Max(0.0001f,
                    useSameAnimForBrightness ? lightAnimDuration : brightnessAnimDuration);

                float t01 = Mathf.Clamp01(_brightTweenElapsed / dur);

                var curve = useSameAnimForBrightness ? lightAnimCurve : brightnessAnimCurve;
                float curveVal = curve != null ? curve.Evaluate(t01) : t01;

                _brightness = Mathf.LerpUnclamped(_brightStart, _brightEnd, curveVal);
                ApplyBrightness(Mathf.Clamp01(_brightness));

                if (t01 >= 1f)
                {
                    _brightTweenActive = false;
                }
            }
        }

        // --- Material brightness ---
        if (controlMaterialBrightness)
        {
            float tMat01;
            // Maps straight from intensity when syncing; otherwise follows the tween's progress
            // while start and end differ, and falls back to the intensity mapping if they are
            // equal.
            if (materialSyncsToLight && targetLight != null)
            {
                tMat01 = ComputeMaterialT01FromLight();
            }
            else if (_lightEnd != _lightStart && targetLight != null)
            {
                // Follow the light animation between its start and end intensity
                tMat01 = Mathf.InverseLerp(_lightStart, _lightEnd, targetLight.intensity);
            }
            else
            {
                // Fallback: map from light intensity to 0..1 using the material's light scale
                tMat01 = ComputeMaterialT01FromLight();
            }

            UpdateMaterialBrightness(Mathf.Clamp01(tMat01), force: false);
        }
    }

    private bool ShowBrightnessAnimControls()
    {
        return !useSameAnimForBrightness;
    }

    // ---------- Helpers ----------

    void CacheBaseColors()
    {
        if (_cachedBase) return;

        if (_pointsTMP != null) _pointsBase = _pointsTMP.color;
        if (_multTMP   != null) _multBase   = _multTMP.color;
        _pointsExtrasBase = OutlineAndUnderlayOf(_pointsTMP);
        _multExtrasBase   = OutlineAndUnderlayOf(_multTMP);

        _cachedBase = true;
    }

    float GetCurrentBrightness()
    {
        if (syncBrightnessToLight && targetLight != null)
        {
            return Mathf.Clamp01(targetLight.intensity / Mathf.Max(0.0001f, lightIntensityForFullBrightness));
        }

        return Mathf.Clamp01(_brightness);
    }

    /// <summary>
    /// Scales RGB only, leaving alpha as is; a white base at 0.5 becomes mid-gray.
    /// </summary>
    void ApplyBrightness(float t01)
    {
        if (_pointsTMP != null)
        {
            var c = _pointsBase;
            c.r *= t01; c.g *= t01; c.b *= t01;
            _pointsTMP.color = c;

            if (affectOutlineAndUnderlay)
                TintTMPExtras(_pointsTMP, _pointsExtrasBase, t01);
        }

        if (_multTMP != null)
        {
            var c = _multBase;
            c.r *= t01; c.g *= t01; c.b *= t01;
            _multTMP.color = c;

            if (affectOutlineAndUnderlay)
                TintTMPExtras(_multTMP, _multExtrasBase, t01);
        }
    }

    static Color[] OutlineAndUnderlayOf(TMP_Text tmp)
    {
        var src = tmp != null ? tmp.fontSharedMaterial : null;
        if (src == null) return null;

        // Slot 0 holds the outline and slot 1 the underlay; a missing property leaves its slot at
        // the default Color.
        var cols = new Color[2];
        if (src.HasProperty(ShaderUtilities.ID_OutlineColor)) cols[0] = src.GetColor(ShaderUtilities.ID_OutlineColor);
        if (src.HasProperty(ShaderUtilities.ID_UnderlayColor)) cols[1] = src.GetColor(ShaderUtilities.ID_UnderlayColor);
        return cols;
    }

    /// <summary>
    /// This writes to the text's own instance of the font material, so other texts are unaffected.
    /// The outline and underlay colours are scaled from the base captured with the text colours.
    /// </summary>
    static void TintTMPExtras(TMP_Text tmp, Color[] baseCols, float t01)
    {
        if (tmp == null || baseCols == null) return;

        int idOutline = ShaderUtilities.ID_OutlineColor;
        int idUnderlay = ShaderUtilities.ID_UnderlayColor;

        var mat = tmp.fontMaterial;
        if (mat != null && mat.HasProperty(idOutline))
        {
            // Scaled from the captured base rather than the current color, so repeated calls do
            // not darken further.
            var c = baseCols[0];
            c.r *= t01; c.g *= t01; c.b *= t01;
            mat.SetColor(idOutline, c);
        }

        if (mat != null && mat.HasProperty(idUnderlay))
        {
            var c = baseCols[1];
            c.r *= t01; c.g *= t01; c.b *= t01;
            mat.SetColor(idUnderlay, c);
        }
    }

    /// <summary>
    /// With a full value of 3, an intensity of 1.5 maps to 0.5.
    /// </summary>
    float ComputeMaterialT01FromLight()
    {
        if (targetLight == null) return 0f;

        // map current light intensity into 0..1 by the "full light" value
        return Mathf.Clamp01(targetLight.intensity / Mathf.Max(0.0001f, materialLightIntensityForFull));
    }

    void UpdateMaterialBrightness(float t01, bool force)
    {
        if (materialRenderers == null || materialRenderers.Length == 0) return;

        // Lerp clamps t; with a min of 0, a max of 1 and t of 0.25, the value is 0.25.
        float value = Mathf.Lerp(matBrightnessMin, matBrightnessMax, t01);

        if (_mpb == null) _mpb = new MaterialPropertyBlock();

        for (int i = 0; i < materialRenderers.Length; i++)
        {
            var r = materialRenderers[i];
            if (r == null) continue;

            // Reads the renderer's existing block first so its other properties are kept, then
            // overwrites only this float.
            r.GetPropertyBlock(_mpb);
            _mpb.SetFloat(_brightnessPropID, value);
            r.SetPropertyBlock(_mpb);
        }
    }
}
