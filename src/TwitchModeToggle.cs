using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization;

public class TwitchModeToggle : MonoBehaviour
{
    [SerializeField] private Toggle toggle;

    // how long we wait for Twitch auth/autologin to settle on launch (or first login after enabling)
    [Header("Startup Warmup")]
    [SerializeField, Min(0.1f)] private float loginWarmupSeconds = 3f;
    [SerializeField, Min(0.05f)] private float warmupStepSeconds = 0.25f;

    [Header("Localization")]
    [SerializeField] private LocalizedString notLoggedInMessage;

    private const string Pref_LastWanted = "TwitchMode.Wanted"; // remembers user's last choice

    private TwitchAuthorizationManager Auth => Singleton.Instance?.twitchAuthorizationManager;
    private TwitchModeManager Mode => Singleton.Instance?.twitchModeManager;

    /// <summary>
    /// Without this guard, setting isOn from code would fire OnToggled, which writes prefs and
    /// enables or disables the mode.
    /// </summary>
    private bool _suppress;                    // guards onValueChanged while we set isOn internally
    private Coroutine _startupRoutine;         // auto-enable attempt started on enable; stopped on disable
    private Coroutine _reflectRoutine;         // ticks while visible so toggle matches manager

    #region Unity

    void Reset()
    {
        if (!toggle) toggle = GetComponent<Toggle>();
    }

    void OnEnable()
    {
        if (!toggle) toggle = GetComponent<Toggle>();
        toggle.onValueChanged.AddListener(OnToggled);

        // Restore last wish (so you don't have to press Enable every time)
        bool lastWanted = PlayerPrefs.GetInt(Pref_LastWanted, 0) == 1;

        // Mirror current mode instantly if possible
        bool modeOn = Mode != null && Mode.IsEnabled;

        bool login = IsOnline() && IsLoggedIn();

        _suppress = true;
        // The toggle starts on only when the mode is already on and the account is online and
        // logged in. Otherwise it stays off until a warmup or auth event turns it on.
        toggle.isOn = modeOn && login;   // if already on, reflect; else start off until warmup completes
        _suppress = false;

        // Bring up Twitch auth, but don't change things until we're sure we're logged in
        Auth?.BeginUIPoll();

        // This is unsubscribed in OnDisable. The same Auth instance must still be present then, or
        // the handler stays attached.
        if (Auth != null)
            Auth.OnAuthChanged += HandleAuthChanged;

        // Re-check how logged we are, in case this toggle is reopened after login 
        RefreshAuthAndInteractivity(revertToOffIfNotEligible: true);

        // If user wanted it on previously, give login a few seconds then auto-enable
        if (lastWanted && !modeOn)
            _startupRoutine = StartCoroutine(TryAutoEnable());

        // always reflect without user input (covers cases where mode gets toggled elsewhere)
        _reflectRoutine = StartCoroutine(ReflectToggleFromMode());
    }

    void OnDisable()
    {
        toggle.onValueChanged.RemoveListener(OnToggled);

        if (Auth != null)
            Auth.OnAuthChanged -= HandleAuthChanged;

        Auth?.EndUIPoll();

        if (_startupRoutine != null)
        {
            StopCoroutine(_startupRoutine);
            _startupRoutine = null;
        }

        if (_reflectRoutine != null)
        {
            StopCoroutine(_reflectRoutine);
            _reflectRoutine = null;
        }
    }

    #endregion

    #region UI Handlers

    private void OnToggled(bool on)
    {
        if (_suppress) return;

        // OFF: reflect immediately and remember
        if (!on)
        {
            // The wish is cleared before disabling, so an auth event arriving later will not
            // re-enable the mode.
            PlayerPrefs.SetInt(Pref_LastWanted, 0);
            PlayerPrefs.Save();
            Mode?.DisableTwitchMode();
            return;
        }

        // ON: only allow if we're authenticated (login present). Interactivity should already be gated,
        // but keep a belt & suspenders check here in case something toggles early.
        if (!IsOnline() || !IsLoggedIn())
        {
            _suppress = true;
            toggle.isOn = false;
            _suppress = false;

            PlayerPrefs.SetInt(Pref_LastWanted, 0);
            PlayerPrefs.Save();
            return;
        }

        PlayerPrefs.SetInt(Pref_LastWanted, 1);
        PlayerPrefs.Save();

        // If we're logged in right now, enable immediately. Otherwise give it a moment (race with auth/autologin).
        StartCoroutine(EnableWhenLoggedInOrRevert());
    }

    private void HandleAuthChanged(TwitchSDK.Interop.AuthStatus? status, string[] scopes, string login)
    {
        bool logged = status == TwitchSDK.Interop.AuthStatus.LoggedIn;
        bool online = IsOnline();
        bool canToggle = logged && online;

        // Always reflect interactivity immediately
        if (toggle) toggle.interactable = canToggle;

        if (!canToggle)
        {
            // Dropped auth or went offline -> ensure UI shows Off and mode is off
            _suppress = true; if (toggle) toggle.isOn = false; _suppress = false;

            PlayerPrefs.SetInt(Pref_LastWanted, 0);
            PlayerPrefs.Save();

            Mode?.DisableTwitchMode();
            return;
        }

        // If the user wanted it on, auto-enable now that we’re logged in/online.
        bool wanted = PlayerPrefs.GetInt(Pref_LastWanted, 0) == 1;
        if (wanted)
        {
            // EnableTwitchMode returns early when the mode is already on, so repeated auth events
            // are harmless.
            Mode?.EnableTwitchMode();

            // Keep the toggle visually on as well, in case something turned it off.
            if (toggle && !toggle.isOn)
            {
                _suppress = true;
                toggle.isOn = true;
                _suppress = false;
            }
        }
    }

    public void RefreshAuthAndInteractivity(bool revertToOffIfNotEligible = true)
    {
        bool logged = IsLoggedIn();
        bool online = IsOnline();
        bool canToggle = logged && online;

        if (toggle) toggle.interactable = canToggle;

        if (!canToggle && revertToOffIfNotEligible)
        {
            _suppress = true; if (toggle) toggle.isOn = false; _suppress = false;
            PlayerPrefs.SetInt(Pref_LastWanted, 0);
            PlayerPrefs.Save();
            // don’t touch feature flags here—just reflect UI; HandleAuthChanged will call Disable when needed
        }
    }

    #endregion

    #region Helpers

    private bool IsLoggedIn()
    {
        var status = Auth?.CurrentStatus
                        ?? Twitch.API.GetAuthState()?.MaybeResult?.Status;

        return status == TwitchSDK.Interop.AuthStatus.LoggedIn;
    }


    private IEnumerator TryAutoEnable()
    {
        // If already satisfied, enable immediately.
        if (IsOnline() && IsLoggedIn())
        {
            Mode?.EnableTwitchMode();
            yield break;
        }

        float t = 0f;
        while (t < loginWarmupSeconds)
        {
            if (IsOnline() && IsLoggedIn())
            {
                Mode?.EnableTwitchMode();
                yield break;
            }
            // Time is counted by step, not by real time. With 3s and 0.25s there are at most 12
            // checks, about 3s plus frame delays.
            t += warmupStepSeconds;
            yield return new WaitForSeconds(warmupStepSeconds);
        }

        // Timed out: stay OFF and forget the user’s wish since we’re not logged in yet.
        _suppress = true; if (toggle) toggle.isOn = false; _suppress = false;
        PlayerPrefs.SetInt(Pref_LastWanted, 0);
        PlayerPrefs.Save();
    }

    private IEnumerator EnableWhenLoggedInOrRevert()
    {
        // If we're already logged in, enable now.
        if (IsLoggedIn())
        {
            Mode?.EnableTwitchMode();
            yield break;
        }

        // Otherwise wait briefly (auto-login/auth bootstrap race).
        float t = 0f;
        while (t < loginWarmupSeconds)
        {
            if (IsLoggedIn())
            {
                Mode?.EnableTwitchMode();
                yield break;
            }
            t += warmupStepSeconds;
            yield return new WaitForSeconds(warmupStepSeconds);
        }

        // Still not logged in -> revert UI and tell the user.
        _suppress = true;
        toggle.isOn = false;
        _suppress = false;

        PlayerPrefs.SetInt(Pref_LastWanted, 0);
        PlayerPrefs.Save();

        // Pick localized text or fallback
        string msg = notLoggedInMessage.IsEmpty
            ? "Please link your Twitch account in Settings first."
            : notLoggedInMessage.GetLocalizedString();

        Singleton.Instance?.floaterManager
            ?.SpawnInfoFloater(msg, transform.position, Color.red, 1f);
    }

    private IEnumerator ReflectToggleFromMode()
    {
        // Small poll loop so the toggle always matches the manager state.
        var wait = new WaitForSeconds(0.25f);
        // The loop exits on its own when the object is disabled. OnDisable also stops it.
        while (isActiveAndEnabled)
        {
            bool modeOn = (Mode != null) && Mode.IsEnabled;
            if (toggle != null && toggle.isOn != modeOn)
            {
                _suppress = true;
                // This keeps the toggle in step when the mode is changed elsewhere. It runs every
                // 0.25s, so changes can take up to that long to show.
                toggle.isOn = modeOn;
                _suppress = false;
            }
            yield return wait;
        }
    }

    private static bool IsOnline()
    {
        // This reports only whether a network is available. It does not confirm that Twitch can be
        // reached.
        return Application.internetReachability != NetworkReachability.NotReachable;
    }

    #endregion
}
