/*
 * Assigns one PhysicsMaterial2D to every Rigidbody2D and Collider2D on a spawned object and its
 * active children.
 */
using UnityEngine;

public class PhysMatModifier : SpawnedObjectModifier
{
    public PhysicsMaterial2D newMat;

    public override void ApplyModifier(GameObject go)
    {
        Rigidbody2D[] rigArray = go.GetComponentsInChildren<Rigidbody2D>();
        foreach(var rig in rigArray)
        {
            rig.sharedMaterial = newMat;
        }

        // Colliders get the material too, because a collider's own shared material takes
        // precedence over its rigidbody's.
        Collider2D[] cols = go.GetComponentsInChildren<Collider2D>();
        foreach(Collider2D col in cols)
        {
            col.sharedMaterial = newMat;
        }
    }
}
