/*
 * Replaces a number of randomly chosen active cabbages with another pooled object. It copies the
 * game state machine's active list, then for each conversion removes a random candidate and plays
 * optional effects at its position. After waiting spawnBufferDelay, it spawns the replacement at
 * the same spot with its 2D colliders switched off, then waits delayBetween. A separate coroutine
 * on the dialogue manager switches the colliders back on, so the conversion loop does not wait for
 * them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ConvertCabbagesTask: DialogueTask
{
    [Header("Conversion Settings")]
    [Tooltip("Number of cabbages to convert (max limited by active count)")]
    public int quantity = 1;

    [Tooltip("Pooled object data to spawn in place of each converted cabbage")]
    public PooledObjectData replacerCabbage;

    [Header("Spawn Timing")]
    [Tooltip("Delay after removing the old cabbage before spawning the new one")]
    public float spawnBufferDelay = 0.05f;

    [Tooltip("Time after spawn before re-enabling colliders on the new cabbage")]
    public float colliderEnableDelay = 0.1f;

    [Tooltip("Optional delay between conversions (seconds)")]
    public float delayBetween = 0f;

    [Header("Effects on Convert")]
    [Tooltip("Pooled VFX to spawn at each conversion point")]
    public PooledObjectData conversionVFX;

    [Tooltip("SFX to play at each conversion point")]
    public SFXInfo conversionSFX;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        var gm = GameSingleton.Instance.gameStateMachine;
        List<Cabbage> activeCabbages = gm.activeCabbages;

        // copy to avoid modifying original list while iterating
        var candidates = new List<Cabbage>(activeCabbages);

        // Example: quantity 5 with 3 active cabbages converts 3, and a quantity of zero or less
        // converts none.
        int toConvert = Mathf.Min(quantity, candidates.Count);

        for (int i = 0; i < toConvert; i++)
        {
            // pick random cabbage
            int index = Random.Range(0, candidates.Count);
            Cabbage c = candidates[index];
            // Removing the pick from the copy means no cabbage is chosen twice.
            candidates.RemoveAt(index);

            Vector3 pos = c.transform.position;

            // VFX & SFX
            if (conversionVFX != null)
                conversionVFX.Spawn(pos, default(Quaternion));

            if (conversionSFX != null)
                conversionSFX.Play(pos);

            // remove the old cabbage
            c.Remove();

            // wait so old cabbage is gone before spawn
            if (spawnBufferDelay > 0f)
                yield return new WaitForSeconds(spawnBufferDelay);

            // spawn new cabbage
            GameObject spawned = null;
            if (replacerCabbage != null)
            {
                spawned = replacerCabbage.Spawn(pos, default(Quaternion));
                if (spawned != null)
                {
                    // disable colliders immediately
                    foreach (var col in spawned.GetComponentsInChildren<Collider2D>(true))
                        col.enabled = false;

                    // re-enable after a short delay
                    Singleton.Instance.dialogueManager.StartCoroutine(ReEnableColliders(spawned, colliderEnableDelay));
                }
            }

            if (delayBetween > 0f)
                yield return new WaitForSeconds(delayBetween);
        }
    }

    private IEnumerator ReEnableColliders(GameObject obj, float delay)
    {
        yield return new WaitForSeconds(delay);
        // A destroyed object compares equal to null in Unity, so the colliders of a destroyed
        // object are left alone.
        if (obj != null)
        {
            foreach (var col in obj.GetComponentsInChildren<Collider2D>(true))
                col.enabled = true;
        }
    }
}
