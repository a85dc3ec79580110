/*
 * Reorders TextMesh Pro's global fallback font list so the two CJK fonts take a priority that fits
 * the selected locale. Awake applies the order for the current locale and subscribes to locale
 * changes, and OnDestroy unsubscribes. Each pass removes both fonts before reinserting them, so
 * repeated switches do not duplicate entries.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;

public class TMPGlobalFallbackSwitcher : MonoBehaviour
{
    [Header("CJK Fonts in TMP Settings -> Fallback Font Assets")]
    public TMP_FontAsset pottaOne;
    public TMP_FontAsset chineseFont;

    private void Awake()
    {
        var current = LocalizationSettings.SelectedLocale;
        ApplyForLocale(current?.Identifier.Code);
        
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
    }

    private void OnDestroy()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }

    private void OnLocaleChanged(UnityEngine.Localization.Locale locale)
    {
        ApplyForLocale(locale.Identifier.Code);
    }

    private void ApplyForLocale(string code)
    {
        if (string.IsNullOrEmpty(code))
            return;

        var list = TMP_Settings.fallbackFontAssets;
        if (list == null)
            return;

        if (pottaOne != null)
            list.Remove(pottaOne);
        if (chineseFont != null)
            list.Remove(chineseFont);

        // Prefix match, so "ja-JP" counts as Japanese. For "zh", pottaOne is left out of the list
        // entirely. For any other code, chineseFont leads and pottaOne goes last.
        if (code.StartsWith("ja"))
        {
            if (pottaOne != null)
                list.Insert(0, pottaOne);
            if (chineseFont != null)
                list.Insert(1, chineseFont);
        }
        else if (code.StartsWith("zh"))
        {
            if (chineseFont != null)
                list.Insert(0, chineseFont);
        }
        else
        {
            if (chineseFont != null)
                list.Insert(0, chineseFont);
            if (pottaOne != null)
                list.Add(pottaOne);
        }
    }
}
