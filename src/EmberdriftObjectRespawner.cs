using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Place this on any object in the scene before the player
/// to tell it to re-spawn any objects that have an 
/// EmberdriftSpawnable with respawnOnCheckpoint == true
/// </summary>
public class EmberdriftObjectRespawner : MonoBehaviour
{
    [System.Serializable]
    private class TrackedSpawn
    {
        public PooledObjectData pooledObject;
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale;
        public EmberdriftSpawnable currentInstance;
    }

    private readonly List<TrackedSpawn> _trackedSpawns = new List<TrackedSpawn>();

    /// <summary>
    /// The snapshot is taken once in Awake. Passing true includes inactive children, so objects
    /// disabled at load are still tracked.
    /// </summary>
    private void Awake()
    {
        // Find any children on this respawner that should respawn on checkpoint
        var spawnables = GetComponentsInChildren<EmberdriftSpawnable>(true);
        foreach (var s in spawnables)
        {
            if (s == null) continue;
            if (!s.respawnOnCheckpoint) continue;
            // Without a pool entry there is nothing to respawn from, so such spawnables are never
            // tracked.
            if (s.pooledObjectReference == null) continue;

            // The pose is stored relative to the original parent, so respawns follow the parent if
            // it has moved since Awake.
            var t = s.transform;
            _trackedSpawns.Add(new TrackedSpawn
            {
                pooledObject = s.pooledObjectReference,
                parent = t.parent,
                localPosition = t.localPosition,
                localRotation = t.localRotation,
                localScale = t.localScale,
                currentInstance = s
            });
        }
    }

    private void OnEnable()
    {
        // Subscribed only while enabled; a disabled respawner ignores checkpoint respawns.
        PlatformerStateMachine.CheckpointRespawned += OnCheckpointRespawned;
    }

    private void OnDisable()
    {
        PlatformerStateMachine.CheckpointRespawned -= OnCheckpointRespawned;
    }

    private void OnCheckpointRespawned()
    {
        RespawnMissingObjects();
    }

    public void RespawnMissingObjects()
    {
        var missing = new List<TrackedSpawn>();
        foreach (var tracked in _trackedSpawns)
        {
            if (tracked == null) continue;
            if (tracked.pooledObject == null) continue;
            if (tracked.parent == null) continue;

            bool needsRespawn = false;

            // Consider it "missing" if our reference is gone or the GameObject is inactive
            if (tracked.currentInstance == null)
            {
                needsRespawn = true;
            }
            else
            {
                var go = tracked.currentInstance.gameObject;
                // Pooled kills deactivate the object, which is what makes it count as missing
                // here.
                if (go == null || !go.activeInHierarchy)
                {
                    needsRespawn = true;
                }
            }

            if (needsRespawn)
                missing.Add(tracked);
        }

        foreach (var tracked in missing)
        {
            // Compute world position from stored local offset each time we respawn
            Vector3 worldPos = tracked.parent.TransformPoint(tracked.localPosition);
            var obj = tracked.pooledObject.Spawn(worldPos);
            if (obj == null) continue;

            var xform = obj.transform;
            // Passing false keeps local values, so the next lines set the exact stored local pose.
            xform.SetParent(tracked.parent, false); // keep local coords, ignore world position we already set
            xform.localPosition = tracked.localPosition;
            xform.localRotation = tracked.localRotation;
            xform.localScale = tracked.localScale;

            // If the spawned object has no EmberdriftSpawnable this stays null, and the entry is
            // respawned again on every checkpoint.
            tracked.currentInstance = obj.GetComponent<EmberdriftSpawnable>();
        }
    }
}
