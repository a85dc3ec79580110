/*
 * When triggered with a ball, puts the configured physics material on both its rigidbody and
 * collider; a null context or ball does nothing, and the description is empty.
 */
using UnityEngine;

public class BallPhysicsMaterialItemEffect : ItemEffect
{
    public PhysicsMaterial2D newPhyiscsMaterial;

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (tc == null)
            return;

        Ball ball = tc.ball;
        if (ball == null)
            return;

        ball.rb.sharedMaterial = newPhyiscsMaterial;
        ball.col.sharedMaterial = newPhyiscsMaterial;
    }

    public override string GetDescription()
    {
        return "";
    }
}
