/*
 * Keeps a TMP text in step with a localized string. It writes the text when the object is enabled
 * and again on each locale change. When a TextAnimator_TMP sits on the same object, the text goes
 * through the animator rather than straight to the text component.
 */
using Febucci.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

[RequireComponent(typeof(TMP_Text))]
public class LocalizedTMP : MonoBehaviour
{
    public LocalizedString localizedString;
    TMP_Text _tmp;
    TextAnimator_TMP textAnimator;

    void OnEnable()
    {
        _tmp = GetComponent<TMP_Text>();
        textAnimator=GetComponent<TextAnimator_TMP>();
        // Paired with the unsubscribe in OnDisable, so disabled objects ignore locale changes.
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
        Refresh();
    }

    void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }

    void OnLocaleChanged(Locale locale) => Refresh();

    public void Refresh()
    {
        // If the localized string is empty, neither branch runs and the current text stays.
        if (textAnimator != null && !localizedString.IsEmpty)
        {
            textAnimator.SetText(localizedString.GetLocalizedString());
        }
        else if (localizedString != null && !localizedString.IsEmpty)
        {
            _tmp.text = localizedString.GetLocalizedString(); // No text animator: set directly
        }
    }
}
