using UnityEngine;

/// <summary>
/// Overworld camera controller that follows the overworld player with optional overrides.
/// 
/// Moves the camera rig directly, blends offset and orthographic size for camera zones,
/// and clamps the view to the current overworld scene's world rect.
/// </summary>
public class OverworldCameraController : CameraController
{
    [Header("Overworld References")]
    public OverworldManager overworldManager;

    [Header("Camera Follow")]
    [Tooltip("If true, camera follows the overworld player (or an override target if set).")]
    public bool followPlayer = true;
    [Tooltip("Offset from follow target in world units.")]
    public Vector2 cameraOffset = Vector2.zero;
    [Range(0.01f, 30f)]
    [Tooltip("Lerp speed for following the target.")]
    public float cameraLerpSpeed = 10f;

    [Header("Target Override")]
    [Tooltip("Current override target. If non-null and followPlayer is true, camera follows this instead of the player.")]
    public Transform overrideTarget;

    [Header("Zone Blending")]
    [Range(0.01f, 30f)]
    [Tooltip("Default blend speed for zone transitions (used if zone doesn't override).")]
    public float zoneLerpSpeed = 5f;

    /// <summary>
    /// Scene defaults are what ExitCameraZone blends back to; targets are what Tick blends toward.
    /// </summary>
    private Vector2 _sceneOffset;
    private float _sceneOrthoSize;

    private Vector2 _targetOffset;
    private float _targetOrthoSize;

    private bool _hasSceneDefaults;
    /// <summary>
    /// Blend speed of the zone entered or exited last; zero or less falls back to zoneLerpSpeed.
    /// </summary>
    private float _activeZoneLerpSpeed;

    public override void Initialize(CameraManager manager)
    {
        base.Initialize(manager);

        // Use cached overworldManager if assigned, otherwise try singleton or find
        if (overworldManager == null)
        {
            if (Singleton.Instance != null)
                overworldManager = Singleton.Instance.overworldManager;
            else
                overworldManager = Object.FindFirstObjectByType<OverworldManager>();
        }

        _activeZoneLerpSpeed = zoneLerpSpeed;
    }

    public override void OnCameraActivated()
    {
        base.OnCameraActivated();

        if (cameraRig == null || mainCamera == null || overworldManager == null)
            return;

        if (!overworldManager.IsInOverworld() || overworldManager.currentScene == null)
            return;

        EnsureSceneDefaults();
        // Clamps on activation so the first frame never shows outside the world rect.
        cameraRig.position = ClampCamera(cameraRig.position);
    }

    public override void Tick()
    {
        // Early exit conditions
        if (overworldManager == null ||
            !overworldManager.IsInOverworld() ||
            overworldManager.currentScene == null ||
            overworldManager.player == null ||
            cameraRig == null ||
            mainCamera == null)
        {
            return;
        }

        EnsureSceneDefaults();

        // Zone blend speed (fallback if 0 or negative)
        float zoneLerp = _activeZoneLerpSpeed > 0f ? _activeZoneLerpSpeed : zoneLerpSpeed;
        // Frame-rate independent smoothing: the factor is 1 - e^(-speed*dt). Example: speed 5 at
        // dt 1/60 gives about 0.08 per frame.
        float zoneLerpFactor = 1f - Mathf.Exp(-zoneLerp * Time.deltaTime);

        // Blend offset + zoom
        cameraOffset = Vector2.Lerp(cameraOffset, _targetOffset, zoneLerpFactor);

        if (mainCamera.orthographic)
        {
            mainCamera.orthographicSize = Mathf.Lerp(mainCamera.orthographicSize, _targetOrthoSize, zoneLerpFactor);
        }

        // Determine if we're mid zone transition -> use snappier follow during that transition
        bool inZoneTransition = false;

        // While offset or zoom is still converging, follow uses the zone speed so framing and
        // movement settle together.
        if (mainCamera.orthographic && Mathf.Abs(mainCamera.orthographicSize - _targetOrthoSize) > 0.001f)
            inZoneTransition = true;

        if (Vector2.Distance(cameraOffset, _targetOffset) > 0.001f)
            inZoneTransition = true;

        // Use snappier follow lerp during zone transitions to feel tighter
        float followLerp = inZoneTransition ? zoneLerp : cameraLerpSpeed;
        float followLerpFactor = 1f - Mathf.Exp(-followLerp * Time.deltaTime);

        // Follow target (player by default, unless overridden)
        Transform followTarget = overrideTarget != null ? overrideTarget : overworldManager.player.transform;

        Vector3 desiredPos = cameraRig.position;

        if (followPlayer && followTarget != null)
        {
            desiredPos = new Vector3(
                followTarget.position.x + cameraOffset.x,
                followTarget.position.y + cameraOffset.y,
                cameraRig.position.z // keep camera z stable
            );
        }

        Vector3 blendedPos = Vector3.Lerp(cameraRig.position, desiredPos, followLerpFactor);
        // Clamping after the blend keeps the edges hard instead of easing past them.
        cameraRig.position = ClampCamera(blendedPos);
    }

    /// <summary>
    /// Optional: immediately snaps to player without lerp.
    /// </summary>
    public void SnapToPlayerImmediate()
    {
        if (overworldManager == null ||
            !overworldManager.IsInOverworld() ||
            overworldManager.currentScene == null ||
            overworldManager.player == null ||
            cameraRig == null ||
            mainCamera == null)
        {
            return;
        }

        EnsureSceneDefaults();

        Vector3 target = new Vector3(
            overworldManager.player.transform.position.x + cameraOffset.x,
            overworldManager.player.transform.position.y + cameraOffset.y,
            cameraRig.position.z
        );

        // Uses cameraOffset as it stands, not the target, so a snap during a zone blend lands on
        // the in-between offset.
        cameraRig.position = ClampCamera(target);
    }

    /// <summary>
    /// Sets the scene's default camera offset and orthographic size and caches them as scene defaults.
    /// </summary>
    public void SetSceneCameraSettings(Vector2 offset, float orthographicSize)
    {
        // Set offset
        cameraOffset = offset;

        // Set camera orthographic size if mainCamera exists and is orthographic
        if (mainCamera != null && mainCamera.orthographic && orthographicSize > 0f)
        {
            // Non-positive sizes leave the camera zoom unchanged.
            mainCamera.orthographicSize = orthographicSize;
        }

        // Cache as scene default
        _sceneOffset = cameraOffset;
        if (mainCamera != null && mainCamera.orthographic)
        {
            // Reads the camera back, so a rejected size caches the current zoom.
            _sceneOrthoSize = mainCamera.orthographicSize;
        }
        else if (orthographicSize > 0f)
        {
            _sceneOrthoSize = orthographicSize;
        }

        // Align target to scene defaults too
        _targetOffset = _sceneOffset;
        _targetOrthoSize = _sceneOrthoSize;

        _hasSceneDefaults = true;
        // Resets any zone speed left from the previous scene.
        _activeZoneLerpSpeed = zoneLerpSpeed;
    }

    /// <summary>
    /// Lazily initializes scene defaults from current camera state if not already set.
    /// </summary>
    private void EnsureSceneDefaults()
    {
        // Only the first call captures the defaults; SetSceneCameraSettings replaces them.
        if (_hasSceneDefaults)
            return;

        // Cache current camera settings as scene defaults
        _sceneOffset = cameraOffset;

        if (mainCamera != null && mainCamera.orthographic)
        {
            _sceneOrthoSize = mainCamera.orthographicSize;
        }

        // Align targets to scene defaults
        _targetOffset = _sceneOffset;
        _targetOrthoSize = _sceneOrthoSize;

        _hasSceneDefaults = true;

        // Safety guard - ensure active zone lerp speed is valid
        if (_activeZoneLerpSpeed <= 0f)
        {
            _activeZoneLerpSpeed = zoneLerpSpeed;
        }
    }

    // ============================================================
    //  Zone Entry / Exit API
    // ============================================================

    /// <summary>
    /// Enter a camera zone (convenience method without target).
    /// </summary>
    public void EnterCameraZone(Vector2 zoneOffset, float zoneOrthoSize)
    {
        EnterCameraZone(zoneOffset, zoneOrthoSize, null, -1f);
    }

    /// <summary>
    /// Enter a camera zone with optional target (convenience method without lerp speed).
    /// </summary>
    public void EnterCameraZone(Vector2 zoneOffset, float zoneOrthoSize, Transform zoneTarget)
    {
        EnterCameraZone(zoneOffset, zoneOrthoSize, zoneTarget, -1f);
    }

    public void EnterCameraZone(Vector2 zoneOffset, float zoneOrthoSize, Transform zoneTarget, float lerpSpeedOverride)
    {
        EnsureSceneDefaults();

        _targetOffset = zoneOffset;
        // A non-positive zone size means keep the scene zoom.
        _targetOrthoSize = zoneOrthoSize > 0f ? zoneOrthoSize : _sceneOrthoSize;

        _activeZoneLerpSpeed = lerpSpeedOverride > 0f ? lerpSpeedOverride : zoneLerpSpeed;

        // A null target leaves any existing override in place.
        if (zoneTarget != null)
            overrideTarget = zoneTarget;
    }

    /// <summary>
    /// Exit a camera zone (convenience method).
    /// </summary>
    public void ExitCameraZone()
    {
        ExitCameraZone(null, -1f);
    }

    /// <summary>
    /// Exit a camera zone with target (convenience method).
    /// </summary>
    public void ExitCameraZone(Transform zoneTarget)
    {
        ExitCameraZone(zoneTarget, -1f);
    }

    public void ExitCameraZone(Transform zoneTarget, float lerpSpeedOverride)
    {
        EnsureSceneDefaults();

        _targetOffset = _sceneOffset;
        _targetOrthoSize = _sceneOrthoSize;

        _activeZoneLerpSpeed = lerpSpeedOverride > 0f ? lerpSpeedOverride : zoneLerpSpeed;

        if (zoneTarget != null)
        {
            // Only clear override if it matches the provided target
            if (overrideTarget == zoneTarget)
                overrideTarget = null;
        }
        else
        {
            // If no target provided, always clear override
            overrideTarget = null;
        }
    }

    private Vector3 ClampCamera(Vector3 pos)
    {
        var scene = overworldManager.currentScene;
        if (scene == null || mainCamera == null)
            return pos;

        // Assumes WorldRect is defined for every overworld scene.
        Rect worldRect = scene.WorldRect; // must exist
        float camHalfHeight = mainCamera.orthographicSize;
        float camHalfWidth = camHalfHeight * mainCamera.aspect;

        // If the world is smaller than the camera view, "center" it
        bool worldSmallerThanView =
            (worldRect.width <= camHalfWidth * 2f) &&
            (worldRect.height <= camHalfHeight * 2f);

        if (worldSmallerThanView)
        {
            return new Vector3(worldRect.center.x, worldRect.center.y, pos.z);
        }

        // If only one axis is smaller than the view, min goes above max on that axis and
        // that axis is centred instead of clamped.
        float minX = worldRect.xMin + camHalfWidth;
        float maxX = worldRect.xMax - camHalfWidth;
        float minY = worldRect.yMin + camHalfHeight;
        float maxY = worldRect.yMax - camHalfHeight;

        float x = minX > maxX ? worldRect.center.x : Mathf.Clamp(pos.x, minX, maxX);
        float y = minY > maxY ? worldRect.center.y : Mathf.Clamp(pos.y, minY, maxY);

        return new Vector3(x, y, pos.z);
    }
}
