/*
 * Copies the tag-collision settings onto the first IncreaseAngularVelocityWithBallBounce under a
 * spawned object.
 */
using UnityEngine;

public class IncreaseAngularVelocityModifier : SpawnedObjectModifier
{
    public bool increaseVelocityWithTagCollide;
    public SpecialTag tagToCollide;

    public override void ApplyModifier(GameObject go)
    {
        IncreaseAngularVelocityWithBallBounce increaseAngVel = go.GetComponentInChildren<IncreaseAngularVelocityWithBallBounce>();
        if (increaseAngVel == null) return;

        // Both fields are written unconditionally, so a false flag turns the behaviour off on that
        // component.
        increaseAngVel.increaseOnCollisionWithTag = increaseVelocityWithTagCollide;
        increaseAngVel.tagToCollide = tagToCollide;
    }
}
