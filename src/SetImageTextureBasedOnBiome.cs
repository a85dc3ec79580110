/*
 * Restyles the UI Image on this GameObject, or a RawImage when there is no Image, to match the
 * run's biome. It takes the sprite, tint and material colors from the first mapping whose biome
 * list holds that biome, and uses the fallback fields when nothing matches. Awake finds the
 * component once. OnEnable applies the current biome, read from the run manager, and when
 * listenForBiomeChanges is set it subscribes to the biome change event so each later change goes
 * through the same Apply path. OnDisable removes that subscription.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SetImageTextureBasedOnBiome : MonoBehaviour
{
    /// <summary>
    /// One shader color to write: a material property name and a color whose inspector picker
    /// allows alpha and HDR values above 1.
    /// </summary>
    [System.Serializable]
    public class MaterialColorParam
    {
        [Tooltip("Name of the color property on the material (e.g. _TintColor, _Color, etc.).")]
        public string propertyName = "_Color";

        [ColorUsage(true, true)]
        public Color value = Color.white;
    }

    /// <summary>
    /// A group of biomes that share one look; when several entries list the same biome, the
    /// earliest entry in mappings wins because the search stops at the first match.
    /// </summary>
    [System.Serializable]
    public class BiomeTextureInfo
    {
        [Tooltip("Sprite to assign to the Image's Source Image (or RawImage as texture).")]
        public Sprite sprite;

        [Tooltip("Any of these biomes will use the sprite, color, and material colors below.")]
        public List<Biome> biomes = new List<Biome>();

        [Tooltip("Tint color to apply for this biome set. Defaults to white.")]
        [ColorUsage(true, true)]
        public Color color = Color.white;

        [Tooltip("Material color parameters to set on the Image/RawImage's material for this biome.")]
        public List<MaterialColorParam> materialColorParams = new List<MaterialColorParam>();
    }

    [Header("Mappings")]
    public List<BiomeTextureInfo> mappings = new List<BiomeTextureInfo>();

    [Tooltip("Fallback color if no mapping matches. Defaults to white.")]
    [ColorUsage(true, true)]
    public Color fallbackColor = Color.white;

    [Tooltip("Fallback material color parameters if no mapping matches.")]
    public List<MaterialColorParam> fallbackMaterialColorParams = new List<MaterialColorParam>();

    [Tooltip("Optional fallback if no mapping matches the current biome.")]
    public Sprite fallbackSprite;

    [Header("Behavior")]
    [Tooltip("Also update if the biome changes mid-run.")]
    public bool listenForBiomeChanges = true;

    private Image _image;
    private RawImage _rawImage;

    private void Awake()
    {
        _image = GetComponent<Image>();
        // RawImage is looked up only when no Image exists, so with both present only the Image is
        // driven and Apply's else branch relies on _rawImage being set.
        _rawImage = _image == null ? GetComponent<RawImage>() : null;
    }

    private void OnEnable()
    {
        if (listenForBiomeChanges)
            RunManager.BiomeChangedEvent += OnBiomeChanged;

        // Applies at once, so the look is correct on enable even if no change event ever fires.
        ApplyForCurrentBiome();
    }

    private void OnDisable()
    {
        if (listenForBiomeChanges)
            RunManager.BiomeChangedEvent -= OnBiomeChanged;
    }

    private void OnBiomeChanged(Biome b, bool fade = true)
    {
        Apply(b);
    }

    private void ApplyForCurrentBiome()
    {
        // A missing Singleton or run manager gives a null biome, which Apply treats as no match,
        // so every fallback is used.
        var biome = Singleton.Instance != null && Singleton.Instance.runManager != null
            ? Singleton.Instance.runManager.currentBiome
            : null;

        Apply(biome);
    }

    private void Apply(Biome biome)
    {
        if (_image == null && _rawImage == null)
        {
            Debug.LogWarning("SetImageTextureBasedOnBiome needs an Image or RawImage on the same GameObject.", this);
            return;
        }

        // Find mapping
        Sprite chosenSprite = null;
        // Starts from the fallbacks; a matching entry below overrides them.
        Color chosenColor = fallbackColor;
        List<MaterialColorParam> chosenMatParams = fallbackMaterialColorParams;

        if (biome != null)
        {
            for (int i = 0; i < mappings.Count; i++)
            {
                var entry = mappings[i];
                if (entry == null || entry.biomes == null) continue;

                if (entry.biomes.Contains(biome))
                {
                    // An entry with no sprite borrows fallbackSprite, and a null or empty
                    // materialColorParams list borrows the fallback params, but the entry's own
                    // color is always used.
                    chosenSprite = entry.sprite != null ? entry.sprite : fallbackSprite;
                    chosenColor = entry.color;
                    chosenMatParams = entry.materialColorParams != null && entry.materialColorParams.Count > 0
                        ? entry.materialColorParams
                        : fallbackMaterialColorParams;
                    break;
                }
            }
        }

        // Covers a null biome and a biome that no entry lists.
        if (chosenSprite == null)
            chosenSprite = fallbackSprite;

        // Apply to UI
        if (_image != null)
        {
            _image.sprite = chosenSprite;
            _image.color = chosenColor;
            // The component is switched on when a sprite was chosen but never switched off here,
            // so a null sprite leaves the enabled state as it was.
            if (chosenSprite != null) _image.enabled = true;
            ApplyMaterialColorParams(_image.material, chosenMatParams);
        }
        else
        {
            // RawImage receives the texture the sprite sits on, or null when no sprite was chosen.
            _rawImage.texture = chosenSprite != null ? chosenSprite.texture : null;
            _rawImage.color = chosenColor;
            if (chosenSprite != null) _rawImage.enabled = true;
            ApplyMaterialColorParams(_rawImage.material, chosenMatParams);
        }
    }

    /// <summary>
    /// Writes each named color onto mat. A null material or an empty list does nothing. An entry
    /// with no name, or one whose property the shader lacks, is skipped on its own while the rest
    /// still apply; for example, _TintColor on a shader without it is ignored.
    /// </summary>
    private void ApplyMaterialColorParams(Material mat, List<MaterialColorParam> colorParams)
    {
        if (mat == null || colorParams == null || colorParams.Count == 0) return;

        foreach (var param in colorParams)
        {
            if (param != null && !string.IsNullOrEmpty(param.propertyName) && mat.HasProperty(param.propertyName))
            {
                mat.SetColor(param.propertyName, param.value);
            }
        }
    }
}
