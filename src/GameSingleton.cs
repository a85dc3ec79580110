using System;
using UnityEngine;

/// <summary>
/// The game scene's root: holds the scene's state machine and pool manager. While it is enabled it is the
/// Instance and the game scene counts as entered; disabling or destroying it leaves the scene.
/// </summary>
public class GameSingleton : MonoBehaviour
{
    public static GameSingleton Instance { get; private set; }

    public static Action GameSceneEnteredEvent;
    public static Action GameSceneExitedEvent;

    public GameStateMachine gameStateMachine;
    public ObjectPoolManager objectPoolManager;
    public BoardGameManager boardGameManager;

    /// <summary>
    /// A second game scene root destroys itself and raises nothing.
    /// </summary>
    void OnEnable()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        GameSceneEnteredEvent?.Invoke();
    }

    void OnDisable()
    {
        if (Instance != this) return;
        Instance = null;
        GameSceneExitedEvent?.Invoke();
    }
}
