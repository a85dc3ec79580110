/*
 * Optionally sets a spawned object's rotation about z and its local scale.
 */
using UnityEngine;

public class TransformModifier : SpawnedObjectModifier
{
    public bool modifyRotation;
    public float zRotation;
    public bool modifyScale;
    public Vector2 scaleMod = Vector2.one;

    public override void ApplyModifier(GameObject go)
    {
        if (modifyRotation)
        {
            // This sets the absolute world rotation rather than adding to the current one.
            go.transform.rotation = Helpers.AngleDegToRotation(zRotation);
        }

        if(modifyScale)
        {
            go.transform.localScale = scaleMod;
        }
    }
}
