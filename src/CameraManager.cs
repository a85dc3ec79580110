using UnityEngine;

/// <summary>
/// Keeps a reference to the main game Camera (and its rig) and allows
/// swapping out controllers (follow, static, etc.) at runtime.
/// This object lives in the GlobalScene.
/// </summary>
public class CameraManager : MonoBehaviour
{
    [Header("Core References")]
    [Tooltip("Main camera used for the entire game (in GlobalScene).")]
    public Camera mainCamera;

    [Tooltip("Parent transform of the main camera (for shakes, etc). " +
             "If null, the camera's own transform is used.")]
    public Transform cameraRig;

    [Header("State")]
    [Tooltip("Current active camera controller.")]
    public CameraController currentController;

    public CameraController defaultStaticCameraController;

    /// <summary>
    /// Finds/assigns the main Camera + rig. No controller is activated here.
    /// </summary>
    private void Awake()
    {
        // Default to Camera.main if not assigned in the Inspector.
        if (mainCamera == null)
            mainCamera = Camera.main;

        // If no rig is assigned, default to main cam’s parent (or itself):
        if (cameraRig == null && mainCamera != null)
        {
            // A camera with no parent uses its own transform as the rig.
            cameraRig = (mainCamera.transform.parent != null)
                         ? mainCamera.transform.parent
                         : mainCamera.transform;
        }
    }

    // Entering the game scene puts the default game camera back (after the overworld or a minigame had their own).
    private void OnEnable() => GameSingleton.GameSceneEnteredEvent += SetToDefaultGameCam;
    private void OnDisable() => GameSingleton.GameSceneEnteredEvent -= SetToDefaultGameCam;

    private void LateUpdate()
    {
        // Delegate each frame’s camera logic to the current controller
        if (currentController != null)
        {
            // Runs in LateUpdate, so controllers position the camera after the frame's Update
            // calls have run.
            currentController.Tick();
        }
    }

    /// <summary>
    /// Deactivates the old controller (if any) and switches to the new one,
    /// calling Initialize(...) then OnCameraActivated() on it.
    /// </summary>
    public void ChangeCameraController(CameraController newController)
    {
        // Reselecting the active controller does not rerun Initialize or OnCameraActivated.
        // Passing null deactivates the current controller and leaves none ticking.
        if (newController == currentController)
            return;  // no-op if already active

        // Deactivate old
        if (currentController != null)
        {
            currentController.OnCameraDeactivated();
        }

        // Switch reference
        currentController = newController;

        // Initialize & activate new
        if (currentController != null)
        {
            // Initialize runs before OnCameraActivated, so activation code can use the manager,
            // camera and rig references.
            currentController.Initialize(this);
            currentController.OnCameraActivated();
        }
    }

    public void SetToDefaultGameCam()
    {
        // With no default assigned, this clears the active controller.
        ChangeCameraController(defaultStaticCameraController);
    }
}
