/*
 * Spawns spawnVFX at this position, scaled in x and y by spawnVFXScale with z left at 1, then
 * plays spawnSFX here when pooled.
 */
using UnityEngine;

public class Flower : MonoBehaviour, ISpawnBehavior
{
    public Transform head;
    public LineRenderer stem;
    public float outwardDistance = 0.5f;
    public PooledObjectData spawnVFX;
    public float spawnVFXScale = 1f;
    public SFXInfo spawnSFX;
    
    public void OnSpawn()
    {
        if (spawnVFX)
        {
            GameObject p = spawnVFX.Spawn(transform.position, default(Quaternion));
            p.transform.localScale = new Vector3(spawnVFXScale, spawnVFXScale, 1);
        } 
        spawnSFX.Play(transform.position);
    }
}
