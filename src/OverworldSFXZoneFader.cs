// OverworldSFXZoneFader.cs
//
// Fades an FMOD loop based on distance to a configurable "zone":
// - Radius: inner radius (full volume) and fall off to zero by falloffDistance
// - Box: inner box (full volume) and fall off outside by falloffDistance
// The zone follows this GameObject's position (and rotation for Box), so you can
// move / parent / animate this object and the effect will track it live.
//
// Volume = baseVolume * factor (factor: 1 = full, 0 when beyond falloff).

using UnityEngine;
using FMOD.Studio;
using FMODUnity;

public class OverworldSFXZoneFader : MonoBehaviour
{
    [Header("Looping SFX Settings")]
    public SFXInfo sfxInfo;

    [Tooltip("Listener to measure distance from (usually the player or main camera). " +
             "If left null, will try Singleton.Instance.overworldManager.player, then Camera.main at runtime.")]
    public Transform listener;

    [Header("Zone Settings")]
    public ZoneType zoneType = ZoneType.Radius;

    public enum ZoneType
    {
        Radius,
        Box
    }

    [Tooltip("Inner radius where volume is at full strength (2D distance in XY).")]
    public float radius = 8f;

    [Tooltip("Local-space size of the inner box where volume is at full strength (XY only).")]
    public Vector2 boxSize = new Vector2(10f, 3f);

    [Tooltip("Distance over which the sound fades from full volume (inside) to zero (outside).")]
    public float falloffDistance = 5f;

    [Header("Fade Settings")]
    [Tooltip("How quickly volume moves toward the target (units per second).")]
    public float fadeSpeed = 2f;

    /// <summary>
    /// Defaults to full volume when no SFXInfo is assigned; OnEnable then never creates an
    /// instance, so this value goes unused.
    /// </summary>
    private float _baseVolume = 1f;
    private EventInstance _eventInstance;
    private float _currentVolume;

    private void Awake()
    {
        if (sfxInfo != null)
            _baseVolume = sfxInfo.vol;
    }

    private void OnEnable()
    {
        if (sfxInfo == null)
        {
            Debug.LogWarning($"[OverworldSFXZoneFader] No valid SFXInfo assigned on {gameObject.name}.");
            return;
        }

        // OnEnable can run again after OnDisable released the previous instance, so each enable
        // creates a new one.
        _eventInstance = RuntimeManager.CreateInstance(sfxInfo.sfx);
        RuntimeManager.AttachInstanceToGameObject(
            _eventInstance,
            transform,
            GetComponent<Rigidbody2D>()
        );

        // Starting silent and ramping up in Update stops a full-volume pop when the object enables
        // inside the zone.
        _currentVolume = 0f;
        _eventInstance.setVolume(0f);
        _eventInstance.start();
    }

    private void OnDisable()
    {
        if (_eventInstance.isValid())
        {
            // OnDisable lets the event fade out, while OnDestroy below stops it at once.
            _eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            _eventInstance.release();
        }
    }

    private void OnDestroy()
    {
        if (_eventInstance.isValid())
        {
            _eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            _eventInstance.release();
        }
    }

    private void Update()
    {
        if (!Application.isPlaying)
            return;

        // Null while sfxInfo was missing at enable time or after the instance was released.
        if (!_eventInstance.isValid() || sfxInfo == null)
            return;

        var transformToUse = GetListener();
        if (transformToUse == null)
            return;

        float factor = ComputeFadeFactor(transformToUse.position);
        float target = _baseVolume * factor;

        // Step size is scaled by base volume, so a full 0-to-base ramp takes about 1/fadeSpeed
        // seconds whatever the base is. Example: base 0.5 and speed 2 gives 1 unit/s, reaching 0.5
        // in 0.5 s.
        _currentVolume = Mathf.MoveTowards(
            _currentVolume,
            target,
            fadeSpeed * Time.deltaTime * _baseVolume // scale with base volume
        );

        if (_eventInstance.isValid())
        {
            // Keeps the FMOD 3D position on this object each frame so spatialisation follows it
            // when it moves.
            var attrs = RuntimeUtils.To3DAttributes(transform.position);
            _eventInstance.set3DAttributes(attrs);
        }

        _eventInstance.setVolume(_currentVolume);
    }

    /// <summary>
    /// Order: the explicit listener, then the overworld player, then the main camera; returns null
    /// when none exist, and Update then skips the frame.
    /// </summary>
    private Transform GetListener()
    {
        if (listener != null)
            return listener;

        // Try overworld manager player via singleton (for listener convenience)
        try
        {
            if (Singleton.Instance != null &&
                Singleton.Instance.overworldManager != null &&
                Singleton.Instance.overworldManager.player != null)
            {
                return Singleton.Instance.overworldManager.player.transform;
            }
        }
        catch
        {
            // ignore
        }

        // Fallback: main camera
        if (Camera.main != null)
            return Camera.main.transform;

        return null;
    }

    /// <summary>
    /// Returns a 0–1 factor based on distance from the zone to the listener.
    /// Zone is centered and aligned with this GameObject (position + rotation).
    /// Full volume inside the inner zone; fall off to 0 by falloffDistance outside.
    /// </summary>
    private float ComputeFadeFactor(Vector3 listenerWorldPos3D)
    {
        // Z is dropped, so only XY distance counts.
        Vector2 listenerWorldPos = new Vector2(listenerWorldPos3D.x, listenerWorldPos3D.y);

        switch (zoneType)
        {
            case ZoneType.Radius:
                return ComputeRadialFade(listenerWorldPos);

            case ZoneType.Box:
                return ComputeBoxFade(listenerWorldPos);

            default:
                // Unknown zone types are silent.
                return 0f;
        }
    }

    /// <summary>
    /// Radial: radius = inner full-volume zone. Outside, fall off linearly to 0 by (radius + falloffDistance).
    /// </summary>
    private float ComputeRadialFade(Vector2 listenerWorldPos)
    {
        float innerRadius = Mathf.Max(0f, radius);
        Vector2 center = new Vector2(transform.position.x, transform.position.y);
        float dist = Vector2.Distance(listenerWorldPos, center);

        // Example: radius 8 and falloff 5 at distance 10 gives t = 0.4 and a factor of 0.6; at
        // distance 13 or more the factor is 0.
        if (dist <= innerRadius)
            return 1f; // Inside inner zone: full volume

        // A zero or negative falloff gives a hard edge and avoids dividing by zero.
        if (falloffDistance <= 0f)
            return 0f; // Outside zone, no falloff: silent

        // Outside inner zone: fade from 1 at innerRadius to 0 at innerRadius + falloffDistance
        float t = Mathf.Clamp01((dist - innerRadius) / falloffDistance);
        float factor = 1f - t;
        return Mathf.Max(0f, factor);
    }

    /// <summary>
    /// Box: boxSize = inner full-volume zone (local space). Outside, fall off linearly to 0 by falloffDistance beyond box edge.
    /// </summary>
    private float ComputeBoxFade(Vector2 listenerWorldPos)
    {
        // Listener in box-local space (accounts for object rotation)
        Vector3 local = transform.InverseTransformPoint(
            new Vector3(listenerWorldPos.x, listenerWorldPos.y, transform.position.z)
        );

        // InverseTransformPoint also removes the object's scale, so boxSize is measured in
        // unscaled local units while falloffDistance is applied to the same local distance.
        Vector2 localXY = new Vector2(local.x, local.y);
        Vector2 halfSize = boxSize * 0.5f;

        // Distance past each edge, clamped to 0 inside. Example: half size (5, 1.5) with local
        // point (7, 0) gives dx 2, dy 0 and outsideDist 2.
        float dx = Mathf.Max(0f, Mathf.Abs(localXY.x) - halfSize.x);
        float dy = Mathf.Max(0f, Mathf.Abs(localXY.y) - halfSize.y);
        Vector2 outside = new Vector2(dx, dy);
        float outsideDist = outside.magnitude; // 0 when inside box

        if (outsideDist <= 0f)
            return 1f; // Inside inner zone: full volume

        if (falloffDistance <= 0f)
            return 0f; // Outside zone, no falloff: silent

        // Outside inner zone: fade from 1 at box edge to 0 at falloffDistance beyond
        float t = Mathf.Clamp01(outsideDist / falloffDistance);
        float factor = 1f - t;
        return Mathf.Max(0f, factor);
    }

    private void OnDrawGizmosSelected()
    {
        // Editor-only visualization of zone in world space
        if (zoneType == ZoneType.Radius)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(transform.position, Mathf.Max(0f, radius));

            if (falloffDistance > 0f)
            {
                Gizmos.color = Color.yellow;
                Gizmos.DrawWireSphere(transform.position, Mathf.Max(0f, radius + falloffDistance));
            }
        }
        else if (zoneType == ZoneType.Box)
        {
            // Use this transform's rotation so the box follows and aligns with the object
            Gizmos.matrix = transform.localToWorldMatrix;

            // Inner box
            Gizmos.color = Color.green;
            Gizmos.DrawWireCube(Vector3.zero, new Vector3(boxSize.x, boxSize.y, 0f));

            // Outer falloff box (optional visualization)
            if (falloffDistance > 0f)
            {
                Gizmos.color = Color.yellow;
                // The gizmo draws falloff as a rectangle, but the real falloff follows rounded
                // corners because outsideDist is Euclidean.
                Vector2 totalSize = boxSize + Vector2.one * falloffDistance * 2f;
                Gizmos.DrawWireCube(Vector3.zero, new Vector3(totalSize.x, totalSize.y, 0f));
            }

            // Reset so later gizmos are not drawn in this object's local space.
            Gizmos.matrix = Matrix4x4.identity;
        }
    }
}
