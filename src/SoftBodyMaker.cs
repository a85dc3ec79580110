/*
 * Builds a 2D soft body from a reference sprite: a grid of child Rigidbody2D nodes, optionally
 * thinned by the sprite's alpha, joined by SpringJoint2D springs along rows, columns and both
 * diagonals. A separate mesh with one vertex per grid corner is linked to nearby nodes by
 * normalized inverse-distance weights. LateUpdate then moves each vertex to the weighted blend of
 * its node positions. FixedUpdate computes the mass-weighted center, either drags the nodes with
 * the root or pulls the root toward the nodes, and turns per-node contact reports into one
 * enter/stay/exit event per other collider. In play mode OnEnable rebinds or regenerates the grid
 * and rebuilds the mesh, and OnSpawn resets nodes to baked home positions while the colliders are
 * briefly disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


/// <summary>
/// The MeshFilter and MeshRenderer on this object hold the deformable mesh; the reference sprite is
/// a separate renderer that only supplies bounds, texture and sorting.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class SoftBodyMaker : MonoBehaviour, ISpawnBehavior
{
    [Header("Soft Body Settings")]
    [Min(1)] public int resolutionX = 10;      // Number of nodes horizontally
    [Min(1)] public int resolutionY = 10;      // Number of nodes vertically
    /// <summary>
    /// Read only when nodeColliderShape is Circle; Box mode uses boxColliderSize instead.
    /// </summary>
    public float circleRadius = 0.1f;
    /// <summary>
    /// Read only in AddSpring, so a change affects springs created afterwards, not existing joints.
    /// </summary>
    public float springFrequency = 5f;         // Spring stiffness
    public float dampingRatio = 0.5f;          // Spring damping
    public float nodeMass = 1f;
    public float gravityScale = 1f;
    public CollisionDetectionMode2D nodeCollisionDetection = CollisionDetectionMode2D.Discrete;
    public PhysicsMaterial2D physicsMaterial;
    /// <summary>
    /// Both masks are written to each node's Rigidbody2D and to its collider.
    /// </summary>
    public LayerMask includeCollisions;
    public LayerMask excludeCollisions;
    
    [Header("Node Collider")]
    [Tooltip("Choose which collider type each node should use.")]
    public NodeColliderShape nodeColliderShape = NodeColliderShape.Circle;
    public enum NodeColliderShape { Circle, Box }
    [Tooltip("Size of the box collider when using Box mode.")]
    public Vector2 boxColliderSize = new Vector2(0.2f, 0.2f);

    [Header("Node Visualization")]
    public bool showCircles = true;
    public Sprite nodeSprite;
    /// <summary>
    /// Width and height of the square sliced node sprite, in world units.
    /// </summary>
    public float nodeSpriteSize = 0.2f;

    [Header("Sprite Reference (child)")]
    [Tooltip("Drag a SpriteRenderer (usually a child) here. It will NOT be deleted by Clear.")]
    public SpriteRenderer referenceSpriteRenderer;
    [Range(0f, 1f)]
    public float alphaThreshold = 0.1f;

    [Header("Sprite Masking")]
    public bool useSpriteMask;

    [Header("Mesh Deformation")]
    public bool generateMeshOnBuild = true;
    [Tooltip("Material for the deformable mesh. If null, a Sprites/Default material is created with the sprite's texture.")] 
    public Material meshMaterial;

    [Header("Lifecycle")]
    [Tooltip("On entering Play, try to reconstruct the node grid from existing child nodes.")]
    public bool autoRebindOnPlay = true;
    [Tooltip("If rebind fails, auto-generate nodes when entering Play.")]
    public bool autoGenerateOnPlayIfMissing = true;
    [Tooltip("Ensure the deformable mesh is built on entering Play.")]
    public bool autoGenerateMeshOnPlay = true;
    
    /// <summary>
    /// Every Collider2D under this object whose GameObject name starts with NodePrefix, gathered by
    /// CaptureNodeColliders. OnSpawn uses it to disable all node colliders and later re-enable
    /// them.
    /// </summary>
    private Collider2D[] _nodeColliders;
    /// <summary>
    /// Seconds that node colliders stay off after OnSpawn. A value of zero or less skips the
    /// disable step entirely.
    /// </summary>
    public float colliderDisableDuration = 0.1f;
    
    /// <summary>
    /// Both deactivation checks run in LateUpdate, and only once colEnabled is true.
    /// </summary>
    public bool deactivateIfOutOfBounds = true;
    public bool deactivateIfAboveYCeiling;
    public float yCeiling = 4.5f;
    
    /// <summary>
    /// Starts false and becomes true only when ReenableCollidersAfter finishes its wait. Until an
    /// OnSpawn with a positive colliderDisableDuration has completed that delay, the out-of-bounds
    /// and ceiling checks never run.
    /// </summary>
    bool colEnabled = false;
    [Header("Root Motion Options")]
    [Tooltip("If you move this GameObject, all nodes will be translated by the same delta so they follow.")]
    public bool dragRootMovesNodes = true;
    [Tooltip("Continuously set this GameObject's position to the centroid of all nodes.")]
    public bool centerFollowsNodes;
    /// <summary>
    /// Fraction of the remaining distance moved each FixedUpdate. For example, 0.25 closes a
    /// quarter of the gap per step, and 0 leaves the root in place.
    /// </summary>
    [Range(0f, 1f)] public float centerFollowLerp = 0.25f;

    [Header("Vertex Linking (deformation quality)")]
    [Tooltip("How far (in grid cells) to search for nodes when a vertex has no immediate neighbors (masked areas/edges).")]
    [Min(1)] public int linkSearchRadius = 3;
    [Tooltip("Max number of nodes to link per mesh vertex. Higher = smoother but costlier.")]
    [Range(1, 16)] public int linkMaxCount = 8;
    [Tooltip("Weight falloff with distance. 2 = inverse distance, 4 = inverse squared distance, etc.")]
    public float linkDistancePower = 2f;

    [Header("Collision Aggregation")]
    [Tooltip("Child node colliders forward events; we emit aggregated enter/stay/exit once per OTHER collider.")]
    public bool aggregateCollisions = true;
    [Tooltip("Also aggregate trigger enter/stay/exit from node triggers.")]
    public bool aggregateTriggers = false;
    public bool logAggregatedCollisions = false;
    /// <summary>
    /// A collider passes when the bit for its layer is set; for example, layer 8 is tested against
    /// bit value 256. ~0 accepts every layer.
    /// </summary>
    public LayerMask collisionLayerMask = ~0;
    public LayerMask triggerLayerMask = ~0;
    
    /// <summary>
    /// Number of distinct other colliders in the step processed most recently. Both counts reset to
    /// 0 in ClearExisting.
    /// </summary>
    public int aggregatedCollisionCount;
    public int aggregatedTriggerCount;

    /// <summary>
    /// Raised from ProcessAggregatedContacts during FixedUpdate, once per other collider, however
    /// many nodes touch it.
    /// </summary>
    public event Action<Collider2D> BodyCollisionEnter2D;
    public event Action<Collider2D> BodyCollisionStay2D;
    public event Action<Collider2D> BodyCollisionExit2D;
    public event Action<Collider2D> BodyTriggerEnter2D;
    public event Action<Collider2D> BodyTriggerStay2D;
    public event Action<Collider2D> BodyTriggerExit2D;

    // Current and previous frame contact sets (by other collider)
    readonly HashSet<Collider2D> _collidingThisStep = new HashSet<Collider2D>();
    /// <summary>
    /// Each pair works as a double buffer: reports fill the ThisStep set, and after diffing, its
    /// contents are copied into the LastStep set.
    /// </summary>
    readonly HashSet<Collider2D> _collidingLastStep = new HashSet<Collider2D>();
    readonly HashSet<Collider2D> _triggeringThisStep = new HashSet<Collider2D>();
    readonly HashSet<Collider2D> _triggeringLastStep = new HashSet<Collider2D>();

    /// <summary>
    /// Forgets all tracked contacts without raising any exit events.
    /// </summary>
    void ClearCollisionState()
    {
        _collidingThisStep.Clear();
        _collidingLastStep.Clear();
        aggregatedCollisionCount = 0;
    }
    void ClearTriggerState()
    {
        _triggeringThisStep.Clear();
        _triggeringLastStep.Clear();
        aggregatedTriggerCount = 0;
    }

    /// <summary>
    /// Records another collider touching any node for the current step; several nodes reporting the
    /// same collider collapse into one HashSet entry. Reports are dropped when aggregation is off,
    /// the layer is masked out, or the collider belongs to this same soft body.
    /// </summary>
    internal void ReportNodeCollision(Collider2D other)
    {
        if (!aggregateCollisions || other == null) return;
        // Filter by layer
        if ((collisionLayerMask.value & (1 << other.gameObject.layer)) == 0) return;
        // Ignore our own node colliders (in case other is a node from the same body)
        if (other.GetComponentInParent<SoftBodyMaker>() == this) return;
        _collidingThisStep.Add(other);
    }

    /// <summary>
    /// Trigger counterpart of ReportNodeCollision, gated by aggregateTriggers and triggerLayerMask.
    /// </summary>
    internal void ReportNodeTrigger(Collider2D other)
    {
        if (!aggregateTriggers || other == null) return;
        if ((triggerLayerMask.value & (1 << other.gameObject.layer)) == 0) return;
        if (other.GetComponentInParent<SoftBodyMaker>() == this) return;
        _triggeringThisStep.Add(other);
    }

    /// <summary>
    /// The null and bool checks use Unity's object comparison, so a destroyed collider counts as
    /// dead even though the C# reference still exists. A live collider is enabled and its
    /// GameObject is active in the hierarchy.
    /// </summary>
    static bool IsColliderAlive(Collider2D c)
    {
        if (c == null) return false;
        if (!c) return false; // Destroyed Unity object
        var go = c.gameObject;
        if (go == null) return false;
        return go.activeInHierarchy && c.enabled;
    }

    /// <summary>
    /// A collider seen this step but not last step raises Enter, and for collisions it also plays
    /// collideSFX at the center of mass. One seen in both raises Stay, and one seen only last step
    /// raises Exit. The current set then becomes the last set and is emptied for the next round of
    /// reports.
    /// </summary>
    void ProcessAggregatedContacts()
    {
        // Prune destroyed/disabled/deactivated colliders before diffing
        _collidingThisStep.RemoveWhere(c => !IsColliderAlive(c));
        // Because dead colliders are also removed from the LastStep sets before diffing, a
        // collider destroyed or disabled while in contact gets no Exit event.
        _collidingLastStep.RemoveWhere(c => !IsColliderAlive(c));
        _triggeringThisStep.RemoveWhere(c => !IsColliderAlive(c));
        _triggeringLastStep.RemoveWhere(c => !IsColliderAlive(c));

        // Collisions
        if (aggregateCollisions)
        {
            foreach (var col in _collidingThisStep)
            {
                if (!IsColliderAlive(col)) continue;
                if (_collidingLastStep.Contains(col))
                    BodyCollisionStay2D?.Invoke(col);
                else
                {
                    BodyCollisionEnter2D?.Invoke(col);
                    // The sound plays only on Enter, so continued contact does not retrigger it.
                    collideSFX.Play( (Vector3)centerOfMassPosition );
                    if (logAggregatedCollisions) Debug.Log($"[SoftBody] ENTER collision with {col.name}", this);
                }
            }
            foreach (var col in _collidingLastStep)
            {
                // Anything still present in this step is a Stay, not an Exit.
                if (_collidingThisStep.Contains(col)) continue;
                BodyCollisionExit2D?.Invoke(col);
                if (logAggregatedCollisions) Debug.Log($"[SoftBody] EXIT collision with {col.name}", this);
            }
            aggregatedCollisionCount = _collidingThisStep.Count;
            _collidingLastStep.Clear();
            // The sets are readonly fields, so contents are copied instead of swapping references.
            foreach (var e in _collidingThisStep) _collidingLastStep.Add(e);
            _collidingThisStep.Clear();
        }

        // Triggers
        if (aggregateTriggers)
        {
            // Same enter/stay/exit diff as above, applied to the trigger sets.
            foreach (var col in _triggeringThisStep)
            {
                if (!IsColliderAlive(col)) continue;
                if (_triggeringLastStep.Contains(col))
                    BodyTriggerStay2D?.Invoke(col);
                else
                {
                    BodyTriggerEnter2D?.Invoke(col);
                    if (logAggregatedCollisions) Debug.Log($"[SoftBody] ENTER trigger with {col.name}", this);
                }
            }
            foreach (var col in _triggeringLastStep)
            {
                if (_triggeringThisStep.Contains(col)) continue;
                BodyTriggerExit2D?.Invoke(col);
                if (logAggregatedCollisions) Debug.Log($"[SoftBody] EXIT trigger with {col.name}", this);
            }
            aggregatedTriggerCount = _triggeringThisStep.Count;
            _triggeringLastStep.Clear();
            foreach (var e in _triggeringThisStep) _triggeringLastStep.Add(e);
            _triggeringThisStep.Clear();
        }
    }
    /// <summary>
    /// Nodes are named Node_{x}_{y}. ClearExisting, TryRebindFromChildren, BakeHomePositions and
    /// CaptureNodeColliders all recognize nodes by this prefix.
    /// </summary>
    private const string NodePrefix = "Node_";
    /// <summary>
    /// A null slot means no node exists in that cell, either because it was masked out by alpha or
    /// because it was not found on rebind.
    /// </summary>
    private Rigidbody2D[,] nodeGrid;                           // The grid of rigidbodies
    private Mesh deformMesh;                                   // The deformable mesh
    /// <summary>
    /// Parallel to the mesh's vertex array: entry i drives vertex i.
    /// </summary>
    private List<VertexLink> vertexLinks;                      // For each mesh vertex, weighted list of grid indices
    private MeshFilter meshFilter;
    private MeshRenderer meshRenderer;

    private Vector3 lastRootPos;

    [HideInInspector][SerializeField]
    private Vector2[] homePositionsArray;

    [HideInInspector][SerializeField]
    private Vector3[] _originalMeshVertices;

    private void Awake()
    {
        meshFilter = GetComponent<MeshFilter>();
        meshRenderer = GetComponent<MeshRenderer>();
        // Seeding lastRootPos here means the first FixedUpdate sees a zero root delta and does not
        // shift the nodes.
        lastRootPos = transform.position;
    }

    /// <summary>
    /// Unity calls this in the editor when the component is added or reset.
    /// </summary>
    private void Reset()
    {
        // Try to set a sensible reference automatically
        meshFilter = GetComponent<MeshFilter>();
        meshRenderer = GetComponent<MeshRenderer>();
        if (referenceSpriteRenderer == null)
            referenceSpriteRenderer = GetComponentInChildren<SpriteRenderer>();
        lastRootPos = transform.position;
    }

    /// <summary>
    /// Creates the soft body grid. Does not delete the referenceSpriteRenderer.
    /// </summary>
    public void GenerateSoftBody()
    {
        if (referenceSpriteRenderer == null || referenceSpriteRenderer.sprite == null)
        {
            Debug.LogError("SoftBodyMaker: Assign a valid referenceSpriteRenderer with a Sprite.");
            return;
        }

        // Clean up existing nodes created by this tool (but leave references intact)
        ClearExisting();

        // Allocate grid
        nodeGrid = new Rigidbody2D[resolutionY, resolutionX];

        // Compute world-space bounds
        var bounds = referenceSpriteRenderer.bounds;
        Vector2 size = bounds.size;

        // For masking
        var tex = referenceSpriteRenderer.sprite.texture;
        Rect texRect = referenceSpriteRenderer.sprite.textureRect;

        // Create nodes
        for (int y = 0; y < resolutionY; y++)
        {
            for (int x = 0; x < resolutionX; x++)
            {
                // World position at the center of this cell
                Vector2 worldPos = new Vector2(
                    bounds.min.x + (x + 0.5f) * (size.x / resolutionX),
                    bounds.min.y + (y + 0.5f) * (size.y / resolutionY)
                );

                // Optional interior mask: skip if the sprite alpha is transparent here
                if (useSpriteMask)
                {
                    // Normalize within sprite
                    Vector2 localUV = new Vector2(
                        (worldPos.x - bounds.min.x) / size.x,
                        (worldPos.y - bounds.min.y) / size.y
                    );

                    float tx = (texRect.x + localUV.x * texRect.width) / tex.width;
                    float ty = (texRect.y + localUV.y * texRect.height) / tex.height;

                    float alpha = tex.GetPixelBilinear(tx, ty).a;
                    if (alpha < alphaThreshold) continue;
                }

                // The x and y in the name let TryRebindFromChildren and BakeHomePositions find
                // this node's grid slot again.
                var nodeObj = new GameObject(string.Format("{0}{1}_{2}", NodePrefix, x, y));
                nodeObj.transform.SetParent(transform, worldPositionStays: true);
                nodeObj.transform.position = worldPos;

                var rb = nodeObj.AddComponent<Rigidbody2D>();
                rb.bodyType = RigidbodyType2D.Dynamic;
                rb.mass = nodeMass;
                rb.gravityScale = gravityScale;
                rb.collisionDetectionMode = nodeCollisionDetection;
                rb.sharedMaterial = physicsMaterial;
                rb.includeLayers = includeCollisions;
                rb.excludeLayers = excludeCollisions;
                // Nodes inherit the root's layer, so the layer masks that filter this body also
                // filter its nodes.
                rb.gameObject.layer = gameObject.layer;

                // Node collider
                if (nodeColliderShape == NodeColliderShape.Circle)
                {
                    var col = nodeObj.AddComponent<CircleCollider2D>();
                    col.radius = circleRadius;
                    col.includeLayers = includeCollisions;
                    col.excludeLayers = excludeCollisions;
                }
                else
                {
                    var col = nodeObj.AddComponent<BoxCollider2D>();
                    col.size = boxColliderSize;
                    col.includeLayers = includeCollisions;
                    col.excludeLayers = excludeCollisions;
                }
                
                // Forward node collisions/triggers to this body
                var relay = nodeObj.AddComponent<SoftBodyNodeCollisionRelay>();
                relay.owner = this;

                // Optional node visualization (only shows if showCircles == true)
                if (nodeSprite != null)
                {
                    var nodeSR = nodeObj.AddComponent<SpriteRenderer>();
                    nodeSR.sprite = nodeSprite;
                    nodeSR.drawMode = SpriteDrawMode.Sliced;
                    nodeSR.size = new Vector2(nodeSpriteSize, nodeSpriteSize);
                    nodeSR.enabled = showCircles;
                    nodeSR.sortingLayerID = referenceSpriteRenderer.sortingLayerID;
                    // Draw on top of the base sprite renderer if both exist
                    nodeSR.sortingOrder = referenceSpriteRenderer.sortingOrder + 2;
                }

                nodeGrid[y, x] = rb;
            }
        }
        
        
        // Collider caching and home baking happen before the springs are added, while nodes are
        // still at their generated positions.
        CaptureNodeColliders();
        BakeHomePositions();
        // Create springs between neighbors (structural + shear)
        float cellW = size.x / resolutionX;
        float cellH = size.y / resolutionY;
        for (int y = 0; y < resolutionY; y++)
        {
            for (int x = 0; x < resolutionX; x++)
            {
                // Masked cells get no springs, and their neighbors skip them through the null
                // checks below.
                if (nodeGrid[y, x] == null) continue;

                // Right
                if (x + 1 < resolutionX && nodeGrid[y, x + 1] != null)
                    AddSpring(nodeGrid[y, x], nodeGrid[y, x + 1], distance: cellW);

                // Up
                if (y + 1 < resolutionY && nodeGrid[y + 1, x] != null)
                    AddSpring(nodeGrid[y, x], nodeGrid[y + 1, x], distance: cellH);

                // Shear diagonals
                if (x + 1 < resolutionX && y + 1 < resolutionY && nodeGrid[y + 1, x + 1] != null)
                    AddSpring(nodeGrid[y, x], nodeGrid[y + 1, x + 1], distance: Mathf.Sqrt(cellW * cellW + cellH * cellH));

                // The up-left diagonal pairs with the up-right one so each cell gets a full X
                // brace against shear.
                if (x - 1 >= 0 && y + 1 < resolutionY && nodeGrid[y + 1, x - 1] != null)
                    AddSpring(nodeGrid[y, x], nodeGrid[y + 1, x - 1], distance: Mathf.Sqrt(cellW * cellW + cellH * cellH));
            }
        }

        ApplyMaterialAndSorting();

        if (generateMeshOnBuild) GenerateMesh();
    }

    /// <summary>
    /// Generates the deformable mesh. Keeps the referenceSpriteRenderer intact so you can reload.
    /// </summary>
    public void GenerateMesh()
    {
        if (referenceSpriteRenderer == null || referenceSpriteRenderer.sprite == null)
        {
            Debug.LogError("SoftBodyMaker: Assign a valid referenceSpriteRenderer with a Sprite.");
            return;
        }

        if (nodeGrid == null)
        {
            Debug.LogError("SoftBodyMaker: Generate the soft body nodes first.");
            return;
        }

        // Unity's bool conversion also re-fetches the components if the cached ones were
        // destroyed.
        meshFilter = meshFilter ? meshFilter : GetComponent<MeshFilter>();
        meshRenderer = meshRenderer ? meshRenderer : GetComponent<MeshRenderer>();

        if (meshRenderer == null || meshFilter == null)
        {
            Debug.LogError("SoftBodyMaker: Missing MeshFilter or MeshRenderer.");
            return;
        }

        // Ensure we have a material right away so the mesh doesn't render as magenta
        if (meshRenderer.sharedMaterial == null)
            ApplyMaterialAndSorting();

        // Grid vertices
        int vertCountX = resolutionX + 1;
        int vertCountY = resolutionY + 1;
        var vertices = new Vector3[vertCountX * vertCountY];
        var uvs      = new Vector2 [vertCountX * vertCountY];

        // Triangles (2 per quad)
        int quadCols = resolutionX;
        int quadRows = resolutionY;
        var tris = new int[quadCols * quadRows * 2 * 3];

        // Link table
        vertexLinks = new List<VertexLink>(vertCountX * vertCountY);

        // UV mapping (normalized world coords)
        var bounds = referenceSpriteRenderer.bounds;
        Vector2 size = bounds.size;
        Sprite sprite = referenceSpriteRenderer.sprite;
        Rect tr = sprite.textureRect;
        Vector2 texSize = new Vector2(sprite.texture.width, sprite.texture.height);

        // Vertices are written row by row (j outer, i inner), so vertex index = j * vertCountX +
        // i. The triangle indices and vertexLinks rely on this same order.
        int vi = 0;
        for (int j = 0; j < vertCountY; j++)
        {
            for (int i = 0; i < vertCountX; i++)
            {
                // World position of the vertex
                Vector3 worldPos = new Vector3(
                    bounds.min.x + (i * (size.x / resolutionX)),
                    bounds.min.y + (j * (size.y / resolutionY)),
                    referenceSpriteRenderer.transform.position.z
                );

                // Convert to local space for the mesh component
                vertices[vi] = transform.InverseTransformPoint(worldPos);

                // UVs from sprite atlas rect
                Vector2 n = new Vector2(i / (float)resolutionX, j / (float)resolutionY);
                uvs[vi] = new Vector2(
                    (tr.x + n.x * tr.width) / texSize.x,
                    (tr.y + n.y * tr.height) / texSize.y
                );

                // Build link list neighbors for this vertex (handles masked regions and edges)
                var link = BuildLinksForVertex(i, j);
                vertexLinks.Add(link);

                vi++;
            }
        }

        // Build triangle indices in a fixed topology
        int ti = 0;
        for (int y = 0; y < quadRows; y++)
        {
            for (int x = 0; x < quadCols; x++)
            {
                // v0 and v1 are the bottom-left and bottom-right corners of the quad, and v2 and
                // v3 are the top-left and top-right.
                int v0 =   y      * vertCountX + x;
                int v1 =   y      * vertCountX + (x + 1);
                int v2 = (y + 1)  * vertCountX + x;
                int v3 = (y + 1)  * vertCountX + (x + 1);

                // Two tris: v0 - v2 - v1, v1 - v2 - v3
                tris[ti++] = v0; tris[ti++] = v2; tris[ti++] = v1;
                tris[ti++] = v1; tris[ti++] = v2; tris[ti++] = v3;
            }
        }

        deformMesh = new Mesh { name = "SoftBodyMesh" };
        deformMesh.vertices  = vertices;
        deformMesh.uv        = uvs;
        deformMesh.triangles = tris;
        // Mesh.vertices returns a copy, so later LateUpdate writes do not change this snapshot.
        _originalMeshVertices = deformMesh.vertices;
        
        // Initialize vertex colors to avoid darkening or magenta on some materials
        var colors32 = new Color32[vertices.Length];
        for (int c = 0; c < colors32.Length; c++) colors32[c] = new Color32(255, 255, 255, 255);
        deformMesh.colors32 = colors32;

        // Assign (prefer sharedMesh so inspector shows it and it persists)
        meshFilter.sharedMesh = deformMesh;
        meshFilter.mesh = deformMesh;

        meshRenderer.enabled = true;
        // Bounds must follow the new vertices, or the renderer may cull the mesh.
        deformMesh.RecalculateBounds();
    }

    /// <summary>
    /// nodeIndices and weights are parallel arrays. After BuildLinksForVertex the weights sum to 1,
    /// unless both arrays are empty.
    /// </summary>
    private struct VertexLink
    {
        public int[] nodeIndices;   // flattened index into nodeGrid (y * resolutionX + x)
        public float[] weights;
    }

    /// <summary>
    /// Vertex (i, j) is the corner shared by cells i-1..i and j-1..j. Ring r widens that box by r
    /// cells on each side, clamped to the grid, and the search stops at the first radius that finds
    /// any node. For example, vertex (3, 2) with power 2: cell (2, 1) has its center at (2.5, 1.5),
    /// d² = 0.5, so w = 1 / 0.5 = 2. If all four touching cells have nodes, each ends up with 0.25.
    /// </summary>
    private VertexLink BuildLinksForVertex(int vxIdx, int vyIdx)
    {
        int maxLinks = Mathf.Max(1, linkMaxCount);
        var nodes = new List<int>(maxLinks);
        var dists = new List<float>(maxLinks);

        // --- 1) Search growing rings of cells around the vertex until nodes are found ---
        int maxRadius = Mathf.Max(1, linkSearchRadius);
        for (int r = 0; r <= maxRadius; r++)
        {
            int minCx = Mathf.Max(0, vxIdx - 1 - r);
            int maxCx = Mathf.Min(resolutionX - 1, vxIdx + r);
            int minCy = Mathf.Max(0, vyIdx - 1 - r);
            int maxCy = Mathf.Min(resolutionY - 1, vyIdx + r);

            for (int cy = minCy; cy <= maxCy; cy++)
            {
                for (int cx = minCx; cx <= maxCx; cx++)
                {
                    var node = nodeGrid[cy, cx];
                    if (node == null) continue;

                    // weight by distance to cell center
                    float vx = vxIdx - (cx + 0.5f);
                    float vy = vyIdx - (cy + 0.5f);
                    float d2 = Mathf.Max(vx * vx + vy * vy, 1e-4f);
                    // Raising d² to power/2 equals raising d to power, which avoids taking a
                    // separate square root.
                    float w = 1f / Mathf.Pow(d2, 0.5f * Mathf.Max(0.01f, linkDistancePower));

                    nodes.Add(cy * resolutionX + cx);
                    dists.Add(w);
                }
            }

            if (nodes.Count > 0) break;
        }

        // --- 2) If still empty (e.g., sprite fully transparent here), fall back to nearest overall ---
        if (nodes.Count == 0)
        {
            float best = float.MaxValue;
            int bestI = -1;
            for (int cy = 0; cy < resolutionY; cy++)
            {
                for (int cx = 0; cx < resolutionX; cx++)
                {
                    var n = nodeGrid[cy, cx];
                    if (n == null) continue;
                    float dx = vxIdx - (cx + 0.5f);
                    float dy = vyIdx - (cy + 0.5f);
                    float d2 = dx * dx + dy * dy;
                    if (d2 < best) { best = d2; bestI = cy * resolutionX + cx; }
                }
            }

            if (bestI >= 0)
            {
                nodes.Add(bestI);
                dists.Add(1f);
            }
        }

        // --- 3) Clamp to linkMaxCount (keep the closest) ---
        if (nodes.Count > maxLinks)
        {
            // sort by descending weight (i.e., closest first) and keep N
            // simple selection: do repeated max-take
            var pickedNodes = new List<int>(maxLinks);
            var pickedDists = new List<float>(maxLinks);

            for (int pick = 0; pick < maxLinks; pick++)
            {
                int bestI = -1;
                float bestW = -1f;
                for (int i = 0; i < dists.Count; i++)
                {
                    if (dists[i] > bestW) { bestW = dists[i]; bestI = i; }
                }
                pickedNodes.Add(nodes[bestI]);
                pickedDists.Add(dists[bestI]);

                // remove picked so we don't choose it again
                nodes.RemoveAt(bestI);
                dists.RemoveAt(bestI);
            }

            nodes = pickedNodes;
            dists = pickedDists;
        }

        // --- 4) Normalize weights to sum=1 ---
        float sum = 0f;
        for (int i = 0; i < dists.Count; i++) sum += dists[i];
        if (sum <= 0f) sum = 1f;
        for (int i = 0; i < dists.Count; i++) dists[i] /= sum;

        // --- 5) Store ---
        VertexLink link;
        link.nodeIndices = nodes.ToArray();
        link.weights     = dists.ToArray();
        return link;
    }

    /// <summary>
    /// Runs the deactivation checks first, then rewrites every mesh vertex as the weighted average
    /// of its linked nodes' current world positions, converted into this transform's local space.
    /// </summary>
    private void LateUpdate()
    {
        if (colEnabled)
        {
            // Uses the center of mass from the latest FixedUpdate.
            if (deactivateIfOutOfBounds && !Singleton.Instance.boundsManager.IsPositionInPlayBounds(centerOfMassPosition))
                gameObject.SetActive(false);
            if (deactivateIfAboveYCeiling)
            {
                if (centerOfMassPosition.y > yCeiling)
                    gameObject.SetActive(false);
            }
        }


        // Nothing to deform until GenerateMesh has produced both the mesh and its links.
        if (deformMesh == null || vertexLinks == null) return;
        // Apply node positions back into the mesh (each vertex = weighted blend)
        var verts = deformMesh.vertices;
        for (int i = 0; i < verts.Length; i++)
        {
            var link = vertexLinks[i];
            if (link.nodeIndices.Length == 0) continue;

            Vector3 blend = Vector3.zero;
            for (int k = 0; k < link.nodeIndices.Length; k++)
            {
                int idx = link.nodeIndices[k];
                float w = link.weights[k];
                // Decodes the flattened index. For example, 23 with resolutionX = 10 gives row 2,
                // column 3.
                int gy = idx / resolutionX;
                int gx = idx % resolutionX;
                var rb = nodeGrid[gy, gx];
                if (rb == null) continue;
                blend += (Vector3)rb.position * w;
            }

            // Mesh is local to this transform; convert world blend back to local
            verts[i] = transform.InverseTransformPoint(blend);
        }
        deformMesh.vertices = verts;
        deformMesh.RecalculateBounds();

    }
    
    /// <summary>
    /// lastRootPos is reset on every enable, even in edit mode. In play mode, generation runs only
    /// when autoRebindOnPlay is on and rebinding fails, because the &amp;&amp; chain
    /// short-circuits. With autoRebindOnPlay off, nothing is generated here.
    /// </summary>
    private void OnEnable()
    {
        // Baseline to world space so we can compute per-frame deltas
        lastRootPos = transform.position;

        if (!Application.isPlaying) return;

        // 1) Try to reconnect to existing child nodes (handles duplicate/instantiate/prefab cases)
        if (autoRebindOnPlay && !TryRebindFromChildren() && autoGenerateOnPlayIfMissing)
        {
            // 2) If we still don’t have a grid, generate it fresh
            GenerateSoftBody();
        }

        // 3) If we have nodes, (re)build the mesh
        if (autoGenerateMeshOnPlay && nodeGrid != null)
        {
            GenerateMesh();
        }

        // 4) Cache node colliders if missing
        if (_nodeColliders == null)
            CaptureNodeColliders();

        // An empty array is also treated as missing, so colliders are searched again.
        if (_nodeColliders != null && _nodeColliders.Length == 0)
            CaptureNodeColliders();
        
        // Disabling during the same frame as enabling skips the death effect. If the object is
        // deactivated before the next frame, Unity stops the coroutine, so the flag stays true
        // until the next OnEnable sets it and schedules a new clear.
        _suppressDeathFXThisFrame = true;
        StartCoroutine(ClearDeathFXSuppressionNextFrame());
    }
    
    public PooledObjectData deathVFX;
    bool _suppressDeathFXThisFrame = false;
       

    /// <summary>
    /// Spawns the death effect at the last computed center of mass, unless the disable happens in
    /// the same frame the object was enabled.
    /// </summary>
    void OnDisable()
    {
        if (deathVFX != null && !_suppressDeathFXThisFrame)
            deathVFX.Spawn(centerOfMassPosition, default(Quaternion));
    }
    private IEnumerator ClearDeathFXSuppressionNextFrame()
    {
        yield return null;
        _suppressDeathFXThisFrame = false;
    }
    /// <summary>
    /// Refreshed each FixedUpdate and read by the bounds checks, the collision sound and the death
    /// effect.
    /// </summary>
    public Vector2 centerOfMassPosition;
    public SFXInfo collideSFX;

    /// <summary>
    /// The center of mass is computed before any root-driven node move, so it reflects positions
    /// from before this step's drag. lastRootPos is updated in every branch, so turning
    /// dragRootMovesNodes on later does not apply root motion that happened while it was off.
    /// </summary>
    void FixedUpdate()
    {
        if (nodeGrid == null) return;

        // Compute center-of-mass per-frame (mass-weighted average of node positions)
        ComputeCenterOfMass();
        
        if (dragRootMovesNodes)
        {
            // If the root moves, move all nodes by the same delta so they are "dragged"
            var delta = transform.position - lastRootPos;
            if (delta.sqrMagnitude > 0f)
            {
                // Setting Rigidbody2D.position moves each node directly, without adding velocity.
                // For example, a root moved from (0, 0) to (1, 0) shifts every node by +1 in x.
                Vector2 deltaV = delta;
                for (int y = 0; y < resolutionY; y++)
                {
                    for (int x = 0; x < resolutionX; x++)
                    {
                        var n = nodeGrid[y, x];
                        if (n == null) continue;
                        n.position += deltaV;
                    }
                }
            }
        }
        else if (centerFollowsNodes)
        {
            // If the root should instead track nodes, compute their centroid
            Vector2 centroid = Vector2.zero;
            int count = 0;
            for (int y = 0; y < resolutionY; y++)
            {
                for (int x = 0; x < resolutionX; x++)
                {
                    var n = nodeGrid[y, x];
                    if (n == null) continue;
                    centroid += n.position;
                    count++;
                }
            }
            if (count > 0)
            {
                // Only x and y follow the nodes; the root keeps its own z.
                var target = new Vector3(centroid.x / count, centroid.y / count, transform.position.z);
                transform.position = Vector3.Lerp(transform.position, target, centerFollowLerp);
            }
        }

        lastRootPos = transform.position;
        
        // Contact diffing runs last in the step, using whatever reports have built up since the
        // previous FixedUpdate.
        ProcessAggregatedContacts();
    }

    #region Utilities

    /// <summary>
    /// Removes only direct children whose name starts with NodePrefix and that carry a Rigidbody2D,
    /// so the reference sprite child survives. The loop runs backwards because DestroyImmediate in
    /// the editor removes the child at once, which would shift the indices of later children.
    /// </summary>
    public void ClearExisting()
    {
        // Remove node objects under this transform
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            var child = transform.GetChild(i);
            if (child.name.StartsWith(NodePrefix) && child.GetComponent<Rigidbody2D>() != null)
            {
                if (Application.isPlaying)
                    Destroy(child.gameObject);
                else
                    DestroyImmediate(child.gameObject);
            }
        }

        // Clear caches
        nodeGrid = null;
        deformMesh = null;
        vertexLinks = null;

        // Clear mesh on filter so inspector no longer shows the big vertex list
        if (meshFilter) { meshFilter.sharedMesh = null; meshFilter.mesh = null; }
        
        ClearCollisionState();
        ClearTriggerState();
    }

    /// <summary>
    /// autoConfigureDistance is turned off so the joint keeps the supplied grid spacing as its rest
    /// length, instead of measuring it.
    /// </summary>
    private void AddSpring(Rigidbody2D a, Rigidbody2D b, float distance)
    {
        var spring = a.gameObject.AddComponent<SpringJoint2D>();
        spring.autoConfigureDistance = false;
        spring.distance = distance;
        spring.frequency = springFrequency;
        spring.dampingRatio = dampingRatio;
        spring.connectedBody = b;
    }

    /// <summary>
    /// Syncs each node's SpriteRenderer enabled state with showCircles; nodes created without a
    /// node sprite have no renderer and are skipped.
    /// </summary>
    private void UpdateNodeVisuals()
    {
        if (nodeGrid == null) return;
        for (int y = 0; y < resolutionY; y++)
        {
            for (int x = 0; x < resolutionX; x++)
            {
                var rb = nodeGrid[y, x];
                if (rb == null) continue;

                var sr = rb.GetComponent<SpriteRenderer>();
                if (sr != null)
                    sr.enabled = showCircles;
            }
        }
    }

    /// <summary>
    /// Rebuilds the nodeGrid[y,x] array from child GameObjects created by this tool.
    /// Works when your node is instantiated as a duplicate with children.
    /// </summary>
    private bool TryRebindFromChildren()
    {
        // Gather all child rigidbodies that look like our nodes
        var rbs = GetComponentsInChildren<Rigidbody2D>();
        if (rbs == null || rbs.Length == 0) return false;

        // Prepare a grid to fill
        var grid = new Rigidbody2D[resolutionY, resolutionX];
        int found = 0;

        // We use this to infer grid indices from names OR positions if names are missing
        var bounds = referenceSpriteRenderer != null
            ? referenceSpriteRenderer.bounds
            : new Bounds(transform.position, Vector3.one);

        Vector2 cell = new Vector2(
            bounds.size.x / Mathf.Max(1, resolutionX),
            bounds.size.y / Mathf.Max(1, resolutionY)
        );

        foreach (var rb in rbs)
        {
            // Only consider our own children, not the root
            if (rb.transform == transform) continue;
            if (!rb.gameObject.name.StartsWith(NodePrefix)) continue;

            // Try parse "Node_{x}_{y}"
            int x = -1, y = -1;
            var nameParts = rb.name.Substring(NodePrefix.Length).Split('_');
            if (nameParts.Length == 2 &&
                int.TryParse(nameParts[0], out int px) &&
                int.TryParse(nameParts[1], out int py))
            {
                x = px; y = py;
            }

            // Fallback: infer indices using world position relative to current bounds
            if (x < 0 || y < 0)
            {
                Vector2 p = rb.position;
                // Example: a bounds minimum of x = -1, cell width 0.5 and node x = 0.3 give
                // floor(2.6) = 2. The result is clamped into the grid.
                x = Mathf.Clamp(Mathf.FloorToInt((p.x - bounds.min.x) / cell.x), 0, resolutionX - 1);
                y = Mathf.Clamp(Mathf.FloorToInt((p.y - bounds.min.y) / cell.y), 0, resolutionY - 1);
            }

            // Only accept unique slots
            if (x >= 0 && y >= 0 && x < resolutionX && y < resolutionY && grid[y, x] == null)
            {
                grid[y, x] = rb;
                found++;
            }
        }

        if (found == 0) return false;

        nodeGrid = grid;
        // Now that the grid exists, refresh material and sorting
        ApplyMaterialAndSorting();
        return true;
    }
    
    /// <summary>
    /// Without meshMaterial, a new Sprites/Default material is created on every call. With
    /// meshMaterial, its mainTexture is set to the sprite texture, which changes that material
    /// itself. Sorting order +1 puts the mesh above the reference sprite and below the node sprites
    /// at +2.
    /// </summary>
    private void ApplyMaterialAndSorting()
    {
        if (meshRenderer == null) meshRenderer = GetComponent<MeshRenderer>();

        // Build or pick a material
        Material mat = meshMaterial;
        if (mat == null)
        {
            // Fall back to a Sprites/Default material
            var urpSprite = Shader.Find("Sprites/Default");
            mat = new Material(urpSprite);
        }

        // Use referenceSpriteRenderer's sprite texture if present
        if (referenceSpriteRenderer && referenceSpriteRenderer.sprite)
        {
            mat.mainTexture = referenceSpriteRenderer.sprite.texture;
            meshRenderer.sortingLayerID = referenceSpriteRenderer.sortingLayerID;
            meshRenderer.sortingOrder = referenceSpriteRenderer.sortingOrder + 1;
        }

        meshRenderer.sharedMaterial = mat;
        meshRenderer.enabled = true;
    }

    /// <summary>
    /// Mass-weighted average of node positions. For example, masses 1 and 3 at x = 0 and x = 4 give
    /// 12 / 4 = 3.
    /// </summary>
    void ComputeCenterOfMass()
    {
        float total = 0f;
        Vector2 acc = Vector2.zero;
        for (int y = 0; y < resolutionY; y++)
        {
            for (int x = 0; x < resolutionX; x++)
            {
                var n = nodeGrid[y, x];
                if (n == null) continue;
                total += n.mass;
                acc += n.mass * n.position;
            }
        }
        if (total > 0f) centerOfMassPosition = acc / total;
        else centerOfMassPosition = transform.position; // fallback if no nodes
    }


    /// <summary>
    /// Rebuilds the mesh in the same way as GenerateMesh.
    /// </summary>
    private void BakeDeformMeshAsset()
    {
        GenerateMesh();
    }

    /// <summary>
    /// Called through ISpawnBehavior. Expects nodeGrid and homePositionsArray to exist. Each node
    /// is placed at its baked local position transformed by the root's current transform, so the
    /// body respawns wherever the root now is, and its velocities are cleared. The idx bound guards
    /// against a grid larger than the baked array.
    /// </summary>
    public void OnSpawn()
    {
        // Return nodes to their baked home positions
        for (int y = 0; y < resolutionY; y++)
        {
            for (int x = 0; x < resolutionX; x++)
            {
                int idx = y * resolutionX + x;
                if (idx < homePositionsArray.Length)
                {
                    var node = nodeGrid[y, x];
                    if (node == null) continue;

                    Vector2 localPos = homePositionsArray[idx];
                    node.position = transform.TransformPoint(localPos);
                    node.linearVelocity = Vector2.zero;
                    node.angularVelocity = 0;
                }
            }
        }

        // Reset mesh
        if (deformMesh != null && _originalMeshVertices != null)
        {
            // This restores the build-time shape immediately; the next LateUpdate overwrites it
            // with the blended node positions anyway.
            deformMesh.vertices = _originalMeshVertices;
            deformMesh.RecalculateBounds();
        }

        // Disable colliders and re-enable them after a delay
        if (colliderDisableDuration > 0 && _nodeColliders != null)
        {
            foreach (var col in _nodeColliders)
                col.enabled = false;

            StartCoroutine(ReenableCollidersAfter(colliderDisableDuration));
        }
    }

    /// <summary>
    /// WaitForSeconds uses scaled time, so a time scale of 0 holds the colliders off. colEnabled is
    /// false during the wait and true afterwards, which turns on the LateUpdate deactivation
    /// checks.
    /// </summary>
    IEnumerator ReenableCollidersAfter(float delay)
    {
        colEnabled = false;
        yield return new WaitForSeconds(delay);
        if (_nodeColliders != null)
        {
            foreach (var col in _nodeColliders)
                col.enabled = true;
        }
        colEnabled = true;
    }

    // Call this after generating nodes to store their positions
    private void BakeHomePositions()
    {
        int nodeCount = resolutionX * resolutionY;
        homePositionsArray = new Vector2[nodeCount];

        for (int y = 0; y < resolutionY; y++)
        {
            for (int x = 0; x < resolutionX; x++)
            {
                int index = y * resolutionX + x;
                string nodeName = string.Format("{0}{1}_{2}", NodePrefix, x, y);
                var nodeTransform = transform.Find(nodeName);

                if (nodeTransform != null)
                {
                    homePositionsArray[index] = nodeTransform.localPosition;
                }
                else
                {
                    homePositionsArray[index] = Vector2.zero;
                }
            }
        }

        Debug.Log($"Baked {homePositionsArray.Length} home positions");
    }
    
    /// <summary>
    /// Gathers active descendants at any depth whose GameObject name starts with NodePrefix; a
    /// collider placed on the root is not included.
    /// </summary>
    private void CaptureNodeColliders()
    {
        _nodeColliders = GetComponentsInChildren<Collider2D>()
            .Where(c => c.gameObject.name.StartsWith(NodePrefix))
            .ToArray();
    }

    #endregion
}
