/*
 * Any 2D collider entering this trigger calls the overworld manager's scene change with
 * sceneToLoad, spawnPos and targetPosDelta; the collider is not checked.
 */
using UnityEngine;

public class OverworldBuildingEntranceTrigger : MonoBehaviour
{
    public string sceneToLoad;
    public Vector2 spawnPos;
    public Vector2 targetPosDelta;

    void OnTriggerEnter2D(Collider2D other)
    {
        Singleton.Instance.overworldManager.ChangeScene(sceneToLoad, spawnPos, targetPosDelta);
    }
}
