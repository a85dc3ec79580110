/*
 * When a player character's collider enters this trigger, asks the overworld manager to change to
 * the configured scene with the set spawn position and offset.
 */
using UnityEngine;

public class OverworldBuildingEntranceTrigger : MonoBehaviour
{
    public string sceneToLoad;
    public Vector2 spawnPos;
    public Vector2 targetPosDelta;

    void OnTriggerEnter2D(Collider2D other)
    {
        var oc = other.GetComponent<OverworldCharacter>();
        // Colliders without an OverworldCharacter, and non-player characters, do nothing.
        if (oc == null || !oc.isPlayer) return;
        Singleton.Instance.overworldManager.ChangeScene(sceneToLoad, spawnPos, targetPosDelta);
    }
}
