/*
 * Shows whether a Twitch account is linked and lets the player change streaming options. Those
 * options are feature toggles, how many avatars to spawn and the prediction round interval, all
 * held by singleton managers. Clicks and toggles write only to the managers, and the number labels
 * redraw from the managers' change events rather than from the clicks themselves. Button listeners
 * are added once in Awake; auth and interval events and toggle listeners are added on enable and
 * removed on disable. After a link click, a short grace window keeps the authorizing text visible
 * until the status reaches logged in or waiting for code.
 */
using Febucci.UI;
using TwitchSDK.Interop;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization;

public class TwitchSettingsPanel : MenuPanel
{
    [Header("UI")]
    [SerializeField] private Button linkButton;
    [SerializeField] private Button logoutButton;
    [SerializeField] private TextAnimator_TMP statusLabel;

    [Header("Localization")]
    [SerializeField] private LocalizedString keyCheckingLoc;
    [SerializeField] private LocalizedString keyLoggedOutLoc;
    [SerializeField] private LocalizedString keyWaitingForCodeLoc;
    [SerializeField] private LocalizedString keyLoggedInLoc;
    [SerializeField] private LocalizedString keyAuthorizingLoc;
    
    [Header("Avatars")]
    [SerializeField] private Toggle avatarFeatureToggle;
    [SerializeField] private Toggle showChatMessagesToggle;
    [Header("Avatars Count")]
    [SerializeField] private Button maxAvatarsLeftButton;    // ◀
    [SerializeField] private Button maxAvatarsRightButton;   // ▶
    [SerializeField] private TMP_Text maxAvatarsValueLabel;  // "25"
    [SerializeField, Min(1)] private int minMaxAvatarsUI = 5;
    [SerializeField, Min(1)] private int maxMaxAvatarsUI = 500;
    [Header("Prediction Interval")]
    [SerializeField] private Button intervalLeftButton;   // ◀
    [SerializeField] private Button intervalRightButton;  // ▶
    [SerializeField] private TMP_Text intervalValueLabel;
    [SerializeField, Min(1)] private int minInterval = 1;
    [SerializeField, Min(1)] private int maxInterval = 10;
    [Header("Special Map Layers")]
    [SerializeField] private Toggle specialMapLayersToggle;

    /// <summary>
    /// Length of the grace window, in real seconds, that starts when the link button is clicked.
    /// </summary>
    [SerializeField, Min(1)] float authorizingGraceSeconds = 12f;
    /// <summary>
    /// A value of -1 means no window, since realtimeSinceStartup is never negative.
    /// </summary>
    float _authorizingGraceUntil = -1f;
    /// <summary>
    /// Example: a click at 30s with 12s of grace sets the end to 42s, so any status other than
    /// logged in or waiting for code that arrives before 42s still reads as authorizing.
    /// </summary>
    bool InAuthorizingGrace => Time.realtimeSinceStartup < _authorizingGraceUntil;

    /// <summary>
    /// Both properties are looked up on each access and are null when the singleton or its manager
    /// is missing, so every use checks for null first.
    /// </summary>
    private TwitchAuthorizationManager _auth =>
        Singleton.Instance?.twitchAuthorizationManager;
    private TwitchModeManager _mgr =>
        Singleton.Instance?.twitchModeManager;

    private void Awake()
    {
        if (linkButton) linkButton.onClick.AddListener(OnLinkClicked);
        if (logoutButton) logoutButton.onClick.AddListener(OnLogoutClicked);
        if (intervalLeftButton) intervalLeftButton.onClick.AddListener(() => NudgeInterval(-1));
        if (intervalRightButton) intervalRightButton.onClick.AddListener(() => NudgeInterval(+1));
        if (maxAvatarsLeftButton) maxAvatarsLeftButton.onClick.AddListener(() => NudgeMaxAvatars(-1));
        if (maxAvatarsRightButton) maxAvatarsRightButton.onClick.AddListener(() => NudgeMaxAvatars(+1));
        if (_mgr != null)
        {
            _mgr.OnMaxAvatarsToSpawnChanged += HandleMaxAvatarsChangedFromMgr;
            RefreshMaxAvatarsUI(_mgr.MaxAvatarsToSpawn);
        }
        else
        {
            // Clamped to 5..500 by default, so 100 is shown as it is.
            RefreshMaxAvatarsUI(100); // fallback
        }
    }

    private void OnEnable()
    {
        if (_auth != null)
        {
            _auth.OnAuthChanged += HandleAuthChanged;
            // Paired with EndUIPoll in OnDisable, so polling only runs while the panel is enabled.
            _auth.BeginUIPoll();
        }

        if (_mgr != null)
        {
            _mgr.OnPredictionRoundIntervalChanged += HandleIntervalChangedFromMgr;

            if (avatarFeatureToggle)
            {
                // Set without notify, and before the listeners are added below, so syncing the
                // toggles from the manager does not write the same values back.
                avatarFeatureToggle.SetIsOnWithoutNotify(_mgr.GetFeatureEnabled(TwitchFeatureKey.Avatars));
            }
            if (showChatMessagesToggle)
            {
                showChatMessagesToggle.SetIsOnWithoutNotify(_mgr.ShowChatMessages);
            }
            if (specialMapLayersToggle)
            {
                specialMapLayersToggle.SetIsOnWithoutNotify(_mgr.GetFeatureEnabled(TwitchFeatureKey.SpecialMapLayers));
            }
            
            RefreshIntervalUI(_mgr.PredictionRoundInterval);
        }
        else
        {
            RefreshIntervalUI(1); // fallback baseline
        }
        // Draws the status once at enable time; if the auth manager is missing, the status is null
        // and the label shows the checking text.
        HandleAuthChanged(_auth?.CurrentStatus, _auth?.CurrentScopes, _auth?.CurrentDisplayName);
        // Clears any leftover grace window so reopening the panel shows the real status.
        _authorizingGraceUntil = -1f;

        if (avatarFeatureToggle)
        {
            avatarFeatureToggle.onValueChanged.AddListener(OnAvatarFeatureToggled);
        }
        if (showChatMessagesToggle)
        {
            showChatMessagesToggle.onValueChanged.AddListener(OnShowChatMessagesToggled);
        }
        if (specialMapLayersToggle)
        {
            specialMapLayersToggle.onValueChanged.AddListener(OnSpecialMapLayersToggled);
        }
    }

    private void OnDisable()
    {
        if (_auth != null)
        {
            _auth.OnAuthChanged -= HandleAuthChanged;
            _auth.EndUIPoll();
        }

        if (_mgr != null)
        {
            _mgr.OnPredictionRoundIntervalChanged -= HandleIntervalChangedFromMgr;
        }
        _authorizingGraceUntil = -1f;

        if (avatarFeatureToggle)
        {
            avatarFeatureToggle.onValueChanged.RemoveListener(OnAvatarFeatureToggled);
        }
        if (showChatMessagesToggle)
        {
            showChatMessagesToggle.onValueChanged.RemoveListener(OnShowChatMessagesToggled);
        }
        if (specialMapLayersToggle)
        {
            specialMapLayersToggle.onValueChanged.RemoveListener(OnSpecialMapLayersToggled);
        }
    }

    private void OnLinkClicked()
    {
        // The window is set before the link call, so a status event raised during that call is
        // already covered.
        _authorizingGraceUntil = Time.realtimeSinceStartup + authorizingGraceSeconds;
        _auth?.LinkOrReauthorize();
        if (statusLabel) statusLabel.SetText(keyAuthorizingLoc.GetLocalizedString());
    }

    private void OnLogoutClicked() => _auth?.LogOut();

    private void HandleAuthChanged(AuthStatus? status, string[] scopes, string displayName)
    {
        string text;

        // A null status also falls into this branch while the grace window is active.
        if (InAuthorizingGrace && status is not (AuthStatus.LoggedIn or AuthStatus.WaitingForCode))
        {
            text = keyAuthorizingLoc.GetLocalizedString();
        }
        else
        {
            // Default text for a null status and for any status not listed in the switch.
            text = keyCheckingLoc.GetLocalizedString();

            if (status is { } s)
            {
                switch (s)
                {
                    case AuthStatus.LoggedOut:
                        text = keyLoggedOutLoc.GetLocalizedString();
                        break;
                    case AuthStatus.WaitingForCode:
                        text = keyWaitingForCodeLoc.GetLocalizedString();
                        break;
                    case AuthStatus.LoggedIn:
                        var statusText = string.IsNullOrEmpty(displayName) ? "..." : displayName;
                        text = keyLoggedInLoc.GetLocalizedString(statusText);
                        // Reaching logged in ends the grace window early.
                        _authorizingGraceUntil = -1f;
                        break;
                }
            }
        }

        // The text is only reassigned when it differs, so repeated identical status events leave
        // the label alone.
        if (text != statusLabel.textFull)
        {
            statusLabel.SetText(text);
        }
        
        // A null status counts as logged out, so the logout button is disabled.
        bool isLoggedIn = (status == AuthStatus.LoggedIn);
        if (logoutButton) logoutButton.interactable = isLoggedIn;

        if (linkButton) linkButton.interactable = true;
    }
    private void RefreshIntervalUI(int val)
    {
        // The clamp only affects the displayed number; the manager's value is not changed here.
        val = Mathf.Clamp(val, minInterval, maxInterval);
        if (intervalValueLabel) intervalValueLabel.text = val.ToString();
    }

    private void HandleIntervalChangedFromMgr(int newVal)
        => RefreshIntervalUI(newVal);

    private void NudgeInterval(int delta)
    {
        if (_mgr == null) return;
        // The label is not set here; it updates through the manager's change event. Example:
        // interval 10 plus 1 gives 11, which clamps to 10, so the same value is set again.
        int cur = Mathf.Clamp(_mgr.PredictionRoundInterval + delta, minInterval, maxInterval);
        _mgr.SetPredictionRoundInterval(cur);
    }

    private void OnAvatarFeatureToggled(bool on)
    {
        if (_mgr == null) return;
        _mgr.SetFeatureEnabled(TwitchFeatureKey.Avatars, on);
    }
    private void OnShowChatMessagesToggled(bool on)
    {
        // Does nothing when the manager is missing.
        _mgr?.SetShowChatMessages(on);
    }
    
    private void RefreshMaxAvatarsUI(int val)
    {
        // The range is 5..500 by default, so a manager value of 800 would display as 500.
        val = Mathf.Clamp(val, minMaxAvatarsUI, maxMaxAvatarsUI);
        if (maxAvatarsValueLabel) maxAvatarsValueLabel.text = val.ToString();
    }

    private void HandleMaxAvatarsChangedFromMgr(int newVal)
        => RefreshMaxAvatarsUI(newVal);

    private void NudgeMaxAvatars(int delta)
    {
        if (_mgr == null) return;
        // Each click moves the value by one within the clamp. Example: 5 minus 1 stays at 5, and
        // 500 plus 1 stays at 500.
        int cur = Mathf.Clamp(_mgr.MaxAvatarsToSpawn + delta, minMaxAvatarsUI, maxMaxAvatarsUI);
        _mgr.SetMaxAvatarsToSpawn(cur);
    }

    private void OnSpecialMapLayersToggled(bool on)
    {
        if (_mgr == null) return;
        // The toggle's new state is passed straight to the manager under the special map layers
        // key.
        _mgr.SetFeatureEnabled(TwitchFeatureKey.SpecialMapLayers, on);
    }
}
