/*
 * Spawns pooled objects at random points inside the xRange and yRange box and parents them under
 * the game state machine's parent. When the board finishes populating, every stack is spent at
 * once and each stack adds quantityToSpawn objects. Instant application instead spawns exactly
 * stacksToApply objects, without multiplying by quantityToSpawn.
 */
using UnityEngine;

public class SpawnPooledObjectTempModifier : TemporaryModifier
{
    public PooledObjectData objectToSpawn;
    public int quantityToSpawn = 1;
    public Vector2 xRange = new Vector2(-3.5f, 3.5f);
    public Vector2 yRange = new Vector2(1f, -4.5f);

    public override bool OnBoardFinishedPopulating(GameStateMachine gsm)
    {
        int totalQuantity = 0;
        // Each call spends one stack and adds quantityToSpawn. The call that returns true ends the
        // loop, and the next line counts that final stack.
        while(manager.ConsumeOneStackAndMaybeRemove(this) == false)
        {
            totalQuantity += quantityToSpawn;
        }
        totalQuantity += quantityToSpawn;
        SpawnObject(gsm, totalQuantity);
        return true;
    }

    public override bool TryApplyInstant(GameStateMachine gsm, int stacksToApply)
    {
        if (gsm == null || stacksToApply <= 0)
        {
            return false;
        }

        // Reuse the same spawn logic for instant application
        SpawnObject(gsm, stacksToApply);
        return true;
    }

    private void SpawnObject(GameStateMachine gsm, int totalQuantity)
    {
        if (totalQuantity > 0 && gsm != null)
        {
            for(int i = 0; i < totalQuantity; i++)
            {
                Vector2 spawnLocation = new Vector2(UnityEngine.Random.Range(xRange.x, xRange.y), UnityEngine.Random.Range(yRange.x, yRange.y));
                var spawned = objectToSpawn.Spawn(spawnLocation, default(Quaternion));
                // Objects are placed beside the state machine in the hierarchy rather than under
                // it.
                spawned.transform.parent = gsm.transform.parent;
            }
        }
    }
}
