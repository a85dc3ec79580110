using UnityEngine;

/// <summary>
/// The zone only reacts through trigger callbacks, so the collider is forced to be a trigger in
/// both Reset and Awake.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class OverworldCameraZone : MonoBehaviour
{
    [Tooltip("Offset from the follow target in world units while in this zone.")]
    public Vector2 cameraOffset = Vector2.zero;

    [Tooltip("Orthographic size while in this zone. If <= 0, scene's default size is used.")]
    public float cameraOrthographicSize = 0f;

    [Header("Target Override")]
    [Tooltip("If true, the camera will follow this target while inside the zone instead of the player. If no target is assigned, the zone's own transform is used as the follow point.")]
    public bool useZoneTarget = false;

    public Transform cameraTarget;

    [Header("Zone Lerp")]
    [Tooltip("Optional override for how quickly we blend when ENTERING this zone. If <= 0, the camera controller's default zoneLerpSpeed is used.")]
    public float enterLerpSpeed = 0f;

    [Tooltip("Optional override for how quickly we blend when LEAVING this zone. If <= 0, we reuse enterLerpSpeed if > 0, otherwise controller default.")]
    public float exitLerpSpeed = 0f;

    [Header("Debug")]
    public Color gizmoColor = new Color(1f, 0.5f, 0f, 0.25f);
    public Color orthoOutlineColor = new Color(1f, 0.8f, 0.2f, 0.8f);

    private OverworldCameraController _cameraController;

    private void Reset()
    {
        // Make sure the collider defaults to a trigger.
        Collider2D col = GetComponent<Collider2D>();
        if (col != null)
            col.isTrigger = true;
    }

    private void Awake()
    {
        // Cache the camera controller for this scene (if present).
        if (Singleton.Instance != null && Singleton.Instance.overworldManager != null)
        {
            // Looked up once here. If the singleton or its manager does not exist yet at Awake,
            // this zone stays inert for its whole lifetime.
            _cameraController = Singleton.Instance.overworldManager.overworldCameraController;
        }

        // Also forced at runtime, so trigger callbacks fire even when Reset never ran, as with a
        // component added from code.
        Collider2D col = GetComponent<Collider2D>();
        if (col != null)
            col.isTrigger = true;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!IsPlayer(other) || _cameraController == null)
            return;

        // Passed through unchanged, including zero or negative values.
        float chosenLerp = enterLerpSpeed;

        if (useZoneTarget)
        {
            Transform followTarget = (cameraTarget != null) ? cameraTarget : transform;
            _cameraController.EnterCameraZone(cameraOffset, cameraOrthographicSize, followTarget, chosenLerp);
        }
        else
        {
            _cameraController.EnterCameraZone(cameraOffset, cameraOrthographicSize, null, chosenLerp);
        }
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        // Only a collider that passes IsPlayer ends the zone. Other colliders leaving have no
        // effect on the camera.
        if (!IsPlayer(other) || _cameraController == null)
            return;

        // Prefer exitLerpSpeed, but fall back to enterLerpSpeed if exit is 0.
        float chosenLerp = (exitLerpSpeed > 0f) ? exitLerpSpeed : enterLerpSpeed;

        if (useZoneTarget)
        {
            // The target is worked out again on exit rather than stored from enter. Reassigning
            // cameraTarget while the player is inside hands the controller a different transform
            // here than the one it got on enter.
            Transform followTarget = (cameraTarget != null) ? cameraTarget : transform;
            _cameraController.ExitCameraZone(followTarget, chosenLerp);
        }
        else
        {
            _cameraController.ExitCameraZone(null, chosenLerp);
        }
    }

    /// <summary>
    /// A collider counts when its OverworldCharacter has the isPlayer flag set. The tag is
    /// checked otherwise.
    /// </summary>
    private bool IsPlayer(Collider2D col)
    {
        // Prefer component check; fall back to Tag.
        OverworldCharacter character = col.GetComponent<OverworldCharacter>();
        if (character != null && character.isPlayer)
            return true;

        return col.CompareTag("Player");
    }

    private void OnDrawGizmos()
    {
        Collider2D col = GetComponent<Collider2D>();
        if (col == null)
            return;

        Gizmos.color = gizmoColor;
        Gizmos.matrix = transform.localToWorldMatrix;

        // Just a simple indicator of the zone volume.
        if (col is BoxCollider2D box)
        {
            // The box offset and size are local values. This only lines up with the collider
            // because the matrix above is the transform's.
            Gizmos.DrawCube(box.offset, box.size);
        }
        else
        {
            // Colliders that are not boxes get only a small marker at the pivot, not their real
            // shape.
            Gizmos.DrawSphere(Vector3.zero, 0.2f);
        }

        // Reset matrix
        Gizmos.matrix = Matrix4x4.identity;

        // --- Debug camera rectangle that fits orthographic size + aspect ---
        float orthoSize = cameraOrthographicSize;
        float aspect = 16f / 9f; // fallback

        Camera mainCam = Camera.main;
        if (mainCam != null)
        {
            aspect = mainCam.aspect;
            // The main camera's size is only borrowed when this zone sets no size of its own.
            if (orthoSize <= 0f && mainCam.orthographic)
            {
                orthoSize = mainCam.orthographicSize;
            }
        }

        if (orthoSize <= 0f)
        {
            // Give a nice visible default even if nothing is set.
            orthoSize = 5f;
        }

        // Vertical size is 2 * orthoSize. Horizontal is vertical * aspect.
        float halfHeight = orthoSize;
        // With orthoSize 5 and aspect 16/9, halfWidth is about 8.89, so the outline is about 17.78
        // by 10 world units.
        float halfWidth = orthoSize * aspect;

        // Figure out the center of the debug rect.
        Vector3 centerPos;
        // Matches the enter logic: the zone target, or this transform when no target is set.
        if (useZoneTarget)
        {
            // This is roughly where the camera will target.
            centerPos = ((cameraTarget != null) ? cameraTarget.position : transform.position);
        }
        else
        {
            // This is the world center of the collider (the area where the zone lives).
            centerPos = col.bounds.center;
        }

        // Rect corners in world space (axis-aligned, XY only).
        Vector3 bottomLeft = new Vector3(centerPos.x - halfWidth,  centerPos.y - halfHeight, centerPos.z);
        Vector3 bottomRight = new Vector3(centerPos.x + halfWidth, centerPos.y - halfHeight, centerPos.z);
        Vector3 topRight = new Vector3(centerPos.x + halfWidth,    centerPos.y + halfHeight, centerPos.z);
        Vector3 topLeft = new Vector3(centerPos.x - halfWidth,     centerPos.y + halfHeight, centerPos.z);

        // Draw the outline.
        Gizmos.color = orthoOutlineColor;
        Gizmos.DrawLine(bottomLeft, bottomRight);
        Gizmos.DrawLine(bottomRight, topRight);
        Gizmos.DrawLine(topRight, topLeft);
        Gizmos.DrawLine(topLeft, bottomLeft);
    }
}
