using System;
using UnityEngine;

/// <summary>
/// Holds whether the game is paused. Pausing stops game time (Time.timeScale 0) and raises GamePausedEvent;
/// unpausing restores the time scale it had and raises GameUnPausedEvent.
/// </summary>
public class PauseManager : MonoBehaviour
{
    public static Action GamePausedEvent;
    public static Action GameUnPausedEvent;

    public bool isPaused;
    private float timeScaleBeforePause = 1f;

    /// <summary>
    /// False when no Singleton or pause manager exists.
    /// </summary>
    public static bool IsPaused()
    {
        return Singleton.Instance != null && Singleton.Instance.pauseManager != null && Singleton.Instance.pauseManager.isPaused;
    }

    public void SetPaused(bool paused)
    {
        // Setting the current state again raises nothing.
        if (paused == isPaused) return;
        isPaused = paused;
        if (paused)
        {
            timeScaleBeforePause = Time.timeScale;
            Time.timeScale = 0f;
            GamePausedEvent?.Invoke();
        }
        else
        {
            Time.timeScale = timeScaleBeforePause;
            GameUnPausedEvent?.Invoke();
        }
    }
}
