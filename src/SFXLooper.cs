using FMODUnity;
using UnityEngine;

/// <summary>
/// Plays sfxInfo as one looping instance while enabled, pausing it with PauseManager unless
/// pauseSFXWhilePaused is false.
/// </summary>
public class SFXLooper : MonoBehaviour
{
    [Header("Looping SFX Settings")]
    public SFXInfo sfxInfo;

    [Header("Pause Settings")]
    public bool pauseSFXWhilePaused = true;

    private bool _isPausedFromGamePause;
    private FMOD.Studio.EventInstance _eventInstance;

    private void OnEnable()
    {
        if (sfxInfo == null)
        {
            Debug.LogWarning($"[SFXLooper] No valid SFXInfo assigned on {gameObject.name}.");
            return;
        }

        _eventInstance = RuntimeManager.CreateInstance(sfxInfo.sfx);
        _eventInstance.setVolume(sfxInfo.vol);
        _eventInstance.start();
    }

    private void Update()
    {
        if (!_eventInstance.isValid())
            return;

        // Ignore global pause logic if SFX should remain active
        if (!pauseSFXWhilePaused)
        {
            // If pausing is switched off while the game is paused, this resumes the instance that
            // this component paused earlier.
            if (_isPausedFromGamePause)
            {
                _eventInstance.setPaused(false);
                _isPausedFromGamePause = false;
            }
            return;
        }

        // Normal pause logic
        bool currentlyPaused = PauseManager.IsPaused();
        // Acts only when the pause state changes, not every frame.
        if (currentlyPaused != _isPausedFromGamePause)
        {
            _eventInstance.setPaused(currentlyPaused);
            _isPausedFromGamePause = currentlyPaused;
        }
    }

    private void OnDisable()
    {
        if (_eventInstance.isValid())
        {
            _eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            _eventInstance.release();
        }
    }

    private void OnDestroy()
    {
        if (_eventInstance.isValid())
        {
            _eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            _eventInstance.release();
        }
    }

    public void SetPitch(float pitch)
    {
        if (_eventInstance.isValid())
            _eventInstance.setPitch(pitch);
    }

    /// <summary>
    /// Restarts the looping SFX from the beginning (re-enabling the component if disabled), and preserves pause state.
    /// </summary>
    public void RestartLoop()
    {
        if (sfxInfo == null)
        {
            Debug.LogWarning($"[SFXLooper] RestartLoop called but no SFXInfo assigned on {gameObject.name}.");
            return;
        }

        // Re-enable the script if it was disabled
        if (!enabled)
        {
            // Returns here because OnEnable creates and starts a new instance, and the next Update
            // then syncs the pause state.
            enabled = true; // OnEnable() will automatically restart playback
            return;
        }

        // If the event instance is missing (e.g., destroyed or invalid), recreate it
        if (!_eventInstance.isValid())
        {
            _eventInstance = RuntimeManager.CreateInstance(sfxInfo.sfx);
            _eventInstance.setVolume(sfxInfo.vol);
        }
        else
        {
            // Stop and restart
            _eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        }

        _eventInstance.start();

        // If global pause is active, pause this SFX again
        if (pauseSFXWhilePaused && PauseManager.IsPaused())
        {
            _eventInstance.setPaused(true);
            _isPausedFromGamePause = true;
        }
        else
        {
            _isPausedFromGamePause = false;
        }
    }
}
