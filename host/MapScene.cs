using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// The objects of the map scene, made in code as the scene file would hold them: the camera, the button behaviour
/// manager and the MapSingleton with its map manager and generator, whose point buttons are plain box colliders the
/// pointer can press; and the points and layers of a run's map blueprint.
/// </summary>
public static class MapScene
{
    public static MapSingleton Build()
    {
        GameScene.MainCamera();
        new GameObject("ButtonBehaviorManager", typeof(ButtonBehaviorManager));

        var map = new GameObject("Map");
        map.SetActive(false);
        var singleton = map.AddComponent<MapSingleton>();
        singleton.mapManager = map.AddComponent<MapManager>();
        singleton.mapManager.mapGenerator = map.AddComponent<MapGenerator>();
        singleton.mapManager.mapPointButtonPrefab = Player.Prefab("MapPoint", typeof(BoxCollider2D), typeof(MapPointButton)).GetComponent<MapPointButton>();
        map.SetActive(true);
        return singleton;
    }

    /// <summary>A map point asset of the given name.</summary>
    public static MapPoint Point(string name)
    {
        var point = ScriptableObject.CreateInstance<MapPoint>();
        point.name = name;
        return point;
    }

    /// <summary>A map layer offering each of the points.</summary>
    public static MapBlueprint.MapLayer Layer(params MapPoint[] points) =>
        new MapBlueprint.MapLayer { possiblePointInfos = new List<MapBlueprint.PointInfo>(Array.ConvertAll(points, p => new MapBlueprint.PointInfo { mapPoint = p })) };
}
