/*
 * Puts pooled chatter avatars in a rectangle beside the board while a board is in play, and drives
 * them from chat messages. Static game-state events switch the private game-mode flag: board
 * population sets it and spawns a fresh set, scoring entry hides the avatars, and leaving scoring
 * or ending the run clears the flag and returns every avatar to the pool. The name-keyed
 * dictionary is the shared record that spawning, chat forwarding, hiding and despawning all use. A
 * list of items can force each live avatar's bonk collider on, alongside any attached behaviour
 * that asks for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class GameModeAvatarsFeature : MonoBehaviour, ITwitchFeature
{
    /* ============================== Feature Toggle ============================== */
    [Header("Enable")]
    public bool featureEnabled = true;
    public bool onlySpawnDuringGameMode = true;

    /* ============================== State ============================== */
    // When true, avatars are considered "next to the board" (spawn active during gameplay)
    private bool _gameModeActive = false;

    /* ============================== Sources ============================== */
    [Header("Sources")]
    [Tooltip("If not set, will use Singleton.Instance.chatterManager")]
    public ChatterManager chatterManager;

    /* ============================== Avatar Pool ============================== */
    [Header("Avatar Pool")]
    public PooledObjectData avatarPooledObject;
    public bool spawnOnChatMessage;

    /* ============================== Game Scene Placement ============================== */
    [Header("Game Scene Placement")]
    public Vector2 gameXRange = new Vector2(-6.8f, 6.8f);
    public Vector2 gameYRange = new Vector2(-3.6f, -1f);

    // Track spawned avatars
    [HideInInspector]
    public Dictionary<string, ChatterAvatar> spawnedAvatars = new Dictionary<string, ChatterAvatar>(StringComparer.OrdinalIgnoreCase);

    /* ============================== Spawn Limits ============================== */
    [Header("Spawn Limits")]
    [Min(0f), Tooltip("Don’t spawn if someone hasn’t spoken in at least this many seconds (0 to ignore).")]
    public float ignoreIfIdleSeconds = 0f;

    /* ============================== Item Colliders ============================== */
    [Header("Collider Requirements (Runtime)")]
    [Tooltip("Items that require chatter avatar colliders to be enabled while active.")]
    public List<Item> itemsRequiringAvatarColliders = new List<Item>();

    /* ============================== Gizmos ============================== */
    [Header("Gizmos")]
    public bool showGizmos = true;
    public bool gizmosSelectedOnly = true;
    public float gizmoZ = 0f;
    public float gizmoDepth = 0.05f;

    public Color rangeFillColor = new Color(0f, 1f, 0.2f, 0.2f);
    public Color rangeOutlineColor = new Color(1f, 1f, 1f, 0.7f);

    /* ============================== Unity Lifecycle ============================== */
    private void OnEnable()
    {
        // During game mode while you're on scoring screen, don't spawn
        GameStateMachine.BoardFinishedPopulatingAction += OnBoardPopulate;
        GameStateMachine.EnteringScoringAction += OnEnteringScoringState;
        GameStateMachine.ExitingScoringAction += OnExitingScoringState;
        RunManager.RunEndedEvent += OnRunEnded;
        TwitchChatMessageListener.OnChatMessage += OnChatMessage;
    }

    private void OnDisable()
    {
        GameStateMachine.BoardFinishedPopulatingAction -= OnBoardPopulate;
        GameStateMachine.EnteringScoringAction -= OnEnteringScoringState;
        GameStateMachine.ExitingScoringAction -= OnExitingScoringState;
        RunManager.RunEndedEvent -= OnRunEnded;
        TwitchChatMessageListener.OnChatMessage -= OnChatMessage;
        DespawnAll();
    }

    private void OnEnteringScoringState()
    {
        // Avatars are only hidden here and stay in the dictionary, so chat during scoring still
        // reaches them; despawning waits for scoring to end.
        _gameModeActive = false;
        HideAll();
    }

    private void OnExitingScoringState()
    {
        // The flag stays false until the next board population, so in between only avatars that
        // already exist react to chat.
        _gameModeActive = false;
        DespawnAll();
    }

    private void OnRunEnded()
    {
        _gameModeActive = false;
        DespawnAll();
    }

    /* ============================== Enable/Disable Hooks ============================== */
    public void StartTwitchFeature()
    {
        // Nothing spawns here; avatars appear at the next board population or, if allowed, on the
        // next chat message.
        featureEnabled = true;
        if (chatterManager == null)
            chatterManager = Singleton.Instance.chatterManager;
    }

    public void StopTwitchFeature()
    {
        featureEnabled = false;
        DespawnAll();
    }

    // Twitch chat arrives (login = sender, text = message)
    private void OnChatMessage(string login, string text)
    {
        if (!featureEnabled) return;
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(text)) return;

        // If avatar exists, forward message
        if (spawnedAvatars.TryGetValue(login, out ChatterAvatar ca) && ca != null)
        {
            ca.ChatterSentMessage(text);
            return;
        }

        // Respect game mode spawn rule
        if (onlySpawnDuringGameMode && !_gameModeActive) return;
        if (!spawnOnChatMessage) return;

        // Respect max avatars from TwitchModeManager
        var manager = Singleton.Instance?.twitchModeManager;
        // The cap is at least 1: a manager value of 0 gives 1, and with no manager the cap is 100.
        int maxAvatars = Mathf.Max(1, manager != null ? manager.MaxAvatarsToSpawn : 100);
        // Crowned avatars count toward this cap, so a full board can block a new chatter even if
        // some were spawned past the cap.
        if (spawnedAvatars.Count >= maxAvatars) return;

        // Ensure we have a ChatterManager (fallback to Singleton if needed)
        if (chatterManager == null)
            chatterManager = Singleton.Instance?.chatterManager;

        // Create or fetch a ChatterInfo for this login
        ChatterInfo ci = null;
        // A known chatter keeps its stored crown and skin; otherwise a temporary ChatterInfo is
        // built that this method does not add to the manager.
        if (chatterManager != null && chatterManager.TryGetChatter(login, out var existingCi))
        {
            ci = existingCi;
        }
        else
        {
            ci = new ChatterInfo
            {
                username = login.Trim(),
                lastSpokeAt = Time.unscaledTime,
                realChatter = true,
                // Give them a random skin if available
                skin = chatterManager != null ? chatterManager.PickRandomSkin() : null
            };
        }

        // Spawn the avatar and feed them the message
        var spawned = SpawnOne(ci);
        if (spawned != null)
        {
            // Random.Range with floats picks uniformly between both ends. With the default ranges,
            // x falls in [-6.8, 6.8] and y in [-3.6, -1].
            Vector2 spawnPos = new Vector2(
                UnityEngine.Random.Range(gameXRange.x, gameXRange.y),
                UnityEngine.Random.Range(gameYRange.x, gameYRange.y)
            );
            // The order matters: the avatar is placed while still hidden, then faces down, is
            // shown, and only then gets its wander bounds and starts moving.
            spawned.TeleportTo(spawnPos);
            spawned.Face(ChatterAvatar.FaceDir.Down);
            spawned.Show();
            spawned.SetMoseyLimits(gameXRange, gameYRange, markOutOfBounds: true);
            spawned.MoseyAroundCurrentPosition();

            // Crown if this user’s ChatterInfo has hasCrown
            if (ci.hasCrown) spawned.ActivateCrown();
            else spawned.DeactivateCrown();

            // This should drive bubble + auto-hide
            spawned.ChatterSentMessage(text);
        }
    }

    /* ============================== Spawning ============================== */
    private void OnBoardPopulate()
    {
        // The flag is set before the enabled and pool checks, so chat spawning still counts as in
        // game mode even when this method returns early.
        _gameModeActive = true;

        if (!featureEnabled) return;
        if (avatarPooledObject == null) return;

        if (chatterManager == null)
            chatterManager = Singleton.Instance?.GetComponentInChildren<ChatterManager>();

        if (chatterManager == null || chatterManager.chatters == null)
            return;

        // Clearing first means each board starts from an empty dictionary, so no avatar from the
        // last board is left out of pool tracking when its name key is overwritten.
        DespawnAll();

        float now = Time.unscaledTime;

        var manager = Singleton.Instance?.twitchModeManager;
        int maxAvatars = Mathf.Max(1, manager != null ? manager.MaxAvatarsToSpawn : 100);

        // Filter chatters for avatars
        IEnumerable<ChatterInfo> eligible = chatterManager.chatters;

        // For example, with now = 100 and a limit of 30, lastSpokeAt 75 is kept (25 ≤ 30) and 60
        // is dropped (40 > 30). A value of 0 or below means the chatter never spoke, so it is
        // excluded.
        if (ignoreIfIdleSeconds > 0f)
        {
            eligible = eligible.Where(c =>
            {
                if (c.lastSpokeAt <= 0f) return false;
                return (now - c.lastSpokeAt) <= ignoreIfIdleSeconds;
            });
        }

        // Split by crown + sort by lastSpokeAt
        List<ChatterInfo> withCrown = eligible
            .Where(c => c.hasCrown)
            .OrderByDescending(c => c.lastSpokeAt)
            .ToList();

        List<ChatterInfo> withoutCrown = eligible
            .Where(c => !c.hasCrown)
            .OrderByDescending(c => c.lastSpokeAt)
            .ToList();

        // One counter covers both loops. With a cap of 10 and 4 crowned chatters, up to 6 others
        // spawn; with 12 crowned, all 12 spawn and none of the others do.
        int spawnedCount = 0;

        // Dedupe by username
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // --- Spawn everyone with crown FIRST (no cap) ---
        foreach (var ci in withCrown)
        {
            if (string.IsNullOrWhiteSpace(ci.username)) continue;
            if (seen.Contains(ci.username)) continue;

            ChatterAvatar spawned = SpawnOne(ci);
            // A failed pool spawn is skipped without counting, so the next chatter can still fill
            // the slot.
            if (spawned == null) continue;

            Vector2 spawnPos = new Vector2(
                UnityEngine.Random.Range(gameXRange.x, gameXRange.y),
                UnityEngine.Random.Range(gameYRange.x, gameYRange.y)
            );
            spawned.TeleportTo(spawnPos);
            spawned.Face(ChatterAvatar.FaceDir.Down);
            spawned.Show();
            spawned.SetMoseyLimits(gameXRange, gameYRange, markOutOfBounds: true);
            spawned.MoseyAroundCurrentPosition();

            // Crowned chatters always have the crown
            spawned.ActivateCrown();

            seen.Add(ci.username);
            spawnedCount++;
        }

        // --- Then fill with non-crown chatters up to maxAvatars total ---
        foreach (var ci in withoutCrown)
        {
            if (spawnedCount >= maxAvatars) break;

            if (string.IsNullOrWhiteSpace(ci.username)) continue;
            if (seen.Contains(ci.username)) continue;

            ChatterAvatar spawned = SpawnOne(ci);
            if (spawned == null) continue;

            Vector2 spawnPos = new Vector2(
                UnityEngine.Random.Range(gameXRange.x, gameXRange.y),
                UnityEngine.Random.Range(gameYRange.x, gameYRange.y)
            );
            spawned.TeleportTo(spawnPos);
            spawned.Face(ChatterAvatar.FaceDir.Down);
            spawned.Show();
            spawned.SetMoseyLimits(gameXRange, gameYRange, markOutOfBounds: true);
            spawned.MoseyAroundCurrentPosition();

            // Explicitly ensure no crown
            spawned.DeactivateCrown();

            seen.Add(ci.username);
            spawnedCount++;
        }
    }


    private ChatterAvatar SpawnOne(ChatterInfo ci)
    {
        // The pool spawns at the origin and the caller moves the avatar. An entry already in the
        // dictionary under the same name is overwritten by the indexer.
        if (ci == null || string.IsNullOrWhiteSpace(ci.username)) return null;

        var go = avatarPooledObject.Spawn(Vector2.zero, Quaternion.identity);
        if (!go) return null;

        var ca = go.GetComponent<ChatterAvatar>();
        if (!ca)
        {
            // An object with no ChatterAvatar is only deactivated, not returned to the pool.
            go.SetActive(false);
            return null;
        }

        if (ci.skin != null) ca.ApplySkin(ci.skin);
        ca.SetName(ci.username);
        ca.SetChatterInfo(ci);

        // Register as spawned
        spawnedAvatars[ci.username] = ca;

        // Default to hidden
        ca.HideImmediate();

        // The avatar comes back hidden, so callers can teleport it before Show and it is never
        // seen at the origin.
        return ca;
    }

    private void HideAll()
    {
        // Hidden avatars stay registered and in the pool's use, ready to be shown again or
        // despawned later.
        if (spawnedAvatars.Count == 0) return;

        foreach (var kvp in spawnedAvatars)
        {
            if (kvp.Value != null)
            {
                kvp.Value.Hide();
                kvp.Value.HideSpeechBubbleImmediate();
            }
        }
    }

    private void DespawnAll()
    {
        if (spawnedAvatars.Count == 0) return;

        foreach (var kvp in spawnedAvatars)
        {
            if (kvp.Value != null)
            {
                Singleton.Instance.objectPoolManager.ReturnToPool(avatarPooledObject, kvp.Value.gameObject);
            }
        }
        // The dictionary is cleared after the loop because removing entries during enumeration
        // would throw.
        spawnedAvatars.Clear();
    }

    public IEnumerable<ChatterAvatar> LiveAvatars()
    {
        // This is lazy and leaves out destroyed objects and objects inactive in the hierarchy, so
        // pooled-away avatars that are still registered are skipped.
        return spawnedAvatars.Values
            .Where(v => v != null && v.gameObject.activeInHierarchy);
    }

    public void DespawnOne(ChatterAvatar ca)
    {
        if (ca == null) return;

        // Remove from dictionary
        string foundKey = null;
        // The key is not known from the avatar, so the dictionary is searched by reference, which
        // takes time in proportion to its size.
        foreach (var kvp in spawnedAvatars)
        {
            if (kvp.Value == ca)
            {
                foundKey = kvp.Key;
                break;
            }
        }

        if (!string.IsNullOrEmpty(foundKey))
            spawnedAvatars.Remove(foundKey);

        // Return via pool if available; otherwise just deactivate
        if (avatarPooledObject != null && Singleton.Instance != null)
        {
            Singleton.Instance.objectPoolManager.ReturnToPool(avatarPooledObject, ca.gameObject);
        }
        else
        {
            // Without a pool reference or singleton, the object is only deactivated and is not
            // recycled.
            ca.gameObject.SetActive(false);
        }
    }

    /* ============================== Item Collider Control ============================== */
    public void AddColliderItem(Item item)
    {
        if (item == null) return;
        // The list holds no duplicates, so one RemoveColliderItem call fully releases an item.
        if (!itemsRequiringAvatarColliders.Contains(item))
        {
            itemsRequiringAvatarColliders.Add(item);
        }

        // Every live avatar is updated at once, so the change takes effect right away.
        ReevaluateAllAvatarsBonkColliders();
    }

    public void RemoveColliderItem(Item item)
    {
        if (item == null) return;
        // List.Remove returns false for an absent item, so removing an unknown item just triggers
        // the reevaluation.
        itemsRequiringAvatarColliders.Remove(item);

        ReevaluateAllAvatarsBonkColliders();
    }

    public bool AreCollidersForcedOn()
    {
        return itemsRequiringAvatarColliders.Count > 0;
    }

    public void ReevaluateAllAvatarsBonkColliders()
    {
        // Any item in the list forces colliders on, whatever the avatars' own behaviours say.
        bool requiredByFeature = AreCollidersForcedOn();

        foreach (var ca in LiveAvatars())
        {
            if (ca == null) continue;

            // Check if any attached behaviors require the collider
            bool requiredByBehaviors = false;
            if (ca.attachedBehaviors != null)
            {
                for (int i = 0; i < ca.attachedBehaviors.Count; i++)
                {
                    var b = ca.attachedBehaviors[i];
                    if (b != null && b.enableChatterCollider)
                    {
                        requiredByBehaviors = true;
                        break;
                    }
                }
            }

            if (ca.bonkCollider != null)
            {
                // The collider is always made a trigger, so avatars report overlaps and never
                // physically block anything.
                ca.bonkCollider.isTrigger = true;
                // The collider stays on while at least one source needs it and goes off once the
                // item list is empty and no behaviour sets the flag.
                ca.bonkCollider.enabled = requiredByFeature || requiredByBehaviors;
            }
        }
    }
    #region Gizmos
    private void DrawRectGizmo(Vector2 xRange, Vector2 yRange, Color fill, Color outline)
    {
        // Using absolute values lets a reversed range still draw. With the defaults the box
        // centers on (0, -2.3) and measures 13.6 by 2.6.
        float width = Mathf.Abs(xRange.y - xRange.x);
        float height = Mathf.Abs(yRange.y - yRange.x);
        if (width <= 0f || height <= 0f) return;

        Vector3 center = new Vector3(
            (xRange.x + xRange.y) * 0.5f,
            (yRange.x + yRange.y) * 0.5f,
            gizmoZ
        );

        // The depth is clamped to a small positive value so a zero or negative gizmoDepth still
        // draws a visible flat box.
        Vector3 size = new Vector3(width, height, Mathf.Max(0.0001f, gizmoDepth));

        Gizmos.color = fill;
        Gizmos.DrawCube(center, size);

        Gizmos.color = outline;
        Gizmos.DrawWireCube(center, size);
    }


    private void DoDrawGizmos()
    {
        if (!showGizmos) return;

        DrawRectGizmo(gameXRange, gameYRange, rangeFillColor, rangeOutlineColor);
    }

    private void OnDrawGizmos()
    {
        // The flag picks one of the two callbacks, so the area is drawn always or only while
        // selected, never twice.
        if (!gizmosSelectedOnly) DoDrawGizmos();
    }

    private void OnDrawGizmosSelected()
    {
        if (gizmosSelectedOnly) DoDrawGizmos();
    }
    #endregion
}
