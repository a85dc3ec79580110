using System;
using UnityEngine;

/// <summary>
/// The map scene's root: holds the scene's map manager. While it is enabled it is the Instance and the map scene
/// counts as entered (MapSceneEnteredEvent); disabling or destroying it leaves the scene.
/// </summary>
public class MapSingleton : MonoBehaviour
{
    public static MapSingleton Instance { get; private set; }

    public static Action MapSceneEnteredEvent;

    public MapManager mapManager;

    /// <summary>
    /// A second map scene root destroys itself and raises nothing.
    /// </summary>
    void OnEnable()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        MapSceneEnteredEvent?.Invoke();
    }

    void OnDisable()
    {
        if (Instance == this) Instance = null;
    }
}
