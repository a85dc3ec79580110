/*
 * Enables or disables the first SpawnOverTimeDuringBounce under a spawned object and can set its
 * spawn interval range, optionally divided by a tag count.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class SpawnOverTimeDuringBounceModifier : SpawnedObjectModifier
{
    public bool enabled = true;
    public Vector2 secondsPerSpawnRange = Vector2.zero;
    public bool divideByItemsWithTag;
    public SpecialTag tagToDivide;

    public override void ApplyModifier(GameObject go)
    {
        SpawnOverTimeDuringBounce spawnOverTime = go.GetComponentInChildren<SpawnOverTimeDuringBounce>();
        if (spawnOverTime == null) return;
        spawnOverTime.SetEnabled(enabled);
        // An x of 0.001 or less leaves the interval alone; the enable flag is applied regardless.
        if (secondsPerSpawnRange.x > .001f)
        {
            var newSpawnVect = secondsPerSpawnRange;
            if (divideByItemsWithTag && tagToDivide != null)
            {
                float itemMult = Singleton.Instance.itemManager.GetItemTagCount(tagToDivide);
                // Dividing shortens the interval as the tag count rises; e.g. 2 to 4 seconds with
                // a tag count of 2 becomes 1 to 2.
                newSpawnVect = new Vector2(newSpawnVect.x / itemMult, newSpawnVect.y / itemMult);
            }
            spawnOverTime.SetSecondsPerSpawn(newSpawnVect);
        }
    }
}
