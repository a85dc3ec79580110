/*
 * When spawned, plays the assigned sound at this object's position.
 */
using UnityEngine;

public class PlaySFXOnSpawn : MonoBehaviour, ISpawnBehavior
{
    public SFXInfo sfx;
    public void OnSpawn()
    {
        sfx.Play(transform.position);
    }
}
