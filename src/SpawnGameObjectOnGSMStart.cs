/*
 * Instantiates objectToSpawn at spawnPos when the state machine starts and parents it under the
 * state machine's parent.
 */
using UnityEngine;

[System.Serializable]
public class SpawnGameObjectOnGSMStart : GameModifier
{
    public GameObject objectToSpawn;
    public Vector2 spawnPos =  Vector2.zero;

    public override void OnStateMachineStart(GameStateMachine gsm)
    {
        Transform parentTrans = gsm.transform.parent;
        GameObject spawnedObject = GameObject.Instantiate(objectToSpawn, spawnPos, Quaternion.identity);
        // SetParent keeps the world position by default, so spawnPos remains the world position.
        if (parentTrans != null)
        {
            spawnedObject.transform.SetParent(parentTrans);
        }
    }
}
