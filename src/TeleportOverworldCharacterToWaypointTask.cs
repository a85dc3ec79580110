/*
 * Teleports the overworld player to a named NPC waypoint. It checks in order for the overworld
 * manager, the player, a non-empty name and a found waypoint. Each failure logs a warning and ends
 * the task. Everything happens in one call, without waiting a frame.
 */
using System.Collections;
using UnityEngine;

public class TeleportOverworldCharacterToWaypointTask : DialogueTask
{
    [Header("Destination")]
    [Tooltip("Name of the NPCWaypoint to teleport the player to.")]
    public string waypointName;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        // Get OverworldManager and player
        OverworldManager overworld = Singleton.Instance != null
            ? Singleton.Instance.overworldManager
            : null;

        if (overworld == null)
        {
            Debug.LogWarning("TeleportOverworldCharacterToWaypointTask: No OverworldManager found.");
            yield break;
        }

        var player = overworld.player;
        if (player == null)
        {
            Debug.LogWarning("TeleportOverworldCharacterToWaypointTask: OverworldManager has no player assigned.");
            yield break;
        }

        if (string.IsNullOrEmpty(waypointName))
        {
            Debug.LogWarning("TeleportOverworldCharacterToWaypointTask: waypointName is empty.");
            yield break;
        }

        NPCWaypoint waypoint = overworld.GetNPCWaypoint(waypointName);
        if (waypoint == null)
        {
            Debug.LogWarning($"TeleportOverworldCharacterToWaypointTask: No NPCWaypoint named '{waypointName}' found in current overworld scene.");
            yield break;
        }

        // The full Vector3, including z, is passed to TeleportTo.
        Vector3 targetPos = waypoint.transform.position;

        player.TeleportTo(targetPos);

        yield break;
    }
}
