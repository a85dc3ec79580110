/*
 * Sets the enabled state of every Collider2D on a spawned object and its active children.
 */
using UnityEngine;

public class EnableColliderModifier : SpawnedObjectModifier
{
    public bool enable = true;

    public override void ApplyModifier(GameObject go)
    {
        Collider2D[] colliders = go.GetComponentsInChildren<Collider2D>();
        foreach (var col in colliders)
        {
            col.enabled = enable;
        }
    }
}
