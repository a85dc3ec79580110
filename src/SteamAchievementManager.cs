using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Achievement = Steamworks.Data.Achievement;
using Object = System.Object;
using UnityEngine.Serialization;

/// <summary>
/// Owns the configured achievement list, binds each entry on enable and unbinds on disable, and is
/// the only path that triggers and stores unlocks on Steam.
/// </summary>
public class SteamAchievementManager : MonoBehaviour
{
    /// <summary>
    /// SerializeReference lets this one list hold the different concrete achievement subclasses,
    /// each keeping its own fields.
    /// </summary>
    [SerializeReference]
    public List<SteamAchievementInfo> achievements = new List<SteamAchievementInfo>();

    [Serializable]    
    public class AchievementUnlockedParams
    {
        public SteamAchievementInfo achievementInfo;
        public float achievementsUnlockedPercentage;
        public int achievementsUnlocked;
        public int achievementsLocked;
    }
    
    /// <summary>
    /// Raised when the user unlocks a <see cref="SteamAchievementInfo"/> (achievement).
    /// The params carry the unlocked percentage between 0.0 (0%) and 1.0 (100%).
    /// </summary>
    public static event Action<AchievementUnlockedParams> AchievementUnlockedEvent;

    /// <summary>
    /// Debug toggle for logging achievement operations to the Unity console.
    /// </summary>
    [Header("Debug")]
    public bool logDebug = true;

    // Track session unlocks to avoid double-trigger this run (case-insensitive)
    private readonly HashSet<string> _sessionUnlocked =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Cache Achievement handles — case-insensitive
    private readonly Dictionary<string, Achievement> _achCache =
        new Dictionary<string, Achievement>(StringComparer.OrdinalIgnoreCase);
    
    // Historical achievements we want to grant once Steam is ready.
    // This lets us backfill based on existing run records but still
    // surface those unlocks by joining Steam later.
    private readonly List<SteamAchievementInfo> _pendingAchievementsFromBackfill =
        new List<SteamAchievementInfo>();
    
    #region MonoBehaviour lifecycle

    /// <summary>
    /// Initialize must run before any gameplay event fires, because Unlock returns silently while
    /// an entry's manager is still null.
    /// </summary>
    private void OnEnable()
    {
        // Bind this manager to each achievement so new custom child
        // classes can rely on manager + Unlock() without extra wiring.
        foreach (SteamAchievementInfo a in achievements)
        {
            // Null entries are skipped so an empty inspector slot does not stop the others from
            // binding.
            a?.Initialize(this);
        }

        // Keep listener for future save data loads (other sessions / profiles)
        SaveManager.DataLoadedEvent += SaveDataLoaded;

        // Also hook overworld entered so that, when the player gets control,
        // we can grant any achievements that were deferred because Steam
        // wasn't ready yet.
        OverworldManager.OverworldEntered += OnOverworldEntered;
    }

    /// <summary>
    /// Steam state is read here, after every OnEnable, so each entry already has its manager before
    /// its session flag is overwritten.
    /// </summary>
    private void Start()
    {
        // At boot, sync our in-memory "unlockedThisSession" flags with
        // reality from Steam. Do NOT grant Steam achievements here; that
        // gets deferred to Overworld start so it happens when control is
        // handed back to the player (and after Steam is fully ready).
        SyncSessionFlagsWithSteamState();
        
        // Backfill achievements from existing run saves at startup
        // and let Overworld start grant them.
        BackfillAchievementsFromRunHistory();
    }

    /// <summary>
    /// Subscriptions are on static events, so each one must be removed here; otherwise a destroyed
    /// manager keeps receiving callbacks and unlocking through stale entries.
    /// </summary>
    private void OnDisable()
    {
        foreach (SteamAchievementInfo a in achievements)
        {
            a?.Cleanup(this);
        }
        
        // Remove save event listener
        SaveManager.DataLoadedEvent -= SaveDataLoaded;
        
        // Remove overworld-entered listener
        OverworldManager.OverworldEntered -= OnOverworldEntered;
    }

    /// <summary>
    /// Returns true if SteamClient is initialized and valid.
    /// </summary>
    private static bool SteamReady => SteamClient.IsValid;
    
    #endregion

    #region Public API

    /// <summary>
    /// High-level helper that non-achievement code can call to attempt unlocking an achievement.
    /// Handles demo-mode checks, session de-duping, Steam readiness, and Steam state checks.
    /// Returns true if a new unlock was issued this call.
    /// </summary>
    public bool TryUnlockAchievement(string achievementId)
    {
        // Demo mode is checked before anything else, so demo builds never touch Steam, even when
        // the client is valid.
        if (Singleton.Instance.buildManager.IsDemoMode())
        {
            // No achievements in demo mode
            return false;
        }

        // Blank ids are rejected before the cache lookup, so no Achievement handle is ever created
        // for an empty name.
        if (string.IsNullOrWhiteSpace(achievementId))
        {
            return false;
        }

        // Already unlocked this session? Ignore duplicate triggers.
        if (_sessionUnlocked.Contains(achievementId))
        {
            if (logDebug)
            {
                Debug.Log($"[SteamAchievementManager] {achievementId} already unlocked this session - ignoring duplicate unlock request.");
            }
            // The session set ignores case, so "ACH_X" and "ach_x" count as the same unlock.
            return false;
        }

        // Steam must be ready before we try to query/trigger
        if (!SteamReady)
        {
            // While Steam is not ready the id is not recorded, so a later call can still succeed
            // once the client is valid.
            return false;
        }

        // Any Steam exception is logged and reported as false, and the id stays out of the session
        // set so it can be retried.
        try
        {
            // Check persisted state first
            Achievement ach = GetOrCreateAchievement(achievementId);

            // An achievement that is already unlocked on Steam returns false, so callers raise no
            // unlock event for it.
            if (ach.State) // true => already unlocked remotely
            {
                if (logDebug)
                {
                    Debug.Log($"[SteamAchievementManager] {achievementId} already unlocked on Steam - ignoring.");
                }
                return false;
            }
        
            // Trigger the unlock; 'true' applies immediately in-client, and persists when stats are stored.
            ach.Trigger(true);

            // It's okay to store explicitly right away; Steam also handles periodic sync automatically.
            SteamUserStats.StoreStats();

            // Remember this session so we don't loop requests
            _sessionUnlocked.Add(achievementId);
        
            if (logDebug)
            {
                Debug.Log($"[SteamAchievementManager] Unlocked: {achievementId}");
            }
            // True is returned only after Trigger and StoreStats have both been called and the id
            // has been recorded for this session.
            return true;
        }
        catch (Exception e)
        {
            if (logDebug)
            {
                Debug.LogWarning($"[SteamAchievementManager] Unlock failed for {achievementId}: {e}");
            }
            return false;
        }
    }

    #endregion

    #region Internal helpers and achievement processing

    /// <summary>
    /// Creates or retrieves a cached <see cref="Achievement"/> handle.
    /// </summary>
    private Achievement GetOrCreateAchievement(string id)
    {
        // Handles are cached by id without regard to case, so differently cased ids share a single
        // handle.
        if (_achCache.TryGetValue(id, out Achievement cached))
        {
            return cached;
        }

        Achievement h = new Achievement(id);
        _achCache[id] = h;
        return h;
    }

    /// <summary>
    /// Bulk pull from Steam for all configured achievements, to avoid
    /// querying title/description repeatedly.
    /// </summary>
    private void CacheSteamDisplayStringsForAllAchievements()
    {
        // This bulk loader has no callers in this class.
        if (!SteamReady)
        {
            return;
        }
        
        if (achievements == null || achievements.Count == 0)
        {
            return;
        }
        
        foreach (SteamAchievementInfo info in achievements)
        {
            EnsureSteamDisplayStringsCached(info);
        }
    }
    
    /// <summary>
    /// Ensures that a single <see cref="SteamAchievementInfo"/> has Steam-backed
    /// title/description strings cached. Safe to call repeatedly.
    /// </summary>
    internal void EnsureSteamDisplayStringsCached(SteamAchievementInfo info)
    {
        if (info == null)
        {
            return;
        }
        
        if (!SteamReady)
        {
            return;
        }
        
        // Already cached from a previous bulk load or single fetch
        if (!string.IsNullOrWhiteSpace(info.SteamTitle) || !string.IsNullOrWhiteSpace(info.SteamDescription))
        {
            return;
        }
        
        if (string.IsNullOrWhiteSpace(info.achievementId))
        {
            return;
        }
        
        try
        {
            Achievement ach = GetOrCreateAchievement(info.achievementId);
            // Name and Description are read from the client each time, so any failure is caught
            // below and the strings stay empty, ready for a later retry.
            info.SetSteamDisplayStrings(ach.Name, ach.Description);

            if (logDebug)
            {
                Debug.Log($"[SteamAchievementManager] Cached Steam display strings for '{info.achievementId}': '{ach.Name}' / '{ach.Description}'");
            }
        }
        catch (Exception e)
        {
            if (logDebug)
            {
                Debug.LogWarning($"[SteamAchievementManager] Failed to cache Steam display strings for '{info.achievementId}': {e}");
            }
        }
    }

    /// <summary>
    /// Ensures that our in-memory per-session unlock flags never literally
    /// claim an achievement is unlocked on Steam unless Steam actually is.
    /// This is called once at startup and relies on existing stats being
    /// loaded; it does NOT re-read the stats.
    /// </summary>
    private void SyncSessionFlagsWithSteamState()
    {
        // If Steam is not ready at Start, nothing is synced, and every entry keeps the false flag
        // set by Initialize.
        if (!SteamReady || achievements == null)
        {
            return;
        }
        
        // Start from a clean slate each time we sync from Steam
        _sessionUnlocked.Clear();
        
        foreach (SteamAchievementInfo a in achievements)
        {
            if (a == null || string.IsNullOrWhiteSpace(a.achievementId))
            {
                continue;
            }
            
            bool unlockedOnSteam = false;
            
            try
            {
                // If reading the state throws, the entry is treated as locked.
                unlockedOnSteam = GetOrCreateAchievement(a.achievementId).State;
            }
            catch (Exception e)
            {
                if (logDebug)
                {
                    Debug.LogWarning($"[SteamAchievementManager] SyncSessionFlagsWithSteamState failed for '{a.achievementId}': {e}");
                }
            }
            
            // This must match Steam; we never allow Steam unlocks to lag behind
            // our session flags.
            a.SetUnlockedThisSessionFromSteamState(unlockedOnSteam);

            if (unlockedOnSteam)
            {
                _sessionUnlocked.Add(a.achievementId);
            }
        }
        
        if (logDebug)
        {
            Debug.Log($"[SteamAchievementManager] Synced session flags with Steam; {_sessionUnlocked.Count} achievements already unlocked on Steam.");
        }
    }

    /// <summary>
    /// Builds an <see cref="AchievementUnlockedParams"/> snapshot for the given
    /// <see cref="SteamAchievementInfo"/> and raises the global
    /// <see cref="AchievementUnlockedEvent"/>. Called by achievement instances via
    /// their <see cref="SteamAchievementInfo.Unlock"/> method.
    /// </summary>
    internal void RaiseAchievementUnlockedEvent(SteamAchievementInfo info)
    {
        if (info == null)
        {
            return;
        }

        // Without listeners the whole tally is skipped, so no Steam state is read for nothing.
        if (AchievementUnlockedEvent == null)
        {
            return;
        }

        // Only entries with a non-blank id are counted; for example, 3 of 4 counted entries
        // unlocked gives locked 1 and percent 0.75.
        int total = 0;
        int unlocked = 0;

        foreach (SteamAchievementInfo a in achievements)
        {
            if (a == null)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(a.achievementId))
            {
                continue;
            }

            total++;

            // "Unlocked" is either:
            //  - Steam reports it unlocked, OR
            //  - we've already unlocked it this session.
            string id = a.achievementId;
            bool unlockedOnSteam = false;

            if (SteamReady)
            {
                try
                {
                    Achievement ach = GetOrCreateAchievement(id);
                    if (ach.State)
                    {
                        unlockedOnSteam = true;
                    }
                }
                catch (Exception e)
                {
                    if (logDebug)
                    {
                        Debug.LogWarning($"[SteamAchievementManager] Failed reading state for {id}: {e}");
                    }
                }
            }

            // The session set also counts as unlocked, so an unlock from this call still counts
            // even if State has not caught up yet.
            if (!unlockedOnSteam && _sessionUnlocked.Contains(id))
            {
                unlockedOnSteam = true;
            }

            if (unlockedOnSteam)
            {
                unlocked++;
            }
        }

        // Max with 0 is only a guard; unlocked can never exceed total here.
        int locked = Mathf.Max(0, total - unlocked);
        // With no counted achievements the percentage is 0 rather than a division by zero.
        float percent = total > 0 ? (float)unlocked / (float)total : 0f;

        AchievementUnlockedParams param = new AchievementUnlockedParams
        {
            achievementInfo = info,
            achievementsUnlocked = unlocked,
            achievementsLocked = locked,
            achievementsUnlockedPercentage = percent
        };

        AchievementUnlockedEvent?.Invoke(param);
    }
    
    /// <summary>
    /// Running again on every load is harmless, because entries that are already queued are
    /// skipped.
    /// </summary>
    private void SaveDataLoaded()
    {
        // Recompute any achievements that can be backfilled from historical,
        // already-persisted runs whenever the save system finishes loading.
        BackfillAchievementsFromRunHistory();
    }

    private void OnOverworldEntered()
    {
        // As soon as the player gets control in the overworld, try to grant
        // any deferred achievements so they match what happened during boot.
        GrantPendingBackfilledAchievements();
    }

    /// <summary>
    /// This handler is not subscribed anywhere in this class.
    /// </summary>
    private void OnOverworldStarted()
    {
        GrantPendingBackfilledAchievements();
    }

    /// <summary>
    /// Inspects all persisted <see cref="SaveManager.RunRecord"/>s to see whether
    /// any configured achievements already have their criteria satisfied.
    /// If so, we queue them for a one-time Steam grant once both save data and
    /// Steam are ready, so unlocks that our own save data proves were
    /// legitimately earned are not missed.
    /// </summary>
    private void BackfillAchievementsFromRunHistory()
    {
        // Backfill only queues entries; granting waits for GrantPendingBackfilledAchievements, so
        // this may run before Steam is ready.
        if (achievements == null || achievements.Count == 0)
        {
            return;
        }

        Singleton sing = Singleton.Instance;
        if (sing == null)
        {
            return;
        }

        SaveManager saveManager = sing.saveManager;
        if (saveManager == null)
        {
            return;
        }

        List<SaveManager.RunRecord> runRecords = saveManager.GetAllRunRecords();
        if (runRecords == null || runRecords.Count == 0)
        {
            return;
        }

        foreach (SteamAchievementInfo a in achievements)
        {
            if (a == null)
            {
                continue;
            }

            // Already scheduled for backfill; no need to recompute.
            if (_pendingAchievementsFromBackfill.Contains(a))
            {
                continue;
            }

            bool satisfied = false;

            // Type-specific backfill logic, so that historical runs that
            // already satisfy an achievement's criteria still unlock via Steam.
            if (a is RunBeatenOnDifficultyAchievement runAch)
            {
                satisfied = DoesAnyRunSatisfy(runAch, runRecords);
            }
            else if (a is RunBeatenWithChaosCabbageAchievement chaosCabbageAch)
            {
                satisfied = DoesAnyRunSatisfy(chaosCabbageAch, runRecords);
            }
            else if (a is RunBeatenWithPetAchievement petAch)
            {
                satisfied = DoesAnyRunSatisfy(petAch, runRecords);
            }

            if (satisfied)
            {
                _pendingAchievementsFromBackfill.Add(a);

                if (logDebug)
                {
                    Debug.Log($"[SteamAchievementManager] Queued backfilled achievement '{a.achievementId}' based on existing run history.");
                }
            }
        }
    }

    /// <summary>
    /// Flushes any achievements that were marked as backfilled but couldn't
    /// be granted because Steam wasn't ready yet. Called when the player
    /// enters the overworld.
    /// </summary>
    private void GrantPendingBackfilledAchievements()
    {
        // The queue is kept when Steam is not ready, so the next overworld entry retries the
        // grant.
        if (_pendingAchievementsFromBackfill == null || _pendingAchievementsFromBackfill.Count == 0)
        {
            return;
        }

        if (!SteamReady)
        {
            if (logDebug)
            {
                Debug.Log($"[SteamAchievementManager] Steam not ready; deferring grant of {_pendingAchievementsFromBackfill.Count} backfilled achievements.");
            }
            return;
        }

        if (logDebug)
        {
            Debug.Log($"[SteamAchievementManager] Granting {_pendingAchievementsFromBackfill.Count} backfilled achievements.");
        }

        foreach (SteamAchievementInfo a in _pendingAchievementsFromBackfill)
        {
            // Re-use the normal unlock path so events, caching, debug logging,
            // and Steam de-duping all behave exactly as they do for live unlocks.
            a?.Unlock();
        }

        // The queue is cleared even for entries whose unlock returned false, so failed grants are
        // retried only after a later backfill.
        _pendingAchievementsFromBackfill.Clear();
    }

    /// <summary>
    /// Returns true if any non-demo run in the current save satisfies the
    /// specified <see cref="RunBeatenOnDifficultyAchievement"/> configuration.
    /// Used for historical backfill.
    /// </summary>
    private static bool DoesAnyRunSatisfy(RunBeatenOnDifficultyAchievement ach,
                                          List<SaveManager.RunRecord> runRecords)
    {
        if (ach == null)
        {
            return false;
        }

        RunData requiredRunData = ach.requiredRunData;
        // A null RunData, or one with an empty name, removes the run filter, and any run at the
        // required difficulty qualifies.
        string requiredName = requiredRunData != null ? requiredRunData.runDataName : null;

        foreach (SaveManager.RunRecord r in runRecords)
        {
            if (r == null)
            {
                continue;
            }

            // Demo attempts never count toward full-game achievements.
            if (r.isDemo)
            {
                continue;
            }

            // If a specific RunData is required, only that run name can qualify.
            if (!string.IsNullOrEmpty(requiredName))
            {
                // Names are compared with case, unlike achievement ids.
                if (!string.Equals(r.runDataName, requiredName, StringComparison.Ordinal))
                {
                    continue;
                }
            }

            // Difficulty is inclusive: with a minimum of 2, a run at level 2 qualifies.
            if (r.difficultyLevel >= ach.minDifficultyLevel)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Backfill here checks that the cabbage was recorded and that minDifficultyLevel was met,
    /// like the live handler.
    /// </summary>
    private static bool DoesAnyRunSatisfy(RunBeatenWithChaosCabbageAchievement ach,
                                          List<SaveManager.RunRecord> runRecords)
    {
        if (ach == null || ach.requiredChaosCabbage == null)
        {
            return false;
        }

        string requiredId = ach.requiredChaosCabbage.dataName;
        if (string.IsNullOrEmpty(requiredId))
        {
            return false;
        }

        // The case rule follows the same caseInsensitive flag as the live unlock path.
        StringComparison cmp = ach.caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        foreach (SaveManager.RunRecord r in runRecords)
        {
            if (r == null || r.isDemo || r.difficultyLevel < ach.minDifficultyLevel || r.chaosCabbageIDs == null || r.chaosCabbageIDs.Count == 0)
            {
                continue;
            }

            foreach (string id in r.chaosCabbageIDs)
            {
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                if (string.Equals(id, requiredId, cmp))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool DoesAnyRunSatisfy(RunBeatenWithPetAchievement ach,
                                          List<SaveManager.RunRecord> runRecords)
    {
        if (ach == null || ach.requiredPet == null)
        {
            return false;
        }

        string requiredPetId = ach.requiredPet.dataName;
        if (string.IsNullOrEmpty(requiredPetId))
        {
            return false;
        }

        foreach (SaveManager.RunRecord r in runRecords)
        {
            if (r == null || r.isDemo)
            {
                continue;
            }

            // The pet id is compared with case; runs with a null petID never match, because
            // requiredPetId is non-empty.
            if (!string.Equals(r.petID, requiredPetId, StringComparison.Ordinal))
            {
                continue;
            }

            if (r.difficultyLevel >= ach.minDifficultyLevel)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Debug_ClearAllAchievements has no callers in this class.
    /// </summary>
    private void Debug_ClearAllAchievements()
    {
        if (!SteamReady)
        {
            if (logDebug)
            {
                Debug.LogWarning("[SteamAchievementManager] Cannot clear achievements; Steam is not ready.");
            }
            return;
        }

        if (achievements == null || achievements.Count == 0)
        {
            return;
        }

        foreach (SteamAchievementInfo a in achievements)
        {
            if (a == null || string.IsNullOrWhiteSpace(a.achievementId))
            {
                continue;
            }

            try
            {
                GetOrCreateAchievement(a.achievementId).Clear();
                // Session flags are reset only after Clear succeeds, so a failed clear leaves the
                // entry marked as unlocked.
                a.ResetSessionFlags();
            }
            catch (Exception e)
            {
                if (logDebug)
                {
                    Debug.LogWarning($"[SteamAchievementManager] Debug_ClearAllAchievements failed for '{a.achievementId}': {e}");
                }
            }
        }

        // Reset session unlock tracking
        _sessionUnlocked.Clear();

        try
        {
            SteamUserStats.StoreStats();
            // RequestCurrentStats asks Steam to reload its stats after the cleared state is
            // stored.
            SteamUserStats.RequestCurrentStats();
        }
        catch (Exception e)
        {
            if (logDebug)
            {
                Debug.LogWarning($"[SteamAchievementManager] Debug_ClearAllAchievements StoreStats/RequestCurrentStats exception: {e}");
            }
        }

        if (logDebug)
        {
            Debug.Log("[SteamAchievementManager] Cleared all configured achievements for local user and reset session flags.");
        }
    }

    private void Debug_UnlockRandomAchievement()
    {
        if (!SteamReady)
        {
            if (logDebug)
            {
                Debug.LogWarning("[SteamAchievementManager] Cannot unlock random achievement; Steam is not ready.");
            }
            return;
        }

        if (achievements == null || achievements.Count == 0)
        {
            return;
        }

        // Build list of locked candidates (not already unlocked on Steam)
        List<SteamAchievementInfo> locked = new List<SteamAchievementInfo>();

        foreach (SteamAchievementInfo a in achievements)
        {
            if (a == null || string.IsNullOrWhiteSpace(a.achievementId))
            {
                continue;
            }

            bool isUnlocked = false;
            try
            {
                if (GetOrCreateAchievement(a.achievementId).State)
                {
                    isUnlocked = true;
                }
            }
            catch (Exception e)
            {
                if (logDebug)
                {
                    Debug.LogWarning($"[SteamAchievementManager] Debug_UnlockRandomAchievement failed checking state for '{a.achievementId}': {e}");
                }
            }

            if (!isUnlocked)
            {
                locked.Add(a);
            }
        }

        // If no locked achievements remain, choose from ALL achievements instead.
        if (locked.Count == 0)
        {
            if (logDebug)
            {
                Debug.Log("[SteamAchievementManager] Debug_UnlockRandomAchievement: No locked achievements available; picking from all.");
            }

            foreach (SteamAchievementInfo a in achievements)
            {
                if (a != null && !string.IsNullOrWhiteSpace(a.achievementId))
                {
                    locked.Add(a);
                }
            }

            if (locked.Count == 0)
            {
                return;
            }
        }

        // Random.Range with int arguments excludes the maximum, so the index stays inside the
        // list.
        SteamAchievementInfo info = locked[UnityEngine.Random.Range(0, locked.Count)];

        if (logDebug)
        {
            Debug.Log($"[SteamAchievementManager] Debug_UnlockRandomAchievement: Unlocking '{info.achievementId}' via info.Unlock().");
        }

        info.Unlock();
    }
    #endregion
    
    #region Achievement Class

    /// <summary>
    /// Base class for serialized achievement configuration. Provides an <see cref="Unlock"/> method
    /// that routes an unlock request through a <see cref="SteamAchievementManager"/> and raises a global event when successful.
    /// </summary>
    [Serializable]
    public abstract class SteamAchievementInfo
    {
        /// <summary>
        /// Steam's API Name for this achievement, as configured in Steamworks.
        /// </summary>
        [Tooltip("Steam achievement API name (Identifier in Steamworks).")]    
        public string achievementId;
        
        public Sprite achievementIcon;

        [Tooltip("Localized / smart title for this achievement.")]    
        public SmartDescription achievementTitle;

        [Tooltip("Localized / smart description for this achievement.")]    
        public SmartDescription achievementDesc;

        #region Runtime state / internals

        /// <summary>
        /// Manager bound via <see cref="Initialize"/>. 
        /// </summary>
        [NonSerialized]
        protected SteamAchievementManager manager;

        /// <summary>
        /// Per-session unlock flag for this achievement info instance.
        /// </summary>
        [NonSerialized]
        private bool _unlockedThisSession;

        /// <summary>
        /// Cached Steam-backed display name for this achievement,
        /// if available. Used as a fallback when localized text is missing.
        /// </summary>
        [NonSerialized] private string _steamTitle;

        /// <summary>
        /// Cached Steam-backed description for this achievement, if available.
        /// Used as a fallback when localized text is missing.
        /// </summary>
        [NonSerialized] private string _steamDescription;
        
        /// <summary>
        /// Read-only Steam Title value, retrieved by calls to Steam.
        /// </summary>
        public string SteamTitle => _steamTitle;

        /// <summary>
        /// Read-only Steam Description value, retrieved by calls to Steam.
        /// </summary>
        public string SteamDescription => _steamDescription;

        /// <summary>
        /// Internal setter used by the manager to store Steam-backed
        /// display strings on this info instance.
        /// </summary>
        internal void SetSteamDisplayStrings(string title, string description)
        {
            // Null values are stored as given, which lets EnsureSteamDisplayStringsCached fetch
            // again later.
            _steamTitle = title;
            _steamDescription = description;
        }

        /// <summary>
        /// Internal: used by the manager to align this info's per-session
        /// flag with the actual Steam state.
        /// </summary>
        internal void SetUnlockedThisSessionFromSteamState(bool unlockedOnSteam)
        {
            _unlockedThisSession = unlockedOnSteam;
        }

        /// <summary>
        /// Reset per-session flags so this achievement can be granted again.
        /// </summary>
        internal void ResetSessionFlags()
        {
            _unlockedThisSession = false;
        }
        #endregion

        /// <summary>
        /// Best-available human-readable achievement title, presumably for UI.
        /// Prefer the localized <see cref="achievementTitle"/> via
        /// <see cref="SmartDescription"/>; if that is empty, use the localized
        /// <see cref="achievementDesc"/>; then the Steam-provided Name;
        /// otherwise, we return the underlying API name or empty string.
        /// </summary>
        public string GetResolvedTitle()
        {
            // Both localized strings are resolved up front, even when the title alone would be
            // enough.
            string local = achievementTitle != null
                ? achievementTitle.GetDescription()
                : null;

            string localDesc = achievementDesc != null
                ? achievementDesc.GetDescription()
                : null;

            bool hasLocal = !string.IsNullOrWhiteSpace(local);
            bool hasLocalDesc = !string.IsNullOrWhiteSpace(localDesc);

            if (hasLocal)
            {
                return local;
            }

            // At this point: !hasLocal
            if (hasLocalDesc)
            {
                return localDesc;
            }

            if (!string.IsNullOrWhiteSpace(SteamTitle))
            {
                return SteamTitle;
            }

            if (!string.IsNullOrWhiteSpace(achievementId))
            {
                return achievementId;
            }

            return string.Empty;
        }

        /// <summary>
        /// Best-available human-readable achievement description, presumably for UI.
        /// Prefer the localized <see cref="achievementDesc"/> via
        /// <see cref="SmartDescription"/>; if that is empty and Steam has
        /// provided a Description, fall back to that; otherwise, we return
        /// the underlying API name or empty string.
        /// </summary>
        public string GetResolvedDescription()
        {
            string local = achievementDesc != null
                ? achievementDesc.GetDescription()
                : null;

            if (!string.IsNullOrWhiteSpace(local))
            {
                return local;
            }

            if (!string.IsNullOrWhiteSpace(SteamDescription))
            {
                return SteamDescription;
            }

            if (!string.IsNullOrWhiteSpace(achievementId))
            {
                return achievementId;
            }

            return string.Empty;
        }
        
        /// <summary>
        /// Binds this info to its owning <see cref="SteamAchievementManager"/>.
        /// Called by the manager from OnEnable. Custom child types can
        /// override this to register for their own event channels.
        /// </summary>
        public virtual void Initialize(SteamAchievementManager mgr)
        {
            // Each enable clears the session flag and the cached Steam strings; Start then reloads
            // the flag from Steam.
            manager = mgr;
            _unlockedThisSession = false;
            _steamTitle = null;
            _steamDescription = null;
        }

        /// <summary>
        /// Called by the manager when it disables. Custom child types can
        /// override this to unsubscribe from their event channels.
        /// </summary>
        public virtual void Cleanup(SteamAchievementManager mgr)
        {
            // Default no-op; overridden by concrete types that hook into
            // specific listener systems (bosses, runs, items, etc.).
        }

        /// <summary>
        /// Request that the owning <see cref="SteamAchievementManager"/> unlock this achievement.
        /// Safe to call multiple times; the manager decides whether it should actually fire.
        /// On newly-triggered unlocks, this also raises the global
        /// <see cref="SteamAchievementManager.AchievementUnlockedEvent"/>.
        /// </summary>
        public void Unlock()
        {
            // Checked first, so repeated events for an unlocked entry never reach the manager or
            // Steam.
            if (_unlockedThisSession)
            {
                return;
            }

            if (manager == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(achievementId))
            {
                return;
            }

            if (manager.TryUnlockAchievement(achievementId))
            {
                // The flag is set only when the manager issued a new unlock; a false result leaves
                // the entry open for later events.
                _unlockedThisSession = true;

                // Ensure we have Steam-backed strings cached for this
                // achievement so event consumers can fall back to Steam
                // title/description when needed.
                manager.EnsureSteamDisplayStringsCached(this);

                // Let the manager compute full stats and notify listeners.
                manager.RaiseAchievementUnlockedEvent(this);
            }
        }
    }
    
    /// <summary>
    /// Achievement triggered when any boss in <see cref="targetBosses"/> is beaten.
    /// </summary>
    [Serializable]
    public class BossBeatenAchievement : SteamAchievementInfo
    {
        [Tooltip("Unlock when any of these bosses is beaten.")]
        public List<Boss> targetBosses = new List<Boss>();
        
        public override void Initialize(SteamAchievementManager mgr)
        {
            base.Initialize(mgr);
            // Cleanup removes only the handler and keeps the manager reference; a second
            // Initialize without Cleanup would subscribe twice.
            BossFightManager.BossBeatenEvent += OnBossBeaten;
        }

        public override void Cleanup(SteamAchievementManager mgr)
        {
            BossFightManager.BossBeatenEvent -= OnBossBeaten;
        }

        private void OnBossBeaten(Boss beaten)
        {
            if (targetBosses == null || targetBosses.Count == 0)
            {
                return;
            }

            // Matching uses the Boss equality that List.Contains applies.
            if (targetBosses.Contains(beaten))
            {
                Unlock();
            }
        }
    }

    /// <summary>
    /// Achievement triggered when a run completes on/above a given difficulty (optionally restricted to a RunData).
    /// </summary>
    [Serializable]
    public class RunBeatenOnDifficultyAchievement : SteamAchievementInfo
    {
        [Tooltip("If set, only unlock for this run data. Leave null to allow any run.")]
        public RunData requiredRunData;

        [Tooltip("Minimum Difficulty.difficultyLevel required to unlock.")]
        public int minDifficultyLevel;

        public override void Initialize(SteamAchievementManager mgr)
        {
            base.Initialize(mgr);
            RunManager.RunFinishedEvent += OnRunFinished;
        }

        public override void Cleanup(SteamAchievementManager mgr)
        {
            RunManager.RunFinishedEvent -= OnRunFinished;
        }

        private void OnRunFinished(RunManager.RunCompleteParams rcp)
        {
            if (rcp == null || !rcp.success)
            {
                return;
            }

            // Optional run-data gate
            if (requiredRunData != null && Singleton.Instance.runManager.currentRunData != requiredRunData)
            {
                return;
            }

            // When a run has no difficulty it counts as level 0, so a minimum of 0 or below still
            // passes.
            int lvl = (rcp.difficulty != null) ? rcp.difficulty.difficultyLevel : 0;
            if (lvl < minDifficultyLevel)
            {
                return;
            }

            Unlock();
        }
    }

    [Serializable]
    public class RunBeatenWithChaosCabbageAchievement : SteamAchievementInfo
    {
        [Tooltip("Chaos cabbage dataName required (e.g., \"golden_onion\").")]
        public ChaosCabbageSO requiredChaosCabbage;

        [Tooltip("Minimum Difficulty.difficultyLevel required to unlock.")]
        public int minDifficultyLevel;

        public bool caseInsensitive = true;

        public override void Initialize(SteamAchievementManager mgr)
        {
            base.Initialize(mgr);
            RunManager.RunFinishedEvent += OnRunFinished;
        }

        public override void Cleanup(SteamAchievementManager mgr)
        {
            RunManager.RunFinishedEvent -= OnRunFinished;
        }
        
        private void OnRunFinished(RunManager.RunCompleteParams rcp)
        {
            if (rcp == null || !rcp.success)
            {
                return;
            }

            int lvl = (rcp.difficulty != null) ? rcp.difficulty.difficultyLevel : 0;
            if (lvl < minDifficultyLevel)
            {
                return;
            }

            if (requiredChaosCabbage == null)
            {
                return;
            }

            List<ChaosCabbageSO> equipped = Singleton.Instance.chaosManager != null
                ? Singleton.Instance.chaosManager.GetEquippedChaosCabbages()
                : null;

            if (equipped == null)
            {
                return;
            }

            StringComparison cmp = caseInsensitive
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            // An equipped cabbage whose dataName is null would throw here; only a null cabbage is
            // skipped.
            if (equipped.Any(c => c != null && c.dataName.Equals(requiredChaosCabbage.dataName, cmp)))
            {
                Unlock();
            }
        }
    }

    /// <summary>
    /// Achievement triggered when every UNLOCKED inventory slot contains an item
    /// carrying the specified <see cref="SpecialTag"/>.
    /// </summary>
    [Serializable]
    public class FullElementalInventoryAchievement : SteamAchievementInfo
    {
        [Tooltip("Every UNLOCKED inventory slot must have an item with this tag.")]
        public SpecialTag requiredTag;

        public override void Initialize(SteamAchievementManager mgr)
        {
            base.Initialize(mgr);
            ItemManager.ItemAddedToSlotEvent += OnItemAddedToSlot;
        }

        public override void Cleanup(SteamAchievementManager mgr)
        {
            ItemManager.ItemAddedToSlotEvent -= OnItemAddedToSlot;
        }

        /// <summary>
        /// The slot passed in is ignored; each add rescans every slot, so the last matching item
        /// completes the set.
        /// </summary>
        private void OnItemAddedToSlot(Item item, ItemSlot slot)
        {
            ItemManager im = Singleton.Instance.itemManager;
            if (im == null || im.itemSlots == null || im.itemSlots.Count == 0)
            {
                return;
            }

            // Scan all currently unlocked slots; if any unlocked slot is empty
            // or has an item without the required tag, we bail out.
            foreach (ItemSlot s in im.itemSlots)
            {
                // Locked slots never block the unlock; if every slot is locked, the loop finishes
                // and the achievement unlocks.
                if (s == null || s.isLocked)
                {
                    continue;
                }

                Item current = s.currentItem;
                if (current == null)
                {
                    // Unlocked but empty slot – condition not satisfied.
                    return;
                }

                if (current.itemTag != requiredTag)
                {
                    // Unlocked slot with non-matching tag – condition not satisfied.
                    return;
                }
            }

            // At this point:
            //  - Every unlocked slot is non-empty.
            //  - Every item in every unlocked slot has itemTag == requiredTag.
            Unlock();
        }
    }

    /// <summary>
    /// Achievement triggered when the round score crosses a configured threshold.
    /// </summary>
    [Serializable]
    public class RoundScoreAchievement : SteamAchievementInfo
    {
        [Tooltip("Unlock when RoundScoreUpdatedEvent reaches or exceeds this value.")]
        public double requiredScore = 1000;

        public override void Initialize(SteamAchievementManager mgr)
        {
            base.Initialize(mgr);
            GameStateMachine.RoundScoreUpdatedEvent += OnRoundScoreUpdated;
        }

        public override void Cleanup(SteamAchievementManager mgr)
        {
            GameStateMachine.RoundScoreUpdatedEvent -= OnRoundScoreUpdated;
        }

        private void OnRoundScoreUpdated(double score)
        {
            // The comparison is inclusive, so a score equal to requiredScore unlocks.
            if (score >= requiredScore)
            {
                Unlock();
            }
        }
    }
    
    /// <summary>
    /// High-level achievement that triggers when any non-demo run is successfully
    /// completed using a selected pet at or above the specified difficulty.
    /// </summary>
    [Serializable]
    public class RunBeatenWithPetAchievement : SteamAchievementInfo
    {
        [Tooltip("Pet required to unlock this achievement.")]
        public PetDefinition requiredPet;

        [Tooltip("Minimum Difficulty.difficultyLevel required to unlock.")]
        public int minDifficultyLevel = 0;

        public override void Initialize(SteamAchievementManager mgr)
        {
            base.Initialize(mgr);
            RunManager.RunFinishedEvent += OnRunFinished;
        }

        public override void Cleanup(SteamAchievementManager mgr)
        {
            RunManager.RunFinishedEvent -= OnRunFinished;
        }

        private void OnRunFinished(RunManager.RunCompleteParams rcp)
        {
            if (rcp == null || !rcp.success)
            {
                return;
            }

            if (requiredPet == null)
            {
                return;
            }

            int lvl = (rcp.difficulty != null) ? rcp.difficulty.difficultyLevel : 0;
            if (lvl < minDifficultyLevel)
            {
                return;
            }

            // Only count the specific pet, ignore NoPet
            if (rcp.petDefinition != requiredPet)
            {
                return;
            }

            Unlock();
        }
    }
    #endregion
}
