using UnityEngine;

/// <summary>
/// The map scene's keeper of the map being played: on enable it takes the blueprint of the run in progress (the
/// demo blueprint in a demo build, when the run has one).
/// </summary>
public class MapManager : MonoBehaviour
{
    public MapBlueprint currentMapBlueprint;

    void OnEnable()
    {
        RunData runData = Singleton.Instance != null && Singleton.Instance.runManager != null
            ? Singleton.Instance.runManager.currentRunData : null;
        if (runData == null) return;
        BuildManager build = Singleton.Instance.buildManager;
        currentMapBlueprint = build != null && build.IsDemoMode() && runData.demoBlueprint != null
            ? runData.demoBlueprint : runData.mapBlueprint;
    }
}
