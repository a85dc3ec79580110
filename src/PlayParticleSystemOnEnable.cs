/*
 * Restarts the assigned particle system each time this component is enabled.
 */
using UnityEngine;

public class PlayParticleSystemOnEnable : MonoBehaviour
{
    public ParticleSystem pSystem;
    private void OnEnable()
    {
        pSystem.Play();
    }
}
