/*
 * Marks a clickable collider that redirects the player: OverworldCharacter finds it under the
 * pointer and calls GetDestination, which returns the target's position (or this object's) at the
 * caller's Z, optionally snapped to the NavMesh.
 */
using UnityEngine;
using UnityEngine.AI;

[RequireComponent(typeof(Collider2D))]
public class OverworldClickTargetOverride : MonoBehaviour
{
    [Tooltip("Where the character should walk to when this is clicked.")]
    public Transform target;

    [Header("NavMesh")]
    [Tooltip("Snap the destination to the nearest NavMesh position near Target.")]
    public bool snapToNavMesh = true;

    [Tooltip("Sample radius for NavMesh snap.")]
    public float navMeshSampleRadius = 1f;

    public Vector3 GetDestination(Vector3 preserveZFrom)
    {
        Vector3 pos = (target != null) ? target.position : transform.position;

        // keep your current Z (top-down)
        pos.z = preserveZFrom.z;

        // With no NavMesh point within navMeshSampleRadius, the unsnapped point is returned; Z is
        // reapplied because the sampled hit can carry a different Z.
        if (snapToNavMesh && NavMesh.SamplePosition(pos, out NavMeshHit hit, navMeshSampleRadius, NavMesh.AllAreas))
        {
            pos = hit.position;
            pos.z = preserveZFrom.z;
        }

        return pos;
    }
    
    private void Reset()
    {
        // Make sure the collider defaults to a trigger.
        GetComponent<Collider2D>().isTrigger = true;
    }

}
