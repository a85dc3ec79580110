using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Toggles a CRTPostProcessFeature taken from the override or found among a renderer data asset's
/// features.
/// </summary>
public class PostProcessManager : MonoBehaviour
{
    [Header("Renderer asset that contains the CRTPostProcessFeature")]
    [Tooltip("Assign the Scriptable Renderer Data used by your arcade camera (e.g. your 2D Renderer).")]
    [SerializeField] private ScriptableRendererData rendererData;

    [Header("Optional direct reference")]
    [Tooltip("If assigned, this feature will be used instead of searching the rendererData.")]
    [SerializeField] private CRTPostProcessFeature crtFeatureOverride;

    private CRTPostProcessFeature _crtFeature;

    private void Awake()
    {
        // Caches the feature first, so the scene always starts with the CRT effect off.
        CacheCRTFeature();
        // Start with CRT off
        DisableCRTEffect();
    }

    private void CacheCRTFeature()
    {
        // The direct override wins over searching rendererData.
        if (crtFeatureOverride != null)
        {
            _crtFeature = crtFeatureOverride;
            return;
        }

        if (rendererData == null)
        {
            Debug.LogWarning("PostProcessManager: No rendererData assigned.");
            return;
        }

        // Look for the CRTPostProcessFeature among the renderer features
        foreach (var feature in rendererData.rendererFeatures)
        {
            // Only the first matching feature is used.
            if (feature is CRTPostProcessFeature crt)
            {
                _crtFeature = crt;
                break;
            }
        }

        if (_crtFeature == null)
        {
            Debug.LogWarning("PostProcessManager: No CRTPostProcessFeature found on rendererData.");
        }
    }

    /// <summary>
    /// Enable or disable the CRT effect at runtime (for screen transitions, etc.).
    /// </summary>
    public void SetCRTEffectEnabled(bool enabled)
    {
        // Retries the lookup lazily. While nothing is found, each retry logs its warning again.
        if (_crtFeature == null)
        {
            // In case rendererData/featureOverride was assigned later
            CacheCRTFeature();
        }

        if (_crtFeature == null)
            return;

        _crtFeature.SetEnabled(enabled);
    }

    public void EnableCRTEffect()
    {
        SetCRTEffectEnabled(true);
    }

    public void DisableCRTEffect()
    {
        SetCRTEffectEnabled(false);
    }

    /// <summary>
    /// Simple getter in case other scripts want to know the current state.
    /// </summary>
    public bool IsCRTEffectEnabled()
    {
        if (_crtFeature == null)
            CacheCRTFeature();

        // Reports false when no feature could be found.
        return _crtFeature != null && _crtFeature.IsEnabled;
    }
}
