/*
 * Spawns a pooled overworld NPC at a named waypoint, or at the player's position, shifted by
 * offset. If the NPC has the OverworldNPC component, it can be set up from a dialogue character,
 * is stored as npcA on the dialogue context, and the player can be sent to the same point.
 * Failures at each step log a warning and end the task: no pool data, no overworld manager, an
 * unresolved position, a null spawn, or a missing component. TryGetSpawnPosition resolves the base
 * point from destination and waypointName. The task finishes in the same frame it starts, since it
 * never waits.
 */
using System.Collections;
using UnityEngine;

public class SpawnOverworldNPCTask : DialogueTask
{
    [Header("NPC")]
    [Tooltip("PooledObjectData for the OverworldNPC to spawn (preferred; uses pooling).")]
    public PooledObjectData pooledObjectReference;

    [Tooltip("DialogueCharacter to assign to the spawned NPC (optional).")]
    public DialogueCharacter dialogueCharacter;

    [Header("Spawn Location")]
    [Tooltip("Where to spawn the NPC.")]
    public DestinationType destination;

    [Tooltip("Name of the NPCWaypoint in the current overworld scene.")]
    public string waypointName;

    public Vector2 offset = Vector2.zero;

    [Header("Options")]
    [Tooltip("If true, move the player character to the same location as the spawned NPC.")]
    public bool takePlayerCharacterWith;

    public enum DestinationType
    {
        NPCWaypoint,
        PlayerCharacter
    }

    public override IEnumerator RunTask(DialogueContext dc)
    {
        if (pooledObjectReference == null)
        {
            Debug.LogWarning("SpawnOverworldNPCTask: No pooledObjectReference or prefab assigned.");
            yield break;
        }

        OverworldManager overworld = Singleton.Instance != null
            ? Singleton.Instance.overworldManager
            : null;

        if (overworld == null)
        {
            Debug.LogWarning("SpawnOverworldNPCTask: No OverworldManager found.");
            yield break;
        }

        Vector2 spawnPos;
        if (!TryGetSpawnPosition(overworld, out spawnPos))
        {
            Debug.LogWarning("SpawnOverworldNPCTask: Failed to resolve spawn position.");
            yield break;
        }

        // The offset is added after the base point is resolved, so a waypoint at (10, 2) with
        // offset (1, 0) gives (11, 2). That shifted point is also what the player is sent to.
        spawnPos += offset;

        GameObject spawned = null;

        if (pooledObjectReference != null)
        {
            spawned = pooledObjectReference.Spawn(spawnPos, Quaternion.identity);
        }

        if (spawned == null)
        {
            Debug.LogWarning("SpawnOverworldNPCTask: Spawn returned null GameObject.");
            yield break;
        }

        // If the component is missing, the task stops and the spawned object is left where it is.
        OverworldNPC npc = spawned.GetComponent<OverworldNPC>();
        if (npc == null)
        {
            Debug.LogWarning("SpawnOverworldNPCTask: Spawned object has no OverworldNPC component.");
            yield break;
        }

        if (dialogueCharacter != null)
        {
            npc.InitializeFromDialogueCharacter(dialogueCharacter);
        }

        if (dc != null)
        {
            // Overwrites any NPC already stored in npcA; a null context simply skips this.
            dc.npcA = npc;
        }

        if (takePlayerCharacterWith && overworld.player != null)
        {
            // Passes the offset spawn point, not the raw waypoint or player position.
            overworld.player.SetTargetPosition(spawnPos);
        }
    }

    private bool TryGetSpawnPosition(OverworldManager overworld, out Vector2 pos)
    {
        // The out value must be set on every path, so failures return with pos at zero.
        pos = Vector2.zero;

        switch (destination)
        {
            case DestinationType.NPCWaypoint:
                if (string.IsNullOrEmpty(waypointName))
                {
                    Debug.LogWarning("SpawnOverworldNPCTask: Destination is NPCWaypoint but waypointName is empty.");
                    return false;
                }

                NPCWaypoint waypoint = overworld.GetNPCWaypoint(waypointName);
                if (waypoint == null)
                {
                    Debug.LogWarning($"SpawnOverworldNPCTask: No NPCWaypoint named '{waypointName}' found in current overworld scene.");
                    return false;
                }

                // Converting the Vector3 to Vector2 drops z; only x and y feed the spawn.
                pos = waypoint.transform.position;
                return true;

            case DestinationType.PlayerCharacter:
                if (overworld.player == null)
                {
                    Debug.LogWarning("SpawnOverworldNPCTask: Destination is PlayerCharacter but no player is assigned on OverworldManager.");
                    return false;
                }

                // Same conversion as the waypoint branch, using the player's current position at
                // the moment the task runs.
                pos = overworld.player.transform.position;
                return true;

            default:
                // Any destination value outside the two cases fails resolution.
                return false;
        }
    }
}
