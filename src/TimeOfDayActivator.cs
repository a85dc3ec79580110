/*
 * Shows or hides a list of GameObjects depending on whether the current hour falls inside an
 * activation window. The state is applied once on enable from the manager's current hour, then
 * again on every time-of-day change event. Because of ExecuteAlways, this also runs in the editor.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Simple script that activates/deactivates GameObjects based on time of day.
/// Toggles visibility of assigned targets between two specified times.
/// </summary>
[ExecuteAlways]
[AddComponentMenu("Welvezo/Lighting/Time Of Day Activator")]
public class TimeOfDayActivator : MonoBehaviour
{
    [Header("Targets")]
    [Tooltip("GameObjects that will be toggled on/off based on time of day.")]
    public List<GameObject> targets = new List<GameObject>();

    [Header("Schedule")]
    [Tooltip("Time in hours (0–24) when the targets should be activated.")]
    [Range(0f, 24f)]
    public float activateHour = 18f;

    [Tooltip("Time in hours (0–24) when the targets should be deactivated.")]
    [Range(0f, 24f)]
    public float deactivateHour = 6f;

    void OnEnable()
    {
        TimeOfDayManager.TimeOfDayChanged += OnTimeOfDayChanged;
        // Applies the state immediately rather than waiting for the next time change.
        UpdateTargetsState(GetCurrentTimeOfDay());
    }

    void OnDisable()
    {
        TimeOfDayManager.TimeOfDayChanged -= OnTimeOfDayChanged;
    }

    private void OnTimeOfDayChanged(TimeOfDayManager.TimeOfDayParams timeParams)
    {
        UpdateTargetsState(timeParams.dayHour);
    }

    private void UpdateTargetsState(float currentHour)
    {
        bool shouldBeActive = IsWithinActiveWindow(currentHour);

        for (int i = 0; i < targets.Count; i++)
        {
            var target = targets[i];
            if (target == null)
                continue;

            // Null entries are skipped, and SetActive is called only when the state actually
            // differs.
            if (target.activeSelf != shouldBeActive)
            {
                target.SetActive(shouldBeActive);
            }
        }
    }

    private bool IsWithinActiveWindow(float currentHour)
    {
        // Normalize hour into [0, 24)
        currentHour = Mathf.Repeat(currentHour, 24f);

        // Examples: with 18 to 6, hours 23 and 3 are active and 12 is not; with 8 to 18, hour 18
        // is inactive because the end is exclusive. Equal hours take the second branch and are
        // never active. Mathf.Repeat maps 25 to 1 and -1 to 23.
        if (deactivateHour < activateHour)
        {
            // Wrapped window (e.g., 18:00 -> 06:00)
            return currentHour >= activateHour || currentHour < deactivateHour;
        }
        else
        {
            // Same-day window (e.g., 08:00 -> 18:00)
            return currentHour >= activateHour && currentHour < deactivateHour;
        }
    }

    private float GetCurrentTimeOfDay()
    {
        TimeOfDayManager mgr;
        // The singleton's manager is preferred; a scene search runs only when no singleton
        // instance exists.
        if (Singleton.Instance != null)
            mgr = Singleton.Instance.timeOfDayManager;
        else
            mgr = FindFirstObjectByType<TimeOfDayManager>();

        // Fall back to noon if no manager is present so the activator can still be used.
        return mgr != null ? mgr.timeOfDayHour : 12f;
    }
}
