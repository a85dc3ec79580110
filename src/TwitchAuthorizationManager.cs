/*
 * Manages a Twitch user's authorization inside a Unity game. It starts a device-code login through
 * a PKCE component, keeps the access and refresh tokens in PlayerPrefs, and restores them whenever
 * the component is enabled. A restored token is checked against Twitch's validate endpoint and the
 * Helix users endpoint, and if no user comes back the saved refresh token is exchanged for a new
 * pair. Coroutine loops call StepAuthOnce on a timer: background polling while Twitch mode is on,
 * a link watcher, and a reference-counted UI poll. StepAuthOnce prefers a stored token and
 * otherwise reads the Twitch SDK, and each change to status, scopes or display name is pushed to
 * subscribers through OnAuthChanged.
 */
using System;
using System.Collections;
using UnityEngine;
using TwitchSDK;                    
using TwitchSDK.Interop;            
using UnityEngine.Networking;


public class TwitchAuthorizationManager : MonoBehaviour
{
    // ------------------------------------------------------------
    // Inspector Config
    // ------------------------------------------------------------
    [Header("App Config")]
    [SerializeField] private string clientId;

    /// <summary>
    /// Created on demand by LinkOrReauthorize through AddComponent when nothing is assigned in the
    /// Inspector; its three callbacks are replaced on every link attempt, so handlers from an
    /// earlier attempt do not stay attached.
    /// </summary>
    [SerializeField] private TwitchDeviceCodePKCE _pkce; 
    public string ClientId => clientId;

    // ------------------------------------------------------------
    // Public auth state (observable)
    // ------------------------------------------------------------
    public string AccessToken { get; private set; }
    public string UserId { get; private set; }
    /// <summary>
    /// Nullable so listeners can tell "not known yet" from an explicit LoggedOut; it stays null
    /// until a restore, link attempt or poll sets it.
    /// </summary>
    public AuthStatus? CurrentStatus { get; private set; }  
    public string CurrentDisplayName { get; private set; }
    /// <summary>
    /// Starts as an empty array, and every path that assigns it swaps null for an empty array, so
    /// HasScopes and listeners can read it without a null check.
    /// </summary>
    public string[] CurrentScopes { get; private set; } = Array.Empty<string>();

    /// <summary>True if the user has linked this game at least once.</summary>
    public bool IsLinked { get; private set; }

    private void SetStatus(AuthStatus s) => CurrentStatus = s;
    private void SetDisplayName(string dn) => CurrentDisplayName = dn;

    /// <summary>(status, scopes, displayName)</summary>
    public event Action<AuthStatus?, string[], string> OnAuthChanged;

    // ------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------
    [Header("Polling")]
    [SerializeField, Min(0.1f)] private float pollIntervalSeconds = 0.5f;
    /// <summary>
    /// LinkFlowWatcher adds pollIntervalSeconds per pass instead of measuring elapsed time, so with
    /// the defaults it makes 120 / 0.5 = 240 passes before it gives up.
    /// </summary>
    [SerializeField, Min(2f)]   private float linkFlowTimeoutSeconds = 120f;

    [Header("Persisted")]
    [Tooltip("PlayerPrefs key to remember if the user linked their account previously.")]
    [SerializeField] private string prefsKey_IsLinked = "TwitchAuth.IsLinked";

    /// <summary>
    /// Each coroutine handle is non-null only while its routine runs. Routines clear their own
    /// handle on exit, which is how the start helpers detect a running instance and avoid starting
    /// a second one.
    /// </summary>
    private Coroutine _fetchUserRoutine;
    /// <summary>
    /// The persisted token keys are written on PKCE success and after a refresh, read at boot by
    /// TryRestoreOrRefreshAtBoot, and deleted by LogOut or by a failed refresh request.
    /// </summary>
    private const string PREF_ACCESS = "Twitch.Auth.AccessToken";
    private const string PREF_REFRESH = "Twitch.Auth.RefreshToken";

    /// <summary>
    /// Passed to BeginLogin as the scopes the PKCE flow asks the user to grant.
    /// </summary>
    [SerializeField] private string[] requiredScopes = new string[] {
        "moderator:read:chatters"
    };
    private Coroutine _validateRoutine;
    private Coroutine _pollRoutine;
    private Coroutine _linkRoutine;
    /// <summary>
    /// Gate for background polling. It is read from the singleton's twitchModeManager on enable and
    /// changed afterwards only through SetTwitchModeActive.
    /// </summary>
    private bool _isTwitchModeEnabled;
    /// <summary>
    /// When this is true, every loop exits at its next condition check. OnDisable resets it, so
    /// routines started after re-enabling can run.
    /// </summary>
    private bool _shuttingDown;

    [Header("UI Polling")]
    [SerializeField, Min(0.1f)] private float uiPollIntervalSeconds = 0.5f;

    /// <summary>
    /// Count of UI screens that asked for updates through BeginUIPoll; UiPollLoop runs only while
    /// the count is above zero.
    /// </summary>
    private int _uiWatchers;
    private Coroutine _uiPollRoutine;

    // ------------------------------------------------------------
    // Unity lifecycle
    // ------------------------------------------------------------
    private void Awake()
    {
        // Only the linked flag is loaded here. The tokens are restored later in OnEnable, which
        // Unity calls after Awake.
        IsLinked = PlayerPrefs.GetInt(prefsKey_IsLinked, 0) == 1;
    }

void OnEnable()
{
    // The comparison with true treats a missing singleton or a missing twitchModeManager as Twitch
    // mode being off.
    _isTwitchModeEnabled = Singleton.Instance != null && Singleton.Instance.twitchModeManager?.IsEnabled == true;

    // Try silent resume
    TryRestoreOrRefreshAtBoot();

    // Start polling if already linked & allowed
    TryStartBackgroundPolling();
    // Restarts the UI loop after a disable/enable cycle. OnDisable stopped the loop but left
    // _uiWatchers as it was, so screens that are still registered keep getting updates.
    if (_uiWatchers > 0 && _uiPollRoutine == null)
        _uiPollRoutine = StartCoroutine(UiPollLoop());
    NotifyListeners();
}

    void OnDisable()
    {
        // A coroutine stopped this way never reaches the line that clears its own handle, so every
        // handle is cleared by hand. Stale handles would make TryStartBackgroundPolling and
        // BeginUIPoll think their loops were still running and refuse to restart them.
        StopAllCoroutines();
        _pollRoutine = null;
        _linkRoutine = null;
        _fetchUserRoutine = null;
        _validateRoutine = null;
        _uiPollRoutine = null;
        _shuttingDown = false;
    }

    private void OnBeforeSdkDispose()
    {
        _shuttingDown = true;
    }

    // ------------------------------------------------------------
    // Toggle TwitchMode polling
    // ------------------------------------------------------------
    public void SetTwitchModeActive(bool on)
    {
        // The flag is stored before anything else so that the gate in TryStartBackgroundPolling
        // sees the new value. Turning the mode off stops the loop at once instead of waiting for
        // PollLoop's next check.
        _isTwitchModeEnabled = on;
        if (on) TryStartBackgroundPolling();
        else StopBackgroundPolling();
    }

    // ------------------------------------------------------------
    // User-driven actions (UI calls these)
    // ------------------------------------------------------------

    /// <summary>Begin / refresh linking via PKCE device code (no browser).</summary>
    public void LinkOrReauthorize()
    {
        // ensure PKCE exists
        if (_pkce == null) _pkce = gameObject.AddComponent<TwitchDeviceCodePKCE>();

        // Status is set and listeners notified before BeginLogin, so the UI can show the waiting
        // state right away.
        SetStatus(AuthStatus.WaitingForCode);
        NotifyListeners();

        // Wire events (set these anywhere before calling BeginLogin)
        _pkce.OnCodeReady     = _ => { };
        // The token is placed in memory first so that the Helix fetch started below can send it as
        // the bearer token. Scopes come from the token response, and both tokens are saved so that
        // TryRestoreOrRefreshAtBoot can resume the session after a restart.
        _pkce.OnTokenReceived = tok =>
        {
            // temporarily store in memory for FetchMyUserViaHelix_Co()
            SetAccessToken(tok.access_token);
            CurrentScopes = tok.scope ?? Array.Empty<string>();

            // also persist so restarts don't ask auth again
            PlayerPrefs.SetString(PREF_ACCESS, tok.access_token ?? "");
            PlayerPrefs.SetString(PREF_REFRESH, tok.refresh_token ?? "");
            PlayerPrefs.Save();

            SetStatus(AuthStatus.LoggedIn);
            IsLinked = true;
            PersistIsLinked();
            FetchMyUserViaHelix(); // <-- IMPORTANT: get user_id/display_name via Helix

            NotifyListeners();
        };
        // If an access token is already present, an earlier session is still usable and the status
        // goes back to LoggedIn. Only when there is no token is the link flag cleared and
        // persisted.
        _pkce.OnError = err =>
        {
            if (string.IsNullOrEmpty(AccessToken))
            {
                SetStatus(AuthStatus.LoggedOut);
                IsLinked = false;
                PersistIsLinked();
            }
            else
            {
                SetStatus(AuthStatus.LoggedIn);
            }
            NotifyListeners();
        };

        _pkce.BeginLogin(clientId, requiredScopes);
    }

    private IEnumerator OpenAuthBrowserAndWatchLogin(GameTask<AuthenticationInfo> infoTask)
    {
        // Wait for AuthenticationInfo to be available (or timeout)
        float t = 0f;

        // tiny grace frames in case it's almost ready
        int grace = 5;
        while (grace-- > 0 && infoTask != null && infoTask.MaybeResult == null)
            yield return null;

        // then real wait
        while (t < 3f && infoTask != null && infoTask.MaybeResult == null)
        {
            t += Time.unscaledDeltaTime;
            yield return null;
        }

        var info = infoTask?.MaybeResult;
        if (info == null)
        {
            Debug.LogWarning("[TwitchAuth] GetAuthenticationInfo() did not return in time; cannot open browser.");
            yield return StartCoroutine(LinkFlowWatcher());
            _linkRoutine = null;
            yield break;
        }

        // Build the best URL we can
        string url = info.Uri ?? string.Empty;

        if (!string.IsNullOrEmpty(info.UserCode) && !url.Contains(info.UserCode))
        {
            url = url + info.UserCode;
        }

        if (!string.IsNullOrEmpty(url))
        {
            Debug.Log("[TwitchAuth] Opening device-code URL: " + url);
            Application.OpenURL(url);
        }
        else
        {
            Debug.LogWarning("[TwitchAuth] AuthenticationInfo had no Uri; cannot open browser.");
        }

        yield return StartCoroutine(LinkFlowWatcher());
        _linkRoutine = null;
    }

    /// <summary>Log out & clear local persistence.</summary>
    public void LogOut()
    {
        // stop pkce flow if running
        if (_pkce != null) _pkce.Cancel();

        // All running routines are stopped and their handles cleared before the state is wiped, so
        // a fetch or validate that finishes later cannot write an identity back.
        if (_fetchUserRoutine != null) { StopCoroutine(_fetchUserRoutine); _fetchUserRoutine = null; }
        if (_validateRoutine != null)  { StopCoroutine(_validateRoutine);  _validateRoutine  = null; }
        if (_pollRoutine != null)      { StopCoroutine(_pollRoutine);      _pollRoutine      = null; }
        if (_linkRoutine != null)      { StopCoroutine(_linkRoutine);      _linkRoutine      = null; }

        // clear SDK if you use it
        try { TwitchSDK.Twitch.API.LogOut(); } catch {}

        AccessToken = null;
        UserId = null;
        CurrentDisplayName = null;
        CurrentScopes = Array.Empty<string>();

        PlayerPrefs.DeleteKey(PREF_ACCESS);
        PlayerPrefs.DeleteKey(PREF_REFRESH);
        // Clearing the persisted flag makes the next Awake load the user as not linked.
        PlayerPrefs.SetInt(prefsKey_IsLinked, 0);
        PlayerPrefs.Save();

        StopBackgroundPolling();
        SetStatus(AuthStatus.LoggedOut);
        NotifyListeners();
    }

    /// <summary>True if we are authorized and all required scopes are present in CurrentScopes.</summary>
    public bool HasScopes(params string[] scopes)
    {
        // The user must be LoggedIn and have every requested scope. For example, with
        // CurrentScopes ["moderator:read:chatters"], HasScopes("moderator:read:chatters", "x")
        // returns false at the second item, and calling it with no arguments returns true whenever
        // the user is logged in.
        if (CurrentStatus != AuthStatus.LoggedIn || CurrentScopes == null) return false;
        for (int i = 0; i < scopes.Length; i++)
            if (Array.IndexOf(CurrentScopes, scopes[i]) < 0) return false;
        return true;
    }

    // ------------------------------------------------------------
    // Background routines
    // ------------------------------------------------------------

    private IEnumerator LinkFlowWatcher()
    {
        float t = 0f;
        var wait = new WaitForSeconds(pollIntervalSeconds);

        // Ends on whichever comes first: a LoggedIn status, the time budget running out, or
        // _shuttingDown being set.
        while (t < linkFlowTimeoutSeconds && !_shuttingDown)
        {
            StepAuthOnce();
            NotifyListeners();

            if (CurrentStatus == AuthStatus.LoggedIn)
            {
                IsLinked = true;
                PersistIsLinked();

                // After a successful link, background polling takes over if Twitch mode is on, so
                // status keeps being refreshed after this watcher ends.
                TryStartBackgroundPolling(); // keep polling until next boot
                _linkRoutine = null;
                yield break;
            }

            t += pollIntervalSeconds;
            yield return wait;
        }

        // timed out or canceled; leave IsLinked as-is
        _linkRoutine = null;
    }

    /// <summary>
    /// Safe to call repeatedly: it returns early if a poll loop is already running, and it starts
    /// one only when the user is linked and Twitch mode is on.
    /// </summary>
    private void TryStartBackgroundPolling()
    {
        if (_pollRoutine != null) return;
        if (!IsLinked || !_isTwitchModeEnabled) return;
        _pollRoutine = StartCoroutine(PollLoop());
    }

    private void StopBackgroundPolling()
    {
        if (_pollRoutine != null)
        {
            StopCoroutine(_pollRoutine);
            _pollRoutine = null;
        }
    }

    /// <summary>
    /// All three conditions are checked once per interval. When StepAuthOnce clears IsLinked, the
    /// loop ends on its own and clears its handle.
    /// </summary>
    private System.Collections.IEnumerator PollLoop()
    {
        // One WaitForSeconds object is reused for every yield, so a change to pollIntervalSeconds
        // takes effect only the next time the loop starts.
        WaitForSeconds wait = new WaitForSeconds(pollIntervalSeconds);

        // Poll while:
        //  - we consider the user "linked"
        //  - TwitchMode is still enabled
        //  - the app/object is alive
        while (!_shuttingDown && IsLinked && _isTwitchModeEnabled)
        {
            StepAuthOnce();
            NotifyListeners();
            yield return wait;
        }

        _pollRoutine = null;
    }

    /// <summary>
    /// Makes one non-blocking pass. With a stored token the SDK is not consulted: the status
    /// becomes LoggedIn, and a Helix fetch starts if the display name is still missing and no fetch
    /// is running. Without a token it reads the SDK's auth task result, and a pass with no result
    /// changes nothing.
    /// </summary>
    private void StepAuthOnce()
    {
        // If we have a token (from PKCE or boot restore), prefer that and try Helix for identity.
        if (!string.IsNullOrEmpty(AccessToken))
        {
            if (CurrentStatus != AuthStatus.LoggedIn)
                CurrentStatus = AuthStatus.LoggedIn;

            if (string.IsNullOrEmpty(CurrentDisplayName) && _fetchUserRoutine == null)
                _fetchUserRoutine = StartCoroutine(FetchMyUserViaHelix_Co());

            return;
        }

        // The null-conditional also covers GetAuthState itself returning null, which is handled
        // the same way as an unfinished result.
        var authResult = Twitch.API.GetAuthState()?.MaybeResult;

        if (authResult == null)
            return; // still validating/requesting - don't change UserId here

        CurrentStatus = authResult.Status;
        // The SDK's scopes replace the current set completely rather than being merged into it.
        CurrentScopes = authResult.Scopes ?? Array.Empty<string>();

        if (authResult.Status == AuthStatus.LoggedIn)
        {
            // Get identity
            var userRes = Twitch.API.GetMyUserInfo()?.MaybeResult;
            // Identity fields are replaced only with non-empty values, so a partial answer from
            // the SDK keeps the values already obtained from Helix or validate.
            if (userRes != null)
            {
                // do NOT overwrite UserId with null
                if (!string.IsNullOrEmpty(userRes.DisplayName))
                    CurrentDisplayName = userRes.DisplayName;
                if (!string.IsNullOrEmpty(userRes.ChannelId))
                {
                    UserId = userRes.ChannelId;
                }
            }
            else
            {
                // auth explicitly surfaced unauthenticated
                if (authResult.Status == AuthStatus.LoggedOut)
                {
                    if (IsLinked)
                    {
                        IsLinked = false;
                        PersistIsLinked();
                    }
                    CurrentDisplayName = null;
                    AccessToken = null;
                    UserId = null;
                    return;
                }
            }
        }
        else
        {
            // Not authenticated: reset display, but DO NOT clobber UserId unconditionally
            if (authResult.Status == AuthStatus.LoggedOut)
            {
                // The unlink is persisted immediately so that the next launch does not start
                // background polling. The UserId is kept.
                if (IsLinked)
                {
                    IsLinked = false;
                    PersistIsLinked();
                }
                CurrentDisplayName = null;
            }
        }
    }

    // ------------------------------------------------------------
    // Notifications
    // ------------------------------------------------------------

    private void NotifyListeners()
    {
        // Listeners are called synchronously. Several paths notify more than once per change
        // (SetAccessToken notifies, and its callers often notify again), so listeners should
        // tolerate repeated identical notifications.
        OnAuthChanged?.Invoke(CurrentStatus, CurrentScopes, CurrentDisplayName);
    }

    private void PersistIsLinked()
    {
        // Written as 1 or 0 to match the GetInt(...) == 1 check in Awake.
        PlayerPrefs.SetInt(prefsKey_IsLinked, IsLinked ? 1 : 0);
        PlayerPrefs.Save();
    }

    private TwitchOAuthScope RequiredScopes()
        => new TwitchOAuthScope(TwitchOAuthScope.Channel.ManagePredictions.Scope + " moderator:read:chatters");

    /// <summary>
    /// BeginUIPoll and EndUIPoll must be called in pairs. For example, two screens begin (count 2),
    /// one ends (count 1) and the loop keeps running; the second end brings the count to 0 and
    /// stops it.
    /// </summary>
    public void BeginUIPoll()
    {
        _uiWatchers++;
        if (_uiWatchers == 1 && _uiPollRoutine == null)
            _uiPollRoutine = StartCoroutine(UiPollLoop());
    }

    public void EndUIPoll()
    {
        // The clamp stops an extra EndUIPoll from making the count negative. At -1, the next
        // BeginUIPoll would bring it to 0, not 1, and the loop would never start.
        _uiWatchers = Mathf.Max(0, _uiWatchers - 1);
        if (_uiWatchers == 0 && _uiPollRoutine != null)
        {
            StopCoroutine(_uiPollRoutine);
            _uiPollRoutine = null;
        }
    }

    private IEnumerator UiPollLoop()
    {
        var wait = new WaitForSeconds(uiPollIntervalSeconds);
        // The loop re-checks the watcher count itself, so it also exits cleanly when the count
        // drops without EndUIPoll stopping it.
        while (_uiWatchers > 0 && !_shuttingDown)
        {
            StepAuthOnce();     // fetch display_name if missing, refresh scopes
            NotifyListeners();  // let UI repaint
            yield return wait;
        }
        _uiPollRoutine = null;
    }

    private void TryRestoreOrRefreshAtBoot()
    {
        // Missing keys return empty strings. An empty access token means there is no earlier
        // session, and nothing is restored.
        string access = PlayerPrefs.GetString(PREF_ACCESS, "");
        string refresh = PlayerPrefs.GetString(PREF_REFRESH, "");

        if (string.IsNullOrEmpty(access))
        {
            return;
        }

        SetAccessToken(access);

        // The status is set to LoggedIn before any network check, so the UI shows a session at
        // once. ValidateAccessToken and VerifyOrRefresh_Co then run side by side and may change it
        // back.
        SetStatus(AuthStatus.LoggedIn);
        NotifyListeners();

        ValidateAccessToken();
        // The saved refresh token is used when the saved access token no longer gets the user.
        StartCoroutine(VerifyOrRefresh_Co(refresh));

    }

    /// <summary>
    /// A refresh grant is attempted only when the Helix fetch ends without a UserId and a refresh
    /// token was saved. Otherwise the routine ends after the fetch.
    /// </summary>
    private IEnumerator VerifyOrRefresh_Co(string savedRefresh)
    {
        // First try a quick Helix call with the token we already have in memory.
        bool gotUser = false;
        // WrapBool always passes true once the fetch finished, so the fetch counts only if it stored the user.
        yield return StartCoroutineReturn(FetchMyUserViaHelix_Co, success => gotUser = success && !string.IsNullOrEmpty(UserId));
        if (gotUser) yield break;

        // If that failed (likely 401), attempt refresh if we have one.
        if (!string.IsNullOrEmpty(savedRefresh))
        {
            yield return StartCoroutine(RefreshAccessToken_Co(savedRefresh));
        }
    }

    // helper to run a coroutine and get back bool success (simple wrapper)
    private IEnumerator StartCoroutineReturn(Func<IEnumerator> coFactory, Action<bool> onDone)
    {
        // ok is set through the callback only after the nested routine has finished, so onDone
        // sees the final value.
        bool ok = false;
        // run the inner routine
        yield return StartCoroutine(WrapBool(coFactory(), b => ok = b));
        onDone?.Invoke(ok);
    }

    /// <summary>
    /// Yielding an IEnumerator inside a Unity coroutine runs it as a nested routine, so the
    /// callback fires only after inner has run to its end.
    /// </summary>
    private IEnumerator WrapBool(IEnumerator inner, Action<bool> onDone)
    {
        yield return inner;
        onDone?.Invoke(true);
    }

    // --- REFRESH TOKEN (OAuth2) ---
    private IEnumerator RefreshAccessToken_Co(string refreshToken)
    {
        // A form-encoded refresh_token grant that carries the client id and no client secret.
        WWWForm form = new WWWForm();
        form.AddField("grant_type", "refresh_token");
        form.AddField("refresh_token", refreshToken);
        form.AddField("client_id", ClientId);

        using (var req = UnityWebRequest.Post("https://id.twitch.tv/oauth2/token", form))
        {
            yield return req.SendWebRequest();

            // Any result other than success, whether a network or an HTTP error, deletes both
            // persisted tokens, so the next boot has nothing to restore.
            if (req.result != UnityWebRequest.Result.Success)
            {
                // refresh failed: wipe tokens
                PlayerPrefs.DeleteKey(PREF_ACCESS);
                PlayerPrefs.DeleteKey(PREF_REFRESH);
                PlayerPrefs.Save();
                
                SetAccessToken(null);
                SetStatus(AuthStatus.LoggedOut);
                NotifyListeners();
                yield break;
            }

            var json = req.downloadHandler.text;
            RefreshResponse parsed = null;
            try
            {
                // JsonUtility maps JSON keys to fields by exact name, so the keys in
                // RefreshResponse must match the response word for word.
                parsed = JsonUtility.FromJson<RefreshResponse>(json);
            }
            catch
            {
            }

            // An unreadable body or a missing access token clears the in-memory token and the
            // status, but unlike the failed-request branch it leaves the saved tokens in
            // PlayerPrefs.
            if (parsed == null || string.IsNullOrEmpty(parsed.access_token))
            {
                SetAccessToken(null);
                SetStatus(AuthStatus.LoggedOut);
                NotifyListeners();
                yield break;
            }

            // Success: save new tokens
            SetAccessToken(parsed.access_token);
            // The stored refresh token is replaced only when the response carries a new one;
            // otherwise the earlier one is kept.
            if (!string.IsNullOrEmpty(parsed.refresh_token))
                PlayerPrefs.SetString(PREF_REFRESH, parsed.refresh_token);
            PlayerPrefs.SetString(PREF_ACCESS, parsed.access_token);
            PlayerPrefs.Save();

            SetStatus(AuthStatus.LoggedIn);
            // get identity
            FetchMyUserViaHelix();
            NotifyListeners();
        }
    }


    // -------------------- /validate --------------------

    public void ValidateAccessToken()
    {
        if (string.IsNullOrEmpty(AccessToken)) return;
        // Any earlier validate routine is stopped rather than left running, so only the most
        // recent request updates the state.
        if (_validateRoutine != null) StopCoroutine(_validateRoutine);
        _validateRoutine = StartCoroutine(ValidateAccessToken_Co());
    }

    private IEnumerator ValidateAccessToken_Co()
    {
        using (UnityWebRequest req = UnityWebRequest.Get("https://id.twitch.tv/oauth2/validate"))
        {
            req.SetRequestHeader("Authorization", "Bearer " + AccessToken);
            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"[Auth] /validate failed: {req.responseCode} {req.error} {req.downloadHandler?.text}");
                // Only a 401 clears the token. Other failures, such as network or server errors,
                // are logged and leave the session as it is.
                if (req.responseCode == 401)
                {
                    // token invalid -> clear auth
                    SetAccessToken(null);
                    SetStatus(AuthStatus.LoggedOut);
                    CurrentScopes = Array.Empty<string>();
                    NotifyListeners();
                }
                _validateRoutine = null;
                yield break;
            }

            var json = req.downloadHandler.text;
            ValidateResponse parsed = null;
            try { parsed = JsonUtility.FromJson<ValidateResponse>(json); } catch {}

            if (parsed == null) { Debug.LogWarning("[Auth] /validate parse failed. Raw: " + json); _validateRoutine = null; yield break; }

            // Scopes are overwritten with the token's own list. UserId and display name are filled
            // only when empty, so values from Helix take precedence, and the display name falls
            // back to the login here.
            CurrentScopes = parsed.scopes ?? Array.Empty<string>();
            if (string.IsNullOrEmpty(UserId) && !string.IsNullOrEmpty(parsed.user_id))
                UserId = parsed.user_id;

            if (string.IsNullOrEmpty(CurrentDisplayName) && !string.IsNullOrEmpty(parsed.login))
                SetDisplayName(parsed.login);

            // If status wasn't set yet, mark authenticated (sanity)
            SetStatus(AuthStatus.LoggedIn);

            NotifyListeners();
        }
        _validateRoutine = null;
    }

    // ============================================================
    // External / non-SDK runtime usage: set token + Helix helpers
    // ============================================================
    public void SetAccessToken(string token)
    {
        // Empty and whitespace-only tokens are stored as null, so the IsNullOrEmpty checks
        // elsewhere treat them as no token.
        AccessToken = string.IsNullOrWhiteSpace(token) ? null : token;
        NotifyListeners();
    }

    // --- Helix: users -> UserId + display_name ---
    public void FetchMyUserViaHelix()
    {
        // Both values go into the Helix request headers, so without either one no request is sent.
        if (string.IsNullOrEmpty(AccessToken) || string.IsNullOrEmpty(ClientId))
        {
            Debug.LogWarning("[Auth] Cannot fetch user: missing AccessToken or ClientId.");
            return;
        }

        // As in ValidateAccessToken, a running fetch is replaced so that only the newest token's
        // result is stored.
        if (_fetchUserRoutine != null) StopCoroutine(_fetchUserRoutine);
        _fetchUserRoutine = StartCoroutine(FetchMyUserViaHelix_Co());
    }

    private IEnumerator FetchMyUserViaHelix_Co()
    {
        using (UnityWebRequest req = UnityWebRequest.Get("https://api.twitch.tv/helix/users"))
        {
            req.SetRequestHeader("Client-Id", ClientId);
            req.SetRequestHeader("Authorization", "Bearer " + AccessToken);
            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"[Auth] Helix /users failed: {req.responseCode} {req.error} {req.downloadHandler?.text}");
                _fetchUserRoutine = null;
                yield break;
            }

            string json = req.downloadHandler.text;
            HelixUsersResponse parsed = null;
            try { parsed = JsonUtility.FromJson<HelixUsersResponse>(json); }
            catch (Exception e) { Debug.LogWarning("[Auth] Parse /users failed: " + e.Message + ". Raw: " + json); _fetchUserRoutine = null; yield break; }

            // Only the first entry of data is read. An empty or missing array counts as no user,
            // and the identity is left unchanged.
            var user = (parsed != null && parsed.data != null && parsed.data.Length > 0) ? parsed.data[0] : null;
            if (user == null || string.IsNullOrEmpty(user.id))
            {
                Debug.LogWarning("[Auth] /users returned no user. Raw: " + json);
                _fetchUserRoutine = null;
                yield break;
            }

            // store identity
            UserId = user.id;
            // Falls back to the login name when display_name is empty.
            SetDisplayName(string.IsNullOrEmpty(user.display_name) ? user.login : user.display_name);

            // mark as authenticated (we at least have a working token)
            SetStatus(AuthStatus.LoggedIn);

            NotifyListeners();
        }
        _fetchUserRoutine = null;
    }

    // ============================================================
    // JSON types
    // ============================================================
    [Serializable]
    private class HelixUsersResponse { public HelixUser[] data; }

    /// <summary>
    /// These field names must match the JSON keys exactly, because JsonUtility fills fields by
    /// name; keys that are absent leave strings null and numbers at 0.
    /// </summary>
    [Serializable]
    private class HelixUser
    {
        public string id; 
        public string login; 
        public string display_name;
    }

    [Serializable]
    private class ValidateResponse
    {
        public string client_id;
        public string login;
        public string user_id;
        public int expires_in;
        public string[] scopes;
    }

    [Serializable]
    private class RefreshResponse
    {
        public string access_token;
        public string refresh_token;
        public int expires_in;
        public string[] scope;
        public string token_type;
    }
}
