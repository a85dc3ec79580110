/*
 * Spawns one instance of the assigned pooled object at this transform's position, then sets its
 * local scale.
 */
using UnityEngine;

public class SpawnPooledObject : MonoBehaviour
{
    public PooledObjectData objectToSpawn;
    public Vector2 scale = Vector2.one;

    public void Spawn()
    {
        GameObject spawnedObject = objectToSpawn.Spawn(transform.position, default(Quaternion));
        if (spawnedObject == null)
        {
            return;
        }
        spawnedObject.transform.localScale = scale;
    }
}
