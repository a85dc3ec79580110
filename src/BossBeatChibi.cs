using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a boss's chibi/top-down sprite inside a rect and (optionally) spawns two spiral objects
/// at the normalized eyeSpiralLeft / eyeSpiralRight positions.
/// Attach this to your BossPatternInfo UI panel, and assign:
/// - bossImage: UI Image showing the chibi sprite
/// - bossSpriteRenderer: optional world-space SpriteRenderer
/// - eyeSpiralParent: RectTransform (UI) or Transform (world) to spawn spirals under
/// - spiralPrefab: prefab to spawn for each spiral (e.g., a sprite/spiral effect)
/// </summary>
public class BossBeatChibi : MonoBehaviour
{
    [Header("Visuals")]
    [Tooltip("Image that shows the boss's chibi/top-down sprite (for UI chibis).")]
    public Image bossImage;

    [Tooltip("SpriteRenderer that shows the boss's chibi/top-down sprite (for world chibis).")]
    public SpriteRenderer bossSpriteRenderer;

    [Header("Spirals")]
    [Tooltip("Parent transform that defines the area of the chibi.\nCan be a RectTransform (UI) or a normal Transform (world-space sprite).")]
    public Transform eyeSpiralParent;

    [Tooltip("Prefab for a single spiral (e.g., an Image or Sprite with an animation).")]
    public GameObject spiralPrefab;

    [Tooltip("Spawn a spiral for the left eye.")]
    public bool spawnLeftEye = true;

    [Tooltip("Spawn a spiral for the right eye.")]
    public bool spawnRightEye = true;

    [Header("Position Tuning")]
    [Tooltip("Scales the eye positions relative to the parent rect/bounds.\n1,1 = use full size; values <1 pull spirals toward center; >1 push outward.")]
    public Vector2 eyePositionScale = Vector2.one;

    [Header("Spiral Animation")]
    [Tooltip("Base rotation speed for spirals, in degrees per second.\nLeft and right eyes spin in opposite directions.")]
    public float spiralRotationSpeed = 180f;

    [Tooltip("Uniform scale applied to spawned spirals.\n1 = prefab scale, <1 = smaller, >1 = larger.")]
    public float spiralScale = 1f;

    [Header("Debug / Test")]
    [Tooltip("Optional boss used for preview in the Scene view when not playing.")]
    public Boss testBoss;

    [Tooltip("Draw gizmos in the Scene view showing where the eye spirals will be placed.")]
    public bool previewInEditor = true;

    [Tooltip("Radius of the gizmo spheres drawn at the eye positions.")]
    public float gizmoRadius = 10f;

    readonly List<GameObject> _spawnedSpirals = new List<GameObject>();
    /// <summary>
    /// Parallel to _spawnedSpirals: entry i is the spin sign of spiral i. Both lists are always
    /// added to and cleared together.
    /// </summary>
    readonly List<float> _spiralDirections = new List<float>(); // +1 or -1 per spiral

    Boss _currentBoss;

    /// <summary>
    /// Called by BossPatternInfo (or other systems) to configure this chibi
    /// for a specific boss.
    /// </summary>
    public void SetBoss(Boss boss)
    {
        if (boss == null)
        {
            Debug.LogWarning("[BossBeatChibi] SetBoss called with null boss.");
            return;
        }

        // Returns before _currentBoss is stored, so a boss without a character keeps the previous
        // sprite and spirals on screen.
        if (boss.bossCharacter == null)
        {
            Debug.LogWarning("[BossBeatChibi] Boss has no DialogueCharacter assigned.");
            return;
        }

        _currentBoss = boss;
        DialogueCharacter chr = boss.bossCharacter;

        // Try to auto-wire images if not manually assigned.
        if (bossImage == null)
            bossImage = GetComponentInChildren<Image>();

        if (bossSpriteRenderer == null)
            bossSpriteRenderer = GetComponentInChildren<SpriteRenderer>();

        // Auto-wiring runs only while a field is null. GetComponentInChildren also checks this
        // object, and the first match found stays assigned for later calls.
        Sprite chibiSprite = chr.GetChibiSprite();

        if (bossImage != null)
        {
            bossImage.sprite = chibiSprite;
            // A UI Image with no sprite draws a plain rectangle, so it is hidden instead.
            bossImage.enabled = chibiSprite != null;
        }

        if (bossSpriteRenderer != null)
        {
            bossSpriteRenderer.sprite = chibiSprite;
            bossSpriteRenderer.enabled = chibiSprite != null;
        }

        // Reset spirals
        ClearSpirals();

        // Old spirals are cleared before this check, so a missing prefab or parent still leaves no
        // spirals behind.
        if (spiralPrefab == null || eyeSpiralParent == null)
            return;

        Vector2 leftNorm = chr.eyeSpiralLeft;
        Vector2 rightNorm = chr.eyeSpiralRight;

        if (spawnLeftEye)
            SpawnSpiralAtNormalized(leftNorm, 1f);

        if (spawnRightEye)
            SpawnSpiralAtNormalized(rightNorm, -1f);

    }

    /// <summary>
    /// Destroys every child of eyeSpiralParent, not only tracked spirals. Anything else placed
    /// under that parent is removed on each SetBoss.
    /// </summary>
    void ClearSpirals()
    {
        // Destroy previously spawned spirals
        for (int i = 0; i < _spawnedSpirals.Count; i++)
        {
            if (_spawnedSpirals[i] != null)
                Destroy(_spawnedSpirals[i]);
        }
        _spawnedSpirals.Clear();
        _spiralDirections.Clear();

        // Also remove any leftover children on the parent that were not spawned by us.
        if (eyeSpiralParent != null)
        {
            for (int i = eyeSpiralParent.childCount - 1; i >= 0; i--)
            {
                Transform child = eyeSpiralParent.GetChild(i);
                if (child != null)
                    Destroy(child.gameObject);
            }
        }
    }

    /// <summary>
    /// rotationDirection is stored per spiral for Update: +1 for the left eye, -1 for the right, so
    /// the two eyes spin in opposite directions.
    /// </summary>
    void SpawnSpiralAtNormalized(Vector2 normalized, float rotationDirection)
    {
        if (spiralPrefab == null || eyeSpiralParent == null)
            return;

        // Clamp normalized into [0,1] space just in case.
        normalized.x = Mathf.Clamp01(normalized.x);
        normalized.y = Mathf.Clamp01(normalized.y);

        // Instantiate spiral as child of the parent (RectTransform or Transform)
        GameObject go = Instantiate(spiralPrefab, eyeSpiralParent);

        // The parent's type picks the mapping. A RectTransform uses its rect size, and any other
        // Transform uses the boss sprite's bounds.
        RectTransform parentRect = eyeSpiralParent as RectTransform;

        // Multiplies the prefab's own scale on all three axes. A prefab at (2,2,1) with
        // spiralScale 0.5 becomes (1,1,0.5).
        if (!Mathf.Approximately(spiralScale, 1f))
            go.transform.localScale *= spiralScale;

        if (parentRect != null)
        {
            // For UI: convert normalized position into local position in the rect (with optional scaling)
            Rect r = parentRect.rect;
            // Offsets are measured from the parent's pivot, so 0.5,0.5 lands at the rect centre
            // only when the pivot is centred. In a 200x100 rect with scale 1,1, normalized
            // (0.25,0.75) gives (-50,25).
            float localX = (normalized.x - 0.5f) * r.width * eyePositionScale.x;
            float localY = (normalized.y - 0.5f) * r.height * eyePositionScale.y;

            Vector3 localPos = new Vector3(localX, localY, 0f);
            go.transform.localPosition = localPos;
        }
        else if (bossSpriteRenderer != null && bossSpriteRenderer.sprite != null)
        {
            // For world-space: treat normalized position as UV within sprite bounds,
            // scaled outward/inward from sprite center by eyePositionScale.
            Bounds b = bossSpriteRenderer.sprite.bounds;

            // With bounds min (-1,-2), max (1,2), normalized (0.25,0.75) maps to (-0.5,1). With
            // eyePositionScale (2,1) around a (0,0) centre, that becomes (-1,1).
            float rawLocalX = Mathf.Lerp(b.min.x, b.max.x, normalized.x);
            float rawLocalY = Mathf.Lerp(b.min.y, b.max.y, normalized.y);

            float spriteCenterX = b.center.x;
            float spriteCenterY = b.center.y;

            float localX = spriteCenterX + (rawLocalX - spriteCenterX) * eyePositionScale.x;
            float localY = spriteCenterY + (rawLocalY - spriteCenterY) * eyePositionScale.y;

            Vector3 localPos = new Vector3(localX, localY, 0f);

            // The point is in the sprite renderer's local space. Going through world space lets
            // eyeSpiralParent be a different transform from the renderer.
            Vector3 worldPos = bossSpriteRenderer.transform.TransformPoint(localPos);

            if (go.transform.parent != null)
                go.transform.localPosition = go.transform.parent.InverseTransformPoint(worldPos);
            else
                go.transform.position = worldPos;
        }
        else
        {
            // Fallback: center of the parent
            go.transform.localPosition = Vector3.zero;
        }

        _spawnedSpirals.Add(go);
        _spiralDirections.Add(rotationDirection);
    }

    /// <summary>
    /// Rotates about local Z by speed * direction * deltaTime. At 180 and a 0.016 s frame, that is
    /// 2.88 degrees per frame.
    /// </summary>
    void Update()
    {
        // Optional: simple generic spiral rotation within this chibi.
        if (Mathf.Approximately(spiralRotationSpeed, 0f))
            return;

        if (_spawnedSpirals.Count == 0)
            return;

        float dt = Time.deltaTime;

        for (int i = 0; i < _spawnedSpirals.Count; i++)
        {
            GameObject spiral = _spawnedSpirals[i];
            if (spiral == null)
                continue;

            // Falls back to +1 if the direction list is ever shorter than the spiral list.
            float dir = (i < _spiralDirections.Count) ? _spiralDirections[i] : 1f;
            // Rotate in 2D (around Z)
            spiral.transform.Rotate(0f, 0f, spiralRotationSpeed * dir * dt, Space.Self);
        }
    }

    /// <summary>
    /// Show spiral positions in the Scene view so you can tune them visually.
    /// </summary>
    void OnDrawGizmos()
    {
        if (!previewInEditor)
            return;

        if (eyeSpiralParent == null)
            return;

        // Edit mode previews testBoss. Play mode shows only the boss last accepted by SetBoss.
        Boss boss = Application.isPlaying ? _currentBoss : testBoss;
        if (boss == null || boss.bossCharacter == null)
            return;

        DialogueCharacter chr = boss.bossCharacter;

        // Draw left eye
        if (spawnLeftEye)
            DrawEyeGizmo(chr.eyeSpiralLeft, Color.red);

        // Draw right eye
        if (spawnRightEye)
            DrawEyeGizmo(chr.eyeSpiralRight, Color.green);
    }

    /// <summary>
    /// Repeats the placement math of SpawnSpiralAtNormalized, so the gizmos match spawned spirals
    /// only while both are kept in step.
    /// </summary>
    void DrawEyeGizmo(Vector2 normalized, Color color)
    {
        normalized.x = Mathf.Clamp01(normalized.x);
        normalized.y = Mathf.Clamp01(normalized.y);

        Vector3 worldPos;

        RectTransform parentRect = eyeSpiralParent as RectTransform;
        if (parentRect != null)
        {
            Rect r = parentRect.rect;
            float localX = (normalized.x - 0.5f) * r.width * eyePositionScale.x;
            float localY = (normalized.y - 0.5f) * r.height * eyePositionScale.y;
            Vector3 localPos = new Vector3(localX, localY, 0f);
            worldPos = parentRect.TransformPoint(localPos);
        }
        else if (bossSpriteRenderer != null && bossSpriteRenderer.sprite != null)
        {
            Bounds b = bossSpriteRenderer.sprite.bounds;
            float rawLocalX = Mathf.Lerp(b.min.x, b.max.x, normalized.x);
            float rawLocalY = Mathf.Lerp(b.min.y, b.max.y, normalized.y);

            float spriteCenterX = b.center.x;
            float spriteCenterY = b.center.y;

            float localX = spriteCenterX + (rawLocalX - spriteCenterX) * eyePositionScale.x;
            float localY = spriteCenterY + (rawLocalY - spriteCenterY) * eyePositionScale.y;

            Vector3 localPos = new Vector3(localX, localY, 0f);
            worldPos = bossSpriteRenderer.transform.TransformPoint(localPos);
        }
        else
        {
            // Fallback: just gizmo at the parent position
            worldPos = eyeSpiralParent.position;
        }

        // A black sphere 1.25 times larger is drawn first as an outline around the coloured one:
        // 12.5 around 10 at the default radius.
        Gizmos.color = Color.black;
        Gizmos.DrawSphere(worldPos, gizmoRadius * 1.25f);

        Gizmos.color = color;
        Gizmos.DrawSphere(worldPos, gizmoRadius);
    }
}
