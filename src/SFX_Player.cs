/*
 * Plays its assigned sound at the camera through a parameterless method.
 */
using UnityEngine;

public class SFX_Player : MonoBehaviour
{
    public SFXInfo sfx;

    public void PlaySFX()
    {
        sfx.Play();
    }
}
