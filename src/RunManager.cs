using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The run in progress: the RunData and biome the player is in, the map point being played, and the scene shown.
/// StartNewRun begins a run (RunStartEvent) and loads its first scene; GoToSceneExclusive replaces the shown scene
/// (SceneChangedEvent when asked, SceneFinishedLoadingEvent once its objects exist); FinishRun ends the run with its
/// results (RunFinishedEvent, then RunEndedEvent). Between, the run goes from its map (GoToMap) to a map point's
/// game scene and back, one map layer at a time, and the last layer left wins it. ChangeBiome tells the
/// biome-dependent objects through BiomeChangedEvent.
/// </summary>
public class RunManager : MonoBehaviour
{
    public delegate void RunStartDelegate(RunStartParams rsp);

    /// <summary>What a new run starts with.</summary>
    public class RunStartParams
    {
        public RunData runData;
    }

    /// <summary>How a run ended, for the run-complete screen, achievements and the run records.</summary>
    public class RunCompleteParams
    {
        public bool success;
        public RunData runData;
        public Difficulty difficulty;
        public bool demoMode;
        public double runTime;
        public double highestRoundScore;
        public double totalBonkValue;
        public PetDefinition petDefinition;
    }

    /// <summary>
    /// The new biome, and whether the change fades in (false for an instant change).
    /// </summary>
    public static event Action<Biome, bool> BiomeChangedEvent;

    public static event Action RunEndedEvent;
    public static event RunStartDelegate RunStartEvent;
    public static event Action<RunCompleteParams> RunFinishedEvent;
    public static event Action<MapPoint> MapPointEnteredEvent;
    public static event Action<MapPoint> MapPointExitedEvent;
    /// <summary>The name of the scene about to be shown.</summary>
    public static event Action<string> SceneChangedEvent;
    /// <summary>The name of the scene just loaded and its first root object (the scene's parent).</summary>
    public static event Action<string, GameObject> SceneFinishedLoadingEvent;

    public Biome currentBiome;
    public RunData currentRunData;
    public MapPoint currentMapPoint;
    public string mapSceneName = "Map";
    [Tooltip("The scene that plays a map point's round or boss.")]
    public string gameSceneName = "CabbageShoot";
    [Tooltip("The panel shown when a run is won, if its RunData shows the run-complete screen.")]
    public string runCompletePanelName = "RunComplete";
    /// <summary>The run's map layers, generated when its map is first shown; the run ends when the last is left.</summary>
    public List<MapBlueprint.MapLayer> currentMapLayers;
    public string currentSceneName;

    bool inRun;
    double highestRoundScore, totalBonkValue;
    /// <summary>The scene the game starts in (the global scene): scene changes load beside it and never unload it.</summary>
    Scene globalScene;

    void Awake() => globalScene = SceneManager.GetActiveScene();
    void OnEnable() => GameStateMachine.FinalRoundScoreDeterminedEvent += OnFinalRoundScore;
    void OnDisable() => GameStateMachine.FinalRoundScoreDeterminedEvent -= OnFinalRoundScore;

    // Every round's final score counts toward the run's total, the best one is its highest.
    void OnFinalRoundScore(double score)
    {
        if (!inRun) return;
        totalBonkValue += score;
        highestRoundScore = Math.Max(highestRoundScore, score);
    }

    public void ChangeBiome(Biome biome, bool instant = false)
    {
        currentBiome = biome;
        BiomeChangedEvent?.Invoke(biome, !instant);
    }

    public bool IsInRun() => inRun;

    /// <summary>Begins a run of runData (its biome, hearts and coins) and loads firstScene.</summary>
    public void StartNewRun(RunData runData, string firstScene)
    {
        currentRunData = runData;
        currentMapPoint = null;
        currentMapLayers = null;
        inRun = true;
        highestRoundScore = totalBonkValue = 0;
        PlayerStats stats = Singleton.Instance != null ? Singleton.Instance.playerStats : null;
        if (stats != null && runData != null)
        {
            stats.currentMapLayer = 0;
            stats.totalRunTime = 0;
            stats.lives = runData.startingHearts;
            stats.coins = runData.startingCoins;
        }
        if (runData != null && runData.startingBiome != null) ChangeBiome(runData.startingBiome, true);
        RunStartEvent?.Invoke(new RunStartParams { runData = runData });
        GoToSceneExclusive(firstScene);
    }

    public void GoToMap() => GoToSceneExclusive(mapSceneName);

    /// <summary>Loads sceneName in place of every other scene but the global one (the kept managers stay).</summary>
    public void GoToSceneExclusive(string sceneName)
    {
        if (string.IsNullOrEmpty(sceneName)) return;
        currentSceneName = sceneName;
        SceneChangedEvent?.Invoke(sceneName);
        StartCoroutine(LoadRoutine(sceneName));
    }

    IEnumerator LoadRoutine(string sceneName)
    {
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            Scene scene = SceneManager.GetSceneAt(i);
            if (scene.isLoaded && scene != globalScene) SceneManager.UnloadSceneAsync(scene);
        }
        AsyncOperation op = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
        yield return op;
        SceneManager.SetActiveScene(SceneManager.GetSceneByName(sceneName));
        // A later GoToSceneExclusive has taken over: its own load reports.
        if (currentSceneName != sceneName) yield break;
        GameObject[] roots = SceneManager.GetSceneByName(sceneName).GetRootGameObjects();
        SceneFinishedLoadingEvent?.Invoke(sceneName, roots.Length > 0 ? roots[0] : null);
    }

    public void EnterMapPoint(MapPoint mapPoint)
    {
        currentMapPoint = mapPoint;
        MapPointEnteredEvent?.Invoke(mapPoint);
    }

    /// <summary>
    /// Leaves the map point played: the run moves on to the next map layer (paying its metacurrency every
    /// metacurrencyLayerPeriod layers) and goes back to the map, or is won once the last layer is left.
    /// </summary>
    public void ExitMapPoint()
    {
        MapPoint exited = currentMapPoint;
        currentMapPoint = null;
        MapPointExitedEvent?.Invoke(exited);
        if (!inRun) return;
        PlayerStats stats = Singleton.Instance.playerStats;
        int layersCleared = stats.currentMapLayer + 1;
        if (currentRunData != null && currentRunData.metacurrencyLayerPeriod > 0 && layersCleared % currentRunData.metacurrencyLayerPeriod == 0)
            Singleton.Instance.metacurrencyManager.Add(currentRunData.metacurrencyType, 1);
        if (currentMapLayers != null && layersCleared >= currentMapLayers.Count) FinishRun(true);
        else
        {
            stats.currentMapLayer = layersCleared;
            GoToMap();
        }
    }

    /// <summary>Ends the run in progress with its results; does nothing outside a run.</summary>
    public void FinishRun(bool success)
    {
        if (!inRun) return;
        inRun = false;
        PlayerStats stats = Singleton.Instance != null ? Singleton.Instance.playerStats : null;
        BuildManager build = Singleton.Instance != null ? Singleton.Instance.buildManager : null;
        var rcp = new RunCompleteParams
        {
            success = success,
            runData = currentRunData,
            difficulty = stats?.currentDifficulty,
            demoMode = build != null && build.IsDemoMode(),
            runTime = stats != null ? stats.totalRunTime : 0,
            highestRoundScore = highestRoundScore,
            totalBonkValue = totalBonkValue,
            petDefinition = Singleton.Instance != null && Singleton.Instance.petManager != null ? Singleton.Instance.petManager.currentPet : null,
        };
        // A won run of a recorded RunData joins the save's run records.
        SaveManager save = Singleton.Instance != null ? Singleton.Instance.saveManager : null;
        if (success && save != null && currentRunData != null && currentRunData.recordRun)
        {
            TwitchModeManager twitch = Singleton.Instance.twitchModeManager;
            ChaosManager chaos = Singleton.Instance.chaosManager;
            save.RecordRun(currentRunData.runDataName, rcp.petDefinition != null ? rcp.petDefinition.dataName : string.Empty,
                rcp.difficulty != null ? rcp.difficulty.difficultyLevel : 0,
                chaos != null ? chaos.equippedChaosCabbages.ConvertAll(c => c.dataName) : null, (float)rcp.runTime, totalBonkValue, rcp.demoMode, twitch != null && twitch.IsEnabled);
        }
        // The player goes back to where the run was started: after the run-complete panel when it shows, else now.
        if (success && currentRunData != null && currentRunData.showRunCompleteScreen && Singleton.Instance.menuManager != null)
            Singleton.Instance.menuManager.ShowPanel(runCompletePanelName);
        else if (Singleton.Instance != null && Singleton.Instance.overworldManager != null)
            Singleton.Instance.overworldManager.GoToLastRunReturn();
        RunFinishedEvent?.Invoke(rcp);
        RunEndedEvent?.Invoke();
    }
}
