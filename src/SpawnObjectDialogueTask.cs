/*
 * Creates an object at worldPos from a prefab, from pooled data, or from both. When spawnParent is
 * launcher, it moves the object under the first Launcher found and places it at localPos.
 */
using System.Collections;
using UnityEngine;

public class SpawnObjectDialogueTask : DialogueTask
{
    public GameObject objectToSpawn;
    public PooledObjectData pooledObjectToSpawn;

    public Vector2 worldPos;
    public Vector2 localPos;
    public SpawnParent spawnParent;

    public enum positionType
    {
        world,
        local
    }

    public enum SpawnParent
    {
        none,
        launcher
    }

    public override IEnumerator RunTask(DialogueContext dc)
    {
        GameObject spawnedObject = null;

        if (objectToSpawn != null)
        {
            spawnedObject = Object.Instantiate(objectToSpawn, worldPos, Quaternion.identity);
        }

        // When both sources are set, both objects are created, and only the pooled one is kept for
        // the parenting step.
        if (pooledObjectToSpawn != null)
        {
            spawnedObject = pooledObjectToSpawn.Spawn(worldPos, default(Quaternion));
        }

        if (spawnedObject == null)
            yield break;

        switch (spawnParent)
        {
            case SpawnParent.none:
                break;

            case SpawnParent.launcher:
                var launcher = Object.FindFirstObjectByType<Launcher>();

                if (launcher != null)
                {
                    // SetParent keeps the world position by default, so the next line is what
                    // actually moves the object to localPos. Without a Launcher, the object stays
                    // unparented at worldPos.
                    spawnedObject.transform.SetParent(launcher.transform);

                    spawnedObject.transform.localPosition = localPos;
                }
                break;

            default:
                throw new System.ArgumentOutOfRangeException();
        }
    }
}
