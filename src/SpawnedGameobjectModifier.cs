/*
 * Overrides the lifetime of a SpawnedGameObject on the spawned object's root, not its children.
 */
using UnityEngine;

public class SpawnedGameobjectModifier : SpawnedObjectModifier
{
    public float lifeTimeOverride = -1f;

    public override void ApplyModifier(GameObject go)
    {
        SpawnedGameObject spawnedObject = go.GetComponent<SpawnedGameObject>();
        if (spawnedObject == null) return;
        // Only positive lifetimes apply.
        if (lifeTimeOverride > 0f)
        {
            spawnedObject.SetNewLifetime(lifeTimeOverride);
        }
    }
}
