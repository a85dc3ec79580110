/*
 * Sets how many bounces happen before a rigidbody turns kinematic, on the
 * MakeRBKinematicOnLayerCollide at a spawned object's root.
 */
using UnityEngine;

public class MakeRBKinematicModifier : SpawnedObjectModifier
{
    public int numberBouncesBeforeKinematic = -1;

    public override void ApplyModifier(GameObject go)
    {
        // Only the root object is searched, not its children.
        MakeRBKinematicOnLayerCollide makeRBKin = go.GetComponent<MakeRBKinematicOnLayerCollide>();
        if (makeRBKin == null) return;

        // Zero is accepted; negatives skip.
        if (numberBouncesBeforeKinematic >= 0)
        {
            makeRBKin.SetNumberBouncesBeforeKinematic(numberBouncesBeforeKinematic);
        }
    }
}
