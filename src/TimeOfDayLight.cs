using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Turns a 2D light on/off based on time of day (designer-controlled via TimeOfDayManager).
/// Controls both the Light2D component and the sprite brightness together.
/// All lights with this script will be controlled by TimeOfDayManager events.
/// </summary>
[ExecuteAlways]
[AddComponentMenu("Welvezo/Lighting/Time Of Day Light")]
public class TimeOfDayLight : MonoBehaviour
{
    [Header("Time Control")]
    [Tooltip("Time in hours (0-24) when the light turns ON in the evening.")]
    [Range(0f, 24f)]
    public float turnOnHour = 18f;
    [Tooltip("Time in hours (0-24) when the light turns OFF in the morning.")]
    [Range(0f, 24f)]
    public float turnOffHour = 6f;

    [Header("Transition")]
    [Tooltip("Duration in hours for smooth fade in/out transitions.")]
    [Range(0f, 2f)]
    public float transitionDuration = 0.5f;

    [Header("Light References")]
    [Tooltip("The Light2D component to control.")]
    public Light2D targetLight;
    [Tooltip("Child sprite renderer with _Brightness property (the light sprite visual).")]
    public SpriteRenderer lightSprite;

    [Tooltip("Minimum light intensity when fully off.")]
    public float minLightIntensity = 0f;
    [Header("Intensity")]
    [Tooltip("Maximum light intensity when fully on.")]
    public float maxLightIntensity = 1f;
    [Tooltip("Minimum sprite brightness when fully off.")]
    public float minSpriteBrightness = 0f;
    [Tooltip("Maximum sprite brightness when fully on.")]
    public float maxSpriteBrightness = 1f;

    /// <summary>
    /// The factor from 0 to 1 is drives both the light and the sprite.
    /// </summary>
    private float _currentIntensity;
    private MaterialPropertyBlock _propertyBlock;
    /// <summary>
    /// The property ID is looked up once and shared by every instance.
    /// </summary>
    private static readonly int _BrightnessID = Shader.PropertyToID("_Brightness");

    void OnEnable()
    {
        TimeOfDayManager.TimeOfDayChanged += OnTimeOfDayChanged;
        EnsurePropertyBlock();
        
        // Auto-assign if not set
        if (targetLight == null)
            targetLight = GetComponent<Light2D>();
        if (lightSprite == null)
            lightSprite = GetComponentInChildren<SpriteRenderer>();
        
        // The current hour is applied on enable because the event only fires on changes.
        UpdateLightState(GetCurrentTimeOfDay());
    }

    void OnDisable()
    {
        TimeOfDayManager.TimeOfDayChanged -= OnTimeOfDayChanged;
    }

    private void OnTimeOfDayChanged(TimeOfDayManager.TimeOfDayParams timeParams)
    {
        UpdateLightState(timeParams.dayHour);
    }

    private void UpdateLightState(float currentHour)
    {
        float targetFactor = CalculateLightIntensity(currentHour);
        _currentIntensity = targetFactor;

        // Update Light2D intensity
        if (targetLight != null)
        {
            targetLight.intensity = Mathf.Lerp(minLightIntensity, maxLightIntensity, targetFactor);
        }

        // Update sprite brightness (MaterialPropertyBlock _Brightness)
        if (lightSprite != null)
        {
            EnsurePropertyBlock();
            // Reading the existing block first keeps any other per-renderer properties already set
            // on the sprite.
            lightSprite.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetFloat(_BrightnessID, Mathf.Lerp(minSpriteBrightness, maxSpriteBrightness, targetFactor));
            lightSprite.SetPropertyBlock(_propertyBlock);
        }
    }

    /// <summary>
    /// Returns a factor from 0 to 1. Each switch hour fades across transitionDuration, centred on
    /// it. With on at 8, off at 18 and a duration of 1, hour 8.25 gives 0.75 and hour 17.75 gives
    /// 0.75.
    /// </summary>
    private float CalculateLightIntensity(float currentHour)
    {
        float adjustedCurrentHour = currentHour;
        float onTime = turnOnHour;
        float offTime = turnOffHour;

        // If light wraps around midnight, adjust everything to fit 0-24h
        if (turnOffHour < turnOnHour) // Wraps around midnight
        {
            // Adjust current hour so turn-on time becomes 0
            adjustedCurrentHour = (currentHour - turnOnHour + 24f) % 24f;
            // Hours just before turn-on stay negative so the fade-in starts below 0.
            if (adjustedCurrentHour >= 24f - transitionDuration / 2f)
                adjustedCurrentHour -= 24f;
            // A window that wraps midnight is shifted so it starts at 0. With on at 18 and off at
            // 6, offTime becomes 12, so 5:00 maps to 11 and gives a factor of 1.
            onTime = 0f;
            offTime = (turnOffHour - turnOnHour + 24f) % 24f;
        }

        // Define transition zones around each switch time
        float halfTransition = transitionDuration / 2f;
        // With a duration of 0, both transition ranges are empty, so the divisions below are never
        // reached.
        float onTransitionStart = onTime - halfTransition;
        float onTransitionEnd = onTime + halfTransition;
        float offTransitionStart = offTime - halfTransition;
        float offTransitionEnd = offTime + halfTransition;

        // Check if we're in ON transition
        if (adjustedCurrentHour >= onTransitionStart && adjustedCurrentHour < onTransitionEnd)
        {
            // The fade-in is checked first, so it wins where the two transitions overlap.
            float transitionProgress = (adjustedCurrentHour - onTransitionStart) / transitionDuration;
            return Mathf.Clamp01(transitionProgress); // Fade from 0 to 1
        }

        // Check if we're in OFF transition
        if (adjustedCurrentHour >= offTransitionStart && adjustedCurrentHour < offTransitionEnd)
        {
            float transitionProgress = (adjustedCurrentHour - offTransitionStart) / transitionDuration;
            return Mathf.Clamp01(1f - transitionProgress); // Fade from 1 to 0
        }

        // Check if we're in ON period (between transitions)
        if (adjustedCurrentHour >= onTransitionEnd && adjustedCurrentHour < offTransitionStart)
        {
            return 1f; // Light is ON
        }

        // All other times - OFF
        return 0f;
    }

    /// <summary>
    /// Uses the same lookup and noon fallback as TimeOfDayActivator.
    /// </summary>
    private float GetCurrentTimeOfDay()
    {
        TimeOfDayManager mgr;
        if (Singleton.Instance != null)
            mgr = Singleton.Instance.timeOfDayManager;
        else
            mgr = FindFirstObjectByType<TimeOfDayManager>();

        // Fall back to noon so lights still render if TimeOfDayManager is missing.
        return mgr != null ? mgr.timeOfDayHour : 12f;
    }

    /// <summary>
    /// The block is created lazily and reused for every update.
    /// </summary>
    private void EnsurePropertyBlock()
    {
        if (_propertyBlock == null)
            _propertyBlock = new MaterialPropertyBlock();
    }
}
