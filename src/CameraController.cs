using UnityEngine;

/// <summary>
/// Base for camera behaviors driven by CameraManager. Initialize runs on every switch to a
/// controller, so references are refreshed each activation.
/// </summary>
public abstract class CameraController : MonoBehaviour
{
    /// <summary>Reference to the manager that owns/activates this controller.</summary>
    protected CameraManager cameraManager;

    /// <summary>Reference to the main camera (set by manager on initialization).</summary>
    protected Camera mainCamera;

    /// <summary>Reference to the rig transform (e.g. main camera’s parent).</summary>
    protected Transform cameraRig;

    /// <summary>
    /// Called by CameraManager right after instantiating or switching to this controller.
    /// Store references to whatever you need (e.g., manager, camera, rig).
    /// </summary>
    public virtual void Initialize(CameraManager manager)
    {
        // Overrides should call this base method, or the camera and rig references stay unset.
        cameraManager = manager;
        mainCamera = manager.mainCamera;
        cameraRig = manager.cameraRig;
    }

    /// <summary>
    /// Called when this controller becomes the active camera.
    /// </summary>
    public virtual void OnCameraActivated()
    {
    }

    /// <summary>
    /// Called when this controller is no longer the active camera (switching away).
    /// </summary>
    public virtual void OnCameraDeactivated()
    {
    }

    /// <summary>
    /// Called every LateUpdate (or each Tick) by CameraManager to reposition/rotate 
    /// the camera rig or camera itself each frame.
    /// </summary>
    public virtual void Tick()
    {
    }
}
