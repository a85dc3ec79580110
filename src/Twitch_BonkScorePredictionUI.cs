/*
 * Drives an on-screen over/under score prediction panel from static events raised by
 * Twitch_BonkScoreOverUnderPrediction, plus scene enter/exit events from GameSingleton and
 * MarbleSingleton. A prediction start caches the last-round and target scores, zeroes the three
 * sliders, writes the info line and shows contentRoot. Progress and percent events then move the
 * sliders, and resolution or hide clears the active flag and hides the panel. Scene events
 * separately toggle gameSceneOnlyParent and, on entering a game scene, rebuild the info line from
 * the cached scores once the text component is ready. GuardVisibility reconciles contentRoot with
 * Twitch mode and the active-prediction flag on enable and after a marble scene ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Febucci.UI;
using Febucci.UI.Core;
using Febucci.UI.Effects;
using Febucci.UI.Examples;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Twitch_BonkScorePredictionUI : MonoBehaviour
{
    [Header("Content Root")]
    [Tooltip("All visual children live under this object; we toggle this active/inactive to show/hide while the component stays enabled to receive events.")]
    public GameObject contentRoot;

    [Header("Assign (Under on Left, Over on Right)")]
    public WelvezoSlider underPercent;
    public WelvezoSlider overPercent;

    [Header("Progress to Target (0..1)")]
    public WelvezoSlider progress;

    [Header("Info Line (TextAnimator)")]
    public TextAnimator_TMP infoTextAnimator;

    public LocalizedString lastRoundScoreLoc;
    public LocalizedString targetScoreLoc;
    
    
    [Header("Celebrate Target Hit")]
    public PooledObjectData targetHitVFX;
    public Transform targetHitVFXLocation;
    
    public SFXInfo overSFX;
    public SFXInfo underSFX;
    public SFXInfo startedSFX;
    public MMF_Player targetHitFeel;
    /// <summary>
    /// True from a prediction start until it is resolved or hidden; GuardVisibility and
    /// HandleGameSceneEntered read it to decide whether the panel and the cached info line still
    /// apply.
    /// </summary>
    private bool _hasActivePrediction; // cached snapshot state

    [Header("Visibility Guard")]
    [Tooltip("If true, this UI will auto-hide its contentRoot when Twitch mode is OFF and there is no active prediction.")]
    public bool autoHideWhenInactive = true;

    [Header("Boss/Deferred UI")]
    [SerializeField] private LocalizedString predictionDeferredLoc;
    [SerializeField] private GameObject gameSceneOnlyParent;
    [SerializeField] private Color deferredColor = Color.red;
    /// <summary>
    /// Set by the game-scene entered/exited handlers; while it is false, round-state changes keep
    /// gameSceneOnlyParent hidden.
    /// </summary>
    private bool isInGameScene;

    /// <summary>
    /// Cached at prediction start so the info line can be rebuilt when a game scene is entered
    /// mid-prediction.
    /// </summary>
    double _lastRoundScore;
    double _currentTargetScore;
    /// <summary>
    /// Divisor for progress normalization, floored at 1 so a zero target never divides by zero; for
    /// example, a target of 0 becomes 1.
    /// </summary>
    private double _target = 1.0;

    void Awake()
    {
        // Falls back to this GameObject so SetContentVisible always has something to toggle, then
        // starts hidden until a prediction begins.
        if (contentRoot == null) contentRoot = gameObject;
        SetContentVisible(false);
        if (gameSceneOnlyParent != null) gameSceneOnlyParent.SetActive(false);
    }

    void OnEnable()
    {
        // Each handler added here is removed in OnDisable, so the panel receives prediction and
        // scene events only while enabled.
        Twitch_BonkScoreOverUnderPrediction.OnPredictionStarted += HandlePredictionStarted;
        Twitch_BonkScoreOverUnderPrediction.OnProgressUpdated += HandleProgressUpdated;
        Twitch_BonkScoreOverUnderPrediction.OnTargetReachedEarly += HandleTargetReachedEarly;
        Twitch_BonkScoreOverUnderPrediction.OnPredictionResolved += HandlePredictionResolved;
        Twitch_BonkScoreOverUnderPrediction.OnPredictionHidden += HandlePredictionHidden;
        Twitch_BonkScoreOverUnderPrediction.OnPredictionRoundStateChanged += HandlePredictionRoundStateChanged;
        Twitch_BonkScoreOverUnderPrediction.OnOutcomePercentsUpdated += HandleOutcomePercentsUpdated;
        
        GameSingleton.GameSceneEnteredEvent += HandleGameSceneEntered;
        GameSingleton.GameSceneExitedEvent += HandleGameSceneExited;
        
        MarbleSingleton.MarbleSceneEntered += OnMarbleSceneEntered;
        MarbleSingleton.MarbleSceneExited += OnMarbleSceneExited;

        // Syncs visibility with the current Twitch mode and prediction flag, because events raised
        // while disabled were missed.
        GuardVisibility();
    }

    void OnDisable()
    {
        Twitch_BonkScoreOverUnderPrediction.OnPredictionStarted -= HandlePredictionStarted;
        Twitch_BonkScoreOverUnderPrediction.OnProgressUpdated -= HandleProgressUpdated;
        Twitch_BonkScoreOverUnderPrediction.OnTargetReachedEarly -= HandleTargetReachedEarly;
        Twitch_BonkScoreOverUnderPrediction.OnPredictionResolved -= HandlePredictionResolved;
        Twitch_BonkScoreOverUnderPrediction.OnPredictionHidden -= HandlePredictionHidden;
        Twitch_BonkScoreOverUnderPrediction.OnPredictionRoundStateChanged -= HandlePredictionRoundStateChanged;
        Twitch_BonkScoreOverUnderPrediction.OnOutcomePercentsUpdated -= HandleOutcomePercentsUpdated;
        
        GameSingleton.GameSceneEnteredEvent -= HandleGameSceneEntered;
        GameSingleton.GameSceneExitedEvent -= HandleGameSceneExited;
        
        MarbleSingleton.MarbleSceneEntered -= OnMarbleSceneEntered;
        MarbleSingleton.MarbleSceneExited -= OnMarbleSceneExited;
    }

    void HandlePredictionStarted(string startText, double lastRoundScore, double targetScore)
    {
        _lastRoundScore = lastRoundScore;
        _currentTargetScore = targetScore;
        _target = Math.Max(targetScore, 1.0);
        _hasActivePrediction = true;
        
        // All three sliders restart from zero for the new round through SetValueSilently, while
        // the progress and percent handlers use UpdateValue.
        if (progress != null) progress.SetValueSilently(0f);
        if (underPercent != null) underPercent.SetValueSilently(0f);
        if (overPercent != null) overPercent.SetValueSilently(0f);
        
        if (infoTextAnimator != null)
        {
            string lastScorePart = lastRoundScoreLoc.GetLocalizedString(); // "Last"
            string targetScorePart = targetScoreLoc.GetLocalizedString(); // "Target"
            string lastScoreFormatted = Helpers.FormatWithSuffix(lastRoundScore);
            string targetScoreFormatted = Helpers.FormatWithSuffix(targetScore);

            // Produces "<last label>: <formatted last score> / <target label>: <formatted target
            // score>"; HandleGameSceneEntered rebuilds the same string from the cached fields.
            infoTextAnimator.SetText(lastScorePart + ": " + lastScoreFormatted + " / " + targetScorePart + ": " + targetScoreFormatted);
        }
        
        // Shown explicitly first; the guard that follows cannot hide it, because the active flag
        // is already true.
        SetContentVisible(true);
        GuardVisibility();
        
        startedSFX.Play(Vector3.zero);
    }

    void HandleOutcomePercentsUpdated(float under01, float over01)
    {
        if (underPercent != null) underPercent.UpdateValue(under01);
        if (overPercent != null) overPercent.UpdateValue(over01);
    }

    void HandlePredictionRoundStateChanged(bool isPredictionRound)
    {
        
        // Outside a game scene or during a boss fight, the parent is forced hidden whatever
        // isPredictionRound says; otherwise it simply mirrors isPredictionRound.
        if (!isInGameScene ||
            Singleton.Instance.bossFightManager.isBossFight)
        {
            if (gameSceneOnlyParent != null) gameSceneOnlyParent.SetActive(false);
            return;
        }
        if (gameSceneOnlyParent != null) gameSceneOnlyParent.SetActive(isPredictionRound);
        
        
    }

    void HandleProgressUpdated(double current, double target)
    {
        _target = Math.Max(target, 1.0);
        // Example: current 750 with target 1000 gives 0.75; a target of 0 is floored to 1, so
        // current 5 gives 5, which Clamp01 caps at 1 so the bar stays full after overshooting.
        float normalized = Mathf.Clamp01((float)(current / _target));
        if (progress != null) progress.UpdateValue(normalized);
    }
    
    void HandleTargetReachedEarly(double finalScore, double targetScore)
    {
        // Celebrates reaching the target before resolution with the feedback player, a pooled VFX
        // at the anchor when both are assigned, and the same sound an over win plays.
        targetHitFeel?.PlayFeedbacks();
        
        if (targetHitVFX != null && targetHitVFXLocation != null)
        {
            targetHitVFX.Spawn(targetHitVFXLocation.position, default(Quaternion));
        }
        
        overSFX?.Play(Vector3.zero);
    }
    void HandlePredictionResolved(string winnerText, bool overWins, double finalScore, double targetScore)
    {
        // Clears the flag first, so a later GuardVisibility cannot re-show a resolved panel; the
        // sound then reflects the winning side.
        _hasActivePrediction = false;
        SetContentVisible(false);

        if (overWins)
        {
            overSFX.Play(Vector3.zero);
        }
        else
        {
            underSFX.Play(Vector3.zero);
        }
    }
    void HandlePredictionHidden()
    {
        // Same teardown as resolution, but with no sound.
        _hasActivePrediction = false;
        SetContentVisible(false);
    }
    
    void HandleGameSceneEntered()
    {
        isInGameScene = true;

        // Null-guarded, so a missing manager counts as no boss fight.
        bool isBoss = Singleton.Instance?.bossFightManager != null
                      && Singleton.Instance.bossFightManager.isBossFight;

        // Show UI parent only if NOT a boss fight
        if (gameSceneOnlyParent != null)
            gameSceneOnlyParent.SetActive(!isBoss);

        // Boss fight: show red "deferred" info text
        if (isBoss)
        {
            // Falls back to a fixed English line when no localized entry is set; the text is then
            // prefixed with a red rich-text tag.
            string deferred = predictionDeferredLoc.IsEmpty ? "Predictions resume on the next non-boss stage." : predictionDeferredLoc.GetLocalizedString();

            if (infoTextAnimator != null)
                StartCoroutine(InitInfoText_Co("<color=red>" + deferred));

            return;
        }

        // Normal non-boss stage init
        if (_hasActivePrediction)
        {
            string lastScorePart = lastRoundScoreLoc.GetLocalizedString();
            string targetScorePart = targetScoreLoc.GetLocalizedString();
            string lastScoreFormatted = Helpers.FormatWithSuffix(_lastRoundScore);
            string targetScoreFormatted = Helpers.FormatWithSuffix(_currentTargetScore);

            string initText = lastScorePart + ": " + lastScoreFormatted + " / " + targetScorePart + ": " + targetScoreFormatted;
            StartCoroutine(InitInfoText_Co(initText));
        }
        else
        {
            StartCoroutine(InitInfoText_Co(""));
        }
    }

    /// <summary>
    /// Defers SetText until the animator and its TMP component exist, a UGUI text has a canvas
    /// (other TMP text skips that check), and the animator's object is active in hierarchy.
    /// WaitUntil re-checks this each frame, and the coroutine ends if this GameObject is
    /// deactivated.
    /// </summary>
    IEnumerator InitInfoText_Co(string initText)
    {
        yield return new WaitUntil(() =>
        {
            if (infoTextAnimator != null && infoTextAnimator.TMProComponent != null)
                if (!(infoTextAnimator.TMProComponent is TextMeshProUGUI) || ((TextMeshProUGUI)infoTextAnimator.TMProComponent).canvas != null)
                    return infoTextAnimator.gameObject.activeInHierarchy;
            
            return false;
        });

        infoTextAnimator.SetText(initText);
    }
    
    void HandleGameSceneExited()
    {
        isInGameScene = false;
        if (gameSceneOnlyParent != null) gameSceneOnlyParent.SetActive(false);
    }

    void LateUpdate()
    {
    }

    /// <summary>
    /// Hides contentRoot if Twitch mode is OFF and no prediction is active.
    /// Shows it again if Twitch mode is ON and a prediction is active.
    /// </summary>
    void GuardVisibility()
    {
        if (!autoHideWhenInactive) return;

        bool twitchOn = false;
        var S = Singleton.Instance;
        if (S != null && S.twitchModeManager != null)
            twitchOn = S.twitchModeManager.IsEnabled;

        // If neither condition holds, hide the whole UI.
        if (!twitchOn && !_hasActivePrediction)
        {
            if (contentRoot.activeSelf) SetContentVisible(false);
            return;
        }
        
        // Only the fully-on case re-shows the panel. The two mixed cases fall through and leave
        // contentRoot as it is, so a prediction started with Twitch mode off stays visible.
        if (twitchOn && _hasActivePrediction)
        {
            if (!contentRoot.activeSelf) SetContentVisible(true);
            return;
        }
    }

    public void SetContentVisible(bool visible)
    {
        if (contentRoot != null)
            contentRoot.SetActive(visible);
    }

    void OnMarbleSceneEntered()
    {
        // Hides the panel without touching the prediction flag, so the guard in
        // OnMarbleSceneExited can restore it when Twitch mode is on.
        SetContentVisible(false);
    }

    void OnMarbleSceneExited()
    {
        GuardVisibility();
    }
}
