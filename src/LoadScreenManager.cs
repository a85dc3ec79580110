using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// Manages displaying and hiding a simple loading screen with fade transitions.
/// Can optionally be fed an AsyncOperation so it shows real progress.
///
/// Key behavior:
/// - We never pop in instantly; we always run a fade-in.
/// - The slider is delayed; if loading finishes before the delay ends,
///   we skip showing the slider entirely.
/// - The slider moves towards the tracked progress value over time.
/// - After load: black fade-out, then the slider is hidden.
///
/// Scene helper:
/// - UnloadAndLoadSceneAsyncWithFade(scene) is a coroutine you can use
///   for smooth reset loading.
/// </summary>
public class LoadScreenManager : MonoBehaviour
{
    [Header("UI")]
    [Tooltip("CanvasGroup for the full-screen load overlay (e.g. black screen).")]
    public CanvasGroup loadScreenCanvasGroup;

    [Tooltip("Slider used to show loading progress.")]
    public Slider loadSlider;

    [Tooltip("Optional separate CanvasGroup for the slider. If null, we will just toggle the slider GameObject.")]
    public CanvasGroup sliderCanvasGroup;

    [Header("Timings")]
    [Tooltip("Fade-in time for the black screen.")]
    public float fadeInDuration = 0.25f;

    [Tooltip("Fade-out time for the black screen once loading is done.")]
    public float fadeOutDuration = 0.25f;

    [Tooltip("Delay before we start to fade in the slider. If load completes before this, the slider never shows.")]
    public float sliderDelay = 0.5f;

    [Tooltip("How quickly the slider fades in once its delay has passed.")]
    public float sliderFadeDuration = 0.2f;

    [Tooltip("Speed for fake (indeterminate) progress when no AsyncOperation is provided.")]
    public float fakeProgressSpeed = 0.5f;

    // ---------------------------------------------------------------
    // Internals
    // ---------------------------------------------------------------
    Coroutine _currentRoutine;
    /// <summary>
    /// Null means manual mode: the slider ping-pongs, and the overlay stays up until
    /// NotifyLoadComplete() is called.
    /// </summary>
    AsyncOperation _trackedOperation;
    /// <summary>
    /// Reset at the start of every DisplayRoutine, so only a request made after the screen starts
    /// showing ends the wait.
    /// </summary>
    bool _loadCompleteRequested;
    bool _isShowing;
    bool _isFullyOpaque;

    /// <summary>True when the screen is showing and has fully faded in.</summary>
    public bool IsFullyOpaque => _isShowing && _isFullyOpaque;

    /// <summary>True while the overlay is up at all (fading in, visible, or fading out).</summary>
    public bool IsShowing => _isShowing;

    // ---------------------------------------------------------------
    // Public API
    // ---------------------------------------------------------------

    /// <summary>
    /// Show the load screen and wait for an external AsyncOperation to finish.
    /// </summary>
    public void DisplayLoadScreen(AsyncOperation op)
    {
        _trackedOperation = op;
        StartDisplayRoutine();
    }

    /// <summary>
    /// Show the load screen with no tracked operation.
    /// You are responsible for calling NotifyLoadComplete() when ready.
    /// </summary>
    public void DisplayLoadScreen()
    {
        _trackedOperation = null;
        StartDisplayRoutine();
    }

    /// <summary>
    /// Tell the manager that loading is finished and it may run the outro.
    /// </summary>
    public void NotifyLoadComplete()
    {
        // Calls while the overlay is down are dropped. StartCoroutine runs DisplayRoutine up to
        // its first yield, so _isShowing is already true once DisplayLoadScreen returns and an
        // immediate notify is kept.
        if (!_isShowing)
            return;

        _loadCompleteRequested = true;
    }

    /// <summary>
    /// Immediately hides the overlay and slider, cancels any running display routine.
    /// Useful for respawn so the UI is always clean.
    /// Safe to call even if the screen is not showing.
    /// </summary>
    public void HideImmediate()
    {
        if (_currentRoutine != null)
        {
            // Stop our own sequence coroutine if we're mid-fade.
            StopCoroutine(_currentRoutine);
            _currentRoutine = null;
        }

        _isShowing = false;
        _isFullyOpaque = false;
        _loadCompleteRequested = false;
        _trackedOperation = null;

        if (loadScreenCanvasGroup != null)
        {
            loadScreenCanvasGroup.alpha = 0f;
            loadScreenCanvasGroup.blocksRaycasts = false;
            loadScreenCanvasGroup.interactable = false;
            loadScreenCanvasGroup.gameObject.SetActive(false);
        }

        if (sliderCanvasGroup != null)
        {
            sliderCanvasGroup.alpha = 0f;
            sliderCanvasGroup.gameObject.SetActive(false);
        }

        if (loadSlider != null)
            loadSlider.gameObject.SetActive(false);
    }

    // ---------------------------------------------------------------
    // Core display routine
    // ---------------------------------------------------------------

    void StartDisplayRoutine()
    {
        // With no overlay nothing starts and _isShowing stays false, so a later
        // NotifyLoadComplete() is ignored.
        if (loadScreenCanvasGroup == null)
        {
            Debug.LogWarning("[LoadScreenManager] No loadScreenCanvasGroup assigned.");
            return;
        }

        // A new call replaces the running sequence, and the new one starts again from alpha 0,
        // even over an overlay that was already opaque.
        if (_currentRoutine != null)
            StopCoroutine(_currentRoutine);

        _currentRoutine = StartCoroutine(DisplayRoutine());
    }

    IEnumerator DisplayRoutine()
    {
        _isShowing = true;
        _isFullyOpaque = false;
        _loadCompleteRequested = false;

        // Background: start hidden and fully transparent.
        loadScreenCanvasGroup.gameObject.SetActive(true);
        // Input is blocked from the first frame, even while the overlay is still transparent.
        loadScreenCanvasGroup.blocksRaycasts = true;
        loadScreenCanvasGroup.interactable = false;
        loadScreenCanvasGroup.alpha = 0f;

        // Slider: start hidden; decide later if we show it at all.
        if (loadSlider != null)
        {
            loadSlider.value = 0f;
            loadSlider.gameObject.SetActive(false);
        }

        if (sliderCanvasGroup != null)
        {
            sliderCanvasGroup.alpha = 0f;
            sliderCanvasGroup.gameObject.SetActive(false);
        }

        // ---------------------------------------------------------------
        // 1) FADE IN BLACK SCREEN
        // ---------------------------------------------------------------
        float t = 0f;
        // Unscaled time keeps the fades running while Time.timeScale is 0. A zero or negative
        // duration skips the loop, and the snap below makes the overlay opaque at once.
        while (t < fadeInDuration)
        {
            t += Time.unscaledDeltaTime;
            float a = fadeInDuration > 0f ? Mathf.Clamp01(t / fadeInDuration) : 1f;
            loadScreenCanvasGroup.alpha = a;
            yield return null;
        }

        loadScreenCanvasGroup.alpha = 1f;
        // UnloadAndLoadSceneAsyncWithFade waits on this flag before unloading, so the unload
        // happens behind full black.
        _isFullyOpaque = true;

        // ---------------------------------------------------------------
        // 2) WAIT FOR sliderDelay or LOAD COMPLETE
        //    If load finishes first, we skip the slider entirely.
        // ---------------------------------------------------------------
        bool sliderVisible = false;
        float elapsedAfterFadeIn = 0f;

        // The fade-in always finishes before this check. A load that completes during the fade-in
        // skips the slider entirely.
        while (!_loadCompleteRequested && (_trackedOperation == null || !_trackedOperation.isDone))
        {
            elapsedAfterFadeIn += Time.unscaledDeltaTime;

            // Decide whether to start showing the slider.
            if (!sliderVisible && elapsedAfterFadeIn >= sliderDelay && loadSlider != null)
            {
                sliderVisible = true;
                loadSlider.gameObject.SetActive(true);

                if (sliderCanvasGroup != null)
                {
                    sliderCanvasGroup.gameObject.SetActive(true);

                    // Fade slider in.
                    float st = 0f;
                    // A completed load cuts the slider fade short; alpha snaps to 1 and the
                    // fade-out follows at once.
                    while (st < sliderFadeDuration && !_loadCompleteRequested)
                    {
                        st += Time.unscaledDeltaTime;
                        float a = sliderFadeDuration > 0f
                            ? Mathf.Clamp01(st / sliderFadeDuration)
                            : 1f;

                        sliderCanvasGroup.alpha = a;
                        // Progress keeps moving during the slider fade.
                        UpdateSliderValue(true);
                        yield return null;
                    }

                    sliderCanvasGroup.alpha = 1f;
                }
            }

            // Keep updating slider if visible.
            UpdateSliderValue(sliderVisible);
            yield return null;
        }

        // ---------------------------------------------------------------
        // 3) FADE OUT BLACK SCREEN / HIDE SLIDER
        // ---------------------------------------------------------------
        t = 0f;
        // This is always 1 here because of the snap after the fade-in. The Lerp still starts from
        // the current value.
        float startAlpha = loadScreenCanvasGroup.alpha;

        while (t < fadeOutDuration)
        {
            t += Time.unscaledDeltaTime;
            float a = fadeOutDuration > 0f ? Mathf.Clamp01(t / fadeOutDuration) : 1f;

            loadScreenCanvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, a);
            yield return null;
        }

        loadScreenCanvasGroup.alpha = 0f;
        loadScreenCanvasGroup.blocksRaycasts = false;
        loadScreenCanvasGroup.interactable = false;
        loadScreenCanvasGroup.gameObject.SetActive(false);

        // Safety: ensure slider is definitely gone.
        if (sliderCanvasGroup != null)
        {
            sliderCanvasGroup.alpha = 0f;
            sliderCanvasGroup.gameObject.SetActive(false);
        }

        if (loadSlider != null)
            loadSlider.gameObject.SetActive(false);

        // Cleared only after the fade-out, so IsShowing stays true the whole time the overlay is
        // visible.
        _isShowing = false;
        _isFullyOpaque = false;
        _currentRoutine = null;
        _trackedOperation = null;
    }

    /// <summary>
    /// Updates the slider's value based on either the AsyncOperation (if provided)
    /// or a fake looping animation when loading manually.
    /// </summary>
    void UpdateSliderValue(bool sliderVisible)
    {
        if (!sliderVisible || loadSlider == null)
            return;

        if (_trackedOperation != null)
        {
            // Unity usually tops out at 0.9 while scenes activate.
            float target = Mathf.Clamp01(_trackedOperation.progress / 0.9f);

            // Move towards the real progress value over time.
            loadSlider.value = Mathf.MoveTowards(
                loadSlider.value,
                target,
                Time.unscaledDeltaTime
            );
        }
        else
        {
            // Manual mode: ping-pong anim so you see movement.
            loadSlider.value = Mathf.PingPong(
                Time.unscaledTime * fakeProgressSpeed,
                1f
            );
        }
    }

    // ---------------------------------------------------------------
    // Scene helpers
    // ---------------------------------------------------------------

    /// <summary>
    /// Unloads the given scene and then loads another scene (defaults to the same),
    /// using the load screen overlay to hide the process.
    ///
    /// Flow:
    /// 1) Call DisplayLoadScreen()
    /// 2) Wait until the screen is FULLY opaque (IsFullyOpaque == true)
    /// 3) Start unloading the scene
    /// 4) Once unload is done, start loading the new scene
    /// 5) Track the AsyncOperation with the load screen (progress bar behavior)
    /// 6) Notify load complete -> the overlay fades out on its own
    ///
    /// Use as coroutine:
    /// yield return StartCoroutine(UnloadAndLoadSceneAsyncWithFade(GetScene(), GetScene().name));
    /// </summary>
    public IEnumerator UnloadAndLoadSceneAsyncWithFade(
        Scene sceneToUnload,
        string sceneNameToLoad = null,
        LoadSceneMode loadMode = LoadSceneMode.Additive)
    {
        // This fallback starts the unload and the load in the same frame without waiting, and
        // shows no overlay.
        if (loadScreenCanvasGroup == null)
        {
            Debug.LogWarning("[LoadScreenManager] No loadScreenCanvasGroup; doing bare unload/load.");

            // Fallback: just do the scene stuff immediately without UI.
            if (sceneToUnload.IsValid())
                SceneManager.UnloadSceneAsync(sceneToUnload);

            if (string.IsNullOrEmpty(sceneNameToLoad))
                sceneNameToLoad = sceneToUnload.name;

            SceneManager.LoadSceneAsync(sceneNameToLoad, loadMode);
            yield break;
        }

        // By default the same scene is reloaded by name.
        if (string.IsNullOrEmpty(sceneNameToLoad))
            sceneNameToLoad = sceneToUnload.name;

        // 1) Show the load screen and fade to black.
        DisplayLoadScreen(); // no external tracked op yet; we'll create one below

        // 2) Wait until the black screen is fully opaque.
        while (!IsFullyOpaque)
            yield return null;

        // 3) Unload the scene and wait for it to complete.
        if (sceneToUnload.IsValid())
        {
            // UnloadSceneAsync can return null, for example for the only loaded scene. The wait is
            // then skipped.
            AsyncOperation unloadOp = SceneManager.UnloadSceneAsync(sceneToUnload);
            if (unloadOp != null)
            {
                while (!unloadOp.isDone)
                    yield return null;
            }
        }

        // 4) Start loading the new scene.
        AsyncOperation loadOp = SceneManager.LoadSceneAsync(sceneNameToLoad, loadMode);

        // If LoadSceneAsync returns null, the outro still runs, so the overlay never stays up.
        if (loadOp != null)
        {
            // Track this so the slider can show real progress.
            _trackedOperation = loadOp;

            // Wait until the new scene fully loads.
            while (!loadOp.isDone)
                yield return null;
        }

        // 5) Tell the load screen we're done and let it fade out.
        NotifyLoadComplete();
    }

    /// <summary>
    /// Fire-and-forget wrapper around UnloadAndLoadSceneAsyncWithFade.
    /// </summary>
    public void UnloadAndLoadSceneWithFade(
        Scene sceneToUnload,
        string sceneNameToLoad = null,
        LoadSceneMode loadMode = LoadSceneMode.Additive)
    {
        // The coroutine runs on this component, so deactivating its GameObject stops it.
        StartCoroutine(UnloadAndLoadSceneAsyncWithFade(sceneToUnload, sceneNameToLoad, loadMode));
    }
}
