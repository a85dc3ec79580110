using System;
using UnityEngine;

/// <summary>
/// Holds whether the game is paused and raises GamePausedEvent / GameUnPausedEvent. Game time runs on, so a
/// dialogue's waits and a paused countdown go on: what pauses checks IsPaused or holds its body on the events.
/// </summary>
public class PauseManager : MonoBehaviour
{
    public static Action GamePausedEvent;
    public static Action GameUnPausedEvent;

    public bool isPaused;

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
        if (paused) GamePausedEvent?.Invoke();
        else GameUnPausedEvent?.Invoke();
    }
}
