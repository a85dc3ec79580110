using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ultra-fast 2D shadow using one child mesh per sprite.
/// Vertices are projected straight along a sun direction scaled by height above the lowest
/// vertex of a SpriteRenderer, then optionally pinned in place based on distance.
/// 
/// Sorting & material unchanged.
/// Sun direction is driven by TimeOfDayManager (when listenToTimeOfDay is enabled).
/// Performance: cached vertex/triangle arrays, reusable work lists, optional rebuild gating.
///
/// Notes:
/// - Shadow pinning: Each pin point pins vertices globally based on distance.
///   - radius: Vertices within this distance are fully pinned.
///   - falloff: Distance over which influence fades from radius to zero.
///   - Influence = 1 when dist <= radius, fades to 0 when dist = radius + falloff.
/// - The pin point system automatically finds vertices that belong to the shadow.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteRenderer))]
[AddComponentMenu("Welvezo/Lighting/Directional 2D Shadow (Mesh)")]
public class Directional2DShadowMesh : MonoBehaviour
{
    [Header("Follow Time Of Day")]
    public bool listenToTimeOfDay = true;

    [Header("Controls (live-updatable)")]
    [Range(0f, 360f)] public float sunAzimuthDeg = 90f;
    [Range(0f, 180f)] public float sunElevationDeg = 35f;

    [Header("Mesh Path Look")]
    public float lengthMultiplier = 1f;
    public float maxShadowLengthWorld = 0f;
    public Color shadowColor = new Color(0f, 0f, 0f, 0.7f);

    [Tooltip("Brightness floor (0=can go fully black, 1=no darkening). Shadows will not darken below this.")]
    [Range(0f, 1f)] public float shadowMinBrightness = 0.25f;

    [Header("Material (optional)")]
    public Material shadowMaterialOverride;

    [Header("Placement")]
    [Tooltip("World-space Y nudge after deformation.")]
    public float shadowYOffsetWorld = 1.5f;

    [Header("Pin Points")]
    [Tooltip("Place pin points visually. Vertices blend between pinned and deformed based on distance.")]
    public List<PinPoint> pinPoints = new List<PinPoint>();

    [Tooltip("Show gizmos for pin points in the scene view.")]
    public bool showPinGizmos = true;

    [Tooltip("Size of the pin point gizmos.")]
    public float gizmoSize = 0.15f;

    [Header("Sorting")]
    public int sortingOrderOffset = -1;
    public bool copySortingLayer = true;

    [Header("Update Mode (Play Mode)")]
    [Tooltip("Rebuild the mesh every frame in play mode (old behavior).")]
    public bool rebuildEveryFrameInPlayMode = false;

    [Tooltip("When not rebuilding every frame, also rebuild when this transform's localToWorld matrix changes.")]
    public bool rebuildOnTransformChange = true;

    // ===================== Runtime references =====================
    private SpriteRenderer _sr;
    private GameObject _shadowGO;
    private MeshFilter _mf;
    private MeshRenderer _mr;
    private Mesh _mesh;
    private static Material s_TemplateMat;
    private Sprite _lastSprite;
    private MaterialPropertyBlock _mpb;

    private bool _isListening = false;

    // Cache of base (local) vertices & uvs/tris for the current sprite
    private readonly List<Vector3> _baseLocalVerts = new List<Vector3>(256);

    // Working buffers
    private readonly List<Vector3> _workWorld = new List<Vector3>(256);
    private readonly List<Vector3> _workLocal = new List<Vector3>(256);
    private readonly List<float> _heights = new List<float>(256);
    private readonly List<float> _pinWeights = new List<float>(256);

    // Property IDs
    private static readonly int ID_MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int ID_ShadowColor = Shader.PropertyToID("_ShadowColor");
    private static readonly int ID_MinShadowBrightness = Shader.PropertyToID("_MinShadowBrightness");

    // Optional gating
    private Matrix4x4 _lastLocalToWorld;
    private bool _forceRebuildNext;

    const string kChildName = "ShadowMesh";
    const string kShaderName = "Welvezo/Directional2DShadowMesh";

    // ==================== Pin Points ====================

    [System.Serializable]
    public class PinPoint
    {
        public Vector2 localPosition;    // Position in sprite local space (where this pin is anchored)

        [Tooltip("Vertices within this radius are fully pinned. Vertices beyond falloff distance are unpinned.")]
        public float radius = 0.2f;

        [Tooltip("Distance beyond radius where influence fades to zero.")]
        public float falloff = 0.3f;

        [HideInInspector] public List<int> affectedVertexIndices = new List<int>(); // Cached indices of affected vertices
    }

    #region Unity lifecycle

    // EDITOR ONLY: runs when adding/resetting in the Editor
    void Reset()
    {
        ForceSetup(true);
        SyncAndListen();      // editor-time sync
        UpdatePinInfluence();           // Cache which vertices are affected
        RebuildNow(true);
    }

    void Awake()
    {
        ForceSetup(true);
        UpdatePinInfluence();           // Cache which vertices are affected
        _lastLocalToWorld = transform.localToWorldMatrix;
    }

    void OnEnable()
    {
        ForceSetup(true);
        SyncAndListen();
        UpdatePinInfluence();           // Cache which vertices are affected
        RebuildNow(true);
        _lastLocalToWorld = transform.localToWorldMatrix;
    }

    void OnDisable()
    {
        UnregisterFromTOD();
    }

    void OnDestroy()
    {
        UnregisterFromTOD();
    }

    void OnTransformChildrenChanged() { ForceSetup(true); }
    void OnTransformParentChanged() { ForceSetup(true); }

    void LateUpdate()
    {
        if (!isActiveAndEnabled) return;

        // In every-frame mode the pending dirty flag is consumed here as well, so no extra rebuild
        // fires after leaving that mode.
        if (rebuildEveryFrameInPlayMode)
        {
            RebuildNow();
            _forceRebuildNext = false;
            return;
        }

        bool needsTransformRebuild = false;

        if (rebuildOnTransformChange)
        {
            var m = transform.localToWorldMatrix;
            // Exact matrix comparison, so any move, rotate or scale triggers a rebuild, and only
            // on the frame it happens.
            needsTransformRebuild = (m != _lastLocalToWorld);
            if (needsTransformRebuild) _lastLocalToWorld = m;
        }
        // Sun changes applied through ApplyTODParams only set the dirty flag; the rebuild waits
        // for this point.
        if (_forceRebuildNext || needsTransformRebuild || (_sr != null && _sr.sprite != _lastSprite))
        {
            RebuildNow();
            _forceRebuildNext = false;
        }
    }

    #endregion

    #region Public API

    public void MarkDirty() => _forceRebuildNext = true;

    #endregion

    #region Pin Point Methods

    /// <summary>
    /// Calculate which vertices are influenced by each pin point.
    /// Called once to cache affected vertices.
    /// </summary>
    void UpdatePinInfluence()
    {
        // Leaves the cached index lists untouched when there are no pins or no sprite.
        if (_sr == null || _sr.sprite == null || pinPoints.Count == 0)
            return;

        Vector2[] vertices = _sr.sprite.vertices;

        foreach (var pin in pinPoints)
        {
            if (pin == null) continue;

            pin.affectedVertexIndices.Clear();

            // Consider all vertices within radius + falloff as affected
            float maxInfluenceRadius = pin.radius + pin.falloff;

            for (int i = 0; i < vertices.Length; i++)
            {
                float dist = Vector2.Distance(pin.localPosition, vertices[i]);

                // Include this vertex if it's within influence range
                if (dist <= maxInfluenceRadius)
                {
                    pin.affectedVertexIndices.Add(i);
                }
            }
        }
    }

    /// <summary>
    /// Calculate influence weight [0..1] for a vertex based on distance to pin point.
    /// </summary>
    float CalculatePinInfluence(float distance, float radius, float falloff)
    {
        // Fully influenced if within radius
        if (distance <= radius) return 1f;

        // No influence if beyond falloff
        if (falloff <= 0f) return 0f;

        float distFromRadius = distance - radius;
        if (distFromRadius >= falloff) return 0f;

        // Smooth falloff curve
        float t = distFromRadius / falloff;
        // Smoothstep falloff. For example, at t=0.5 the weight is 0.5, and it is 1 at the radius
        // edge and 0 at radius+falloff.
        return 1f - (t * t * (3f - 2f * t));
    }

    #endregion

    #region Time Of Day

    void SyncAndListen()
    {
        // Unregistering first keeps repeated calls from OnEnable and Reset from subscribing OnTOD
        // twice to the static event.
        UnregisterFromTOD();
        if (listenToTimeOfDay)
        {
            SyncToCurrentTOD();
            RegisterForTOD();
        }
    }

    void RegisterForTOD()
    {
        if (_isListening || !listenToTimeOfDay) return;
        // The event is static, so the OnDisable and OnDestroy unsubscribe is needed or a destroyed
        // component stays referenced.
        TimeOfDayManager.TimeOfDayChanged += OnTOD;
        _isListening = true;
    }

    void UnregisterFromTOD()
    {
        if (!_isListening) return;
        TimeOfDayManager.TimeOfDayChanged -= OnTOD;
        _isListening = false;
    }

    void SyncToCurrentTOD()
    {
        var tod = FindTimeOfDayManager();
        if (tod == null) return;
        var p = tod.GetCurrentParams();
        ApplyTODParams(p);
    }

    void OnTOD(TimeOfDayManager.TimeOfDayParams p)
    {
        // Static event callbacks can reach a destroyed component; Unity's overloaded null check
        // catches that case.
        if (this == null || !this || !listenToTimeOfDay) return;
        ApplyTODParams(p);
        RebuildNow();
    }

    void ApplyTODParams(TimeOfDayManager.TimeOfDayParams p)
    {
        // Sun azimuth & elevation
        Vector2 dir2 = (p.sunDirWorldXY.sqrMagnitude > 1e-8f) ? p.sunDirWorldXY : Vector2.up;
        // Only azimuth is taken from the time-of-day data; elevation keeps its inspector value.
        sunAzimuthDeg = Mathf.Atan2(dir2.y, dir2.x) * Mathf.Rad2Deg;

        // Color + length
        Color c = p.meshShadowColor; c.a *= p.shadowOpacity;
        shadowColor = c;
        lengthMultiplier = p.shadowLengthMultiplier;
        maxShadowLengthWorld = p.maxShadowLengthWorld;

        // Brightness floor (available right away)
        shadowMinBrightness = p.minShadowBrightness;
        MarkDirty();
    }

    TimeOfDayManager FindTimeOfDayManager()
    {
        if (Singleton.Instance != null && Singleton.Instance.timeOfDayManager != null)
            return Singleton.Instance.timeOfDayManager; // fast path when available

        // fallback (works in Edit Mode too; only use when necessary)
        return Object.FindFirstObjectByType<TimeOfDayManager>();
    }

    #endregion

    #region Setup / Mesh

    void ForceSetup(bool forceMaterial)
    {
        if (_sr == null) _sr = GetComponent<SpriteRenderer>();

        if (_shadowGO == null)
        {
            var existing = transform.Find(kChildName);
            // Reuses a child named ShadowMesh if one exists, so re-enabling or reloading does not
            // stack duplicate children.
            _shadowGO = existing ? existing.gameObject : new GameObject(kChildName);
        }

        if (_shadowGO.transform.parent != transform)
            _shadowGO.transform.SetParent(transform, false);

        _shadowGO.hideFlags = HideFlags.None;
        if (!_shadowGO.activeSelf) _shadowGO.SetActive(true);

        // The child is forced to an identity local transform because the shadow vertices are
        // converted into its space.
        var t = _shadowGO.transform;
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;

        _mf = _shadowGO.GetComponent<MeshFilter>();
        if (_mf == null) _mf = _shadowGO.AddComponent<MeshFilter>();
        _mr = _shadowGO.GetComponent<MeshRenderer>();
        if (_mr == null) _mr = _shadowGO.AddComponent<MeshRenderer>();

        if (_mesh == null)
        {
            // MarkDynamic because vertices are rewritten on many rebuilds.
            _mesh = new Mesh { name = "__ShadowMesh" };
            _mesh.MarkDynamic();
        }
        if (_mf.sharedMesh != _mesh) _mf.sharedMesh = _mesh;

        if (_sr != null)
        {
            if (copySortingLayer)
                _mr.sortingLayerID = _sr.sortingLayerID;
            // The sorting offset defaults to -1 so the shadow draws just behind the sprite.
            _mr.sortingOrder = _sr.sortingOrder + sortingOrderOffset;
        }

        // Reset, Awake and OnEnable pass true, so the material is chosen again each time.
        if (forceMaterial || _mr.sharedMaterial == null)
            EnsureMaterial();

        if (_mpb == null) _mpb = new MaterialPropertyBlock();
        if (!_mr.enabled) _mr.enabled = true;
    }

    void EnsureMaterial()
    {
        if (shadowMaterialOverride != null)
        {
            _mr.sharedMaterial = shadowMaterialOverride;
            return;
        }

        Material chosen = null;
        try
        {
            if (Singleton.Instance != null && Singleton.Instance.prefabReferences != null)
                chosen = Singleton.Instance.prefabReferences.directional2DShadowMaterial;
        }
        catch { /* safe fallback below */ }

        if (chosen != null) { _mr.sharedMaterial = chosen; return; }

        if (s_TemplateMat == null)
        {
            var shader = Shader.Find(kShaderName);
            if (shader != null)
                s_TemplateMat = new Material(shader) { hideFlags = HideFlags.DontSave };
        }
        if (s_TemplateMat != null) _mr.sharedMaterial = s_TemplateMat;
    }

    // ---------- Rebuild ----------

    void RebuildNow(bool forceFull = false)
    {
        // Check if object has been destroyed
        if (this == null || !this) return;
        if (_mr == null || _mf == null || _mesh == null) return;

        Sprite s = _sr ? _sr.sprite : null;
        if (s == null)
        {
            _mesh.Clear();
            return;
        }

        // Rebuild base-local geometry when sprite changes (or forceFull)
        if (s != _lastSprite || forceFull)
        {
            _lastSprite = s;

            var verts2 = s.vertices;
            _baseLocalVerts.Clear();
            if (_baseLocalVerts.Capacity < verts2.Length) _baseLocalVerts.Capacity = verts2.Length;

            for (int i = 0; i < verts2.Length; i++)
                _baseLocalVerts.Add(new Vector3(verts2[i].x, verts2[i].y, 0f));

            _mesh.Clear();
            _mesh.SetVertices(_baseLocalVerts);

            _mesh.SetUVs(0, s.uv);

            var tris = s.triangles;
            // Sprite triangles are ushort; they are copied to int because SetTriangles is given
            // int[] here.
            var tris32 = new int[tris.Length];
            for (int i = 0; i < tris.Length; i++) tris32[i] = tris[i];
            _mesh.SetTriangles(tris32, 0, true);
        }

        int n = _baseLocalVerts.Count;
        // A sprite with no vertices leaves the mesh as it was after Clear and skips the property
        // block update.
        if (n == 0) return;

        // Ensure work lists are sized to n (no allocs while clear)
        EnsureSize(_workWorld, n);
        EnsureSize(_workLocal, n);
        EnsureSize(_heights, n);
        EnsureSize(_pinWeights, n);

        // --- Calculate pin weights for all vertices based on distance ---
        for (int i = 0; i < n; i++)
        {
            // When pins overlap, the strongest influence wins rather than the influences adding
            // up, so the weight stays within 0..1.
            float maxWeight = 0f;
            Vector2 vertexLocal = new Vector2(_baseLocalVerts[i].x, _baseLocalVerts[i].y);

            // Pin distances are measured against the sprite's local vertices, so pin positions
            // stay in sprite space and are independent of the transform.
            foreach (var pin in pinPoints)
            {
                if (pin == null) continue;

                // Calculate distance from this vertex to the pin point
                float distToPin = Vector2.Distance(pin.localPosition, vertexLocal);

                // Calculate influence weight based on distance
                float weight = CalculatePinInfluence(distToPin, pin.radius, pin.falloff);
                maxWeight = Mathf.Max(maxWeight, weight);
            }

            _pinWeights[i] = maxWeight;
        }

        // --- Build projection vector from elevation+azimuth ---
        float elevClamped = Mathf.Clamp(sunElevationDeg, 0f, 180f);
        float azRad = sunAzimuthDeg * Mathf.Deg2Rad;

        Vector2 along = new Vector2(Mathf.Cos(azRad), Mathf.Sin(azRad));
        if (along.sqrMagnitude < 1e-8f) along = Vector2.up; else along.Normalize();

        // Elevations up to 90 cast the shadow away from the sun direction; elevations past 90 flip
        // it, so the sun is treated as having crossed overhead.
        float baseSign = (elevClamped <= 90f) ? -1f : 1f;
        Vector3 projDir = new Vector3(along.x * baseSign, along.y * baseSign, 0f);

        float s01 = Mathf.Sin(elevClamped * Mathf.Deg2Rad);

        // --- Horizontal travel = |cot(elev) | * multiplier, optional cap ---
        float projScale = 0f;
        // At exactly 90 degrees the sun is overhead, so projScale stays 0 and the shadow is not
        // pushed sideways.
        if (!Mathf.Approximately(elevClamped, 90f))
        {
            // Folds elevation into 0..90 and clamps it above zero so the tangent never reaches
            // zero; at 0 degrees the cotangent would be infinite without this floor.
            float sa = Mathf.Max((elevClamped < 90f ? elevClamped : 180f - elevClamped) * Mathf.Deg2Rad, 0.0001f);
            float tanVal = Mathf.Tan(sa);
            // Travel per unit of height is |cot(elev)|. For example, at 45 degrees with multiplier
            // 1 the travel is 1, so a vertex 2 units high moves 2 units along projDir.
            projScale = Mathf.Abs(1f / tanVal) * Mathf.Max(0.0001f, lengthMultiplier);
            // A cap of zero or less means no cap.
            if (maxShadowLengthWorld > 0f) projScale = Mathf.Min(projScale, maxShadowLengthWorld);
        }

        // --- Project to world FIRST ---
        float lowestWorld = float.PositiveInfinity;
        for (int i = 0; i < n; i++)
        {
            var wp = transform.TransformPoint(_baseLocalVerts[i]);
            _workWorld[i] = wp;
            if (wp.y < lowestWorld) lowestWorld = wp.y;
        }

        // --- Heights in world units ---
        for (int i = 0; i < n; i++)
        {
            // The lowest vertex always gets h=0, so it never moves except for the Y offset.
            float h = Mathf.Max(0f, _workWorld[i].y - lowestWorld);
            _heights[i] = h;
        }

        // --- Deform in WORLD space then blend with pinned position based on influence ---
        for (int i = 0; i < n; i++)
        {
            Vector3 wp = _workWorld[i];
            float vertexPinInfluence = _pinWeights[i];

            // Pinned world position: vertex stays where it is (plus Y offset)
            Vector3 pinnedWorld = wp;
            // The offset is scaled by lossyScale.y, so a sprite scaled 2x on Y gets double the
            // nudge.
            if (!Mathf.Approximately(shadowYOffsetWorld, 0f))
                pinnedWorld.y += shadowYOffsetWorld * transform.lossyScale.y;

            // Calculate deformed world position
            float h = _heights[i];
            // Compensate for the vertical drop caused by projection
            // to keep the sprite's base aligned with the object's origin (pivot).
            float projectionDrop = h * s01;
            float pinAdjustedY = wp.y - projectionDrop;
            Vector3 pinAdjustedWorld = new Vector3(wp.x, pinAdjustedY, wp.z);
            Vector3 deformedWorld = pinAdjustedWorld + projDir * (h * projScale);

            if (!Mathf.Approximately(shadowYOffsetWorld, 0f))
                deformedWorld.y += shadowYOffsetWorld * transform.lossyScale.y;

            // --- BLEND between pinned and deformed position based on influence ---
            // influence=1 means fully pinned (stays at wp + Y offset)
            // influence=0 means fully deformed (moves along shadow direction)
            _workWorld[i] = Vector3.Lerp(deformedWorld, pinnedWorld, vertexPinInfluence);
        }

        // --- Convert to mesh-local ---
        Transform shadowTr = _shadowGO.transform;
        for (int i = 0; i < n; i++)
            _workLocal[i] = shadowTr.InverseTransformPoint(_workWorld[i]);

        _mesh.SetVertices(_workLocal);
        _mesh.RecalculateBounds();

        if (_mpb == null) _mpb = new MaterialPropertyBlock();
        _mr.GetPropertyBlock(_mpb);
        _mpb.SetTexture(ID_MainTex, _sr != null && _sr.sprite != null ? _sr.sprite.texture : null);
        _mpb.SetColor(ID_ShadowColor, shadowColor);
        _mpb.SetFloat(ID_MinShadowBrightness, shadowMinBrightness);
        _mr.SetPropertyBlock(_mpb);
    }

    /// <summary>
    /// Resizes the list in place so existing capacity is reused and slots can be written by index.
    /// </summary>
    static void EnsureSize<T>(List<T> list, int count)
    {
        if (list.Count < count)
        {
            int add = count - list.Count;
            for (int i = 0; i < add; i++)
                list.Add(default);
        }
        else if (list.Count > count)
        {
            list.RemoveRange(count, list.Count - count);
        }
        // do NOT Clear() — avoid realloc while staying under/at capacity
    }

    // ---------- Inspector context easy rebuild ----------

    [ContextMenu("Recreate Shadow Child")]
    void RecreateChild()
    {
        // DestroyImmediate also works in Edit Mode, which this context menu runs in.
        if (_shadowGO != null)
            DestroyImmediate(_shadowGO);
        _shadowGO = null;
        // Dropping the mesh reference makes ForceSetup create a new one.
        _mf = null; _mr = null; _mesh = null;
        ForceSetup(true);
        RebuildNow(true);
    }

    #endregion
}
