using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The map scene's keeper of the map being played: on enable it takes the blueprint of the run in progress (the
/// demo blueprint in a demo build, when the run has one), has the run's map layers generated from it the first time
/// the run's map is shown, and lays out a button for each point of the next layer, pointSpacing apart in a row.
/// </summary>
public class MapManager : MonoBehaviour
{
    public MapBlueprint currentMapBlueprint;
    public MapGenerator mapGenerator;
    public MapPointButton mapPointButtonPrefab;
    public float pointSpacing = 2f;

    void OnEnable()
    {
        RunManager run = Singleton.Instance != null ? Singleton.Instance.runManager : null;
        RunData runData = run != null ? run.currentRunData : null;
        if (runData == null) return;
        BuildManager build = Singleton.Instance.buildManager;
        currentMapBlueprint = build != null && build.IsDemoMode() && runData.demoBlueprint != null
            ? runData.demoBlueprint : runData.mapBlueprint;
        if (run.currentMapLayers == null && mapGenerator != null) run.currentMapLayers = mapGenerator.GenerateLayers(currentMapBlueprint);

        int layer = Singleton.Instance.playerStats.currentMapLayer;
        if (run.currentMapLayers == null || layer >= run.currentMapLayers.Count || mapPointButtonPrefab == null) return;
        List<MapBlueprint.PointInfo> points = run.currentMapLayers[layer].possiblePointInfos;
        for (int i = 0; i < points.Count; i++)
        {
            MapPointButton button = Instantiate(mapPointButtonPrefab, transform);
            button.transform.localPosition = new Vector3((i - (points.Count - 1) * 0.5f) * pointSpacing, 0f, 0f);
            button.mapPoint = points[i].mapPoint;
        }
    }
}
