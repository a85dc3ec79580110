/*
 * Replaces the speed ranges on the first MoveConstant under a spawned object and has it pick a
 * speed again.
 */
using UnityEngine;

public class MoveConstantModifier : SpawnedObjectModifier
{
    public Vector2 xSpeedRange = new Vector2(-1f, 1f);
    public Vector2 ySpeedRange = new Vector2(-1f, 1f);

    public override void ApplyModifier(GameObject go)
    {
        MoveConstant moveConstant = go.GetComponentInChildren<MoveConstant>();
        if (moveConstant == null) return;
        moveConstant.xSpeedRange = xSpeedRange;
        moveConstant.ySpeedRange = ySpeedRange;
        // Called after both ranges are assigned, so it sees the new values.
        moveConstant.SetSpeed();
    }
}
