/*
 * Wraps an FMOD event reference and a volume so callers can fire one-shot sounds through the
 * shared audio manager, doing nothing when no event is assigned.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[System.Serializable]
public class SFXInfo
{
    public EventReference sfx;
    public float vol = 0.5f;

    public void Play(Vector3 pos = default)
    {
        if (sfx.IsNull)
            return;

        // A position within 0.01 of the origin, including the default, plays at the camera instead
        // of in the world.
        if (pos.magnitude < 0.01f)
            Singleton.Instance.audioManager.PlayOneShotCameraPosition(sfx, vol);
        else
            Singleton.Instance.audioManager.PlayOneShot(sfx, vol, pos);
    }

    public void Play(Vector3 pos, float volume)
    {
        if (sfx.IsNull)
            return;

        Singleton.Instance.audioManager.PlayOneShot(sfx, volume, pos);
    }

    public EventInstance Play(float duration, Vector3 pos = default)
    {
        if (sfx.IsNull)
            return new EventInstance();

        return Singleton.Instance.audioManager.PlayOneShot(sfx, vol, pos, duration);
    }
}
