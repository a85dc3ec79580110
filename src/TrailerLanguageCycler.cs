using System.Collections;
using System.Collections.Generic;
using Febucci.UI;
using Febucci.UI.Core;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using TMPro;

/// <summary>
/// Shows one localized text in each chosen locale in turn by switching the global
/// LocalizationSettings.SelectedLocale, so every other localized element in the scene changes
/// language along with it.
/// </summary>
public class TrailerLanguageCycler : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private TypewriterByCharacter textAnimator;
    [SerializeField] private TMP_Text tmp;
    [SerializeField] private SmartDescription description;

    [Header("Text Formatting")]
    [Tooltip("If true, this prefix will be prepended to every line (useful for Febucci/TMP style tags).")]
    [SerializeField] private bool prependPrefixTag = false;

    [Tooltip("Prefix to prepend before the localized text, e.g. [style=TrailerTitle] or <wave>.")]
    [SerializeField] private string prefixTag = string.Empty;

    [Header("Animation")]
    [Tooltip("Scale multiplier at the start of each language.")]
    [SerializeField] private float startScale = 0.8f;

    [Tooltip("Scale multiplier at the end of the intro animation.")]
    [SerializeField] private float endScale = 1f;

    [Tooltip("Seconds to fade text alpha from 0 -> 1.")]
    [SerializeField] private float fadeInDuration = 0.3f;

    [Tooltip("Seconds to scale from startScale -> endScale.")]
    [SerializeField] private float scaleDuration = 0.3f;

    [Header("Timing")]
    [Tooltip("Seconds to keep the text fully visible before switching to the next language.")]
    [SerializeField] private float holdDuration = 1.0f;

    [Tooltip("Extra time between languages where the text stays blank/invisible.")]
    [SerializeField] private float downDurationBetweenLanguages = 0.25f;

    [Tooltip("Delay before the very first language appears, while the text stays blank.")]
    [SerializeField] private float initialDelayBeforeStart = 0.25f;

    [Header("Playback")]
    [SerializeField] private bool playOnStart = true;

    [Tooltip("If true, cycles languages forever. If false, stops after one full pass.")]
    [SerializeField] private bool loopLanguages = false;

    [Header("Languages")]
    [Tooltip("Locale codes to cycle through, in order.\nExamples: en, ja, ko, zh-Hans, ru.\nIf empty, uses all available locales with English first if present.")]
    [SerializeField] private List<string> languageCodes = new List<string> { "en" };

    /// <summary>
    /// Authored scale of the text, captured in Awake. Every scale written later is this times a
    /// multiplier, e.g. base 2 with startScale 0.8 gives 1.6.
    /// </summary>
    Vector3 _baseScale = Vector3.one;
    Coroutine _sequenceCo;

    /// <summary>
    /// Editor-only callback, run when the component is added or reset. It fills in references found
    /// on this object or its children.
    /// </summary>
    void Reset()
    {
        if (textAnimator == null)
            textAnimator = GetComponent<TypewriterByCharacter>();

        if (tmp == null)
            tmp = GetComponentInChildren<TMP_Text>();
    }

    void Awake()
    {
        // Prefer the TMP_Text on the typewriter's own object, and fall back to any child.
        if (tmp == null && textAnimator != null)
            tmp = textAnimator.GetComponent<TMP_Text>();

        if (tmp == null)
            tmp = GetComponentInChildren<TMP_Text>();

        // Snapshot base scale
        if (tmp != null)
        {
            // Must be read before SetInvisibleAndResetScale overwrites localScale; read
            // afterwards, it would already include startScale.
            _baseScale = tmp.rectTransform.localScale;

            // Start completely blank & zero-scale until the first language appears
            SetInvisibleAndResetScale();
        }
    }

    void Start()
    {
        if (playOnStart)
            Play();
    }

    /// <summary>Starts cycling through all configured languages.</summary>
    public void Play()
    {
        // Stops a running sequence so that two coroutines never alternate SelectedLocale.
        if (_sequenceCo != null)
            StopCoroutine(_sequenceCo);

        _sequenceCo = StartCoroutine(LanguageSequenceCo());
    }

    IEnumerator LanguageSequenceCo()
    {
        // Missing references end the sequence silently, and the text stays blank from Awake.
        if (tmp == null || description == null)
            yield break;
        if (textAnimator == null)
            yield break;

        // Wait for localization to init
        var init = LocalizationSettings.InitializationOperation;
        // The locale lookups below need the available locales to be loaded.
        if (!init.IsDone)
            yield return init;

        // Kept so it can be restored after a single pass.
        var originalLocale = LocalizationSettings.SelectedLocale;

        // Build the list of locales we want to show
        var locales = BuildLocaleList();

        // Prefer starting with "en" first if present, unless codes were configured
        var en = LocalizationSettings.AvailableLocales.GetLocale("en");
        if (en != null && (languageCodes == null || languageCodes.Count == 0))
        {
            locales.Remove(en);
            locales.Insert(0, en);
        }

        // With no usable locale, the sequence ends without touching SelectedLocale.
        if (locales.Count == 0)
        {
            yield break;
        }

        // Start from fully invisible, scaled down
        SetInvisibleAndResetScale();

        // Initial delay before the very first language
        if (initialDelayBeforeStart > 0f)
        {
            yield return new WaitForSeconds(initialDelayBeforeStart);
        }

        // Runs at least once. With loopLanguages on, it never leaves this loop, so the code after
        // it is not reached.
        do
        {
            foreach (var locale in locales)
            {
                // Switch locale
                LocalizationSettings.SelectedLocale = locale;

                // Let localized text refresh this frame
                yield return null;

                // Show text + animate in with fade + scaling
                yield return ShowCurrentLanguageOnce();
            }
            // Loop while looping mode is on
        }
        while (loopLanguages);

        // Restore original language at the very end
        if (originalLocale != null)
        {
            // Only reached when loopLanguages is false.
            LocalizationSettings.SelectedLocale = originalLocale;
        }

        _sequenceCo = null;
    }

    /// <summary>
    /// Build the list of locales we will actually go through.
    ///
    /// - If languageCodes is not empty: uses those exact codes (in order), skipping unknown ones.
    /// - If empty: uses all available locales in LocalizationSettings.AvailableLocales.Locales, English first if present.
    /// </summary>
    List<Locale> BuildLocaleList()
    {
        // An empty result ends the sequence without switching locale.
        List<Locale> list = new List<Locale>();
        var provider = LocalizationSettings.AvailableLocales;

        if (provider == null || provider.Locales == null || provider.Locales.Count == 0)
            return list;

        // Specific language codes mode
        if (languageCodes != null && languageCodes.Count > 0)
        {
            foreach (var code in languageCodes)
            {
                // Null or empty entries, codes with no matching locale, and repeats are skipped,
                // so "en, xx, en" yields just English.
                if (string.IsNullOrEmpty(code))
                    continue;

                var loc = provider.GetLocale(code);
                if (loc != null && !list.Contains(loc))
                    list.Add(loc);
            }
        }
        else
        {
            // Use all locales
            list.AddRange(provider.Locales);

            // English first if present
            var en = provider.GetLocale("en");
            if (en != null)
            {
                list.Remove(en);
                list.Insert(0, en);
            }
        }

        return list;
    }

    /// <summary>
    /// Shows the current language:
    /// – Reapplies text from the current SmartDescription (which uses LocalizationSettings.SelectedLocale)
    /// – Fades in from alpha 0 → 1
    /// – Scales from startScale → endScale
    /// – Holds, then fades/hides
    /// </summary>
    IEnumerator ShowCurrentLanguageOnce()
    {
        // Get localized text for the CURRENT locale
        string line = description.GetDescription();
        if (prependPrefixTag && !string.IsNullOrEmpty(prefixTag))
            line = prefixTag + line;

        // Ensure start scale & invisible when showing next language
        var rt = tmp.rectTransform;
        // Each language starts at startScale and alpha 0 before the typewriter gets the text, so
        // the new line begins hidden and small.
        rt.localScale = _baseScale * startScale;

        Color startColor = tmp.color;
        startColor.a = 0f;
        tmp.color = startColor;
        textAnimator.ShowText(line);


        // Animate fade + scale in parallel
        float t = 0f;
        // Fade and scale share one clock. The loop runs for the longer of the two, and the shorter
        // one holds at its end value. Example: with fade 0.5 s and scale 0.2 s, scale reaches
        // endScale at 0.2 s while alpha keeps rising until 0.5 s.
        float totalAnimTime = Mathf.Max(fadeInDuration, scaleDuration);
        
        while (t < totalAnimTime)
        {
            // Uses scaled time, like the WaitForSeconds calls, so the trailer slows or stops with
            // Time.timeScale.
            t += Time.deltaTime;

            // A duration of 0 or less makes that property jump straight to its end value.
            float alphaT = fadeInDuration > 0f ? Mathf.Clamp01(t / fadeInDuration) : 1f;
            float scaleT = scaleDuration > 0f ? Mathf.Clamp01(t / scaleDuration) : 1f;

            // Alpha
            Color c = tmp.color;
            c.a = Mathf.Lerp(0f, 1f, alphaT);
            tmp.color = c;

            // Scale
            float s = Mathf.Lerp(startScale, endScale, scaleT);
            rt.localScale = _baseScale * s;

            yield return null;
        }

        // Snap to final
        Color finalColor = tmp.color;
        finalColor.a = 1f;
        tmp.color = finalColor;
        rt.localScale = _baseScale * endScale;

        // Hold visible
        if (holdDuration > 0f)
        {
            // With the defaults, one language takes about 0.3 + 1.0 + 0.25 = 1.55 s, plus the
            // refresh frame.
            yield return new WaitForSeconds(holdDuration);
        }

        // Hide & reset scale before switching language
        SetInvisibleAndResetScale();

        // Extra “dead zone” between languages
        if (downDurationBetweenLanguages > 0f)
        {
            yield return new WaitForSeconds(downDurationBetweenLanguages);
        }
    }

    /// <summary>
    /// Resets text alpha to 0 and scale to startScale (so the next fade/scale starts fresh).
    /// </summary>
    void SetInvisibleAndResetScale()
    {
        // Also called from Awake, where tmp may still be missing.
        if (tmp == null) return;

        var rt = tmp.rectTransform;
        rt.localScale = _baseScale * startScale;

        Color c = tmp.color;
        c.a = 0f;
        tmp.color = c;

        // Clears the text as well as the alpha, so the gap between languages shows nothing. The
        // next ShowText supplies the new line.
        tmp.text = string.Empty;
    }
}
