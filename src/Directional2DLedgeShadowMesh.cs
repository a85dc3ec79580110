/*
 * Extrudes a shadow strip from a chosen bottom edge of the SpriteShape on this object, into a
 * hidden child that has its own MeshFilter and MeshRenderer. DetectBottomEdge samples the spline
 * between consecutive user-picked control points as cubic Bezier curves. It stores world points
 * alongside interpolated height multipliers. BuildShadowMesh pushes each point along a sun-derived
 * direction and length, joins edge and tip vertices into a quad strip, and passes color and
 * brightness through a property block. Time-of-day events overwrite the azimuth, color and length
 * settings and rebuild at once. Initialization runs in Start and, in play mode, again from
 * LateUpdate whenever OnEnable has reset the flag.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;

/// <summary>
/// Awake, OnEnable and Start also run in edit mode, so the shadow child appears in the scene view;
/// LateUpdate returns early outside play mode.
/// </summary>
[ExecuteAlways]
[AddComponentMenu("Welvezo/Lighting/Directional 2D Ledge Shadow (Mesh)")]
[DisallowMultipleComponent]
[RequireComponent(typeof(SpriteShapeController))]
public class Directional2DLedgeShadowMesh : MonoBehaviour
{
    [Header("Follow Time Of Day")]
    public bool listenToTimeOfDay = true;

    /// <summary>
    /// Degrees counted from +X toward +Y. ApplyTODParams writes an Atan2 result here, which can be
    /// negative (-180..180), outside the slider range.
    /// </summary>
    [Range(0f, 360f)]
    public float sunAzimuthDeg = 90f;
    /// <summary>
    /// Up to 90 the shadow points away from the azimuth direction; above 90 it points along it. At
    /// 90 its length is zero.
    /// </summary>
    [Range(0f, 180f)]
    public float sunElevationDeg = 35f;

    [Header("Shadow Appearance")]
    [Tooltip("Height of the ledge in world units. This multiplies the shadow length - higher ledges cast longer shadows.")]
    public float ledgeHeight = 1f;
    /// <summary>
    /// Zero or less means no cap. The cap applies before ledgeHeight and the per-point multipliers,
    /// so the final length can still exceed it.
    /// </summary>
    public float maxShadowLengthWorld = 0f;
    /// <summary>
    /// Floored at 0.0001 when the length is computed, so zero or negative values never remove the
    /// shadow.
    /// </summary>
    public float lengthMultiplier = 1f;
    /// <summary>
    /// Colour and brightness floor reach the shader only through the property block set at the end
    /// of BuildShadowMesh, so edits show after the next rebuild.
    /// </summary>
    public Color shadowColor = new Color(0f, 0f, 0f, 0.7f);
    [Tooltip("Brightness floor (0=can go fully black, 1=no darkening).")]
    [Range(0f, 1f)]
    public float shadowMinBrightness = 0.25f;

    [Header("Edge Detection")]
    [Tooltip("Control points that form the bottom edge, each with its own height multiplier.")]
    public List<BottomEdgeControlPoint> bottomEdgeControlPoints = new List<BottomEdgeControlPoint>();
    
    [System.Serializable]
    public class BottomEdgeControlPoint
    {
        /// <summary>
        /// Index into the spline's points. If it is out of range, every segment that touches it is
        /// skipped.
        /// </summary>
        public int index;
        [Tooltip("Height multiplier for this control point. The shadow length at this point will be: baseShadowLength × ledgeHeight × this multiplier")]
        public float heightMultiplier = 1f;
        
        public BottomEdgeControlPoint(int idx, float height = 1f)
        {
            index = idx;
            heightMultiplier = height;
        }
    }
    
    /// <summary>
    /// Each segment adds exactly this many samples, starting at t = 0 and stopping before t = 1.
    /// </summary>
    [Tooltip("Number of samples between each pair of control points.")]
    [Range(5, 50)]
    public int samplesPerSegment = 10;
    
    [Header("Debug Visualization")]
    [Tooltip("Show debug visualization of the bottom edge control points and samples.")]
    public bool showEdgeDebug = true;
    [Tooltip("Size of the control point gizmo spheres.")]
    [Range(0.05f, 0.5f)]
    public float controlPointGizmoSize = 0.15f;
    [Tooltip("Size of the sampled edge point gizmo spheres.")]
    [Range(0.02f, 0.2f)]
    public float samplePointGizmoSize = 0.05f;

    [Header("Placement")]
    [Tooltip("World-space Y nudge for the shadow.")]
    public float shadowYOffsetWorld = 0f;
    [Header("Sorting")]
    public int sortingOrderOffset = -1;
    public bool copySortingLayer = true;

    [Header("Material (optional)")]
    public Material shadowMaterialOverride;

    // Internal
    private SpriteShapeController _spriteShape;
    /// <summary>
    /// Either adopted by name from an existing child or created in CreateShadowChild; the mesh,
    /// filter and renderer below belong to it.
    /// </summary>
    private GameObject _shadowGO;
    private MeshFilter _mf;
    private MeshRenderer _mr;
    private Mesh _mesh;
    /// <summary>
    /// Shared by every instance and built once from kShaderName; HideAndDontSave keeps it out of
    /// saved scenes.
    /// </summary>
    private static Material s_TemplateMat;
    private MaterialPropertyBlock _mpb;
    /// <summary>
    /// Guards the static event subscription so that repeated OnEnable calls subscribe only once.
    /// </summary>
    private bool _isListening;
    
    private const string kChildName = "LedgeShadowMesh";
    private const string kShaderName = "Welvezo/Directional2DShadowMesh";
    /// <summary>
    /// OnEnable resets this, so in play mode LateUpdate re-runs InitializeShadow after each enable.
    /// </summary>
    private bool _initialized = false;
    
    private static readonly int ID_MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int ID_ShadowColor = Shader.PropertyToID("_ShadowColor");
    private static readonly int ID_MinShadowBrightness = Shader.PropertyToID("_MinShadowBrightness");
    
    /// <summary>
    /// Parallel to _bottomEdgeHeightMultipliers: entry i of each describes the same sample, and
    /// BuildShadowMesh refuses to build if the counts differ.
    /// </summary>
    private List<Vector3> _bottomEdgePoints = new List<Vector3>();
    private List<float> _bottomEdgeHeightMultipliers = new List<float>();

    void Awake()
    {
        // Keeps the first direct child named kChildName and removes the rest. Destroy is used in
        // play mode and DestroyImmediate in edit mode.
        CleanupDuplicateShadows();
    }

    void OnEnable()
    {
        _spriteShape = GetComponent<SpriteShapeController>();
        if (_spriteShape != null)
        {
            if (_shadowGO == null)
            {
                // Reuses a child that is already saved in the scene, so re-enabling does not stack
                // up new shadow objects.
                Transform existingChild = transform.Find(kChildName);
                if (existingChild != null)
                {
                    _shadowGO = existingChild.gameObject;
                    _mf = _shadowGO.GetComponent<MeshFilter>();
                    _mr = _shadowGO.GetComponent<MeshRenderer>();
                    if (_mf != null && _mf.sharedMesh != null)
                    {
                        _mesh = _mf.sharedMesh;
                    }
                }
            }
            
            RegisterForTOD();
            // Because the adopted child makes CreateShadowChild return early, the
            // re-initialization only re-syncs time of day and rebuilds.
            _initialized = false;
        }
    }

    void OnDisable()
    {
        UnregisterFromTOD();
    }

    void Start()
    {
        if (!_initialized && _spriteShape != null)
        {
            InitializeShadow();
        }
        
        // Ensure material is properly assigned in play mode
        if (Application.isPlaying)
        {
            // Runs one frame after Start, re-checking for a missing material, a missing shader, or
            // a shader whose name contains "Hidden".
            StartCoroutine(DelayedMaterialCheck());
        }
    }
    
    System.Collections.IEnumerator DelayedMaterialCheck()
    {
        // Wait one frame to ensure everything is initialized
        yield return null;
        
        if (_mr != null && (_mr.sharedMaterial == null || 
                           _mr.sharedMaterial.shader == null || 
                           _mr.sharedMaterial.shader.name.Contains("Hidden")))
        {
            AssignMaterial();
        }
    }

    void LateUpdate()
    {
        if (!Application.isPlaying) return;
        
        if (!_initialized && _spriteShape != null)
        {
            InitializeShadow();
        }
        
        // Ensure material is always assigned in play mode
        if (_mr != null && _mr.sharedMaterial == null)
        {
            AssignMaterial();
        }
    }

    /// <summary>
    /// Order matters: RebuildShadow returns silently without _mesh and _mr, and syncing first makes
    /// the first mesh use the current sun.
    /// </summary>
    void InitializeShadow()
    {
        if (_initialized) return;
        
        CreateShadowChild();
        SyncToCurrentTOD();
        RebuildShadow();
        _initialized = true;
    }

    void CleanupDuplicateShadows()
    {
        List<GameObject> shadowChildren = new List<GameObject>();
        
        // Iterating a Transform visits direct children only; CreateShadowChild searches all
        // descendants, including inactive ones.
        foreach (Transform child in transform)
        {
            if (child.name == kChildName)
            {
                shadowChildren.Add(child.gameObject);
            }
        }
        
        if (shadowChildren.Count > 1)
        {
            Debug.LogWarning($"Found {shadowChildren.Count} duplicate shadow meshes, cleaning up...", this);
            for (int i = 1; i < shadowChildren.Count; i++)
            {
                if (Application.isPlaying)
                    Destroy(shadowChildren[i]);
                else
                    DestroyImmediate(shadowChildren[i]);
            }
        }
    }

    void CreateShadowChild()
    {
        if (_shadowGO != null) return;

        // GetComponentsInChildren includes this transform itself, hence the child != transform
        // test; any stray child with the reserved name is removed before a new one is made.
        var allChildren = GetComponentsInChildren<Transform>(true);
        foreach (var child in allChildren)
        {
            if (child != transform && child.name == kChildName)
            {
                if (Application.isPlaying)
                    Destroy(child.gameObject);
                else
                    DestroyImmediate(child.gameObject);
            }
        }

        _shadowGO = new GameObject(kChildName);
        // Identity local transform, so the child's local space matches the parent's.
        // BuildShadowMesh converts world points back into this space.
        _shadowGO.transform.SetParent(transform, false);
        _shadowGO.transform.localPosition = Vector3.zero;
        _shadowGO.transform.localRotation = Quaternion.identity;
        _shadowGO.transform.localScale = Vector3.one;
        // Hidden from the hierarchy panel but still saved with the scene, which is why Awake and
        // OnEnable look it up by name.
        _shadowGO.hideFlags = HideFlags.HideInHierarchy;

        _mf = _shadowGO.AddComponent<MeshFilter>();
        _mr = _shadowGO.AddComponent<MeshRenderer>();

        _mesh = new Mesh { name = "LedgeShadow" };
        // Hints that the vertex data is rewritten often, on every rebuild and time-of-day change.
        _mesh.MarkDynamic();
        _mf.sharedMesh = _mesh;

        AssignMaterial();
        SetupSorting();
    }

    /// <summary>
    /// Priority order: keep an existing material that has a shader; else the override; else the
    /// Singleton's prefab reference; else the shared template; else a new half-transparent black
    /// material on a built-in shader.
    /// </summary>
    void AssignMaterial()
    {
        if (_mr == null) return;
        
        if (_mr.sharedMaterial != null && _mr.sharedMaterial.shader != null)
            return;
        
        if (shadowMaterialOverride != null)
        {
            _mr.sharedMaterial = shadowMaterialOverride;
            return;
        }

        Material assignedMat = null;
        try
        {
            if (Singleton.Instance != null && Singleton.Instance.prefabReferences != null)
            {
                assignedMat = Singleton.Instance.prefabReferences.directional2DShadowMaterial;
            }
        }
        catch { }
        
        if (assignedMat != null)
        {
            _mr.sharedMaterial = assignedMat;
            return;
        }

        if (s_TemplateMat == null)
        {
            Shader shader = Shader.Find(kShaderName);
            if (shader != null)
            {
                s_TemplateMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
        }

        if (s_TemplateMat != null)
        {
            _mr.sharedMaterial = s_TemplateMat;
        }
        else
        {
            Shader fallbackShader = Shader.Find("Sprites/Default");
            if (fallbackShader == null)
            {
                fallbackShader = Shader.Find("Unlit/Transparent");
            }
            
            if (fallbackShader != null)
            {
                // Unlike s_TemplateMat, this fallback is created per call and not cached.
                Material fallbackMat = new Material(fallbackShader) { hideFlags = HideFlags.HideAndDontSave };
                fallbackMat.color = new Color(0, 0, 0, 0.5f);
                _mr.sharedMaterial = fallbackMat;
                
                if (Application.isPlaying)
                {
                    Debug.LogWarning($"Using fallback material for shadow on {gameObject.name}. Please ensure shadow material is assigned in Singleton.prefabReferences.directional2DShadowMaterial", this);
                }
            }
        }
    }

    void SetupSorting()
    {
        if (_mr == null || _spriteShape == null) return;

        var srend = _spriteShape.GetComponent<SpriteShapeRenderer>();
        if (srend != null)
        {
            // With the default offset of -1 the shadow draws just behind the shape, so a shape at
            // order 5 gives the shadow order 4. Sorting is copied only when the child is created.
            _mr.sortingOrder = srend.sortingOrder + sortingOrderOffset;
            if (copySortingLayer)
                _mr.sortingLayerID = srend.sortingLayerID;
        }
    }

    void RegisterForTOD()
    {
        if (_isListening) return;
        if (!listenToTimeOfDay) return;
        
        // The event is static, so OnDisable must unsubscribe or the publisher keeps calling this
        // component after it is gone.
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
        if (!listenToTimeOfDay) return;
        
        var tod = FindTimeOfDayManager();
        if (tod == null)
        {
            return;
        }
        
        var currentParams = tod.GetCurrentParams();
        ApplyTODParams(currentParams);
    }

    void OnTOD(TimeOfDayManager.TimeOfDayParams p)
    {
        // Unity's overloaded equality makes a destroyed component compare equal to null, so a
        // handler that still fires after destruction exits here.
        if (this == null) return;
        if (!listenToTimeOfDay) return;
        
        ApplyTODParams(p);
        RebuildShadow();
    }

    void ApplyTODParams(TimeOfDayManager.TimeOfDayParams p)
    {
        // A near-zero sun vector falls back to straight up. For example, a sun direction of (0,
        // -1) gives an azimuth of -90.
        Vector2 dir = p.sunDirWorldXY.sqrMagnitude > 1e-8f ? p.sunDirWorldXY : Vector2.up;
        sunAzimuthDeg = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        
        Color c = p.meshShadowColor;
        // Opacity scales only alpha: a colour alpha of 0.8 with opacity 0.5 gives 0.4.
        c.a *= p.shadowOpacity;
        shadowColor = c;
        
        lengthMultiplier = p.shadowLengthMultiplier;
        maxShadowLengthWorld = p.maxShadowLengthWorld;
        shadowMinBrightness = p.minShadowBrightness;
    }

    TimeOfDayManager FindTimeOfDayManager()
    {
        if (Singleton.Instance != null && Singleton.Instance.timeOfDayManager != null)
        {
            return Singleton.Instance.timeOfDayManager;
        }
        
        // The scene-wide search is the fallback used when the Singleton has no manager; it runs
        // only during initialization.
        return FindFirstObjectByType<TimeOfDayManager>();
    }

    [ContextMenu("Rebuild Shadow")]
    public void RebuildShadow()
    {
        // Does nothing before CreateShadowChild has run, so calls from the context menu or events
        // before initialization are ignored.
        if (_mesh == null || _mr == null || _spriteShape == null) return;

        if (_spriteShape.spline == null)
        {
            _mesh.Clear();
            return;
        }

        DetectBottomEdge();
        
        if (_bottomEdgePoints.Count < 2)
        {
            _mesh.Clear();
            return;
        }

        BuildShadowMesh();
    }

    void DetectBottomEdge()
    {
        _bottomEdgePoints.Clear();
        _bottomEdgeHeightMultipliers.Clear();
        
        var spline = _spriteShape.spline;
        var localToWorld = this.transform;
        int pointCount = spline.GetPointCount();
        
        // With fewer than two control points both lists stay empty, and RebuildShadow clears the
        // mesh.
        if (pointCount < 2 || bottomEdgeControlPoints.Count < 2) return;
        
        for (int i = 0; i < bottomEdgeControlPoints.Count - 1; i++)
        {
            var cp1 = bottomEdgeControlPoints[i];
            var cp2 = bottomEdgeControlPoints[i + 1];
            
            if (cp1 == null || cp2 == null) continue;
            
            int idx1 = cp1.index;
            int idx2 = cp2.index;
            
            if (idx1 < 0 || idx1 >= pointCount || idx2 < 0 || idx2 >= pointCount) continue;
            
            for (int j = 0; j < samplesPerSegment; j++)
            {
                // For samplesPerSegment = 10, t runs 0, 0.1 … 0.9. The segment's end point is
                // supplied by the next segment's t = 0 or by the final append below, so shared
                // points are not duplicated.
                float t = j / (float)samplesPerSegment;
                Vector3 localP0 = spline.GetPosition(idx1);
                Vector3 localP3 = spline.GetPosition(idx2);
                // Spline tangents are stored relative to their point, so the inner Bezier handles
                // are each point plus its outward tangent.
                Vector3 localP1 = localP0 + spline.GetRightTangent(idx1);
                Vector3 localP2 = localP3 + spline.GetLeftTangent(idx2);
                
                Vector3 localPos = CubicBezier(localP0, localP1, localP2, localP3, t);
                Vector3 worldPos = localToWorld.TransformPoint(localPos);
                _bottomEdgePoints.Add(worldPos);
                
                float heightMult = Mathf.Lerp(cp1.heightMultiplier, cp2.heightMultiplier, t);
                _bottomEdgeHeightMultipliers.Add(heightMult);
            }
        }
        
        // Appends the last control point with its own multiplier: three valid control points at 10
        // samples each give 2 × 10 + 1 = 21 points.
        if (bottomEdgeControlPoints.Count > 0)
        {
            var lastCp = bottomEdgeControlPoints[bottomEdgeControlPoints.Count - 1];
            if (lastCp != null && lastCp.index >= 0 && lastCp.index < pointCount)
            {
                Vector3 localPos = spline.GetPosition(lastCp.index);
                Vector3 worldPos = localToWorld.TransformPoint(localPos);
                _bottomEdgePoints.Add(worldPos);
                _bottomEdgeHeightMultipliers.Add(lastCp.heightMultiplier);
            }
        }
    }

    Vector3 CubicBezier(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        float u = 1f - t;
        float u2 = u * u;
        float u3 = u2 * u;
        float t2 = t * t;
        float t3 = t2 * t;
        
        // Bernstein form of the cubic Bezier: t = 0 returns p0 and t = 1 returns p3.
        return u3 * p0 + 3f * u2 * t * p1 + 3f * u * t2 * p2 + t3 * p3;
    }

    void BuildShadowMesh()
    {
        int pointCount = _bottomEdgePoints.Count;
        if (pointCount != _bottomEdgeHeightMultipliers.Count)
        {
            Debug.LogWarning("Mismatch between edge points and height multipliers!", this);
            return;
        }
        
        // Shadow direction follows the sun azimuth, flipped when the sun is below the horizon midpoint
        float elevDeg = Mathf.Clamp(sunElevationDeg, 0f, 180f);
        float azRad = sunAzimuthDeg * Mathf.Deg2Rad;
        Vector2 azDir = new Vector2(Mathf.Cos(azRad), Mathf.Sin(azRad));
        if (azDir.sqrMagnitude < 1e-8f) azDir = Vector2.up;
        else azDir.Normalize();
        // Example: azimuth 90 (pointing up) with elevation 35 gives dirSign -1, so the shadow
        // points down at (0, -1).
        float dirSign = elevDeg <= 90f ? -1f : 1f;
        Vector3 shadowDirection = new Vector3(azDir.x * dirSign, azDir.y * dirSign, 0f);
        
        // Calculate shadow length based on elevation
        float baseShadowLength = 0f;
        // Near 90 degrees the length stays zero and the strip becomes zero-area quads along the
        // edge.
        if (!Mathf.Approximately(elevDeg, 90f))
        {
            // h is the angle above the nearer horizon, so 35 and 145 both give h = 35 degrees.
            // Then 1/tan(35°) ≈ 1.43, which is the length before the cap and scaling. An elevation
            // near 0 is clamped to 0.0001 rad, giving a very long shadow unless the cap is set.
            float h = Mathf.Max(((elevDeg < 90f) ? elevDeg : (180f - elevDeg)) * Mathf.Deg2Rad, 0.0001f);
            baseShadowLength = Mathf.Abs(1f / Mathf.Tan(h)) * Mathf.Max(0.0001f, lengthMultiplier);
            if (maxShadowLengthWorld > 0f) baseShadowLength = Mathf.Min(baseShadowLength, maxShadowLengthWorld);
        }
        
        // Scale by ledge height
        baseShadowLength *= Mathf.Max(0f, ledgeHeight);
        
        var meshGO = _shadowGO;
        
        // Pre-allocate arrays for efficiency
        List<Vector3> worldVerts = new List<Vector3>(pointCount * 2);
        List<Vector2> uvs = new List<Vector2>(pointCount * 2);
        List<int> tris = new List<int>((pointCount - 1) * 6);
        
        // Build vertices
        for (int i = 0; i < pointCount; i++)
        {
            Vector3 edgePoint = _bottomEdgePoints[i];
            float heightMultiplier = _bottomEdgeHeightMultipliers[i];
            float pointShadowLength = baseShadowLength * heightMultiplier;
            
            Vector3 edgeWorld = edgePoint;
            // The same offset is applied to edge and tip, so the whole strip shifts vertically
            // without changing shape.
            if (!Mathf.Approximately(shadowYOffsetWorld, 0f))
            {
                edgeWorld.y += shadowYOffsetWorld;
            }
            
            Vector3 shadowWorld = edgePoint + shadowDirection * pointShadowLength;
            if (!Mathf.Approximately(shadowYOffsetWorld, 0f))
            {
                shadowWorld.y += shadowYOffsetWorld;
            }
            
            // Transform once, directly (no intermediate Matrix4x4)
            Vector3 meshV0 = meshGO.transform.InverseTransformPoint(edgeWorld);
            Vector3 meshV1 = meshGO.transform.InverseTransformPoint(shadowWorld);
            
            worldVerts.Add(meshV0);
            worldVerts.Add(meshV1);
            
            // u runs from 0 to 1 along the edge, with v = 0 at the edge and v = 1 at the tip.
            // RebuildShadow guarantees at least two points, so the divisor is never zero.
            float u = i / (float)(pointCount - 1);
            uvs.Add(new Vector2(u, 0f));
            uvs.Add(new Vector2(u, 1f));
        }
        
        // Build triangles
        for (int i = 0; i < pointCount - 1; i++)
        {
            // Even vertices lie on the edge and odd ones at the shadow tips. Each step emits two
            // triangles covering the quad between sample i and sample i+1.
            int v0 = i * 2;
            int v1 = i * 2 + 1;
            int v2 = (i + 1) * 2;
            int v3 = (i + 1) * 2 + 1;
            
            tris.Add(v0);
            tris.Add(v1);
            tris.Add(v2);
            
            tris.Add(v2);
            tris.Add(v1);
            tris.Add(v3);
        }
        
        // Apply mesh data
        _mesh.Clear();
        _mesh.SetVertices(worldVerts);
        _mesh.SetUVs(0, uvs);
        _mesh.SetTriangles(tris, 0);
        _mesh.RecalculateBounds();
        
        if (_mpb == null) _mpb = new MaterialPropertyBlock();
        // Reading the block first keeps any other values already set on the renderer. The white
        // texture keeps _MainTex from tinting the shadow colour.
        _mr.GetPropertyBlock(_mpb);
        _mpb.SetTexture(ID_MainTex, Texture2D.whiteTexture);
        _mpb.SetColor(ID_ShadowColor, shadowColor);
        _mpb.SetFloat(ID_MinShadowBrightness, shadowMinBrightness);
        _mr.SetPropertyBlock(_mpb);
    }
}
