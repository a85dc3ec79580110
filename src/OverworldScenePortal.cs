using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class OverworldScenePortal : MonoBehaviour
{
    [Header("Destination")]
    public string targetSceneName;          // name of the overworld or island scene to load
    public string targetSpawnId = "Default";// matching SpawnPoint id on that scene
    public Vector2 targetWalkDelta = Vector2.zero;// optional: tell player: “my spawn is just a marker; walk here after load.”

    /// <summary>
    /// Stays false for 0.75 seconds after each enable, so a player who spawns inside a portal's
    /// trigger is not sent straight back.
    /// </summary>
    bool timedIn;

    void OnEnable()
    {
        timedIn = false;
        StartCoroutine(TimeInRoutine());
    }

    IEnumerator TimeInRoutine()
    {
        // Cooldown window for 0.75 seconds before we allow any triggers
        yield return new WaitForSeconds(0.75f);
        timedIn = true;
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        if (!timedIn)
            return;

        if (!other.CompareTag("Player"))
            return;

        // Use the OverworldCharacter on the collider that entered.
        var playerChar = other.GetComponent<OverworldCharacter>();
        if (playerChar == null) 
            return;

        if (!playerChar.isPlayer) 
            return;

        // Only activate if the player's walk target is close to its current position.
        float distance = Vector2.Distance(playerChar.GetTargetPosition(), playerChar.transform.position);
        if (distance > 2.5f)
            return;

        Singleton.Instance.overworldManager.ChangeSceneBySpawn(targetSceneName, targetSpawnId, targetWalkDelta);
    }
}
