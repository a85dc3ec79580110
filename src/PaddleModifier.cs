/*
 * Copies bonkValueAdd onto a Paddle at the spawned object's root, so the zero default still
 * overwrites it.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class PaddleModifier : SpawnedObjectModifier
{
    public double bonkValueAdd = 0f;

    public override void ApplyModifier(GameObject go)
    {
        Paddle paddle = go.GetComponent<Paddle>();
        if (paddle == null) return;
        paddle.ballBonkValueAdd = bonkValueAdd;
    }
}
