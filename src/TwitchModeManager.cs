/*
 * Keeps a saved on/off mode and a list of feature bindings, and starts or stops each binding's
 * component as the mode or a per-feature flag changes. Awake casts each binding's component to
 * ITwitchFeature, loads the mode, feature flags and three clamped settings from PlayerPrefs, then
 * forces the mode off. Start then sends start or stop calls that match IsEnabled at that moment.
 * Each setter clamps its value, saves it at once and raises its change event only when the value
 * actually differs. The quitting hook stops all features once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owns Twitch Mode on/off state. In Twitch mode, all enabled registered features (avatars, pinball, prediction, …)
/// run. When off, they stop.
/// </summary>
public class TwitchModeManager : MonoBehaviour
{
    [SerializeField] private int defaultPredictionRoundInterval = 1;
    [SerializeField] public int minNumberMarbles = 5;
    [SerializeField] public int maxNumberMarbles = 100;
    /// <summary>
    /// x is the inclusive minimum and y the inclusive maximum passed to Mathf.Clamp. The same
    /// applies to maxAvatarsBounds.
    /// </summary>
    [SerializeField] private Vector2Int predictionRoundIntervalBounds = new Vector2Int(1, 10);

    [SerializeField] private bool showChatMessagesDefault = true;

    [SerializeField] private int defaultMaxAvatarsToSpawn = 100;
    [SerializeField] private Vector2Int maxAvatarsBounds = new Vector2Int(5, 500);

    /// <summary>
    /// The serialized enabled flag on each binding is only a default. LoadPrefs overwrites it with
    /// the saved per-feature value.
    /// </summary>
    [SerializeField] private List<FeatureBinding> _features = new List<FeatureBinding>();

    private const string Pref_TwitchMode = "TwitchMode.Enabled";
    private const string Pref_PredictionRoundInterval = "Twitch.Prediction.RoundInterval";
    private int _predictionRoundInterval;

    private const string Pref_ShowChatMessages = "Twitch.Avatars.ShowChatMessages";
    private bool _showChatMessages;

    private const string Pref_MaxAvatarsToSpawn = "Twitch.Avatars.MaxCount";
    private int _maxAvatarsToSpawn;

    /// <summary>
    /// The key is formatted by name, so Avatars gives "TwitchFeature:Avatars". Renaming an enum
    /// member therefore orphans its saved flag.
    /// </summary>
    private static string Pref_Feature(TwitchFeatureKey k) => $"TwitchFeature:{k}";

    public int PredictionRoundInterval => _predictionRoundInterval;

    public event Action<int> OnPredictionRoundIntervalChanged;

    public bool ShowChatMessages => _showChatMessages;

    public event Action<bool> OnShowChatMessagesChanged;

    public int MaxAvatarsToSpawn => _maxAvatarsToSpawn;

    public event Action<int> OnMaxAvatarsToSpawnChanged;

    //true if twitch mode is enabled.
    public bool IsEnabled { get; private set; } = false;

    /// <summary>
    /// Makes HandleEarlyQuit act at most once, even if quitting is raised again.
    /// </summary>
    private bool _didEarlyStop;

    private void OnEnable()
    {
        Application.quitting += HandleEarlyQuit;
    }

    private void OnDisable()
    {
        Application.quitting -= HandleEarlyQuit;
    }

    private void Awake()
    {
        // The `as` cast gives null when the component is unassigned or doesn't implement
        // ITwitchFeature. SetFeatureEnabled and EnableTwitchMode skip such bindings.
        foreach (var b in _features)
            b.feature = b.featureComponent as ITwitchFeature;

        // Prefs must load first because DisableTwitchMode returns early unless IsEnabled is true.
        // A saved "on" is then turned off, written back as 0, and its features are stopped.
        LoadPrefs();

        // Always start with twitch mode disabled
        DisableTwitchMode();
    }

    private void LoadPrefs()
    {
        // The default is the current IsEnabled (false at this point), so a missing key reads as
        // off.
        IsEnabled = PlayerPrefs.GetInt(Pref_TwitchMode, IsEnabled ? 1 : 0) == 1;

        foreach (var b in _features)
        {
            int def = b.enabled ? 1 : 0;

            // Migrate legacy Avatars pref if it exists and no per-key pref set yet
            if (b.key == TwitchFeatureKey.Avatars && PlayerPrefs.HasKey("PREF_AVATAR_FEATURE"))
            {
                // The legacy value only becomes the default. A per-key pref, once saved, takes
                // precedence over it.
                def = PlayerPrefs.GetInt("PREF_AVATAR_FEATURE", def);
            }

            b.enabled = PlayerPrefs.GetInt(Pref_Feature(b.key), def) == 1;
        }

        int defaultInterval = Mathf.Clamp(defaultPredictionRoundInterval, predictionRoundIntervalBounds.x, predictionRoundIntervalBounds.y);
        _predictionRoundInterval = PlayerPrefs.GetInt(Pref_PredictionRoundInterval, defaultInterval);
        // Clamped again because a stored value may lie outside bounds that were changed since. For
        // example, stored 15 with bounds (1,10) gives 10. The clamped value is not written back.
        _predictionRoundInterval = Mathf.Clamp(_predictionRoundInterval, predictionRoundIntervalBounds.x, predictionRoundIntervalBounds.y);

        _showChatMessages = PlayerPrefs.GetInt(Pref_ShowChatMessages, showChatMessagesDefault ? 1 : 0) == 1;

        int defaultMax = Mathf.Clamp(defaultMaxAvatarsToSpawn, maxAvatarsBounds.x, maxAvatarsBounds.y);
        _maxAvatarsToSpawn = PlayerPrefs.GetInt(Pref_MaxAvatarsToSpawn, defaultMax);
        _maxAvatarsToSpawn = Mathf.Clamp(_maxAvatarsToSpawn, maxAvatarsBounds.x, maxAvatarsBounds.y);
    }

    private void SaveModePref()
    {
        PlayerPrefs.SetInt(Pref_TwitchMode, IsEnabled ? 1 : 0);
        PlayerPrefs.Save();
    }

    private void SaveFeaturePref(TwitchFeatureKey key, bool enabled)
    {
        PlayerPrefs.SetInt(Pref_Feature(key), enabled ? 1 : 0);
        PlayerPrefs.Save();
    }

    private void Start()
    {
        if (IsEnabled)
        {
            NotifyEnabled();
        }
        else
        {
            NotifyDisabled();
        }

        Debug.Log($"[TwitchMode] Initial state (from prefs): {(IsEnabled ? "Enabled" : "Disabled")}");
    }

    //feature-level controls 
    public void SetFeatureEnabled(TwitchFeatureKey key, bool enabled)
    {
        // Find returns the first binding with this key, so later bindings sharing the key are
        // never changed.
        var b = _features.Find(f => f.key == key);
        if (b == null) return;
        if (b.enabled == enabled) return;

        b.enabled = enabled;
        SaveFeaturePref(key, enabled);

        // When the mode is off only the flag is saved. EnableTwitchMode starts the feature later
        // if its flag is still set.
        if (IsEnabled && b.feature != null)
        {
            if (enabled) b.feature.StartTwitchFeature();
            else b.feature.StopTwitchFeature();
        }
        // If Twitch Mode is off, we'll simply apply when user turns mode on.
    }

    public bool GetFeatureEnabled(TwitchFeatureKey key)
    {
        var b = _features.Find(f => f.key == key);
        return b != null && b.enabled;
    }

    public void SetPredictionRoundInterval(int value)
    {
        int v = Mathf.Clamp(value, predictionRoundIntervalBounds.x, predictionRoundIntervalBounds.y);
        // Nothing is saved or raised if clamping leaves the value unchanged. For example, current
        // 10 with a request of 12 clamps to 10 and returns.
        if (_predictionRoundInterval == v) return;

        _predictionRoundInterval = v;
        PlayerPrefs.SetInt(Pref_PredictionRoundInterval, _predictionRoundInterval);
        PlayerPrefs.Save();
        OnPredictionRoundIntervalChanged?.Invoke(_predictionRoundInterval);
    }

    public void SetShowChatMessages(bool value)
    {
        if (_showChatMessages == value) return;
        _showChatMessages = value;
        PlayerPrefs.SetInt(Pref_ShowChatMessages, value ? 1 : 0);
        PlayerPrefs.Save();
        OnShowChatMessagesChanged?.Invoke(value);
    }

    public void SetMaxAvatarsToSpawn(int value)
    {
        int v = Mathf.Clamp(value, maxAvatarsBounds.x, maxAvatarsBounds.y);
        if (v == _maxAvatarsToSpawn) return;
        _maxAvatarsToSpawn = v;
        PlayerPrefs.SetInt(Pref_MaxAvatarsToSpawn, _maxAvatarsToSpawn);
        PlayerPrefs.Save();
        // A throwing subscriber is logged instead of propagating, since the new value is already
        // stored and saved.
        try { OnMaxAvatarsToSpawnChanged?.Invoke(_maxAvatarsToSpawn); }
        catch (Exception e) { Debug.LogException(e); }
    }

    public void EnableTwitchMode()
    {
        if (IsEnabled) return;

        IsEnabled = true;
        // The mode is persisted before any feature starts, so it stays saved even if a feature's
        // start call throws.
        SaveModePref();

        // Start all enabled twitch features
        foreach (var b in _features)
        {
            if (b.enabled && b.feature != null) b.feature.StartTwitchFeature();
        }

        Singleton.Instance?.twitchAuthorizationManager?.SetTwitchModeActive(true);
        Singleton.Instance?.twitchChatMessageListener.SetTwitchModeActive(true);
        Singleton.Instance?.chatterManager?.SetTwitchModeActive(true);
    }

    public void DisableTwitchMode()
    {
        if (!IsEnabled) return;

        IsEnabled = false;
        SaveModePref();

        // Stop any running twitch features
        foreach (var b in _features)
        {
            // Every bound feature is stopped regardless of its enabled flag, which keeps flags
            // intact for the next enable.
            b.feature?.StopTwitchFeature();
        }

        Singleton.Instance?.twitchAuthorizationManager?.SetTwitchModeActive(false);
        Singleton.Instance?.twitchChatMessageListener?.SetTwitchModeActive(false);
        Singleton.Instance?.chatterManager?.SetTwitchModeActive(false);
    }

    private void NotifyEnabled()
    {
        foreach (var b in _features)
        {
            try
            {
                // Each binding is wrapped separately, so one failing feature only logs a warning
                // and the rest still start. Unlike EnableTwitchMode, only the authorization
                // manager is told afterwards.
                if (b != null && b.enabled)
                {
                    b.feature.StartTwitchFeature();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(e.Message);
            }

        }
        Singleton.Instance?.twitchAuthorizationManager?.SetTwitchModeActive(true);
    }

    private void NotifyDisabled()
    {
        foreach (var b in _features)
        {
            try
            {
                if (b != null)
                {
                    b.feature.StopTwitchFeature();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(e.Message);
            }

        }
        Singleton.Instance?.twitchAuthorizationManager?.SetTwitchModeActive(false);
    }


    /// <summary>
    /// Neither IsEnabled nor any pref changes here, so a saved mode and feature flags survive the
    /// stop.
    /// </summary>
    public void StopAllTwitchFeatures()
    {
        foreach (var b in _features)
            b.feature?.StopTwitchFeature();

        // Stop auth polling as well
        Singleton.Instance?.twitchAuthorizationManager?.SetTwitchModeActive(false);
    }

    private void HandleEarlyQuit()
    {
        if (_didEarlyStop) return;
        _didEarlyStop = true;

        // Exceptions are swallowed so teardown never stops on a failing feature.
        try { StopAllTwitchFeatures(); } catch { /* ignore on teardown */ }
    }
}
