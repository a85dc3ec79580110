/*
 * Keeps the persistent overworld avatar, camera and scene state in step as the player moves
 * between additively loaded overworld scenes. ChangeScene and ChangeSceneBySpawn record a pending
 * request. A coroutine then waits for the load screen to turn opaque, unloads every scene except
 * the global and target ones, and loads the target if it is not already loaded. OnSceneLoaded
 * finds the scene's OverworldScene, passes it to SetCurrentScene, places the player from the
 * pending spawn id or position, raises OverworldSceneReady, clears the request and tells the load
 * screen the load is complete. SetCurrentScene raises the enter/exit events and shows or hides the
 * avatar, and while a scene is active LateUpdate keeps the player inside its bounds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using FMODUnity;

public class OverworldManager : MonoBehaviour
{
    [Header("Camera Follow")]
    public bool followPlayer = true;
    public Vector2 cameraOffset = Vector2.zero;
    [Range(0.01f, 30f)] public float cameraLerpSpeed = 10f;

    [Header("References")]
    public OverworldCameraController overworldCameraController;
    [Tooltip("Persistent overworld character (must have OverworldCharacter & NavMeshAgent)")]
    public OverworldCharacter player;
    [Tooltip("Root GameObject for the overworld avatar (can be the same as player.gameObject)")]
    public GameObject overworldPlayerRoot;
    public Biome overworldBiome;
    
    [Header("Player Clamp")]
    public bool stopAgentWhenClamped = true;
    public float extraPlayerPaddingX = 0.05f;
    public float extraPlayerPaddingY = 0.05f;

    [Header("Scene Control")]
    public OverworldScene currentScene;

    public string defaultTownSceneName = "Overworld";

    public string defaultTownSpawnId = "Center";

    /// <summary>
    /// Invoked at the end of Start, after any starting scene has been activated and, in Normal
    /// build mode, the biome changed.
    /// </summary>
    public static System.Action overworldStartedAction;

    public static event System.Action OverworldEntered;
    public static event System.Action OverworldExited;
    public static event System.Action<OverworldScene, OverworldCharacter, Vector2, Vector2?> OverworldSceneReady;
    public static event System.Action LeavingOverworldScene;

    /// <summary>
    /// Only ever set in this class by UnblockPathRequestsNextFrame, which clears it shortly after a
    /// scene finishes loading.
    /// </summary>
    public static bool BlockPathRequests { get; private set; }

    [Header("NPC Waypoints")]
    [Tooltip("NPC waypoints discovered in the current overworld scene.")]
    public List<NPCWaypoint> npcWaypoints = new List<NPCWaypoint>();

    /// <summary>
    /// Half the player collider's size plus the extra padding, passed to ClampPoint so the whole
    /// collider stays in bounds rather than just its centre. It is zero when there is no player or
    /// no Collider2D.
    /// </summary>
    private Vector2 _playerPadding;
    private bool _overworldActive;

    private string _globalSceneName;
    /// <summary>
    /// These are set by ChangeScene or ChangeSceneBySpawn, read in OnSceneLoaded, and reset to null
    /// there once the load is handled. A spawn id takes precedence over a position.
    /// </summary>
    private string _pendingSceneName;
    private string _pendingSpawnId;
    private Vector2? _pendingCharacterPosition;
    private Vector2? _pendingCharacterTargetDelta;
    /// <summary>
    /// Stored by SetRunReturnDestination. GoToLastRunReturn falls back to defaultTownSceneName and
    /// defaultTownSpawnId when the scene name is empty.
    /// </summary>
    private string _runReturnSceneName;
    private string _runReturnSpawnId;

    void OnEnable() 
    {
        RunManager.RunStartEvent += RunStartListener;
    }
    void OnDisable()  
    {
        RunManager.RunStartEvent -= RunStartListener;
        // Defensive unsubscribe if we never finished a scene load
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    void Awake()
    {
        // If playerRoot wasn’t set, default to the character’s GO
        if (!overworldPlayerRoot && player) overworldPlayerRoot = player.gameObject;

        // The scene active when this manager wakes (the first scene, which the kept managers came
        // from) is treated as global and is never unloaded by scene changes.
        _globalSceneName = SceneManager.GetActiveScene().name;
        RecalculatePlayerPadding();
    }

    void Start()
    {
        // Begin active if a starting scene was assigned
        if (currentScene)
        {
            SetOverworldActive(true);
            ClampPlayerImmediate();
        }

        // In Normal build mode the biome switches to overworldBiome on start, even when no
        // starting scene is assigned.
        if (Singleton.Instance.buildManager.buildMode == BuildManager.BuildMode.Normal){
            Singleton.Instance.runManager.ChangeBiome(overworldBiome);
        }

        overworldStartedAction?.Invoke();
    }

    public void ExitOverworldMode()
    {
        LeavingOverworldScene?.Invoke();
        SetCurrentScene(null);
    }
    /// <summary>
    /// Call when you switch to a new overworld *town/zone* scene (already loaded & made active).
    /// Finds the OverworldScene in that scene and applies bounds/cameras/etc.
    /// </summary>
    public void SetCurrentScene(OverworldScene scene)
    {
        // The enter and exit events fire only on a change between having a scene and having none.
        // Moving from one overworld scene to another raises neither and does not call ChangeBiome
        // again.
        bool wasInOverworldScene = currentScene != null;
        bool isInOverworldScene = scene != null;
        currentScene = scene;

        if (scene != null)
        {
            // Waypoints are rebuilt from the new scene's hierarchy, so GetNPCWaypoint only finds
            // those belonging to the current scene.
            RefreshNPCWaypoints(scene.gameObject.scene);
        }
        else
        {
            npcWaypoints.Clear();
        }

        if (!wasInOverworldScene && isInOverworldScene)
        {
            Singleton.Instance.runManager.ChangeBiome(overworldBiome);
            OverworldEntered?.Invoke();
        }
        else if (wasInOverworldScene && !isInOverworldScene)
        {
            OverworldExited?.Invoke();
        }

        SetOverworldActive(isInOverworldScene);

        if (isInOverworldScene)
        {
            if (overworldCameraController != null && Singleton.Instance != null && Singleton.Instance.cameraManager != null)
            {
                Singleton.Instance.cameraManager.ChangeCameraController(overworldCameraController);
            }
        }
    }

    public void ChangeScene(string newSceneName, Vector2? overworldCharacterPosition = null, Vector2? overworldCharacterTargetPosDelta = null)
    {
        // An empty name is ignored and leaves any earlier pending request untouched.
        if (string.IsNullOrEmpty(newSceneName)) return;
        _pendingSceneName = newSceneName;
        // Clearing the spawn id makes OnSceneLoaded use the given position; if the position is
        // null too, the player stays where it is.
        _pendingSpawnId = null;
        _pendingCharacterPosition = overworldCharacterPosition;
        _pendingCharacterTargetDelta = overworldCharacterTargetPosDelta;
        
        LoadOrHandleTarget(newSceneName);
    }

    /// <summary>
    /// Move overworld scene.  Find a spawn point by name in that zone and place the player.
    /// </summary>
    public void ChangeSceneBySpawn(string newSceneName, string spawnId, Vector2? overworldCharacterTargetPosDelta = null)
    {
        if (string.IsNullOrEmpty(newSceneName)) return;

        _pendingSceneName = newSceneName;
        _pendingSpawnId = spawnId;
        _pendingCharacterPosition = null;
        _pendingCharacterTargetDelta = overworldCharacterTargetPosDelta;
        
        LoadOrHandleTarget(newSceneName);
    }

    /// <summary>Call when the player collider changes shape/size at runtime.</summary>
    public void NotifyPlayerColliderChanged()
    {
        RecalculatePlayerPadding();
    }

    void RunStartListener(RunManager.RunStartParams rsp){
        ExitOverworldMode();
    }

    // --- Internals ---

    private void SetOverworldActive(bool active)
    {
        _overworldActive = active;
        followPlayer = active;

        // Stop/hide the whole avatar rig when inactive so it can't keep walking
        if (overworldPlayerRoot)
        {
            // Stopping the agent before the root is deactivated means it has no path left when the
            // avatar is shown again.
            if (!active && player != null)
                SafeForceStop(player);

            if (overworldPlayerRoot.activeSelf != active)
                overworldPlayerRoot.SetActive(active);
        }
    }

    private void RecalculatePlayerPadding()
    {
        _playerPadding = Vector2.zero;
        if (!player) return;

        Collider2D col = player.GetComponent<Collider2D>();
        if (col)
        {
            // bounds.extents is half the world-space size. A 0.5×1 box gives (0.25, 0.5), and with
            // the default 0.05 paddings the clamp margin becomes (0.3, 0.55).
            Vector3 ext = col.bounds.extents;
            // add a small cushion if you like
            _playerPadding = new Vector2(ext.x + extraPlayerPaddingX, ext.y + extraPlayerPaddingY);
        }
    }

    private void LateUpdate()
    {
        if (!_overworldActive || currentScene == null || player == null)
            return;

        // Clamp the player's position to the current overworld bounds
        ClampPlayerAgent();
    }

    /// <summary>
    /// This is the same clamp as ClampPlayerAgent without stopping the agent. Start calls it so a
    /// player placed outside the starting bounds is pulled in before the first LateUpdate.
    /// </summary>
    private void ClampPlayerImmediate()
    {
        if (!player || !currentScene) return;

        var agent = player.GetComponent<UnityEngine.AI.NavMeshAgent>();
        Vector3 pos = player.transform.position;
        Vector3 clamped = currentScene.ClampPoint(pos, _playerPadding);

        if (clamped != pos)
        {
            // We can move without triggering the enter trigger, so use Warp if it's an agent
            if (agent != null && agent.enabled) agent.Warp(clamped);
            else player.transform.position = clamped;
        }
    }
    
    private void ClampPlayerAgent()
    {
        if (!player || !currentScene) return;

        var agent = player.GetComponent<UnityEngine.AI.NavMeshAgent>();
        Vector3 pos = player.transform.position;
        Vector3 clamped = currentScene.ClampPoint(pos, _playerPadding);

        if (clamped != pos)
        {
            // We can move without triggering the enter trigger, so use Warp if it's an agent
            if (agent != null && agent.enabled) agent.Warp(clamped);
            else player.transform.position = clamped;

            // When this option is off, the agent keeps its destination and may be clamped again on
            // the next LateUpdate.
            if (stopAgentWhenClamped)
                SafeForceStop(player);
        }
    }

    private void LoadOrHandleTarget(string sceneName)
    {
        StartCoroutine(LoadOrHandleTargetRoutine(sceneName));
    }

    private IEnumerator LoadOrHandleTargetRoutine(string sceneName)
    {
        // Scene work waits until the load screen reports fully opaque, so unloading and placing
        // the player happen behind it. With no load screen, the work runs immediately inside the
        // StartCoroutine call.
        LoadScreenManager loadScreenManager = Singleton.Instance != null ? Singleton.Instance.loadScreenManager : null;
        if (loadScreenManager != null)
        {
            loadScreenManager.DisplayLoadScreen();
            while (!loadScreenManager.IsFullyOpaque)
                yield return null;
        }

        LoadOrHandleTargetInternal(sceneName);
    }

    private void LoadOrHandleTargetInternal(string sceneName)
    {
        // Raised before any unload is requested, while the outgoing scene is still loaded.
        LeavingOverworldScene?.Invoke();

        // Unload everything except global, target, leave current
        UnloadAllExceptGlobalAnd(sceneName);

        var scene = SceneManager.GetSceneByName(sceneName);
        // An already-loaded target is handled synchronously. Otherwise the handler is subscribed
        // before the additive load so the sceneLoaded callback is not missed, and OnDisable
        // removes it if the manager is disabled mid-load.
        if (!scene.isLoaded)
        {
            // Wait for the scene to be loaded before continuing
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.LoadScene(sceneName, LoadSceneMode.Additive);
        }
        else
        {
            OnSceneLoaded(scene, LoadSceneMode.Additive);
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Other scenes that finish loading in the meantime are ignored; the handler unsubscribes
        // only when the pending scene arrives.
        if (scene.name != _pendingSceneName) return;
        SceneManager.sceneLoaded -= OnSceneLoaded;
        // Making the target the active scene means objects instantiated afterwards are placed in
        // it rather than in the global scene.
        SceneManager.SetActiveScene(scene);

        OverworldScene found = FindOverworldSceneIn(scene);
        SetCurrentScene(found);

        // Place player if we have a request
        if (found != null && player != null)
        {
            if (!string.IsNullOrEmpty(_pendingSpawnId))
            {
                var spawn = FindSpawnPointIn(scene, _pendingSpawnId);
                if (spawn != null)
                {
                    SafeTeleport(player, spawn.transform.position);
                    // Optional: set initial facing on spawn
                    if (spawn.facingHint != Vector2.zero) SafeSetFacing(player, spawn.facingHint);
                }
                else
                {
                    Debug.LogWarning($"OverworldManager: spawnId '{_pendingSpawnId}' not found in scene '{scene.name}'.");
                }
            }
            else if (_pendingCharacterPosition.HasValue)
            {
                SafeTeleport(player, _pendingCharacterPosition.Value);
            }

            if (_pendingCharacterTargetDelta.HasValue)
            {
                // The delta is added to wherever the player ended up after placement. For example,
                // a spawn at (3,2) with delta (0,1) sets the target to (3,3).
                var targetPos = (Vector2)player.transform.position + _pendingCharacterTargetDelta.Value;
                SafeSetTarget(player, targetPos);
            }
        }

        // Wire narrative triggers before gameplay finishes wiring.
        if(found != null)found.OnLoaded();

        // Allow others (cutscenes, enemies, AI) to hook
        if (found != null && player != null)
        {
            OverworldSceneReady?.Invoke(found, player, (Vector2)player.transform.position, _pendingCharacterTargetDelta);
        }

        // Snap cameras so they don't 'swing' into place
        if (overworldCameraController != null)
            overworldCameraController.SnapToPlayerImmediate();

        // Clear request
        _pendingSceneName = null;
        _pendingSpawnId = null;
        _pendingCharacterPosition = null;
        _pendingCharacterTargetDelta = null;
        
        LoadScreenManager loadScreenManager = Singleton.Instance != null ? Singleton.Instance.loadScreenManager : null;
        if (loadScreenManager != null)
            loadScreenManager.NotifyLoadComplete();

        // Clearing is deferred so it happens after the load has finished and the cameras have been
        // snapped.
        StartCoroutine(UnblockPathRequestsNextFrame());
    }

    private IEnumerator UnblockPathRequestsNextFrame()
    {
        // `yield null` resumes on the next frame, then WaitForEndOfFrame waits until that frame
        // has rendered. The flag therefore clears at the end of the frame after the load
        // completes.
        yield return null;
        yield return new WaitForEndOfFrame();
        BlockPathRequests = false;
    }

    private OverworldScene FindOverworldSceneIn(Scene scene)
    {
        foreach (var root in scene.GetRootGameObjects())
        {
            // includeInactive lets a disabled OverworldScene be found; the first match across the
            // root objects, in order, wins.
            var scenescript = root.GetComponentInChildren<OverworldScene>(true);
            if (scenescript) return scenescript;
        }
        return null;
    }

    private OverworldSpawnPoint FindSpawnPointIn(Scene scene, string spawnId)
    {
        foreach (var root in scene.GetRootGameObjects())
        {
            var all = root.GetComponentsInChildren<OverworldSpawnPoint>(true);
            foreach (var sp in all)
                if (!string.IsNullOrEmpty(sp.spawnId) && sp.spawnId == spawnId)
                    return sp;
        }
        return null;
    }

    private void UnloadAllExceptGlobalAnd(string keepSceneName)
    {
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            var s = SceneManager.GetSceneAt(i);
            if (!s.isLoaded) continue;
            if (s.name == _globalSceneName) continue;   // keep global
            if (s.name == keepSceneName) continue;       // keep target (in case already loaded)
            SceneManager.UnloadSceneAsync(s);
        }
    }

    private void SafeTeleport(OverworldCharacter ch, Vector3 worldPos)
    {
        var agent = ch.GetComponent<UnityEngine.AI.NavMeshAgent>();
        if (agent == null) { ch.transform.position = worldPos; return; }

        // Disable the agent to prevent it from fighting the teleport
        if (agent.enabled) agent.enabled = false;
        ch.transform.position = worldPos;
        agent.enabled = true; // will snap to nearest NavMesh after being enabled
        // ResetPath plus isStopped leaves the player standing at the new spot instead of following
        // a path left over from before the teleport.
        if (agent.isOnNavMesh) {
            agent.ResetPath();
            agent.isStopped = true;
        } else {
            Debug.LogWarning("OverworldManager.SafeTeleport: Agent not on NavMesh after teleport. Ensure spawn is on a baked NavMesh.");
        }
    }

    private void SafeForceStop(OverworldCharacter ch)
    {
        var agent = ch.GetComponent<UnityEngine.AI.NavMeshAgent>();
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            if (agent.hasPath) agent.ResetPath(); // harden against runaway path
        }
    }
    private void SafeSetTarget(OverworldCharacter ch, Vector3 targetPos)
    {
        var agent = ch.GetComponent<UnityEngine.AI.NavMeshAgent>();
        // Without an agent that is enabled and on the NavMesh, the character is moved straight to
        // the target instead of walking there.
        if (agent != null && agent.enabled && agent.isOnNavMesh)
        {
            ch.SetTargetPosition(targetPos);
        }
        else
        {
            ch.transform.position = targetPos;
        }
    }

    private void SafeSetFacing(OverworldCharacter ch, Vector2 facingDir)
    {
        // Any exception from SetFacing is swallowed, so a facing problem cannot abort placement in
        // OnSceneLoaded.
        try { ch.SetFacing(facingDir); } catch { /* optional method */ }
    }

    public void SetRunReturnDestination(string sceneName, string spawnId)
    {
        _runReturnSceneName = sceneName;
        _runReturnSpawnId = spawnId;
    }

    public bool HasRunReturnDestination()
    {
        // Only the scene name is checked. A null spawn id is passed on to ChangeSceneBySpawn,
        // which then places the player by neither spawn nor position.
        return !string.IsNullOrEmpty(_runReturnSceneName);
    }

    public void GoToLastRunReturn()
    {
        if (HasRunReturnDestination())
        {
            ChangeSceneBySpawn(_runReturnSceneName, _runReturnSpawnId);
            return;
        }

        ChangeSceneBySpawn(defaultTownSceneName, defaultTownSpawnId);
    }

    /// <summary>Returns true if the overworld mode is currently active.</summary>
    public bool IsInOverworld()
    {
        return _overworldActive;
    }

    private void RefreshNPCWaypoints(Scene scene)
    {
        npcWaypoints.Clear();

        if (!scene.IsValid())
            return;

        GameObject[] rootObjects = scene.GetRootGameObjects();
        for (int i = 0; i < rootObjects.Length; i++)
        {
            GameObject rootObject = rootObjects[i];
            if (rootObject == null)
                continue;

            // Inactive waypoints are included, so waypoints on disabled objects can still be
            // looked up by name.
            NPCWaypoint[] waypoints = rootObject.GetComponentsInChildren<NPCWaypoint>(includeInactive: true);
            if (waypoints == null || waypoints.Length == 0)
                continue;

            npcWaypoints.AddRange(waypoints);
        }
    }

    public NPCWaypoint GetNPCWaypoint(string waypointName)
    {
        // The search is a linear, case-sensitive ordinal match over the waypoints cached from the
        // current scene. Null or empty names return null, and destroyed entries are skipped.
        if (string.IsNullOrEmpty(waypointName))
            return null;

        for (int i = 0; i < npcWaypoints.Count; i++)
        {
            NPCWaypoint waypoint = npcWaypoints[i];
            if (waypoint == null)
                continue;

            if (string.Equals(waypoint.waypointName, waypointName, System.StringComparison.Ordinal))
                return waypoint;
        }

        return null;
    }
}
