using System.Collections;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

/// <summary>
/// Plays one-shot sound events: at a world position, or at the listener (the main camera) for sounds with no
/// place. A one-shot given a duration is stopped after that many seconds; the others play out and are released.
/// </summary>
public class AudioManager : MonoBehaviour
{
    [Tooltip("Where sounds without a position play; the main camera when empty.")]
    public Transform listener;
    [Range(0f, 1f)] public float masterVolume = 1f;

    public EventInstance PlayOneShot(EventReference sfx, float volume, Vector3 pos, float duration = 0f)
    {
        EventInstance instance = RuntimeManager.CreateInstance(sfx);
        instance.set3DAttributes(pos.To3DAttributes());
        instance.setVolume(volume * masterVolume);
        instance.start();
        if (duration > 0f)
            StartCoroutine(StopAfter(instance, duration));
        else
            instance.release();
        return instance;
    }

    public EventInstance PlayOneShotCameraPosition(EventReference sfx, float volume)
    {
        Transform at = listener != null ? listener : (Camera.main != null ? Camera.main.transform : transform);
        return PlayOneShot(sfx, volume, at.position);
    }

    private IEnumerator StopAfter(EventInstance instance, float duration)
    {
        yield return new WaitForSeconds(duration);
        instance.stop(STOP_MODE.ALLOWFADEOUT);
        instance.release();
    }
}
