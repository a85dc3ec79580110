// OverworldSpawnPoint.cs
// Put this on a GameObject anywhere in an Overworld scene.
// Give each spawn a unique ID.

using UnityEngine;

public class OverworldSpawnPoint : MonoBehaviour
{
    private void OnDrawGizmos()
    {
        // Draws a 0.5 unit marker so the spawn is visible in the editor.
        Gizmos.DrawWireSphere(transform.position, 0.5f);
    }
    [Tooltip("Unique ID for this spawn within the scene (e.g., WestGate, ShopDoor).")]
    public string spawnId = "Default";

    [Tooltip("Optional facing/dir metadata if your walker uses it.")]
    public Vector2 facingHint = Vector2.right;
}
