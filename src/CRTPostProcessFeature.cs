using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// The renderer feature that draws the CRT screen effect. Drawing is the renderer's part; this holds whether the
/// effect is on, which PostProcessManager toggles.
/// </summary>
public class CRTPostProcessFeature : ScriptableRendererFeature
{
    public bool IsEnabled => isActive;

    public void SetEnabled(bool enabled)
    {
        SetActive(enabled);
    }
}
