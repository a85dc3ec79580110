/*
 * Keeps one scene-wide instance that exposes the marble race's pool manager, global and selector
 * references, and raises static events when it is enabled and disabled.
 */
using System;
using UnityEngine;

public class MarbleSingleton : MonoBehaviour
{
    public static MarbleSingleton Instance { get; private set; }
    public ObjectPoolManager objectPoolManager;
    public MarbleRaceGlobal marbleRaceGlobal;
    public MarbleRaceSelector marbleRaceSelector;

    public static Action MarbleSceneEntered;
    public static Action MarbleSceneExited;

    void OnEnable()
    {
        if (Instance != null && Instance != this)
        {
            // Destroy(this) removes only this component, not its GameObject, so the earlier
            // instance stays in Instance.
            Destroy(this);
            return;
        }

        Instance = this;
        MarbleSceneEntered?.Invoke();
    }

    void OnDisable()
    {
        MarbleSceneExited?.Invoke();
    }
}
