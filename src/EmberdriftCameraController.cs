/*
 * Moves a camera rig to follow a target on every Tick. X snaps to the target's x plus offset.x. Y
 * eases toward the target's y plus offset.y, and jumps straight there once the gap leaves the
 * lowerBound to upperBound band. Initialize runs the base setup, then fills a missing target from
 * the Emberdrift singleton's character controller. Tick does nothing until both a rig and a target
 * exist.
 */
using UnityEngine;

public class EmberdriftCameraController : CameraController
{
    [Header("Target")]
    [Tooltip("The transform the camera should follow (usually the Emberdrift character).")]
    public Transform target;

    [Header("Follow Settings")]
    [Tooltip("World-space offset from the target position (X = horizontal, Y = vertical).")]
    public Vector2 offset = Vector2.zero;

    [Header("Y Lerp Settings")]
    [Tooltip("Speed at which the camera lerps on the Y axis. Higher = faster.")]
    public float yLerpSpeed = 5f;
    [Tooltip("Upper bound relative to camera Y. If target exceeds this, camera hard follows.")]
    public float upperBound = 3;
    [Tooltip("Lower bound relative to camera Y. If target goes below this, camera hard follows.")]
    public float lowerBound = -3f;

    public Vector2 DefaultOffset { get; private set; }
    private void Awake()
    {
        // Records offset as it stands when Awake runs, so later changes to offset leave
        // DefaultOffset unchanged.
        DefaultOffset = offset;
    }
    public override void Initialize(CameraManager manager)
    {
        base.Initialize(manager);

        // Auto-assign target if none supplied and EmberdriftSingleton is present
        if (target == null &&
            EmberdriftSingleton.Instance != null &&
            EmberdriftSingleton.Instance.characterController != null)
        {
            // Runs only when no target was assigned; a target set in the inspector is kept.
            target = EmberdriftSingleton.Instance.characterController.transform;
        }
    }

    public override void Tick()
    {
        if (cameraRig == null || target == null)
            return;

        // Desired camera position in world space
        Vector3 desiredPos = target.position;
        desiredPos.x += offset.x;
        desiredPos.y += offset.y;

        Vector3 currentPos = cameraRig.position;

        // --- X axis: snap immediately ---
        currentPos.x = desiredPos.x;

        // --- Y axis: lerp with bounds ---
        float desiredY = desiredPos.y;
        float currentY = currentPos.y;
        // diff is measured from the camera to the desired point, so a positive value means the
        // target sits above the camera.
        float diff = desiredY - currentY;

        // Both bounds are exclusive. With the defaults, diff 4 snaps and diff exactly 3 still
        // lerps. In the lerp branch, t is yLerpSpeed * deltaTime: at speed 5 and 0.02 s, t is 0.1,
        // so a 2-unit gap closes by 0.2 that frame. Mathf.Lerp clamps t to 1, so a long frame
        // lands exactly on the target.
        if (diff > upperBound || diff < lowerBound)
        {
            // Target outside bounds: follow immediately (hard follow)
            currentPos.y = desiredY;
        }
        else
        {
            // Within bounds: smooth lerp
            currentPos.y = Mathf.Lerp(currentY, desiredY, yLerpSpeed * Time.deltaTime);
        }

        // Apply to camera rig
        cameraRig.position = currentPos;
    }
}
