/*
 * Fills the TMP_Text on this object with a SmartDescription's text. It goes through a
 * TextAnimator_TMP when one is attached, and refreshes whenever the selected locale changes while
 * the component is enabled.
 */
using UnityEngine;
using TMPro;
using Febucci.UI;
using Febucci.UI.Core;
using UnityEngine.Localization.Settings;
using UnityEngine.Serialization;

[RequireComponent(typeof(TMP_Text))]
public class SmartDescTMP : MonoBehaviour
{
    [FormerlySerializedAs("localizedString")]
    public SmartDescription smartDesc;

    TMP_Text _tmp;
    private TextAnimator_TMP textAnimator;

    void OnEnable()
    {
        // Components are looked up again on each enable, so an animator added later is picked up
        // the next time the object is enabled.
        _tmp = GetComponent<TMP_Text>();
        textAnimator = GetComponent<TextAnimator_TMP>();
        // Paired with the removal in OnDisable, so disabled objects stop receiving locale events.
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
        Refresh();
    }

    void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }

    void OnLocaleChanged(UnityEngine.Localization.Locale a) => Refresh();

    public void Refresh()
    {
        if (textAnimator != null)
        {
            textAnimator.SetText(smartDesc.GetDescription(null));
        }
        else if (smartDesc != null)
        {
            _tmp.text = smartDesc.GetDescription(null);
        }
    }
}
