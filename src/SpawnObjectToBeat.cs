using UnityEngine;

/// <summary>
/// Spawns a pooled object (PooledObjectData) whenever a beat hits.
/// 
/// Attach to any GameObject in the scene.
/// Assign a PooledObjectData reference in the inspector.
/// </summary>
public class SpawnObjectToBeat : BPMObject
{
    [Header("Spawn Settings")]
    [Tooltip("What to spawn from the object pool.")]
    public PooledObjectData pooledObject;

    [Tooltip("Where to spawn. If null, uses this transform.")]
    public Transform spawnPoint;

    [Tooltip("If true, spawned object will be parented to this component's transform.")]
    public bool parentSpawnedToThis = false;

    /// <summary>
    /// Returns quietly when nothing is assigned or the pool returns null.
    /// </summary>
    protected override void OnBeat()
    {
        if (pooledObject == null)
        {
            return;
        }

        // The fallback is stored in the field, so later beats reuse this transform.
        if (spawnPoint == null)
            spawnPoint = transform;

        // Spawn via the pooled system
        var spawned = pooledObject.Spawn(spawnPoint.position, default(Quaternion));

        if (spawned == null)
        {
            return;
        }

        if (parentSpawnedToThis && spawned != null)
        {
            // worldPositionStays keeps the spawn position when reparenting.
            spawned.transform.SetParent(transform, true);
        }
    }
}
