/*
 * Exposes a parameterless method that plays the single assigned particle system.
 */
using UnityEngine;

public class ParticleSystemPlayer : MonoBehaviour
{
    public ParticleSystem pSystem;

    public void PlayParticleSystem()
    {
        pSystem.Play();
    }
}
