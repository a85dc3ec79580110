/*
 * Runs a Twitch channel prediction on whether the current round's score will reach a target, on a
 * countdown of eligible map entries. Game events drive it: run start resets the countdown, map
 * entry decides whether this round gets a prediction and starts an asynchronous Helix create,
 * score updates can resolve early on the over side, and the final round score resolves over or
 * under. The flags _predictionCreating, _predictionLive, _resolveRequested and _resolving,
 * together with the active prediction and outcome ids, tie these paths together.
 * ClearPredictionLocal resets them after a resolve, a cancel or a failed create. While a
 * prediction is live, a coroutine polls Helix for each outcome's user share, and static events
 * pass every state change to UI listeners.
 */
using System;
using System.Collections;
using System.Linq;
using Febucci.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Localization;
using Random = UnityEngine.Random;
using TwitchSDK.Interop;
using System.Collections.Generic;
using TwitchSDK;

/// <summary>
/// StartTwitchFeature and StopTwitchFeature are the feature entry points; OnEnable also subscribes
/// on its own when Twitch mode is already enabled.
/// </summary>
public class Twitch_BonkScoreOverUnderPrediction : MonoBehaviour, ITwitchFeature
{
    [Header("Settings")] [SerializeField] private LocalizedString predictionTitle;

    [Header("Outcome Labels (Localized)")] [SerializeField]
    private LocalizedString underLabelLoc;

    [SerializeField] private LocalizedString overLabelLoc;


    [Header("Notifications (Localized)")] [SerializeField]
    private LocalizedString predictionStartedLoc;

    [SerializeField] private LocalizedString underWinsLoc;

    [SerializeField] private LocalizedString overWinsLoc;

    /// <summary>
    /// Passed to CreateAutoClear as the prediction's window length in seconds; the inspector keeps
    /// it at 5 or more.
    /// </summary>
    [SerializeField] [Min(5)] private int predictionWindowSeconds = 30;

    /// <summary>
    /// Used after the run's first prediction and applied to the last non-boss final score, e.g. 80
    /// × 1.25 = 100.
    /// </summary>
    [SerializeField] private double targetMultiple = 1.25;
    /// <summary>
    /// Used for the run's first prediction and applied to the difficulty's firstRoundGoal, e.g. 50
    /// × 2.0 = 100.
    /// </summary>
    [SerializeField] private double firstTargetMultiple = 2.0;
    /// <summary>
    /// Floor for both target formulas, so a last score of 0 still gives a target of 10.
    /// </summary>
    [SerializeField] private double minTargetClamp = 10;
    /// <summary>
    /// When true, the formatted target is passed as an argument to both localized outcome labels.
    /// </summary>
    [SerializeField] private bool includeThresholdInOutcomeLabels = true;

    public LocalizedString lastRoundScoreLoc;
    public LocalizedString targetScoreLoc;


    /// <summary>
    /// The events are static, so UI code can listen without a reference to this component.
    /// </summary>
    public static event Action<string, double, double> OnPredictionStarted; // title, lastScore, target
    public static event Action<double, double> OnProgressUpdated; // currentScore, target
    public static event Action<double, double> OnTargetReachedEarly; // finalScore, target
    public static event Action<string, bool, double, double> OnPredictionResolved; // title, overWon, finalScore, target
    public static event Action OnPredictionHidden;
    public static event Action<float, float> OnOutcomePercentsUpdated;

    public static event Action<bool>
        OnPredictionRoundStateChanged; // true if this round has an active prediction, false otherwise


    /// <summary>
    /// Decremented on each eligible map entry; when it reaches zero, that round gets a prediction
    /// and the counter reloads from roundInterval.
    /// </summary>
    private int predictionCountdown = 0;
    private bool _subscribed;
    /// <summary>
    /// Stays false until the first create request of a run and picks which target formula
    /// ComputeTargetForThisRound uses.
    /// </summary>
    private bool _madePredictionThisRun = false;

    /// <summary>
    /// Updated only by non-boss final scores, so the next target follows the last non-boss round.
    /// </summary>
    private double _lastRoundFinalScore;
    private double _targetRoundScore;
    private double _currentScore;

    private string _activePredictionId;
    private string _underOutcomeId;
    private string _overOutcomeId;

    private bool _predictionLive;
    /// <summary>
    /// True from the create request until the create coroutine ends or ClearPredictionLocal runs;
    /// OnMapEntered treats it as busy.
    /// </summary>
    private bool _predictionCreating;


    private Coroutine _createWaitRoutine;

    // Cadence control
    private int roundInterval
    {
        // Read fresh on each use, falling back to 3 without a mode manager and never going below
        // 1.
        get
        {
            var tmm = Singleton.Instance?.twitchModeManager;
            return Mathf.Max(1, tmm != null ? tmm.PredictionRoundInterval : 3); // every Nth valid round gets a prediction
        }
    }

    /// <summary>
    /// Checked in OnFinalRoundScore alongside the live flag, so a stale true on its own never
    /// triggers a resolve.
    /// </summary>
    private bool _thisRoundIsPredictionRound = true;

    /// <summary>
    /// Counted in unscaled time, so pausing or slowing the game does not stretch it.
    /// </summary>
    [Header("Internal wait")] [SerializeField] [Tooltip("Seconds to wait before giving up when creating via Helix.")]
    private float createResultTimeout = 6f;

    // Helix-backed state
    private TwitchHelixPredictions _helix;
    private TwitchAuthorizationManager _auth;
    /// <summary>
    /// _resolveRequested stops Resolve from running twice; both flags make the cancel coroutines
    /// exit while a resolve is in flight.
    /// </summary>
    private bool _resolveRequested;
    private bool _resolving;
    private Coroutine _pollOutcomesRoutine;


    private void OnEnable()
    {
        // May be null here; CreatePredictionForThisRound adds the component on demand.
        _helix = GetComponent<TwitchHelixPredictions>();
        _auth = Singleton.Instance?.twitchAuthorizationManager;

        var tmm = Singleton.Instance?.twitchModeManager;
        if (tmm != null && tmm.IsEnabled) Subscribe();
    }

    private void OnDisable()
    {
        var tmm = Singleton.Instance?.twitchModeManager;

        // Unsubscribing first keeps game events from starting new work while the rest of the
        // teardown runs.
        Unsubscribe();
        StopCreateWait();

        // Must come before ClearPredictionLocal, since it only acts while the live flag and
        // prediction id are still set.
        TryCloseActivePrediction();

        ClearPredictionLocal();
        OnPredictionHidden?.Invoke();
    }

    public void StartTwitchFeature()
    {
        Subscribe();
    }

    public void StopTwitchFeature()
    {
        // The live flag is cleared here before the cancel, which is why the snapshot cancel is
        // used: it does not check _predictionLive.
        _predictionCreating = false;
        _predictionLive = false;

        StopCreateWait();

        OnPredictionHidden?.Invoke();

        // HARD-CANCEL: snapshot auth & prediction id, then go Helix
        CancelActivePredictionSnapshot();

        ClearPredictionLocal();
    }

    /// <summary>
    /// Reads credentials and the prediction id now and hands them to the coroutine as arguments, so
    /// the ClearPredictionLocal that follows does not blank them out.
    /// </summary>
    private void CancelActivePredictionSnapshot()
    {
        var clientId = _auth?.ClientId;
        var token = _auth?.AccessToken;
        var userId = _auth?.UserId;
        var predId = _activePredictionId;

        if (!string.IsNullOrEmpty(predId))
        {
            // Fire-and-forget; no dependency on our local edge state.
            StartCoroutine(CancelViaHelix_Co(clientId, token, userId, predId));
        }
    }

    private void Subscribe()
    {
        // Guards against adding each handler twice, which would make every game event run its
        // handler twice.
        if (_subscribed) return;
        RunManager.RunStartEvent += OnRunStarted;
        RunManager.RunEndedEvent += OnRunEnded;

        MapSingleton.MapSceneEnteredEvent += OnMapEntered;
        GameStateMachine.RoundScoreUpdatedEvent +=
            OnRoundScoreUpdated;
        GameStateMachine.FinalRoundScoreDeterminedEvent += OnFinalRoundScore;

        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed) return;
        RunManager.RunStartEvent -= OnRunStarted;
        RunManager.RunEndedEvent -= OnRunEnded;
        MapSingleton.MapSceneEnteredEvent -= OnMapEntered;
        GameStateMachine.RoundScoreUpdatedEvent -= OnRoundScoreUpdated;
        GameStateMachine.FinalRoundScoreDeterminedEvent -= OnFinalRoundScore;
        _subscribed = false;
    }

    private void OnRunStarted(RunManager.RunStartParams p)
    {
        _madePredictionThisRun = false;
        // With an interval of 3 the countdown goes 3→2→1→0, so the third eligible map entry is the
        // first prediction round; with 1, every entry is one.
        predictionCountdown = roundInterval;
        _lastRoundFinalScore = 0;
        _currentScore = 0;
        // Runs before ClearPredictionLocal because it needs the live flag and id to decide whether
        // to cancel.
        EndActivePredictionSafely();
        StopCreateWait();
        ClearPredictionLocal();
    }

    private void OnRunEnded()
    {
        TryCloseActivePrediction();
        StopCreateWait();
        ClearPredictionLocal();
        OnPredictionHidden?.Invoke();
    }

    private void OnMapEntered()
    {
        // No prediction is made once the player is out of lives.
        if (Singleton.Instance.playerStats.lives <= 0) return;

        var tmm = Singleton.Instance?.twitchModeManager;
        if (tmm == null || !tmm.IsEnabled) return;

        // Skip if still busy
        if (_predictionCreating || _predictionLive) return;

        predictionCountdown--;

        // Cadence decision for THIS round
        if (predictionCountdown <= 0)
        {
            _thisRoundIsPredictionRound = true;
            predictionCountdown = roundInterval; // reset for next time
        }
        else
        {
            _thisRoundIsPredictionRound = false;
        }

        // Notify UI either way
        OnPredictionRoundStateChanged?.Invoke(_thisRoundIsPredictionRound);

        // If this isn't a prediction round, do NOT create—UI explains why.
        if (!_thisRoundIsPredictionRound) return;

        CreatePredictionForThisRound();
    }


    /// <summary>
    /// True only when a boss fight manager exists and reports a boss fight.
    /// </summary>
    private static bool IsBossNow()
    {
        return Singleton.Instance?.bossFightManager != null
               && Singleton.Instance.bossFightManager.isBossFight;
    }

    // ----------------- Creation -----------------
    private void CreatePredictionForThisRound()
    {
        // Creation needs an active auth session with a non-empty token; otherwise the round passes
        // without a prediction.
        if (_auth == null ||
            _auth.CurrentStatus != AuthStatus.Active ||
            string.IsNullOrEmpty(_auth.AccessToken))
        {
            Debug.Log("[TwitchPrediction] Not logged in; skipping create.");
            return;
        }

        // The scope match ignores case.
        if (_auth.CurrentScopes == null || !_auth.CurrentScopes.Any(s =>
                string.Equals(s, "channel:manage:predictions", StringComparison.OrdinalIgnoreCase)))
        {
            Debug.LogWarning("[TwitchPrediction] Missing scope channel:manage:predictions; skipping create.");
            return;
        }

        if (_helix == null) _helix = gameObject.AddComponent<TwitchHelixPredictions>();

        // Computed before _madePredictionThisRun is set below, so the first create of a run uses
        // the first-round formula.
        _targetRoundScore = ComputeTargetForThisRound();
        // Resets progress so the UI bar starts from zero for the new target.
        _currentScore = 0;

        var targetStr = Helpers.FormatWithSuffix(_targetRoundScore);

        // The title is the localized title, a space, then the formatted target.
        var title = predictionTitle.GetLocalizedString() + " " + targetStr;

        // match the in-game sign text if requested
        var underLabel = includeThresholdInOutcomeLabels
            ? underLabelLoc.GetLocalizedString(targetStr)
            : underLabelLoc.GetLocalizedString();
        var overLabel = includeThresholdInOutcomeLabels
            ? overLabelLoc.GetLocalizedString(targetStr)
            : overLabelLoc.GetLocalizedString();

        // safety: Twitch requires non-empty outcomes
        if (string.IsNullOrEmpty(underLabel)) underLabel = "Under";
        if (string.IsNullOrEmpty(overLabel)) overLabel = "Over";


        var lastScoreStr = Helpers.FormatWithSuffix(_lastRoundFinalScore);
        var goalStr = Helpers.FormatWithSuffix(_targetRoundScore);
        var promptLine = lastRoundScoreLoc.GetLocalizedString() + ": " + lastScoreStr + " / " +
                         targetScoreLoc.GetLocalizedString() + ": " + goalStr;

        // UI messages carry a "<twitch>" prefix; this one has the start text plus a line with the
        // last round score and the target.
        OnPredictionStarted?.Invoke($"<twitch>{predictionStartedLoc.GetLocalizedString()}\n{promptLine}",
            _lastRoundFinalScore, _targetRoundScore);
        OnProgressUpdated?.Invoke(0, _targetRoundScore);

        // The busy flag is set before the coroutine starts, and any earlier create wait is
        // stopped, so only one create is tracked.
        _predictionCreating = true;
        StopCreateWait();
        _createWaitRoutine = StartCoroutine(CreateViaHelix_Co(title, underLabel, overLabel));

        // Set once creation is requested, even if the Helix create later fails.
        _madePredictionThisRun = true;

        Debug.Log($"[TwitchPrediction] Create requested '{title}', target={_targetRoundScore}");
    }

    /// <summary>
    /// The done callback fills these locals; the coroutine reads them only after CreateAutoClear
    /// has been yielded on.
    /// </summary>
    private IEnumerator CreateViaHelix_Co(string title, string underLabel, string overLabel)
    {
        bool done = false, ok = false;
        string predId = null, underId = null, overId = null, err = null;

        yield return _helix.CreateAutoClear(
            clientId: _auth.ClientId,
            accessToken: _auth.AccessToken,
            broadcasterId: _auth.UserId,
            title: title,
            underTitle: underLabel,
            overTitle: overLabel,
            windowSeconds: predictionWindowSeconds,
            done: (success, predictionId, underOutcomeId, overOutcomeId, error) =>
            {
                ok = success;
                predId = predictionId;
                underId = underOutcomeId;
                overId = overOutcomeId;
                err = error;
                done = true;
            }
        );

        // If the callback has not fired when CreateAutoClear's enumerator ends, polls each frame
        // for up to createResultTimeout seconds of real time.
        float t = 0f;
        while (!done && t < createResultTimeout)
        {
            t += Time.unscaledDeltaTime;
            yield return null;
        }

        // Cleared on success, on failure and on timeout alike.
        _predictionCreating = false;

        // All three ids are needed to resolve later; without them the UI is hidden and no local
        // ids are stored.
        if (!ok || string.IsNullOrEmpty(predId) || string.IsNullOrEmpty(underId) || string.IsNullOrEmpty(overId))
        {
            Debug.LogWarning(
                $"[TwitchPrediction] Create failed: {err ?? "no result after wait"}. Hiding UI.");
            OnPredictionHidden?.Invoke();
            yield break;
        }

        _activePredictionId = predId;
        _underOutcomeId = underId;
        _overOutcomeId = overId;
        _predictionLive = true;

        StartOutcomePolling();

        // The score may have passed the target during the create wait, while OnRoundScoreUpdated
        // ignored it because nothing was live yet.
        if (_currentScore >= _targetRoundScore)
            Resolve(true, _currentScore, true);
    }

    private void StopCreateWait()
    {
        if (_createWaitRoutine != null)
        {
            StopCoroutine(_createWaitRoutine);
            _createWaitRoutine = null;
        }
    }

    // ----------------- Game events -----------------
    private void OnRoundScoreUpdated(double currentScore)
    {
        // Progress is reported even in boss rounds and when no prediction is live.
        _currentScore = currentScore;
        OnProgressUpdated?.Invoke(currentScore, _targetRoundScore);
        if (IsBossNow()) // pause this flow in bosses
            return;
        // Only the over side can resolve early; Resolve's own guard drops repeat calls from later
        // score updates.
        if (_predictionLive && currentScore >= _targetRoundScore)
            Resolve(true, currentScore, true);
    }

    private void OnFinalRoundScore(double roundScore)
    {
        // Reads the boss state once, so both branches below see the same value.
        var isBoss = IsBossNow(); // capture once

        // The score is converted to float and clamped at zero.
        if (!isBoss)
            _lastRoundFinalScore = Mathf.Max(
                0,
                (float)roundScore); // allow result of 0, remember the chart lags by one round, since you finish after/in the shop
        if (isBoss)
        {
            OnPredictionHidden?.Invoke();
            return;
        }

        // If not a prediction round, or nothing live, just ensure UI is hidden.
        if (!_thisRoundIsPredictionRound || !_predictionLive || string.IsNullOrEmpty(_activePredictionId))
        {
            OnPredictionHidden?.Invoke();
            ClearPredictionLocal();
            return;
        }

        // Normal final check
        var overWins = roundScore >= _targetRoundScore;
        Resolve(overWins, roundScore, false);
    }

    // ----------------- Resolve / Cancel -----------------
    private void Resolve(bool overWins, double finalScore, bool early)
    {
        // Only one resolve per prediction, and only while one is live with an id.
        if (_resolveRequested || !_predictionLive || string.IsNullOrEmpty(_activePredictionId)) return;

        _resolveRequested = true;
        _resolving = true;
        // Polling stops first so no percentage updates arrive after the result.
        StopOutcomePolling();

        string winningOutcomeId = overWins ? _overOutcomeId : _underOutcomeId;
        StartCoroutine(ResolveViaHelix_Co(winningOutcomeId, overWins, finalScore, early));
    }

    private IEnumerator ResolveViaHelix_Co(string winningOutcomeId, bool overWins, double finalScore, bool early)
    {
        // Values are captured before any yield, so later changes to auth or the id do not affect
        // this resolve.
        var clientId = _auth?.ClientId;
        var token = _auth?.AccessToken;
        var broadcasterId = _auth?.UserId;
        var predictionId = _activePredictionId;

        bool ok = false;
        string err = null;

        // 1st try: RESOLVE with chosen outcome
        yield return _helix.Resolve(
            clientId, token, broadcasterId, predictionId,
            newStatus: "RESOLVED",
            winningOutcomeId: winningOutcomeId,
            done: (success, error) => { ok = success; err = error; }
        );

        // Temporary server 500? wait a beat and retry ONCE
        if (!ok && err != null && err.Contains("500"))
        {
            yield return new WaitForSecondsRealtime(0.5f);
            yield return _helix.Resolve(
                clientId, token, broadcasterId, predictionId,
                newStatus: "RESOLVED",
                winningOutcomeId: winningOutcomeId,
                done: (success, error) => { ok = success; err = error; }
            );


            // If the resolve still fails (e.g., already closed elsewhere), cancel to guarantee UI closes.
            if (!ok)
            {
                // This cancel's result is ignored, so ok and err still hold the retry's result.
                yield return _helix.Resolve(
                    clientId, token, broadcasterId, predictionId,
                    newStatus: "CANCELED",
                    winningOutcomeId: null,
                    done: (success, error) => { /* best-effort */ }
                );
            }
        }

        if (!ok && !string.IsNullOrEmpty(err))
            Debug.LogWarning($"[TwitchPrediction] Resolve failed: {err}");

        // The result events fire whether or not Helix accepted the resolve.
        if (early) OnTargetReachedEarly?.Invoke(finalScore, _targetRoundScore);
        var overOrUnder = overWins ? overWinsLoc.GetLocalizedString() : underWinsLoc.GetLocalizedString();

        OnPredictionResolved?.Invoke($"<twitch>{overOrUnder}", overWins, finalScore, _targetRoundScore);

        // The flags are released before the local clear, so later cancels are no longer blocked.
        _resolving = false;
        _resolveRequested = false;

        ClearPredictionLocal();
        OnPredictionHidden?.Invoke();
    }

    /// <summary>
    /// Starts the parameterless cancel only while a prediction is live with an id.
    /// </summary>
    private void EndActivePredictionSafely()
    {
        if (!_predictionLive || string.IsNullOrEmpty(_activePredictionId)) return;
        StartCoroutine(CancelViaHelix_Co());
    }

    /// <summary>
    /// Same check and action as EndActivePredictionSafely, used on run end and on disable.
    /// </summary>
    private void TryCloseActivePrediction()
    {
        if (!_predictionLive || string.IsNullOrEmpty(_activePredictionId)) return;
        StartCoroutine(CancelViaHelix_Co());
    }

    private IEnumerator CancelViaHelix_Co()
    {
        // Leaves a prediction that is being resolved alone instead of cancelling it.
        if (_resolveRequested || _resolving) yield break;

        var clientId = _auth?.ClientId;
        var token = _auth?.AccessToken;
        var broadcasterId = _auth?.UserId;
        var predictionId = _activePredictionId;

        // With any credential or the id missing, only the local state is cleared.
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(broadcasterId) ||
            string.IsNullOrEmpty(predictionId))
        {
            ClearPredictionLocal();
            yield break;
        }

        bool ok = false;
        string err = null;
        yield return _helix.Resolve(
            clientId, token, broadcasterId, predictionId,
            newStatus: "CANCELED",
            winningOutcomeId: null,
            done: (success, error) => { ok = success; err = error; }
        );
        if (!ok && !string.IsNullOrEmpty(err))
            Debug.LogWarning($"[TwitchPrediction] Cancel failed: {err}");

        ClearPredictionLocal();
    }

    /// <summary>
    /// Takes values captured earlier, so it works after the fields have been cleared; it still
    /// yields to an in-flight resolve.
    /// </summary>
    private IEnumerator CancelViaHelix_Co(string clientId, string token, string broadcasterId, string predictionId)
    {
        if (_resolveRequested || _resolving) yield break;

        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(broadcasterId) ||
            string.IsNullOrEmpty(predictionId))
        {
            ClearPredictionLocal();
            yield break;
        }

        bool ok = false;
        string err = null;
        yield return _helix.Resolve(
            clientId, token, broadcasterId, predictionId,
            newStatus: "CANCELED",
            winningOutcomeId: null,
            done: (success, error) => { ok = success; err = error; }
        );

        if (!ok && !string.IsNullOrEmpty(err))
            Debug.LogWarning($"[TwitchPrediction] Cancel failed: {err}");

        ClearPredictionLocal();
    }


    /// <summary>
    /// Leaves the resolve flags, the scores and the cadence state untouched.
    /// </summary>
    private void ClearPredictionLocal()
    {
        StopOutcomePolling();

        _activePredictionId = null;
        _underOutcomeId = null;
        _overOutcomeId = null;
        _predictionLive = false;
        _predictionCreating = false;
    }

    // ----------------- Target logic -----------------
    private double ComputeTargetForThisRound()
    {
        // First prediction, e.g. goal 50 × 2.0 = 100; with no difficulty the null product falls
        // back to 10. Both results are then raised to minTargetClamp.
        if (!_madePredictionThisRun)
            return Math.Max(Singleton.Instance.playerStats.currentDifficulty?.firstRoundGoal * firstTargetMultiple ?? 10,
                minTargetClamp);
        // The last score is raised to at least 1 and the multiple to at least 0.01, e.g. last 200
        // × 1.25 = 250, while a last score of 0 gives 1.25 and then the clamp of 10.
        return Math.Max(System.Math.Max(_lastRoundFinalScore, 1) * System.Math.Max(targetMultiple, 0.01),
            minTargetClamp);
    }

    /// <summary>
    /// Uses the snapshot cancel because it does not depend on the live flag.
    /// </summary>
    private void OnApplicationQuit()
    {
        CancelActivePredictionSnapshot();
    }

    private void StartOutcomePolling()
    {
        // Stopping first keeps at most one poll running.
        StopOutcomePolling();
        if (_predictionLive && !string.IsNullOrEmpty(_activePredictionId))
            _pollOutcomesRoutine = StartCoroutine(PollOutcomePercentsHelix());
    }

    private void StopOutcomePolling()
    {
        if (_pollOutcomesRoutine != null)
        {
            StopCoroutine(_pollOutcomesRoutine);
            _pollOutcomesRoutine = null;
        }
    }

    /// <summary>
    /// Polls every 0.75 s of real time until the live flag or the id is cleared, or until
    /// StopOutcomePolling stops it.
    /// </summary>
    private IEnumerator PollOutcomePercentsHelix()
    {
        var wait = new WaitForSecondsRealtime(0.75f);
        while (_predictionLive && !string.IsNullOrEmpty(_activePredictionId))
        {
            // GET /helix/predictions
            var url = "https://api.twitch.tv/helix/predictions" +
                      "?broadcaster_id=" + _auth.UserId +
                      "&id=" + _activePredictionId;

            using (var req = UnityWebRequest.Get(url))
            {
                req.SetRequestHeader("Client-Id", _auth.ClientId);
                req.SetRequestHeader("Authorization", "Bearer " + _auth.AccessToken);
                yield return req.SendWebRequest();

                if (req.result == UnityWebRequest.Result.Success)
                {
                    var text = req.downloadHandler.text;
                    PredictionGetRoot root = null;
                    // A parse error is swallowed and leaves root null, so that tick sends no
                    // update.
                    try
                    {
                        root = JsonUtility.FromJson<PredictionGetRoot>(text);
                    }
                    catch
                    {
                    }

                    var pred = (root != null && root.data != null && root.data.Length > 0) ? root.data[0] : null;

                    if (pred != null && pred.outcomes != null && pred.outcomes.Length >= 2)
                    {
                        // Outcome 0 is read as under and outcome 1 as over, in the order returned;
                        // the create call passes under first.
                        var a = Mathf.Max(0, pred.outcomes[0].users);
                        var b = Mathf.Max(0, pred.outcomes[1].users);
                        // Total is at least 1, so zero votes give 0 and 0, e.g. 3 and 1 users give
                        // 0.75 and 0.25.
                        var total = Mathf.Max(a + b, 1);
                        var aPct = a / (float)total; // Under
                        var bPct = b / (float)total; // Over
                        OnOutcomePercentsUpdated?.Invoke(aPct, bPct);
                    }
                }
            }

            // The same wait object is reused on every loop.
            yield return wait;
        }
    }

    // ----------------- Minimal JSON models (Helix GET) -----------------
    [Serializable]
    private class PredictionGetRoot
    {
        public PredictionGet[] data;
    }

    [Serializable]
    private class PredictionGet
    {
        public string id;
        public string status; // ACTIVE | RESOLVED | CANCELED | LOCKED
        public OutcomeGet[] outcomes;
    }

    [Serializable]
    private class OutcomeGet
    {
        public string id;
        public string title;
        /// <summary>
        /// Only this count feeds the percentages sent by OnOutcomePercentsUpdated.
        /// </summary>
        public int users; // the “ticket” count per outcome
    }
}
