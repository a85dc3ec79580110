/*
 * When spawned, plays a particle system and its children, falling back to one on this GameObject.
 */
using UnityEngine;

public class PlayParticleSystemOnSpawn : MonoBehaviour, ISpawnBehavior
{
    public ParticleSystem ps;

    public void OnSpawn()
    {
        if (ps == null)
        {
            ps = GetComponent<ParticleSystem>();
            if (ps == null) return;
        }

        ps.Play(withChildren: true);
    }
}
