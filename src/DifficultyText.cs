/*
 * Writes the localized name of the current difficulty into this GameObject's text each time it is
 * enabled. It prefers the Febucci text animator when that animator is enabled and active, and
 * otherwise sets the TMP text directly.
 */
using UnityEngine;
using TMPro;
using Febucci.UI;

public class DifficultyText : MonoBehaviour
{
    private TMP_Text _tmp;
    private TextAnimator_TMP _tap;

    private void Awake()
    {
        _tap = GetComponent<TextAnimator_TMP>();
        _tmp = GetComponent<TMP_Text>();
    }

    private void OnEnable()
    {
        TrySetText();
    }

    private void TrySetText()
    {
        // Without the singleton or its player stats, the text stays as it was until the next
        // enable.
        if (Singleton.Instance == null || Singleton.Instance.playerStats == null)
            return;

        string text = "";
        try
        {
            text = Singleton.Instance.playerStats.currentDifficulty.displayName.GetLocalizedString();
        }
        catch (System.Exception ex)
        {
            // A missing difficulty or display name throws here; the exception is logged and the
            // text is left unchanged.
            Debug.LogException(ex);
            return;
        }

        if (_tap != null && _tap.enabled && _tap.gameObject.activeInHierarchy)
        {
            _tap.SetText(text);
        }
        else if (_tmp != null)
        {
            _tmp.text = text;
        }
        else
        {
            Debug.LogWarning("[DifficultyText] No TextAnimatorPlayer or TMP_Text found on this GameObject.");
        }
    }

}
