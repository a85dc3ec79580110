/*
 * Pins the camera rig to one fixed position and, for orthographic cameras, to a fixed size.
 * Activation can first snapshot the rig's current position; after that, every Tick rewrites both
 * the position and the size.
 */
using UnityEngine;

public class StaticCameraController : CameraController
{
    [Tooltip("If true, we'll capture the current rig position as the static position on activation.")]
    public bool useCurrentPositionAsStatic = true;

    [Tooltip("If useCurrentPositionAsStatic is false, we use this position instead.")]
    public Vector3 staticPosition;

    [Header("Zoom")]
    [Tooltip("Orthographic size to apply while this static camera is active. If <= 0, the current camera size is left unchanged.")]
    public float orthographicSize = 5f;

    public override void OnCameraActivated()
    {
        if (cameraRig == null) return;

        // The snapshot is retaken on each activation, overwriting any staticPosition set in the
        // inspector.
        if (useCurrentPositionAsStatic)
            staticPosition = cameraRig.position;

        ApplyStaticPosition();
    }

    public override void Tick()
    {
        // reassert the static position every tick
        ApplyStaticPosition();
    }

    void ApplyStaticPosition()
    {
        if (cameraRig == null) return;
        cameraRig.position = staticPosition;
        // Non-positive sizes and perspective cameras leave the lens untouched.
        if (mainCamera != null && mainCamera.orthographic && orthographicSize > 0f)
            mainCamera.orthographicSize = orthographicSize;
    }
}
