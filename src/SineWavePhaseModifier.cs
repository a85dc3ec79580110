/*
 * Gives successive spawned objects staggered SineWaveMover phase offsets. A running phase is reset
 * from the starting values in InitializeModifier and advanced after each object.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class SineWavePhaseModifier : SpawnedObjectModifier
{
    public float phaseXPerObject = 0.1f;
    public float phaseYPerObject = 0.1f;
    public float startingXPhase = 0f;
    public float startingYPhase = 0f;
    private float currentXPhase = 0f;
    private float currentYPhase = 0f;

    public override void InitializeModifier(Item oItem, ItemEffect oItemEffect)
    {
        base.InitializeModifier(oItem, oItemEffect);
        currentXPhase = startingXPhase;
        currentYPhase = startingYPhase;
    }

    public override void ApplyModifier(GameObject go)
    {
        SineWaveMover sineMover = go.GetComponent<SineWaveMover>();
        if (sineMover == null) return;
        sineMover.phaseOffsetX = currentXPhase;
        sineMover.phaseOffsetY = currentYPhase;

        // The phase advances only when a mover was found; e.g. a start of 0 and a step of 0.1 give
        // offsets 0, 0.1 and 0.2 for three objects.
        currentXPhase += phaseXPerObject;
        currentYPhase += phaseYPerObject;
    }
}
