/*
 * Each time it is enabled, checks the save manager's run records for the chosen run name. A match
 * must be a non-demo record with isTwitchMode unset, at or above minDifficulty. All target objects
 * are then set active or inactive to match the result. A missing save manager or an empty run name
 * logs a warning and deactivates the targets.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Activates the specified GameObjects only if the player has a completed
/// run record for the given RunData (runDataName) at or above a difficulty.
/// Otherwise, ensures they are inactive.
/// This is evaluated each time this component is enabled.
/// </summary>
public class ActivateGameobjectsIfRunCleared : MonoBehaviour
{
    [Header("Run To Check")]
    [Tooltip("RunData to check for clears. If null and customRunDataName is empty, nothing will happen.")]
    public RunData runData;

    [Tooltip("Optional manual runDataName override. If non-empty, this is used instead of runData.runDataName.")]
    public string customRunDataName;

    [Header("Difficulty")]
    [Tooltip("Minimum difficulty level required to count as 'cleared'.\n" +
             "Your system uses 1 = easiest, 2 = normal, 3 = hardest.")]
    public int minDifficulty = 1;

    [Header("Targets")]
    [Tooltip("GameObjects that will be activated if the run has been cleared, deactivated otherwise.")]
    public List<GameObject> targets = new List<GameObject>();

    private void OnEnable()
    {
        ApplyState();
    }

    private void ApplyState()
    {
        // The null-conditional lookup avoids an exception when the singleton is absent, and that
        // case is handled as "not cleared".
        SaveManager sm = Singleton.Instance != null ? Singleton.Instance.saveManager : null;
        if (sm == null)
        {
            Debug.LogWarning("[" + nameof(ActivateGameobjectsIfRunCleared) + "] No SaveManager found (Singleton.Instance.saveManager is null).");
            SetTargetsActive(false);
            return;
        }

        string runName = GetRunName();
        if (string.IsNullOrWhiteSpace(runName))
        {
            Debug.LogWarning("[" + nameof(ActivateGameobjectsIfRunCleared) + "] No run name specified.");
            SetTargetsActive(false);
            return;
        }

        // Any stops at the first qualifying record and skips null entries. For example, with
        // minDifficulty 2, a record at difficulty 3 counts and one at difficulty 1 does not.
        bool cleared = sm.GetAllRunRecords()
            .Any(r => r != null &&
                      r.runDataName == runName &&
                      !r.isDemo &&
                      !r.isTwitchMode &&
                      r.difficultyLevel >= minDifficulty);

        SetTargetsActive(cleared);
    }

    private string GetRunName()
    {
        // The override wins even when runData is assigned, and whitespace-only text counts as
        // empty.
        if (!string.IsNullOrWhiteSpace(customRunDataName))
            return customRunDataName;

        if (runData != null && !string.IsNullOrWhiteSpace(runData.runDataName))
            return runData.runDataName;

        return null;
    }

    private void SetTargetsActive(bool active)
    {
        // Null entries in the list are skipped so one missing reference does not stop the others
        // from updating.
        if (targets == null) return;

        foreach (GameObject go in targets)
        {
            if (go != null)
                go.SetActive(active);
        }
    }
}
