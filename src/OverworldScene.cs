/*
 * Defines one overworld area's 2D rectangular bounds and the settings that come with it. OnLoaded
 * pushes biome, music, camera framing and the player's inside/outside material to the shared
 * managers. ClampPoint keeps a point inside the padded bounds, and OnDrawGizmos outlines the area.
 * ExecuteAlways makes its callbacks run in edit mode too.
 */
using FMODUnity;
using UnityEngine;

[ExecuteAlways]
public class OverworldScene : MonoBehaviour
{
    [Header("World-space bounds (2D)")]
    public Vector2 min = new Vector2(-10f, -5f);
    public Vector2 max = new Vector2(10f, 5f);

    [Header("Gizmos")]
    public Color gizmoFill = new Color(0f, 1f, 0f, 0.08f);
    public Color gizmoLine = new Color(0f, 1f, 0f, 0.8f);
    public bool drawAlways = true;

    [Header("Audio")]
    public EventReference music;

    [Header("Biome")]
    [Tooltip("Optional biome override for this overworld scene. If left null, the default overworld biome from OverworldManager is used.")]
    public Biome biome;

    [Header("Camera")]
    [Tooltip("Offset to apply to the overworld camera when this scene is active.")]
    public Vector2 cameraOffset = Vector2.zero;

    [Tooltip("Orthographic size to use for the overworld camera when this scene is active. If <= 0, the current camera size is left unchanged.")]
    public float cameraOrthographicSize = 5f;

    [Header("Environment")]
    [Tooltip("Whether this overworld scene is considered outside or inside. Used to switch the OverworldCharacter's material.")]
    public EnvironmentMode environmentMode = EnvironmentMode.Outside;

    public enum EnvironmentMode
    {
        Outside,
        Inside
    }

    /// <summary>
    /// Built from the min and max corners. With the defaults, it is a 20 by 10 rectangle centred on
    /// the origin.
    /// </summary>
    public Rect WorldRect => Rect.MinMaxRect(min.x, min.y, max.x, max.y);

    /// <summary>
    /// Shrinks the bounds by padding on every side and leaves z untouched. Example: with the
    /// default bounds and padding (1, 1), x is clamped to [-9, 9], so (12, 0, z) becomes (9, 0, z).
    /// </summary>
    public Vector3 ClampPoint(Vector3 p, Vector2 padding)
    {
        float cx = Mathf.Clamp(p.x, min.x + padding.x, max.x - padding.x);
        float cy = Mathf.Clamp(p.y, min.y + padding.y, max.y - padding.y);
        return new Vector3(cx, cy, p.z);
    }

    void OnDrawGizmos()
    {
        var r = WorldRect;
        Vector3 a = new Vector3(r.xMin, r.yMin, 0f);
        Vector3 b = new Vector3(r.xMax, r.yMin, 0f);
        Vector3 c = new Vector3(r.xMax, r.yMax, 0f);
        Vector3 d = new Vector3(r.xMin, r.yMax, 0f);

        Gizmos.color = gizmoFill;
        Gizmos.DrawLineStrip(new[] { a, b, c, d, a }, true);

        Gizmos.color = gizmoLine;
        Gizmos.DrawLine(a, b);
        Gizmos.DrawLine(b, c);
        Gizmos.DrawLine(c, d);
        Gizmos.DrawLine(d, a);

        // Adds a cross at the centre with arms one unit long.
        Vector3 center = (a + c) * 0.5f;
        Gizmos.DrawLine(center + Vector3.left, center + Vector3.right);
        Gizmos.DrawLine(center + Vector3.down, center + Vector3.up);
    }

    /// <summary>
    /// Applies this scene's biome, music, camera and environment settings.
    /// </summary>
    public void OnLoaded()
    {
        // The biome changes only when this scene sets one.
        var singleton = Singleton.Instance;

        if (singleton != null && singleton.runManager != null && biome != null)
        {
            singleton.runManager.ChangeBiome(biome);
        }

        if(!music.IsNull)
            singleton.musicManager.ChangeMusic(music, true);

        // Camera config on overworld scene load.
        var overworldManager = singleton != null ? singleton.overworldManager : null;
        if (overworldManager != null && overworldManager.overworldCameraController != null)
        {
            // The controller gets both offset and size, and the size is passed on even when it is
            // 0 or less.
            overworldManager.overworldCameraController.SetSceneCameraSettings(cameraOffset, cameraOrthographicSize);
        }
        else if (cameraOrthographicSize > 0f && singleton != null && singleton.cameraManager != null)
        {
            var cam = singleton.cameraManager.mainCamera;
            if (cam != null && cam.orthographic)
                cam.orthographicSize = cameraOrthographicSize;
        }

        // Apply environment material based on scene environment mode.
        if (overworldManager != null && overworldManager.player != null)
        {
            // The player's material switches on environmentMode: true for Inside, false for
            // Outside.
            bool inside = environmentMode == EnvironmentMode.Inside;
            overworldManager.player.ApplyEnvironmentMaterial(inside);
        }
    }
}
