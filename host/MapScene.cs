using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// The objects of the map scene, made in code as the scene file would hold them: the camera, the button behaviour
/// manager and the MapSingleton with its map manager and generator, whose point buttons are plain box colliders the
/// pointer can press.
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
}
