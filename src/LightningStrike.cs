/*
 * Resolves one lightning strike between two world points: a power value is mapped onto 0–1 over
 * voltageRange, and that fraction sets the LineRenderer width and the volume handed to strikeSFX.
 * The endpoint lights and an optional BoxCollider2D are switched on at activation and switched off
 * later by Update, which compares Time.time with the stored deadlines _lightsDisableAt and
 * _colliderDisableAt, where -1 means nothing is pending. Damage comes from one
 * Physics2D.OverlapBoxAll over a rectangle that spans the segment and is strikeWidth thick, and
 * each distinct GameObject found is bonked once. Awake has to run before ActivateLightningStrike,
 * since it caches the LineRenderer.
 */
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Events;
using Collider2D = UnityEngine.Collider2D;

[RequireComponent(typeof(LineRenderer))]
public class LightningStrike : MonoBehaviour
{
    [Header("Hitbox")]
    [Tooltip("How thick the lightning's damage rectangle is, in world units.")]
    public float strikeWidth = 0.5f;

    [Tooltip("Which layers can be bonked by the lightning.")]
    public LayerMask bonkLayers = ~0;

    [Tooltip("If true, trigger colliders will also be considered.")]
    public bool includeTriggers = true;

    [Header("LineRenderer")]
    [Tooltip("If true, sets LR start/end width to match strikeWidth (ignored if voltage-scaling below is enabled).")]
    public bool matchLineWidthToStrike = true;

    [Tooltip("Optional width override for the LineRenderer (if not matching strike width).")]
    public float lineRendererWidth = 0.2f;

    [Header("Endpoint Lights")]
    [Tooltip("Light shown at the A (start) end of the strike.")]
    public Light2D startLight;

    [Tooltip("Light shown at the B (end) end of the strike.")]
    public Light2D endLight;

    [Tooltip("If true, will search children for two Light2D components on Awake.")]
    public bool autoFindChildLights = true;

    [Tooltip("Enable the endpoint lights when the strike activates.")]
    public bool enableLightsOnActivate = true;

    [Tooltip("If > 0, automatically disable endpoint lights after this many seconds.")]
    public float autoDisableLightsAfter = 0.08f;

    [Tooltip("Z offset applied to lights when positioning them at endpoints (relative to this object's Z).")]
    public float lightZOffset = 0f;

    [Header("Voltage Mapping")]
    [Tooltip("Input voltage range used for mapping. X = low, Y = high.")]
    public Vector2 voltageRange = new Vector2(0f, 50f);

    [Header("Voltage → LineRenderer Width")]
    [Tooltip("If true, LineRenderer visual width is mapped from voltage.")]
    public bool overrideLineWidthWithVoltage = true;

    [Tooltip("Output LineRenderer width range mapped from voltage (visual only; hitbox uses strikeWidth).")]
    public Vector2 lineRendererWidthRange = new Vector2(0.05f, 0.5f);

    [Header("Voltage → SFX Volume")]
    [Tooltip("SFX to play when a strike is activated.")]
    public SFXInfo strikeSFX;

    [Tooltip("Output SFX volume range mapped from voltage.")]
    public Vector2 sfxVolRange = new Vector2(0.25f, 1f);

    [Tooltip("Where to play the SFX from (true = midpoint, false = start point).")]
    public bool sfxAtMidpoint = true;

    [Tooltip("Event fired on activation with (SFXInfo, mappedVolume, worldPosition). Hook your audio system here.")]
    public StrikeSFXEvent OnPlayStrikeSFX;

    [System.Serializable]
    public class StrikeSFXEvent : UnityEvent<SFXInfo, float, Vector3> { }

    public PooledObjectData strikeVFX;

    private LineRenderer _lr;
    /// <summary>
    /// Time.time at which both endpoint lights are turned off; -1 while no shutoff is scheduled.
    /// </summary>
    private float _lightsDisableAt = -1f;

    [Header("Optional Strike Collider (non-bonk)")]
    [Tooltip("If assigned, this BoxCollider2D will be placed/rotated/scaled to match the active strike.")]
    public BoxCollider2D strikeCollider;

    [Tooltip("Optional pivot transform for the collider. If null, the collider's own transform is used.")]
    public Transform colliderPivot;

    [Tooltip("Enable the collider briefly when the strike activates (purely for external systems).")]
    public bool enableStrikeColliderOnActivate = true;

    [Tooltip("If > 0, collider will auto-disable after this many seconds.")]
    public float strikeColliderActiveTime = 0.08f;

    [Tooltip("Whether the strike collider should be a trigger.")]
    public bool colliderIsTrigger = true;

    /// <summary>
    /// Same scheme as _lightsDisableAt, applied to strikeCollider.
    /// </summary>
    private float _colliderDisableAt = -1f;

    private void Awake()
    {
        _lr = GetComponent<LineRenderer>();
        // Activation writes indices 0 and 1, so the renderer needs at least two positions.
        if (_lr.positionCount < 2) _lr.positionCount = 2;

        // Auto-find lights if requested
        if (autoFindChildLights)
        {
            // Passing true includes inactive children, and the search also covers this GameObject
            // itself; found lights fill only the slots left empty in the Inspector, so with a
            // single light found endLight stays null.
            var lights = GetComponentsInChildren<Light2D>(true);
            if (lights != null && lights.Length > 0)
            {
                if (startLight == null) startLight = lights[0];
                if (endLight == null && lights.Length > 1) endLight = lights[1];
            }
        }

        // Start disabled
        SetLightEnabled(startLight, false);
        SetLightEnabled(endLight, false);

        // Ensure optional collider starts disabled
        if (strikeCollider != null)
        {
            strikeCollider.enabled = false;
            strikeCollider.isTrigger = colliderIsTrigger;
        }
    }

    private void Update()
    {
        // Auto-disable lights if requested
        if (_lightsDisableAt > 0f && Time.time >= _lightsDisableAt)
        {
            SetLightEnabled(startLight, false);
            SetLightEnabled(endLight, false);
            _lightsDisableAt = -1f;
        }

        // Auto-disable optional collider if requested
        if (_colliderDisableAt > 0f && Time.time >= _colliderDisableAt)
        {
            if (strikeCollider) strikeCollider.enabled = false;
            _colliderDisableAt = -1f;
        }
    }

    public void ActivateLightningStrike(Vector2 pointA, Vector2 pointB, double bonkPower)
    {
        // 1) Normalize voltage → t01
        float t01 = MapTo01((float)bonkPower, voltageRange);

        // 2) Visual/output widths from voltage (optional)
        float visualLineWidth = overrideLineWidthWithVoltage
            ? Mathf.Lerp(lineRendererWidthRange.x, lineRendererWidthRange.y, t01)
            : (matchLineWidthToStrike ? strikeWidth : lineRendererWidth);

        // 3) Output SFX volume from voltage
        float sfxVol = Mathf.Lerp(sfxVolRange.x, sfxVolRange.y, t01);

        // 4) Update LineRenderer visuals
        _lr.positionCount = 2;
        _lr.SetPosition(0, pointA);
        _lr.SetPosition(1, pointB);
        _lr.startWidth = visualLineWidth;
        _lr.endWidth = visualLineWidth;

        // 4.5) Endpoint lights: enable and position
        if (enableLightsOnActivate)
        {
            PositionLightAt(startLight, pointA);
            PositionLightAt(endLight, pointB);
            SetLightEnabled(startLight, true);
            SetLightEnabled(endLight, true);

            // With autoDisableLightsAfter at 0 or below no deadline is set, and nothing in this
            // class turns the lights off again.
            _lightsDisableAt = (autoDisableLightsAfter > 0f)
                ? Time.time + autoDisableLightsAfter
                : -1f;
        }

        // 5) SFX hook
        strikeSFX.Play(transform.position, sfxVol);

        // 6) Collision using strikeWidth
        Vector2 dir2D = (pointB - pointA);
        float len = dir2D.magnitude;
        // Coincident endpoints give no direction for the box, so the method stops here, after
        // visuals and sound but before any hit test or collider placement.
        if (len <= Mathf.Epsilon) return;

        float angleDeg = Mathf.Atan2(dir2D.y, dir2D.x) * Mathf.Rad2Deg;
        Vector2 center = pointA + dir2D * 0.5f;
        // The box is centred on the segment and rotated to its angle, with its length along the
        // strike and strikeWidth across it; the 0.0001 floor keeps the thickness above zero.
        Vector2 size = new Vector2(len, Mathf.Max(0.0001f, strikeWidth));

        Collider2D[] hits = Physics2D.OverlapBoxAll(center, size, angleDeg, bonkLayers);
        if (hits == null || hits.Length == 0) return;

        // A GameObject with several colliders or several IBonkable components is bonked only once
        // per strike, by the first IBonkable reached.
        var uniqueGOs = new HashSet<GameObject>();

        foreach (var c in hits)
        {
            if (c == null) continue;
            if (!includeTriggers && c.isTrigger) continue;

            var bonkables = c.GetComponents<IBonkable>();
            foreach (var bonkable in bonkables)
            {
                if (bonkable == null) continue;

                var mb = bonkable as MonoBehaviour;
                // MonoBehaviour implementations use their own gameObject; other implementations
                // are asked through GetGameObject.
                var go = mb ? mb.gameObject : bonkable.GetGameObject();
                if (go == null || !uniqueGOs.Add(go)) continue;

                var bonk = new BonkParams
                {
                    bonkerPower = bonkPower,
                    collisionPos = ClosestPointOnSegment(c.bounds.ClosestPoint(center), pointA, pointB),
                    normal = new Vector2(-dir2D.y, dir2D.x).normalized,
                    ball = null
                };

                bonkable.Bonk(bonk);

                if (strikeVFX) strikeVFX.Spawn(bonk.collisionPos, default(Quaternion));
            }
        }

        // Reached only when the segment has length and the overlap returned at least one collider;
        // otherwise an earlier return leaves the strike collider wherever the last strike put it.
        if (strikeCollider != null)
        {
            // Place & size the collider to match the strike
            Transform pivot = colliderPivot != null ? colliderPivot : strikeCollider.transform;

            // You can choose center or pointA as the pivot — center gives symmetric coverage.
            pivot.position = center;
            pivot.rotation = Quaternion.Euler(0f, 0f, angleDeg);

            // Size is in local space of the collider
            strikeCollider.size = size;
            strikeCollider.offset = Vector2.zero;  // ensure size maps directly to the rect
            strikeCollider.isTrigger = colliderIsTrigger;

            if (enableStrikeColliderOnActivate)
            {
                strikeCollider.enabled = true;
                // A non-positive active time leaves the collider enabled with no scheduled
                // shutoff.
                _colliderDisableAt = (strikeColliderActiveTime > 0f)
                    ? Time.time + strikeColliderActiveTime
                    : -1f;
            }
        }
    }

    private static float MapTo01(float value, Vector2 inRange)
    {
        // A zero-width range leaves no span to interpolate across, so any power counts as full
        // strength.
        if (Mathf.Approximately(inRange.x, inRange.y)) return 1f;
        return Mathf.InverseLerp(inRange.x, inRange.y, value);
    }

    private void PositionLightAt(Light2D light, Vector2 worldPos)
    {
        if (light == null) return;
        // Lights keep this object's Z plus lightZOffset, so only X and Y follow the endpoints.
        Vector3 p = new Vector3(worldPos.x, worldPos.y, transform.position.z + lightZOffset);
        light.transform.position = p;
    }

    private void SetLightEnabled(Light2D light, bool enabled)
    {
        if (light == null) return;
        light.enabled = enabled;
    }

    private static Vector2 ClosestPointOnSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // Projects p onto the line through a and b, then clamps to the segment: a (0,0), b (4,0),
        // p (1,3) gives t = 0.25 and (1,0); p (6,1) gives t = 1.5, clamped to 1, so (4,0). Epsilon
        // keeps the division finite when a equals b.
        float t = Vector2.Dot(p - a, ab) / (ab.sqrMagnitude + Mathf.Epsilon);
        t = Mathf.Clamp01(t);
        return a + ab * t;
    }

    private void OnDrawGizmosSelected()
    {
        // Draws the last strike's hitbox from the LineRenderer's stored endpoints; _lr is set only
        // in Awake, so nothing is drawn before that has run.
        if (_lr == null || _lr.positionCount < 2) return;
        Vector3 a = _lr.GetPosition(0);
        Vector3 b = _lr.GetPosition(1);

        Vector2 dir2D = (b - a);
        float len = dir2D.magnitude;
        if (len <= Mathf.Epsilon) return;

        float angleDeg = Mathf.Atan2(dir2D.y, dir2D.x) * Mathf.Rad2Deg;
        Vector2 center = (Vector2)a + dir2D * 0.5f;
        Vector2 size = new Vector2(len, Mathf.Max(0.0001f, strikeWidth));

        Gizmos.color = new Color(0.2f, 0.8f, 1f, 0.35f);
        var m = Gizmos.matrix;
        // The matrix places and rotates a cube drawn at the origin to give the filled box; the
        // previous matrix is restored so later gizmos are unaffected.
        Gizmos.matrix = Matrix4x4.TRS(center, Quaternion.Euler(0, 0, angleDeg), Vector3.one);
        Gizmos.DrawCube(Vector3.zero, new Vector3(size.x, size.y, 0.01f));
        Gizmos.matrix = m;

        Gizmos.color = new Color(0.2f, 0.8f, 1f, 0.95f);
        DrawRectOutline(center, angleDeg, size);
    }

    private void DrawRectOutline(Vector2 center, float angleDeg, Vector2 size)
    {
        Quaternion rot = Quaternion.Euler(0, 0, angleDeg);
        Vector2 h = new Vector2(size.x * 0.5f, 0f);
        Vector2 up = new Vector2(0f, size.y * 0.5f);
        Vector2 o = center;

        // Corners are the half-extents in four sign pairs, rotated by the strike angle and offset
        // to the centre, ordered around the rectangle so consecutive lines form its outline.
        Vector2 p0 = o + (Vector2)(rot * (-h - up));
        Vector2 p1 = o + (Vector2)(rot * (h - up));
        Vector2 p2 = o + (Vector2)(rot * (h + up));
        Vector2 p3 = o + (Vector2)(rot * (-h + up));

        Gizmos.DrawLine(p0, p1);
        Gizmos.DrawLine(p1, p2);
        Gizmos.DrawLine(p2, p3);
        Gizmos.DrawLine(p3, p0);
    }
}
