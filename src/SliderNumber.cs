/*
 * Shows a UI Slider's value as a formatted number in a legacy Text, a TMP text, or both. Start
 * writes the first value, and the listener registered in Awake rewrites the text on each change
 * until OnDestroy removes it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Localization.Settings;

public class SliderNumber : MonoBehaviour
{
    [Tooltip("The UI Slider whose value to display.")]
    public Slider slider;

    [Tooltip("Numeric format string (e.g. “F0”, “F2”, “0.00”).")]
    public string format = "F0";

    [Tooltip("The Text (UI.Text or TMP_Text) to update with the slider's value.")]
    public Text uiText;
    public TMP_Text tmpText;

    /// <summary>
    /// Unity calls Reset in the editor when the component is added or reset, so the slider field
    /// fills from this GameObject.
    /// </summary>
    void Reset()
    {
        slider = GetComponent<Slider>();
    }

    void Awake()
    {
        // Falls back to a Slider on the same object; if none exists, the next line throws.
        if (slider == null)
            slider = GetComponent<Slider>();

        slider.onValueChanged.AddListener(OnSliderValueChanged);
    }

    void OnDestroy()
    {
        if (slider != null)
            slider.onValueChanged.RemoveListener(OnSliderValueChanged);
    }

    void Start()
    {
        UpdateText(slider.value);
    }

    private void OnSliderValueChanged(float newValue)
    {
        UpdateText(newValue);
    }

    private void UpdateText(float v)
    {
        // Standard numeric format using the current culture: with "F0", 3.6 becomes "4"; with
        // "F2", 0.5 becomes "0.50" where the decimal separator is a dot.
        string s = v.ToString(format);

        if (uiText != null)
            uiText.text = s;
        if (tmpText != null)
            tmpText.text = s;
    }
}
