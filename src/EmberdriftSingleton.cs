using System;
using UnityEngine;

/// <summary>
/// Singleton used only for the Emberdrift arena.
/// Holds references to the managers used by the arena.
/// </summary>
public class EmberdriftSingleton : MonoBehaviour
{
    [Header("Managers")]
    public PlatformerStateMachine platformerStateMachine;
    public EmberdriftCharacterController characterController;
    public PlayerInputManager playerInputManager;
    public EmberdriftCameraController emberdriftCameraController;
    public ObjectPoolManager objectPoolManager;

    /// <summary>
    /// Global hook that fires when the Emberdrift singleton becomes active (scene enter).
    /// </summary>
    public static Action EmberdriftSceneEnteredEvent;

    /// <summary>
    /// Global hook that fires when the Emberdrift singleton is disabled (scene exit).
    /// </summary>
    public static Action EmberdriftSceneExitedEvent;

    public static EmberdriftSingleton Instance { get; private set; }

    private void OnEnable()
    {
        // Destroy(this) removes only this duplicate component, not its GameObject.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        // Instance is never cleared on disable, so it still points here after a scene exit.
        Instance = this;

        if (platformerStateMachine == null)
            platformerStateMachine = FindFirstObjectByType<PlatformerStateMachine>();

        if (characterController == null)
            characterController = FindFirstObjectByType<EmberdriftCharacterController>();

        // The global singleton's input manager is preferred over a scene search.
        if (playerInputManager == null)
        {
            if (Singleton.Instance != null)
                playerInputManager = Singleton.Instance.playerInputManager;
            else
                playerInputManager = FindFirstObjectByType<PlayerInputManager>();
        }

        // Notify listeners that Emberdrift scene is now active
        EmberdriftSceneEnteredEvent?.Invoke();
    }

    private void OnDisable()
    {
        // Only treat the Instance being disabled as a real scene exit
        if (Instance != this)
            return;

        // Notify listeners that Emberdrift scene is no longer active
        EmberdriftSceneExitedEvent?.Invoke();
    }
}
