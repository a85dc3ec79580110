using UnityEngine;

/// <summary>
/// Simple waypoint component for designating NPC destinations.
/// Place this on empty GameObjects in the overworld scene to create navigation points.
/// </summary>
public class NPCWaypoint : MonoBehaviour
{
    /// <summary>
    /// Lookups by name expect this value to be unique within the scene.
    /// </summary>
    [Tooltip("Unique name used by dialogue tasks and scripts to reference this waypoint.")]
    public string waypointName;

    [Tooltip("Radius used when drawing gizmos in the Scene view.")]
    public float gizmoRadius = 0.25f;

    /// <summary>
    /// This draws in the Scene view even when the object is not selected, so waypoints stay
    /// visible.
    /// </summary>
    void OnDrawGizmos()
    {
        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position, gizmoRadius);
    }
}
