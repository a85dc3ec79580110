/*
 * Shows achievement toasts one at a time. Unlock events from the achievement manager and the
 * public ShowAchievement overloads normalize their fields and push them onto a queue. A single
 * drain coroutine then takes each entry in turn: it fills the icon and typewriter texts, plays a
 * sound, slides the panel from the hidden to the shown position, animates the completion bar,
 * waits, and slides back out. The _isShowing flag is the shared state that stops a second drain
 * coroutine from starting while one runs. Enqueue and OnEnable start a drain only when the flag is
 * false. All timing uses unscaled delta time, so toasts keep moving while the game's time scale is
 * zero.
 */
using System.Collections;
using Febucci.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UI controller for achievement toast-style notifications.
///
/// - Queues multiple unlocks.
/// - Slides the panel in/out over `slideDuration`.
/// - Displays icon, title, description with a typewriter.
/// - Fills a slider + shows a text progress bar with achievement completion %.
/// </summary>
public class AchievementUnlockedUI : MonoBehaviour
{
    [Header("Panel + Layout")]
    [Tooltip("Parent GameObject of the toast panel (should have a RectTransform).")]
    public GameObject achievementPanelParent;

    /// <summary>
    /// Both positions are written to the panel's RectTransform anchoredPosition, and SlideRoutine
    /// interpolates between them in each direction.
    /// </summary>
    [Tooltip("Anchored position when hidden (usually off-screen above).")]
    public Vector2 hiddenAnchoredPos = new Vector2(0f, 300f);

    [Tooltip("Anchored position when fully visible.")]
    public Vector2 shownAnchoredPos = new Vector2(0f, 0f);

    /// <summary>
    /// A value of zero or less makes SlideRoutine snap the panel straight to its end position.
    /// </summary>
    [Tooltip("Time to slide in/out in seconds.")]
    public float slideDuration = 0.25f;

    /// <summary>
    /// Counted with unscaled time, so pausing the game does not lengthen the toast. A value of zero
    /// or less skips the wait entirely.
    /// </summary>
    [Tooltip("How long the panel stays fully visible, in seconds.")]
    public float displayDuration = 3.0f;

    [Header("Content")]
    public Image achievementIcon;

    [Tooltip("Typewriter for the achievement title.")]
    public TypewriterByCharacter titleTypewriter;

    [Tooltip("Typewriter for the achievement description.")]
    public TypewriterByCharacter descriptionTypewriter;

    [Header("Progress")]
    [Tooltip("Slider that shows overall achievement completion (0-1).")]
    public Slider achievementProgressSlider;

    [Tooltip("Text shown on top of the slider (e.g., \"12 / 30 (40%)\").")]
    public TextMeshProUGUI achievementProgressText;

    /// <summary>
    /// AnimateProgressRoutine clamps this to at least 0.01 seconds. It runs alongside the visible
    /// wait rather than being awaited, so a value longer than displayDuration keeps the bar moving
    /// during the slide out.
    /// </summary>
    [Tooltip("Time to animate the progress bar from 0 to the current value.")]
    public float progressAnimationDuration = 0.5f;

    [Header("Audio")]
    public SFXInfo achievementSFX;

    // Simple queue to handle multiple rapid unlocks without overlapping.
    [System.Serializable]
    private struct QueuedAchievement
    {
        public Sprite icon;
        public string title;
        public string description;

        /// <summary>
        /// Enqueue guarantees the range: it clamps this to 0-1 and clamps both counts to zero or
        /// more.
        /// </summary>
        public float unlockedPct;       // 0-1
        public int unlockedCount;
        public int lockedCount;
    }

    /// <summary>
    /// First in, first out, so toasts appear in call order. Entries stay here across disable and
    /// enable, and OnEnable resumes draining them.
    /// </summary>
    private readonly System.Collections.Generic.Queue<QueuedAchievement> _queue =
        new System.Collections.Generic.Queue<QueuedAchievement>();

    private RectTransform _panelRect;
    /// <summary>
    /// Set when the drain coroutine starts and cleared when the queue runs empty, or in OnDisable
    /// when deactivation stops the coroutine.
    /// </summary>
    private bool _isShowing;

    #region Singleton (simple)

    public static AchievementUnlockedUI Instance { get; private set; }

    private void Awake()
    {
        // The first registered instance keeps the static reference, and any later copy destroys
        // its whole GameObject.
        if (Instance != null && Instance != this)
        {
            Debug.LogWarning("[AchievementUnlockedUI] Multiple instances found; keeping the first and destroying this one.");
            Destroy(gameObject);
            return;
        }

        Instance = this;

        if (achievementPanelParent != null)
        {
            // Cached once here. OnEnable, InitializeHiddenPanelState and the drain loop fetch it
            // again only while it is still null.
            _panelRect = achievementPanelParent.GetComponent<RectTransform>();
        }
    }

    #endregion

    private void OnEnable()
    {
        // Subscribing per enable means unlocks raised while this component is disabled are never
        // queued.
        SteamAchievementManager.AchievementUnlockedEvent += OnAchievementUnlocked;

        if (achievementPanelParent != null && _panelRect == null)
        {
            _panelRect = achievementPanelParent.GetComponent<RectTransform>();
        }

        // Entries left queued when the component was disabled are drained again.
        if (!_isShowing && _queue.Count > 0)
        {
            StartCoroutine(ProcessQueueRoutine());
        }
    }

    private void OnDisable()
    {
        SteamAchievementManager.AchievementUnlockedEvent -= OnAchievementUnlocked;

        // Deactivating the object stops the drain coroutine, so the flag is cleared to let a later
        // Enqueue start one. A disabled component's coroutine runs on and clears it itself.
        if (!gameObject.activeInHierarchy)
            _isShowing = false;
    }

    private void Start()
    {
        // Puts the panel at the hidden position and deactivates it, so the first toast starts
        // off-screen.
        InitializeHiddenPanelState();
        ResetProgressUI();
    }

    private void InitializeHiddenPanelState()
    {
        if (achievementPanelParent != null)
        {
            if (_panelRect == null)
            {
                _panelRect = achievementPanelParent.GetComponent<RectTransform>();
            }
            if (_panelRect != null)
            {
                _panelRect.anchoredPosition = hiddenAnchoredPos;
            }
            achievementPanelParent.SetActive(false);
        }

        ResetProgressUI();
    }

    /// <summary>
    /// Called when SteamAchievementManager unlocks an achievement.
    /// </summary>
    private void OnAchievementUnlocked(SteamAchievementManager.AchievementUnlockedParams p)
    {
        // Unlocks without achievement info are dropped silently.
        if (p == null || p.achievementInfo == null) return;

        var info = p.achievementInfo;

        Sprite icon = info.achievementIcon;
        string title = info.GetResolvedTitle();
        string desc  = info.GetResolvedDescription();

        // Blank Common achievements
        if (string.Equals(title, "Common", System.StringComparison.OrdinalIgnoreCase))
        {
            title = string.Empty;
        }
        if (string.Equals(desc, "Common", System.StringComparison.OrdinalIgnoreCase))
        {
            desc = string.Empty;
        }

        // Clamped here and again in Enqueue. For example, a reported 1.2 becomes 1 and the bar
        // fills completely.
        float unlockedPct = Mathf.Clamp01(p.achievementsUnlockedPercentage);
        int unlockedCount = p.achievementsUnlocked;
        int lockedCount   = p.achievementsLocked;

        Enqueue(icon, title, desc, unlockedPct, unlockedCount, lockedCount);
    }

    /// <summary>
    /// Direct call: show an achievement toast with fields from SteamAchievementInfo.
    /// </summary>
    public void ShowAchievement(SteamAchievementManager.SteamAchievementInfo info)
    {
        if (info == null) return;

        Sprite icon = info.achievementIcon;
        string title = info.GetResolvedTitle();
        string desc  = info.GetResolvedDescription();

        // Blank Common achievements
        if (string.Equals(title, "Common", System.StringComparison.OrdinalIgnoreCase))
        {
            title = string.Empty;
        }
        if (string.Equals(desc, "Common", System.StringComparison.OrdinalIgnoreCase))
        {
            desc = string.Empty;
        }

        // Direct calls carry no totals, so total is 0 in UpdateProgressText. The bar stays at its
        // minimum and the text reads "0%".
        Enqueue(icon, title, desc, 0f, 0, 0);
    }

    /// <summary>
    /// Direct call: show a basic achievement toast with custom icon/title/description.
    /// Progress bar stays at 0 and text may be empty.
    /// </summary>
    public void ShowAchievement(Sprite icon, string title, string description)
    {
        // Null strings become empty here; Enqueue repeats the same guard for callers that reach it
        // directly.
        Enqueue(icon, title ?? string.Empty, description ?? string.Empty, 0f, 0, 0);
    }

    private void Enqueue(
        Sprite icon,
        string title,
        string description,
        float unlockedPct,
        int unlockedCount,
        int lockedCount)
    {
        _queue.Enqueue(new QueuedAchievement
        {
            icon = icon,
            title = title ?? string.Empty,
            description = description ?? string.Empty,
            unlockedPct = Mathf.Clamp01(unlockedPct),
            unlockedCount = Mathf.Max(0, unlockedCount),
            lockedCount = Mathf.Max(0, lockedCount)
        });

        // Checked after adding the entry, so an unlock arriving mid-toast simply waits for the
        // running drain loop to reach it.
        if (!_isShowing)
        {
            StartCoroutine(ProcessQueueRoutine());
        }
    }

    private IEnumerator ProcessQueueRoutine()
    {
        _isShowing = true;

        while (_queue.Count > 0)
        {
            // The entry is taken before the panel null check, so when the panel is missing this
            // entry is discarded.
            QueuedAchievement entry = _queue.Dequeue();

            if (achievementPanelParent == null)
                yield break;

            if (_panelRect == null)
            {
                _panelRect = achievementPanelParent.GetComponent<RectTransform>();
            }

            // Ensure panel is active
            achievementPanelParent.SetActive(true);

            // Start off-screen
            if (_panelRect != null)
            {
                _panelRect.anchoredPosition = hiddenAnchoredPos;
            }

            // Set content
            if (achievementIcon != null)
            {
                achievementIcon.sprite = entry.icon;
                // Hiding the Image when there is no sprite stops Unity drawing it as a plain solid
                // rectangle.
                achievementIcon.enabled = entry.icon != null;
            }

            if (titleTypewriter != null)
            {
                titleTypewriter.ShowText(entry.title);
            }

            if (descriptionTypewriter != null)
            {
                descriptionTypewriter.ShowText(entry.description);
            }

            // Reset progress visuals before animation
            ResetProgressUI();

            // Sound at unlock
            if (achievementSFX != null)
            {
                try
                {
                    // Played at the world origin. The exception is caught and logged so a failing
                    // sound cannot abort the coroutine mid-toast.
                    achievementSFX.Play(default(Vector3));
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }

            // Slide in
            if (_panelRect != null)
            {
                // Yielding the nested coroutine waits until the slide completes before the
                // progress animation starts.
                yield return StartCoroutine(SlideRoutine(hiddenAnchoredPos, shownAnchoredPos, slideDuration));
            }
            else
            {
                // Without a RectTransform there is nothing to slide, so only one frame passes
                // before the progress and wait steps.
                yield return null;
            }

            // Progress animation after panel is in
            if (achievementProgressSlider != null || achievementProgressText != null)
            {
                // Started without yielding, so the bar fills while the toast is on screen instead
                // of delaying the display countdown.
                StartCoroutine(AnimateProgressRoutine(entry));
            }

            // Stay visible
            float tVisible = displayDuration;
            // The remaining time can go below zero on the last frame, which only ends the loop.
            while (tVisible > 0f)
            {
                tVisible -= Time.unscaledDeltaTime;
                yield return null;
            }

            // Slide out
            if (_panelRect != null)
            {
                yield return StartCoroutine(SlideRoutine(shownAnchoredPos, hiddenAnchoredPos, slideDuration));
            }

            // Deactivate after hiding
            achievementPanelParent.SetActive(false);
        }

        _isShowing = false;
    }

    /// <summary>
    /// Interpolates linearly with a clamped factor, then writes the exact end point after the loop.
    /// For example, with a duration of 0.25 and frames of 0.1 seconds, k goes 0.4, 0.8, 1.0.
    /// </summary>
    private IEnumerator SlideRoutine(Vector2 from, Vector2 to, float duration)
    {
        if (_panelRect == null)
            yield break;

        if (duration <= 0f)
        {
            _panelRect.anchoredPosition = to;
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime; // Unaffected by Time.timeScale
            float k = Mathf.Clamp01(elapsed / duration);

            _panelRect.anchoredPosition = Vector2.Lerp(from, to, k);
            yield return null;
        }

        _panelRect.anchoredPosition = to;
    }

    private IEnumerator AnimateProgressRoutine(QueuedAchievement entry)
    {
        if (achievementProgressSlider == null && achievementProgressText == null)
            yield break;

        // The lower bound keeps elapsed / duration from dividing by zero.
        float duration = Mathf.Max(0.01f, progressAnimationDuration);
        float elapsed = 0f;

        float startValueNorm = 0f;
        float targetValueNorm = entry.unlockedPct;

        // The normalized progress is mapped onto the slider's own range. For example, with min 0,
        // max 10 and unlockedPct 0.4, the final value is 4. Without a slider, the 0-1 defaults
        // feed only the text.
        float sliderMin = achievementProgressSlider != null ? achievementProgressSlider.minValue : 0f;
        float sliderMax = achievementProgressSlider != null ? achievementProgressSlider.maxValue : 1f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float k = Mathf.Clamp01(elapsed / duration);

            float norm = Mathf.Lerp(startValueNorm, targetValueNorm, k);
            float sliderValue = Mathf.Lerp(sliderMin, sliderMax, norm);

            if (achievementProgressSlider != null)
            {
                achievementProgressSlider.value = sliderValue;
            }

            UpdateProgressText(norm, entry.unlockedCount, entry.lockedCount);

            yield return null;
        }

        // Ensure exact final value
        float finalNorm = targetValueNorm;
        // Written after the loop so the last frame's overshoot clamp or an early exit still leaves
        // exactly the target value shown.
        float finalSliderValue = Mathf.Lerp(sliderMin, sliderMax, finalNorm);
        if (achievementProgressSlider != null)
        {
            achievementProgressSlider.value = finalSliderValue;
        }
        UpdateProgressText(finalNorm, entry.unlockedCount, entry.lockedCount);
    }

    private void ResetProgressUI()
    {
        if (achievementProgressSlider != null)
        {
            // Resetting to minValue rather than 0 matches the range mapping used in
            // AnimateProgressRoutine.
            achievementProgressSlider.value = achievementProgressSlider.minValue;
        }

        if (achievementProgressText != null)
        {
            achievementProgressText.text = string.Empty;
        }
    }

    /// <summary>
    /// Formats the progress text as:
    ///  - "unlocked / total (percent%)" when total > 0
    ///  - "percent%" when total == 0
    /// </summary>
    private void UpdateProgressText(float normalized, int unlocked, int locked)
    {
        if (achievementProgressText == null)
            return;

        // The counts stay fixed while the percentage ramps. For example, 12 unlocked and 18 locked
        // with a normalized value of 0.4 gives "12 / 30 (40%)".
        int total = unlocked + locked;
        int percentInt = Mathf.RoundToInt(normalized * 100f);

        if (total > 0)
        {
            achievementProgressText.text = $"{unlocked} / {total} ({percentInt}%)";
        }
        else
        {
            achievementProgressText.text = $"{percentInt}%";
        }
    }
}
