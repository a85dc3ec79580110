/*
 * Applies a temporary gravity override through GravityOverrideManager. Run waits startDelay,
 * begins an override with gravityY and priority, waits out duration, then cancels the token. Run,
 * Play and StopPulse share the token id and coroutine handle; a token of zero means no override is
 * held. OnSpawn starts a run on its own, Play restarts one, and OnDisable stops it and cancels any
 * held token.
 */
using System.Collections.Generic;
using UnityEngine;

public class UpdraftGravityPulse : MonoBehaviour, ISpawnBehavior
{
    [Header("Timing")]
    [Tooltip("Delay before the updraft starts (seconds).")]
    public float startDelay;

    [Tooltip("How long the updraft stays active once started.")]
    public float duration = 2f;

    [Tooltip("If true, timers ignore Time.timeScale.")]
    public bool useUnscaledTime;

    [Header("Gravity")]
    [Tooltip("Gravity Y while active (e.g., +2 for gentle lift, +6 for strong updraft).")]
    public float gravityY = 6f;

    [Tooltip("Higher priority beats lower when pulses overlap; ties go to the most recent.")]
    public int priority;

    private int _tokenId;
    private Coroutine _runCo;

    void OnDisable()
    {
        StopPulse();
    }

    public void Play()
    {
        // Stopping the previous run first keeps at most one coroutine owning the token.
        if (_runCo != null) StopCoroutine(_runCo);
        _runCo = StartCoroutine(Run());
    }

    public void StopPulse()
    {
        // The Instance check lets this run during teardown when the manager may already be gone.
        if (_tokenId != 0 && GravityOverrideManager.Instance)
        {
            GravityOverrideManager.Instance.Cancel(_tokenId);
            _tokenId = 0;
        }
        if (_runCo != null)
        {
            StopCoroutine(_runCo);
            _runCo = null;
        }
    }

    private System.Collections.IEnumerator Run()
    {
        // Start delay
        if (startDelay > 0f)
        {
            // Polls real time each frame, so a 0.5 second delay still ends after 0.5 real seconds
            // even when timeScale is 0.
            if (useUnscaledTime)
            {
                float t0 = Time.unscaledTime;
                while (Time.unscaledTime - t0 < startDelay) yield return null;
            }
            else
            {
                yield return new WaitForSeconds(startDelay);
            }
        }

        // Begin updraft window
        if (_tokenId != 0) GravityOverrideManager.Instance.Cancel(_tokenId);
        // The manager gets a duration clamped at zero, while the wait below uses the raw value, so
        // a negative duration ends the window at once.
        _tokenId = GravityOverrideManager.Instance.Begin(Mathf.Max(0f, duration), gravityY, priority, useUnscaledTime);

        // Live out the updraft
        if (useUnscaledTime)
        {
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < duration) yield return null;
        }
        else
        {
            yield return new WaitForSeconds(duration);
        }

        // (Safety) ensure canceled if still set
        if (_tokenId != 0)
        {
            // Cancels the token explicitly even though the manager was given the duration.
            GravityOverrideManager.Instance.Cancel(_tokenId);
            _tokenId = 0;
        }
        _runCo = null;
    }

    public void OnSpawn()
    {
	    // Run cancels any token left from a previous run before it begins a new one.
	    StopAllCoroutines();
	    _runCo = StartCoroutine(Run());
    }
}
