/*
 * Keeps a live, alphabetically sorted list of chatters. It fills the list either by polling the
 * Helix chatters endpoint page by page or by generating a simulated roster. Both sources hand a
 * full set of names to ApplyRoster, which diffs it against the name dictionary, raises
 * leave/join/update events and bumps a version counter. Only one loop coroutine runs at a time,
 * held in _pollCo; TryStartPolling starts it only when CanPollNow passes, and enable/disable,
 * auth, scene and mode changes start or stop it. Chat messages, crown awards, skin picks and
 * externally injected chatters all act on the same list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

public class ChatterManager : MonoBehaviour
{
    [Header("Polling")]
    [Min(5)]
    public float refreshSeconds = 15f;         // base delay (not per-frame)
    [Min(1)]
    public int maxPagesPerRefresh = 5;         // prevent runaway pagination
    [Range(0f, 0.5f)]
    public float refreshJitter = 0.15f;        // randomize by ±15% to avoid thundering herd

    /// <summary>
    /// Read only in HandleGameSceneEntered; CanPollNow refuses real polling in the game scene on
    /// its own, so a running PollLoop still ends at its next check.
    /// </summary>
    public bool pollDuringGameMode = true;

    [Header("Skin Assignment")]
    [Tooltip("Choose from these databases when assigning first-time skins.")]
    public List<SkinDatabase> skinDatabases = new List<SkinDatabase>();

    [Tooltip("If ON and DEMO build, only assign SkinInfos flagged InDemo.")]
    public bool respectDemoRules = true;

    /// <summary>
    /// When on, OnChatMessage stores message text cut to maxSnippetChars; when off, logged events
    /// carry null text.
    /// </summary>
    [SerializeField] private bool captureShortText;
    [SerializeField, Range(8, 256)]
    private int defaultPerUserLogCapacity = 64;

    [SerializeField, Range(16, 128)]
    private int maxSnippetChars = 64;

    /// <summary>
    /// Names are formatted with five digits, so 1000 gives sim_user_00000 to sim_user_00999.
    /// </summary>
    [Min(0)]
    public int simulatedChatterCount = 1000;

    [Tooltip("If ON, only assign skins the player owns.")]
    public bool onlyUseUnlockedSkins;

    /// <summary>
    /// Applied once per SimLoop tick, not per second: at 2 with refreshSeconds 15, two random
    /// chatters are touched every 15 s.
    /// </summary>
    [Tooltip("Fake activity pings per second across the simulated roster.")]
    [Min(0f)]
    public float simulatedActivityPerSecond = 2f;

    [Header("Simulation")]
    public bool simulateLargeAudience;
    /// <summary>
    /// Starts false, so Update restarts the loop on the first Twitch-mode frame if simulation is
    /// already on.
    /// </summary>
    bool _lastSimulateLargeAudience;

    [Header("Debug")]
    public bool logInfo;
    public bool logErrors = true;

    // Live list used by the UI
    public List<ChatterInfo> chatters { get; private set; } = new List<ChatterInfo>();

    // ---- Local models for a tiny JSON "schema" (JsonUtility-friendly) ----
    [Serializable] private class HelixChatter { public string user_login; }
    /// <summary>
    /// JsonUtility maps by field name, so these fields must match the Helix JSON keys exactly.
    /// </summary>
    [Serializable] private class HelixPagination { public string cursor; }
    [Serializable] private class HelixChattersRoot { public HelixChatter[] data; public HelixPagination pagination; }
    public event Action<List<ChatterInfo>> OnChatterListUpdated;
    public event Action<ChatterInfo> OnChatterJoined;
    public event Action<ChatterInfo> OnChatterLeft;

    /// <summary>
    /// Incremented by ApplyRoster, InjectExternalChatter and RemoveExternalChatter;
    /// ForceRefresh_Coroutine treats any change as success.
    /// </summary>
    int _rosterVersion;
    TwitchAuthorizationManager _auth;
    /// <summary>
    /// Null means no loop is running; each loop clears it itself when its condition fails.
    /// </summary>
    Coroutine _pollCo;
    System.Random _rng = new System.Random();
    /// <summary>
    /// Holds roster chatters only; injected chatters live in chatters alone until a roster
    /// containing their name adopts them.
    /// </summary>
    Dictionary<string, ChatterInfo> _byName = new Dictionary<string, ChatterInfo>(StringComparer.OrdinalIgnoreCase);

    bool _twitchModeOn;
    bool _inGameScene;

    public void ForceRefresh()
    {
        // A real fetch runs beside any running PollLoop and rechecks CanPollNow itself, so it does
        // nothing when polling is not allowed.
        if (!simulateLargeAudience)
            StartCoroutine(FetchOnce());            // real fetch now
        else
            BuildOrRefreshSimulatedRoster();        // refresh sim immediately
    }

    private void Update()
    {
        // If not in twitch mode, ignore
        if (!_twitchModeOn) return;

        // Restarting swaps PollLoop and SimLoop when the simulate flag is toggled at runtime.
        if (simulateLargeAudience != _lastSimulateLargeAudience) // track last flag
        {
            _lastSimulateLargeAudience = simulateLargeAudience;
            StopPolling();
            TryStartPolling();  // if sim switched on/off
        }
    }

    /// <summary>
    /// Reports true once _rosterVersion moves before the deadline; a maxWaitSeconds of 0 still
    /// waits 0.01 s.
    /// </summary>
    public IEnumerator ForceRefresh_Coroutine(float maxWaitSeconds = 2f, Action<bool> onDone = null)
    {
        if (simulateLargeAudience)
        {
            BuildOrRefreshSimulatedRoster();
            // The one-frame yield lets listeners attach before onDone runs.
            yield return null; // allow listeners to attach
            onDone?.Invoke(true);
            yield break;
        }

        if (!CanPollNow())
        {
            onDone?.Invoke(false);
            yield break;
        }

        int startVersion = _rosterVersion;
        StartCoroutine(FetchOnce());

        // Real time is used, so a paused timeScale does not stretch the wait.
        float deadline = Time.realtimeSinceStartup + Mathf.Max(0.01f, maxWaitSeconds);
        while (Time.realtimeSinceStartup < deadline && _rosterVersion == startVersion)
            yield return null;

        onDone?.Invoke(_rosterVersion != startVersion);
    }

    void Awake()
    {
        // If the singleton or manager is missing, _auth stays null and CanPollNow refuses real
        // polling.
        _auth = Singleton.Instance?.twitchAuthorizationManager;
    }

    void OnEnable()
    {
        if (_auth != null)
            _auth.OnAuthChanged += OnAuthChanged;

        TwitchChatMessageListener.OnChatMessage += OnChatMessage;
        _twitchModeOn = Singleton.Instance?.twitchModeManager?.IsEnabled == true;
        GameSingleton.GameSceneEnteredEvent += HandleGameSceneEntered;
        GameSingleton.GameSceneExitedEvent += HandleGameSceneExited;
        // Subscriptions are made before the first start attempt so auth or scene changes
        // afterwards can restart polling.
        TryStartPolling();
    }

    void OnDisable()
    {
        GameSingleton.GameSceneEnteredEvent -= HandleGameSceneEntered;
        GameSingleton.GameSceneExitedEvent -= HandleGameSceneExited;
        TwitchChatMessageListener.OnChatMessage -= OnChatMessage;
        if (_auth != null) _auth.OnAuthChanged -= OnAuthChanged;
        StopPolling();
    }

    void HandleGameSceneEntered()
    {
        _inGameScene = true;
        // In simulation the loop keeps running through the game scene.
        if (!pollDuringGameMode && !simulateLargeAudience)
            StopPolling();
    }

    void HandleGameSceneExited()
    {
        _inGameScene = false;
        // Restart is attempted because the real loop ends itself while in the game scene.
        TryStartPolling();
    }

    public void SetTwitchModeActive(bool on)
    {
        _twitchModeOn = on;
        if (on) TryStartPolling(); else StopPolling();
    }

    void OnAuthChanged(TwitchSDK.Interop.AuthStatus? status, string[] scopes, string display)
    {
        // The arguments are ignored; CanPollNow rereads status, token and scopes from _auth.
        TryStartPolling();
    }

    // ---- Start / Stop ----

    bool CanPollNow()
    {
        // Simulation bypasses the auth, scope, scene and Twitch-mode checks.
        if (simulateLargeAudience) return true; // sim runs regardless
        if (_inGameScene) return false;         // no HTTP in game scene
        bool authed = _auth != null
                   && _auth.CurrentStatus == TwitchSDK.Interop.AuthStatus.LoggedIn
                   && !string.IsNullOrEmpty(_auth.AccessToken);
        bool scoped = _auth != null && _auth.HasScopes("moderator:read:chatters");
        return authed && scoped && _twitchModeOn;
    }

    void TryStartPolling()
    {
        // Prevents a second loop while one is held in _pollCo.
        if (_pollCo != null) return;
        if (!CanPollNow()) return;

        // The roster is built immediately so the list is populated before the first SimLoop wait.
        if (simulateLargeAudience)
        {
            BuildOrRefreshSimulatedRoster();
            _pollCo = StartCoroutine(SimLoop());
        }
        else
        {
            _pollCo = StartCoroutine(PollLoop());
        }
    }
    void StopPolling()
    {
        if (_pollCo != null)
        {
            StopCoroutine(_pollCo);
            _pollCo = null;
        }
    }
    IEnumerator PollLoop()
    {
        // Do one immediate refresh, then loop
        yield return FetchOnce();

        // A single WaitForSeconds is reused, so the jittered delay is the same for every
        // iteration.
        var wait = new WaitForSeconds(Mathf.Max(1f, refreshSeconds * (1f + UnityEngine.Random.Range(-refreshJitter, refreshJitter))));
        while (CanPollNow())
        {
            yield return wait;
            yield return FetchOnce();
        }

        // Clearing the handle lets TryStartPolling start a fresh loop later.
        _pollCo = null; // loop ended because polling is no longer allowed
    }

    IEnumerator FetchOnce()
    {
        // Cheap path: if we cannot poll, skip.
        if (!CanPollNow()) yield break;

        // We'll accumulate a fresh roster here.
        HashSet<string> newNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Any failed request or parse exits before ApplyRoster, leaving the current roster and
        // version untouched.
        string cursor = null;
        for (int page = 0; page < maxPagesPerRefresh; page++)
        {
            // The user id is sent as both broadcaster and moderator, so the authorized account's
            // own channel is queried.
            string url =
                "https://api.twitch.tv/helix/chat/chatters" +
                "?broadcaster_id=" + _auth.UserId +
                "&moderator_id=" + _auth.UserId +
                (!string.IsNullOrEmpty(cursor) ? "&after=" + UnityWebRequest.EscapeURL(cursor) : "");

            using (var req = UnityWebRequest.Get(url))
            {
                req.SetRequestHeader("Authorization", "Bearer " + _auth.AccessToken);
                req.SetRequestHeader("Client-Id", _auth.ClientId ?? string.Empty);
                req.SetRequestHeader("Accept-Encoding", "gzip");
                if (logInfo) Debug.Log("[ChatterManager] GET " + url);

                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success)
                {
                    if (logErrors) Debug.LogWarning($"[ChatterManager] Helix request failed: {req.responseCode} {req.error}");
                    yield break;
                }

                string json = req.downloadHandler.text;
                // TryParseChatters overwrites cursor, which drives the next page's after parameter
                // and the break check below.
                if (!TryParseChatters(json, out var batch, out cursor))
                {
                    if (logErrors) Debug.LogWarning("[ChatterManager] Parse failed.");
                    yield break;
                }

                foreach (var login in batch)
                    newNames.Add(login);

                // An empty cursor means Helix has no more pages.
                if (String.IsNullOrEmpty(cursor))
                    break;
            }
        }

        ApplyRoster(newNames);
    }

    /// <summary>
    /// Blank logins are skipped and others trimmed; any exception from JsonUtility becomes a false
    /// return with empty outputs.
    /// </summary>
    bool TryParseChatters(string json, out List<string> logins, out string next)
    {
        logins = new List<string>();
        next = null;
        try
        {
            var root = JsonUtility.FromJson<HelixChattersRoot>(json);
            if (root?.data != null)
                for (int i = 0; i < root.data.Length; i++)
                    if (!string.IsNullOrWhiteSpace(root.data[i].user_login))
                        logins.Add(root.data[i].user_login.Trim());
            next = root?.pagination?.cursor;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Diffs by name: the current roster a,b with incoming b,c removes a, keeps b's existing
    /// ChatterInfo, adds c, then sorts and bumps the version once.
    /// </summary>
    void ApplyRoster(HashSet<string> newNames)
    {
        // Remove missing
        foreach (var k in _byName.Keys.Where(k => !newNames.Contains(k)).ToList())
        {
            // Keys are copied to a list first so removal does not alter the dictionary during
            // enumeration.
            if (_byName.TryGetValue(k, out var ci))
            {
                _byName.Remove(k);
                chatters.Remove(ci);
                SafeInvoke(OnChatterLeft, ci);
            }
        }

        // Add new
        foreach (var name in newNames)
        {
            if (!_byName.ContainsKey(name))
            {
                // An injected chatter who joins the roster is taken over, not added a second time.
                if (TryGetChatter(name, out var injected))
                {
                    // The adopted chatter keeps its skin and is not announced again, since it is
                    // already in the list.
                    _byName[name] = injected;
                    continue;
                }

                var ci = new ChatterInfo
                {
                    username = name,
                    lastSpokeAt = 0f,
                    realChatter = true,
                };
                // May be null when no skin passes the filters.
                ci.skin = PickRandomSkin();

                _byName[name] = ci;
                chatters.Add(ci);
                SafeInvoke(OnChatterJoined, ci);
            }
        }

        // ensure alphabetical by username
        chatters.Sort((a, b) => string.Compare(a.username, b.username, StringComparison.OrdinalIgnoreCase));

        // The list is sorted before listeners see it.
        SafeInvoke(OnChatterListUpdated, chatters);

        _rosterVersion++;
    }

    /// <summary>
    /// Loops while the flag stays on, even when Twitch mode is off or auth is missing.
    /// </summary>
    IEnumerator SimLoop()
    {
        var wait = new WaitForSeconds(Mathf.Max(0.75f, refreshSeconds));
        while (simulateLargeAudience)
        {
            BuildOrRefreshSimulatedRoster();
            SimulateRandomActivity();
            yield return wait;
        }
        print("Ending sim loop");

        _pollCo = null;
    }

    void BuildOrRefreshSimulatedRoster()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The same names are rebuilt each tick, so after the first tick the diff adds and removes
        // nothing.
        for (int i = 0; i < simulatedChatterCount; i++)
            names.Add($"sim_user_{i:D5}");
        ApplyRoster(names);
    }

    void SimulateRandomActivity()
    {
        if (simulatedActivityPerSecond <= 0f || chatters.Count == 0) return;
        // 2.4 rounds to 2 pings, and 0.3 rounds to 0 but is clamped up to 1.
        int pings = Mathf.Clamp(Mathf.RoundToInt(simulatedActivityPerSecond), 1, 1000);
        for (int i = 0; i < pings; i++)
        {
            int idx;
            // The same chatter can be picked more than once in one tick.
            idx = _rng.Next(0, chatters.Count);
            chatters[idx].lastSpokeAt = Time.unscaledTime;
        }
    }

    /// <summary>
    /// Only chatters in _byName are updated; messages from injected-only or unknown logins are
    /// dropped.
    /// </summary>
    void OnChatMessage(string login, string message)
    {
        if (string.IsNullOrWhiteSpace(login)) return;
        if (_byName.TryGetValue(login, out var ci))
        {
            ci.lastSpokeAt = Time.unscaledTime;
            // The log is created on demand with the default capacity.
            ci.EnsureLog(defaultPerUserLogCapacity);
            string snippet = captureShortText ? Truncate(message, maxSnippetChars) : null;
            ci.chatLog.Push(new ChatterInfo.ChatEvent
            {
                time = Time.unscaledTime,
                kind = ChatterInfo.MessageKind.Chat,
                shortText = snippet
            });
        }
    }

    /// <summary>
    /// Null and empty strings pass through unchanged; longer text is cut to the first max
    /// characters.
    /// </summary>
    static string Truncate(string s, int max) => (string.IsNullOrEmpty(s) || s.Length <= max) ? s : s.Substring(0, max);

    /// <summary>
    /// The filters build a lazy query over every non-null SkinInfo, and nothing runs until the list
    /// is built. With demo mode on and three skins of which one is InDemo, that one is always
    /// returned.
    /// </summary>
    public Skin PickRandomSkin()
    {
        // 1) Gather candidates across DBs
        var candidates = EnumerateAllSkinInfos(); // IEnumerable<SkinDatabase.SkinInfo>

        // 2) Apply DEMO constraint if needed
        if (respectDemoRules && Singleton.Instance?.buildManager?.IsDemoMode() == true)
            candidates = candidates.Where(si => si.InDemo);

        // 3) Optional: only unlocked skins
        if (onlyUseUnlockedSkins)
        {
            // A missing save manager yields an empty set, so every candidate is filtered out and
            // null is returned.
            var owned = new HashSet<string>(
                Singleton.Instance?.saveManager?.GetOwnedSkinIDs() ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase
            );
            candidates = candidates.Where(si => si.skin != null && !string.IsNullOrEmpty(si.skin.dataName) && owned.Contains(si.skin.dataName));
        }

        // 4) Project to Skin and remove duplicates/nulls
        var skinsOnly = candidates.Select(si => si.skin).Where(s => s != null).Distinct().ToList();

        // Distinct relies on Skin's default equality when the same skin appears in several
        // databases.
        if (skinsOnly.Count == 0)
            return null;

        // The integer Range excludes its upper bound, so the index stays within the list.
        return skinsOnly[UnityEngine.Random.Range(0, skinsOnly.Count)];
    }

    private IEnumerable<SkinDatabase.SkinInfo> EnumerateAllSkinInfos()
    {
        if (skinDatabases == null) yield break;

        foreach (var db in skinDatabases)
        {
            if (db == null || db.skinInfos == null) continue;
            foreach (var si in db.skinInfos)
            {
                if (si != null && si.skin != null)
                    yield return si;
            }
        }
    }

    public event Action<ChatterInfo> OnChatterCrownChanged;
    public event Action<ChatterInfo, ChatterInfo> OnCrownTransferred; // (from, to)

    /// <summary>
    /// A linear scan that returns the first chatter with hasCrown set.
    /// </summary>
    public ChatterInfo GetCurrentCrowned()
    {
        for (int i = 0; i < chatters.Count; i++)
            if (chatters[i].hasCrown) return chatters[i];
        return null;
    }

    /// <summary>
    /// Unknown names are created as roster members with a random skin; in simulation they are
    /// marked not real.
    /// </summary>
    public bool AwardCrown(string username, bool hasCrown = true)
    {
        if (string.IsNullOrWhiteSpace(username)) return false;
        username = username.Trim();

        // Find/insert (chatters injected from outside the roster are in the list only)
        if (!_byName.TryGetValue(username, out var ci) && !TryGetChatter(username, out ci))
        {
            // Added to both _byName and the list, so the next real ApplyRoster removes this
            // chatter unless the name appears in the Helix result.
            ci = new ChatterInfo
            {
                username = username,
                lastSpokeAt = 0f,
                realChatter = !simulateLargeAudience,
                skin = PickRandomSkin() // keep existing behaviour
            };
            _byName[username] = ci;
            chatters.Add(ci);
            chatters.Sort((a, b) => string.Compare(a.username, b.username, StringComparison.OrdinalIgnoreCase));
            SafeInvoke(OnChatterJoined, ci);
            SafeInvoke(OnChatterListUpdated, chatters);
        }

        bool changed = false;

        var prev = GetCurrentCrowned();

        if (hasCrown)
        {
            // If someone else currently wears the crown, clear them first.
            if (prev != null && !ReferenceEquals(prev, ci))
            {
                // The previous holder is cleared and announced first, so at most one chatter holds
                // the crown afterwards.
                prev.hasCrown = false;
                changed = true;
                SafeInvoke(OnChatterCrownChanged, prev);
            }

            // Then give the crown to the target (if not already set).
            if (!ci.hasCrown)
            {
                // Awarding to the current holder changes nothing and returns false.
                ci.hasCrown = true;
                changed = true;
                SafeInvoke(OnChatterCrownChanged, ci);
            }

            // prev is null when nobody held the crown before.
            if (changed)
                SafeInvoke(OnCrownTransferred, prev, ci);

            return changed;
        }
        else
        {
            // Removing the crown (usually only if target is the current crown holder)
            if (ci.hasCrown)
            {
                // Revoking from a chatter without the crown returns false and raises no event.
                ci.hasCrown = false;
                changed = true;
                SafeInvoke(OnChatterCrownChanged, ci);
            }
            if (changed)
                SafeInvoke(OnCrownTransferred, ci, null);

            return changed;
        }
    }

    public bool RevokeCrown(string username) => AwardCrown(username, false);

    /// <summary>
    /// Walks newest first and stops at the first event older than the cutoff: with events at 10, 50
    /// and 95 s, now 100 and lastSeconds 30, only the event at 95 counts.
    /// </summary>
    public int CountUserEventsSince(string user, float lastSeconds, Func<ChatterInfo.ChatEvent, bool> filter = null)
    {
        if (!_byName.TryGetValue(user, out var ci) || ci.chatLog == null)
            return 0;

        float cutoff = Time.unscaledTime - Mathf.Max(0f, lastSeconds);
        int count = 0;

        ci.chatLog.ForEachNewestFirst(ev =>
        {
            if (ev.time < cutoff) return false;
            if (filter == null || filter(ev)) count++;
            return true;
        });
        return count;
    }

    public void GetLastNMessages(string user, int n, List<ChatterInfo.ChatEvent> outList)
    {
        // The list is cleared first, so an unknown user leaves it empty.
        outList.Clear();
        if (!_byName.TryGetValue(user, out var ci) || ci.chatLog == null)
            return;

        ci.chatLog.ForEachNewestFirst(ev =>
        {
            outList.Add(ev);
            return outList.Count < n;   // stop as soon as we've collected enough
        });
    }

    static void SafeInvoke(Action a)
    {
        // A listener exception is logged instead of propagating; on a multicast delegate the
        // remaining subscribers are skipped.
        try { a?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
    }

    static void SafeInvoke<T>(Action<T> a, T arg)
    {
        try { a?.Invoke(arg); } catch (Exception e) { Debug.LogException(e); }
    }
    static void SafeInvoke<T1, T2>(Action<T1, T2> a, T1 arg1, T2 arg2)
    {
        try { a?.Invoke(arg1, arg2); } catch (Exception e) { Debug.LogException(e); }
    }

    // --- External API

    // Call this from Twitch event subscriptions (e.g., Hype Train EventMessage)
    public void InjectExternalChatter(ChatterInfo ci)
    {
        // Events are invoked directly here, so a listener exception propagates to the caller.
        if (ci == null || string.IsNullOrEmpty(ci.username)) return;

        // A known name is updated in place; a null incoming skin keeps the old one.
        if (TryGetChatter(ci.username, out var existing))
        {
            existing.skin = ci.skin ?? existing.skin;
            existing.realChatter = ci.realChatter;
            existing.lastSpokeAt = Time.unscaledTime;
            existing.EnsureLog(defaultPerUserLogCapacity);
            return;
        }

        ci.EnsureLog(defaultPerUserLogCapacity);
        // Added without sorting and without a _byName entry, so OnChatMessage and the count
        // queries ignore this chatter.
        chatters.Add(ci);
        _rosterVersion++;
        OnChatterJoined?.Invoke(ci);
        OnChatterListUpdated?.Invoke(chatters);
    }

    public void RemoveExternalChatter(string username)
    {
        // Matches by name regardless of case, so this also removes roster chatters from both
        // collections.
        int i = chatters.FindIndex(c => string.Equals(c.username, username, StringComparison.OrdinalIgnoreCase));
        if (i >= 0)
        {
            var ci = chatters[i];
            chatters.RemoveAt(i);
            _byName.Remove(ci.username);
            _rosterVersion++;
            OnChatterLeft?.Invoke(ci);
            OnChatterListUpdated?.Invoke(chatters);
        }
    }



    /// <summary>
    /// OrderByDescending is stable, so chatters with equal times keep the list's alphabetical
    /// order.
    /// </summary>
    public List<ChatterInfo> GetMostRecent(int count)
    {
        if (count <= 0) return new List<ChatterInfo>(0);
        return chatters.OrderByDescending(c => c.lastSpokeAt).Take(count).ToList();
    }

    /// <summary>
    /// A linear, case-insensitive scan of the list, which finds injected chatters that _byName does
    /// not hold.
    /// </summary>
    public bool TryGetChatter(string username, out ChatterInfo ci)
    {
        int idx = chatters.FindIndex(c => string.Equals(c.username, username, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0)
        {
            ci = chatters[idx];
            return true;
        }

        ci = null;
        return false;
    }
}
