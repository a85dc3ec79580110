/*
 * Shows the build manager's localized patch notes on the attached text component. It refreshes
 * when enabled and again each time the selected locale changes.
 */
using UnityEngine;
using TMPro;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization;

using Febucci.UI;

[RequireComponent(typeof(TMP_Text))]
public class PatchNotesTMP : MonoBehaviour
{
    private TMP_Text _tmp;
    private TextAnimator_TMP _textAnimator;

    private void OnEnable()
    {
        _tmp = GetComponent<TMP_Text>();
        _textAnimator = GetComponent<TextAnimator_TMP>();

        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
        Refresh();
    }

    private void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }

    private void OnLocaleChanged(Locale _) => Refresh();

    public void Refresh()
    {
        // Without the singleton or its build manager, the text is cleared instead of keeping stale
        // notes.
        if (Singleton.Instance == null || Singleton.Instance.buildManager == null)
        {
            if (_tmp != null) _tmp.text = string.Empty;
            return;
        }

        LocalizedString loc = Singleton.Instance.buildManager.patchNotesLoc;
        string content;
        // Any exception from the lookup falls back to empty text.
        try
        {
            content = loc.GetLocalizedString();
        }
        catch
        {
            content = string.Empty;
        }

        // When a text animator is present, the text goes through its SetText; otherwise it is
        // written straight to the text component.
        if (_textAnimator != null)
        {
            _textAnimator.SetText(content);
            return;
        }

        if (_tmp != null) _tmp.text = content;
    }
}
