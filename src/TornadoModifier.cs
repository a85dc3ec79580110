/*
 * Overrides the pull, lift and move speed on the first Tornado under a spawned object.
 */
using UnityEngine;

public class TornadoModifier : SpawnedObjectModifier
{
    public float horizontalPull = -1f;
    public float upwardLift = -1f;
    public float moveSpeed = -1f;

    public override void ApplyModifier(GameObject go)
    {
        Tornado tornado = go.GetComponentInChildren<Tornado>();
        if (tornado == null) return;
        // Each value applies only when positive, so the -1 defaults keep the tornado's own
        // settings, and a zero cannot be set.
        if (horizontalPull > 0)
        {
            tornado.horizontalPull = horizontalPull;
        }

        if (upwardLift > 0)
        {
            tornado.upwardLift = upwardLift;
        }

        if(moveSpeed > 0)
        {
            tornado.moveSpeed = moveSpeed;
        }
    }
}
