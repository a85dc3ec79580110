using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Febucci.UI;
using Febucci.UI.Core;
using MoreMountains.Feedbacks;

/// <summary>
/// Label-only bar: the slider always runs 0..1, and the text can show that value mapped to another
/// range, as time, percent or a number.
/// </summary>
public class WelvezoSlider : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Slider slider;
    [SerializeField] private FadeObject tickLine;            // FadeObject component on line
    [SerializeField] private MMF_Player tickLineFeel; // MMF Player on line
  
    [Header("Optional Label (either is fine)")]
    [SerializeField] private TextAnimator_TMP valueTextAnimator; // Febucci component
    [SerializeField] private TMP_Text valueTMP;//   plain TMP if no animator

    [Header("Label Options")]
    [SerializeField] private bool updateText = true;

    public enum LabelMode { Time, WithSuffix, Raw, Custom, Percent }
    [SerializeField] private LabelMode labelMode = LabelMode.WithSuffix;

    /// <summary>Optional custom formatter for double values (used if assigned).</summary>
    public Func<double, string> customDoubleFormatter;

    [SerializeField] private string rawFormat = "N0";

    [Header("Tick Logic")]
    [Tooltip("Also play tick when value decreases (ignored if tickOnIncreaseOnly = true).")]
    [SerializeField] private bool tickOnDecrease = false;
    [Tooltip("Only play tick when value increases.")]
    [SerializeField] private bool tickOnIncreaseOnly = true;
    [Tooltip("If true, suppress ticks while paused.")]
    [SerializeField] private bool suppressWhilePaused = false;

    [Header("Power Mapping")]
    [Tooltip("Delta range to map from (input) to decide tick strength.")]
    [SerializeField] private Vector2 inputTickPowerRange = new Vector2(0f, 1f);
    [Tooltip("Power range to map to (output). Written to tickLine.properties[0].materialFloatStartValue before fading.")]
    [SerializeField] private Vector2 outputTickPowerRange = new Vector2(1f, 10f);

    [Header("Options")]
    [Tooltip("If true, clamps incoming newValue to [slider.minValue, slider.maxValue]. (The bar should be 0..1.)")]
    [SerializeField] private bool clampToSliderRange = true;
    
    // --- Display mapping for LABELS ONLY (slider stays 0..1 under the hood) ---
    private enum MapMode { LinearRange, CustomMap }
    MapMode _mapMode = MapMode.LinearRange;

    double _dispMinD = 0.0;
    double _dispMaxD = 1.0;
    Func<float, double> _customNormalizedToDouble; // used if CustomMap
    float _lastValue = 0f;

    /// <summary>
    /// Label-only mapping: when the slider is at 1.0, display maxD; at 0.0, display minD.
    /// (Underlying slider is still 0..1; you may pass values beyond max and they'll map linearly.)
    /// </summary>
    public void SetNormalizedDisplayRange(double minD, double maxD)
    {
        _dispMinD = minD;
        _dispMaxD = maxD;
        _mapMode = MapMode.LinearRange;
        if (slider != null) UpdateLabel(slider.value);
    }

    /// <summary>
    /// Label-only mapping via a custom function from normalized slider value (0..1) to a double.
    /// </summary>
    public void SetNormalizedDisplayCustom(Func<float, double> normalizedToDouble)
    {
        _customNormalizedToDouble = normalizedToDouble;
        _mapMode = MapMode.CustomMap;
        if (slider != null) UpdateLabel(slider.value);
    }

    /// <summary>Restore default 0..1 display mapping.</summary>
    public void ResetNormalizedDisplay()
    {
        _dispMinD = 0.0; _dispMaxD = 1.0;
        _customNormalizedToDouble = null;
        _mapMode = MapMode.LinearRange;
        if (slider != null) UpdateLabel(slider.value);
    }
    // --------------------------------------------------------------------------
    void Reset()
    {
        if (!slider) slider = GetComponent<Slider>();
    }

    void Awake()
    {
        // Defensive defaults
        if (!slider) slider = GetComponent<Slider>();
        if (slider != null)
        {
            slider.minValue = 0f;
            // Forced here so UpdateValue's clamp and the percent label both work in 0..1, whatever
            // the inspector says.
            slider.maxValue = 1f; // Math bar should always be 0..1
        }
        // Baseline for the first tick; without it the first update would measure its delta from 0.
        _lastValue = slider ? slider.value : 0f;

        // If no custom range was set by a controller, default to 0..1 (unless a controller sets it in Start())
        if (_mapMode == MapMode.LinearRange && Math.Abs(_dispMaxD - _dispMinD) < double.Epsilon)
        {
            _dispMinD = 0.0; _dispMaxD = 1.0;
        }
        if (slider != null) UpdateLabel(slider.value);
    }
   
    private bool IsPaused()
    {
        // With suppression off, or with no manager to ask, ticks always play.
        if (!suppressWhilePaused) return false;
        var gm = Singleton.Instance;
        if (gm == null || gm.pauseManager == null) return false;
        return PauseManager.IsPaused();
    }
   
    /// <summary>
    /// Sets the slider value. The slider's underlying range is assumed 0..1.
    /// newValue may exceed 1; the fill/handle may visually saturate, but the label uses the mapped display.
    /// </summary>
    public void UpdateValue(float newValue)
    {
        if (slider == null) return;

        if (clampToSliderRange)
            newValue = Mathf.Clamp(newValue, slider.minValue, slider.maxValue);

        // Delta is measured against the last value passed in, not slider.value, so
        // SetValueSilently and ResetBaseline control what counts as a change.
        float oldValue = _lastValue;
        float delta = newValue - oldValue;

        slider.value = newValue;

        // --- TICK DECISION ---
        bool shouldTick = false;
        // tickOnIncreaseOnly wins: tickOnDecrease is read only when it is false.
        if (tickOnIncreaseOnly)
            shouldTick = (delta > 0f);
        else
        {
            if (delta > 0f) shouldTick = true;
            else if (delta < 0f && tickOnDecrease) shouldTick = true;
        }

        if (shouldTick && !IsPaused())
        {
            // map abs(delta) from inputTickPowerRange -> outputTickPowerRange
            float power = Helpers.RemapClamped(Mathf.Abs(delta), inputTickPowerRange.x, inputTickPowerRange.y, outputTickPowerRange.x, outputTickPowerRange.y);

            // write to FadeObject first
            if (tickLine != null && tickLine.properties != null && tickLine.properties.Count > 0 )
            {
                // Set before FadeForward so this fade starts from the new strength.
                tickLine.properties[0].materialFloatStartValue = power;
                tickLine.FadeForward();
            }
            
            tickLineFeel?.PlayFeedbacks();
        }
        // --- END TICK DECISION ---

        _lastValue = newValue;

        UpdateLabel(newValue);
    }

    /// <summary>Sets the value without triggering any ticks or events.</summary>
    public void SetValueSilently(float newValue)
    {
        if (slider == null) return;
        if (clampToSliderRange)
            newValue = Mathf.Clamp(newValue, slider.minValue, slider.maxValue);

        slider.value = newValue;
        _lastValue = newValue;

        UpdateLabel(newValue);
    }

    /// <summary>Optional: call once when you want to establish a fresh baseline.</summary>
    public void ResetBaseline(float? value = null)
    {
        // With no slider the baseline is always 0 and any passed value is ignored.
        if (slider == null) { _lastValue = 0f; return; }
        _lastValue = value.HasValue ? value.Value : slider.value;
    }

    public float CurrentValue => slider != null ? slider.value : _lastValue;

    // ---------- labeling ----------
    private void UpdateLabel(float u)
    {
        if (!updateText) return;

        string txt;

        // 1) Percent uses the raw 0..1 value
        if (labelMode == LabelMode.Percent)
        {
            // Clamped, and "0%" multiplies by 100: 0.456 shows as "46%". No display mapping or
            // custom formatter applies.
            txt = (Mathf.Clamp01(u) * 1f)
                .ToString("0%");
        }
        else
        {
            // 2) Map normalized (0..1) -> display number
            double disp = MapToDouble(u);

            // 3) Allow a custom formatter to win if the consumer wants full control
            if (customDoubleFormatter != null && labelMode != LabelMode.Percent)
            {
                // Overrides Time, Raw, Custom and WithSuffix alike.
                txt = customDoubleFormatter(disp);
            }
            else
            {
                // 4) Built-in formats operate on the mapped double
                switch (labelMode)
                {
                    case LabelMode.Time:       txt = FormatTimeLabel(disp); break;
                    case LabelMode.Raw:        txt = disp.ToString(rawFormat); break;
                    case LabelMode.Custom:     txt = disp.ToString(); break;
                    case LabelMode.WithSuffix:
                    default:                   txt = Helpers.FormatWithSuffix(disp); break;
                }
            }
        }

        // 5) Write to either animated text
        if (valueTextAnimator != null)
        {
            valueTextAnimator.SetText(txt);
            // The animator takes priority; the plain TMP text is left unchanged when both are
            // assigned.
            return;
        }

        // 6) else TMPro plain ext
        if (valueTMP != null) valueTMP.SetText(txt);
    }

    private double MapToDouble(float u)
    {
        // Clamped, so the label never goes past the display max. With range 0..300, a value of 0.5
        // shows 150.
        u = Mathf.Clamp01(u);
        // CustomMap with no function falls back to the linear range.
        if (_mapMode == MapMode.CustomMap && _customNormalizedToDouble != null)
            return _customNormalizedToDouble(u);

        // Linear between display min/max (default 0..1)
        return _dispMinD + (_dispMaxD - _dispMinD) * u;
    }

    private static string FormatTimeLabel(double seconds)
    {
        if (seconds < 0d) seconds = 0d;

        // The small nudge keeps a value like 2.9999999999 from flooring to 2.
        long totalWhole = (long)Math.Floor(seconds + 1e-9);
        long hours = totalWhole / 3600;
        long rem   = totalWhole % 3600;
        long minutes = rem / 60;
        long secs    = rem % 60;

        // 3725 seconds gives "1:02:05" and 125 gives "02:05". Minutes stay under 60 because hours
        // take the rest.
        if (hours > 0)
            return $"{hours}:{minutes:00}:{secs:00}"; // H:MM:SS
        else
            return $"{minutes:00}:{secs:00}";         // MM:SS
    }
}
