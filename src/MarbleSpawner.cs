using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Spawns one pooled marble per chatter at random points in a box or circle, padding with filler
/// racers.
/// </summary>
public class MarbleSpawner : MonoBehaviour
{
    public enum SpawnShape { Box, Circle }

    [Header("Spawn")]
    public Transform spawnOrigin;
    public SpawnShape spawnShape = SpawnShape.Box;
    public Vector2 boxSize = new Vector2(2f, 1f);       // width x height (world units)
    public float circleRadius = 1f;

    [Header("Gizmos")]
    public bool drawGizmos = true;
    public Color gizmoWireColor = new Color(0.2f, 0.9f, 1f, 1f);
    public Color gizmoFillColor = new Color(0.2f, 0.9f, 1f, 0.08f);
    public int circleSegments = 32;

    private List<Marble> spawnedMarbles = new List<Marble>();

    /// <summary>
    /// Spawns marbles for the given chatters using the selected spawn shape.
    /// Returns as a coroutine so callers can yield while spawning.
    /// </summary>
    public IEnumerator SpawnMarbles(List<ChatterInfo> chatterInfos)
    {
        MarbleRaceGlobal marbleRaceGlobal = MarbleSingleton.Instance.marbleRaceGlobal;

        spawnedMarbles.Clear();

        int minMarbles = Singleton.Instance.twitchModeManager.minNumberMarbles;

        // Fillers are added to the caller's list itself, so the caller's list grows too.
        if (chatterInfos.Count < minMarbles)
        {
            int deficit = minMarbles - chatterInfos.Count;

            for (int i = 0; i < deficit; i++)
            {
                ChatterInfo fillerChatter = new ChatterInfo()
                {
                    username = MarbleSingleton.Instance.marbleRaceGlobal.GetRandomFillerName(),
                    skin = Singleton.Instance.chatterManager.PickRandomSkin(),
                    realChatter = false
                };

                chatterInfos.Add(fillerChatter);
            }

        }

        MarbleRaceGlobal mrg = MarbleSingleton.Instance?.marbleRaceGlobal;
        if (mrg == null || mrg.marblePooledObject == null)
        {
            yield break;
        }

        if (chatterInfos == null || chatterInfos.Count == 0)
        {
            yield break;
        }

        // Determine spawn interval: prefer MarbleRaceGlobal, then global, then default.
        float marbleInterval =
            (marbleRaceGlobal.spawnDelayBetweenMarbles > 0f) ? marbleRaceGlobal.spawnDelayBetweenMarbles :
            (mrg.spawnDelayBetweenMarbles > 0f) ? mrg.spawnDelayBetweenMarbles :
            0.03f;

        float delay = marbleInterval;

        for (int i = 0; i < chatterInfos.Count; i++)
        {
            var chatterInfo = chatterInfos[i];

            Vector2 spawnPos = SampleSpawnPosition();
            GameObject go = mrg.marblePooledObject.Spawn(spawnPos, Quaternion.identity);
            if (mrg.marblesParent) go.transform.SetParent(mrg.marblesParent, true);

            Marble marble = go.GetComponent<Marble>();
            if (marble != null)
            {
                marble.SetToChatter(chatterInfo);
                // The colour comes from the spawn order, so the i-th chatter gets colour index i.
                marble.AssignColor(i);
            }

            // Only pooled objects that carry a Marble are tracked; the list is reset on each call.
            if (marble != null)
                spawnedMarbles.Add(marble);

            if (delay > 0f)
                yield return new WaitForSeconds(delay);
            else
                yield return null;
        }
    }

    private Vector2 SampleSpawnPosition()
    {
        Transform t = spawnOrigin ? spawnOrigin : this.transform;

        switch (spawnShape)
        {
            case SpawnShape.Box:
                {
                    Vector2 half = boxSize * 0.5f;
                    // Random uniform point inside rectangle in local space
                    Vector2 local = new Vector2(
                        UnityEngine.Random.Range(-half.x, half.x),
                        UnityEngine.Random.Range(-half.y, half.y)
                    );
                    // transform.TransformPoint expects Vector3 in LOCAL space
                    return t.TransformPoint(local);
                }

            case SpawnShape.Circle:
            default:
                {
                    // Uniform point inside a disk
                    Vector2 local = UnityEngine.Random.insideUnitCircle * Mathf.Max(0f, circleRadius);
                    return t.TransformPoint(local);
                }
        }
    }

    /// <summary>
    /// Gets a reference to all spawned marbles.
    /// </summary>
    public List<Marble> GetSpawnedMarbles()
    {
        return spawnedMarbles;
    }

    // Editor-only visual aids; ignored in builds.
    private void OnDrawGizmos()
    {
        if (!drawGizmos) return;

        Transform t = spawnOrigin ? spawnOrigin : this.transform;

        // Preserve and restore user's Gizmos state
        Matrix4x4 prevMatrix = Gizmos.matrix;
        Color prevColor = Gizmos.color;

        // Draw in the spawn origin's local space
        Gizmos.matrix = Matrix4x4.TRS(t.position, t.rotation, Vector3.one);

        // Fill
        Gizmos.color = gizmoFillColor;
        if (spawnShape == SpawnShape.Box)
        {
            Vector3 size = new Vector3(boxSize.x, boxSize.y, 0.001f);
            Gizmos.DrawCube(Vector3.zero, size);
        }
        else
        {
            // Sphere volume fill for the circle area
            Gizmos.DrawSphere(Vector3.zero, Mathf.Max(0f, circleRadius));
        }

        // Wire
        Gizmos.color = gizmoWireColor;
        if (spawnShape == SpawnShape.Box)
        {
            Gizmos.DrawWireCube(Vector3.zero, new Vector3(boxSize.x, boxSize.y, 0.001f));
        }
        else
        {
            Gizmos.DrawWireSphere(Vector3.zero, Mathf.Max(0f, circleRadius));
        }

        // Restore
        Gizmos.matrix = prevMatrix;
        Gizmos.color = prevColor;
    }
}
