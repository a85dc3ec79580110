/*
 * Three StoryDialogueTrigger variants that differ only in the event they subscribe to and the
 * filter applied before TryPlay. Two listen to RunManager.SceneChangedEvent: one checks a
 * configured scene name, the other a fixed scene plus the current run data. The third fires on the
 * overworld town entered event. The events are static and each hook has a matching unhook with the
 * same handler, so a trigger stays subscribed until RemoveTrigger runs.
 */
using UnityEngine;

[System.Serializable]
public class RunGameSceneEnteredFirstTime : StoryDialogueTrigger
{
    [Header("Filter")]
    public RunData runData;
    protected override void HookEvents()
    {
        RunManager.SceneChangedEvent += OnSceneChanged;
    }

    protected override void UnhookEvents()
    {
        RunManager.SceneChangedEvent -= OnSceneChanged;
    }

    private void OnSceneChanged(string sceneName)
    {
        // Compares case-insensitively, so a differently cased scene name still passes.
        if (!string.Equals(sceneName, "CabbageShoot", System.StringComparison.OrdinalIgnoreCase))
            return;

        var rm = Singleton.Instance.runManager;
        // A missing run manager makes currentRun null, and both match checks below then fail.
        var currentRun = rm?.currentRunData;

        // No runData filter: nothing to play
        if (runData == null)
        {
            return;
        }

        // Preferred: ScriptableObject reference match
        if (currentRun == runData)
        {
            // A reference match plays immediately; otherwise the else branch compares runDataName
            // case-insensitively. That branch needs a non-empty configured name and a current run.
            TryPlay();
        }
        // Fallback: safety during transitions where reference may temporarily differ
        else if (!string.IsNullOrEmpty(runData.runDataName) &&
                 currentRun != null &&
                 string.Equals(currentRun.runDataName, runData.runDataName, System.StringComparison.OrdinalIgnoreCase))
        {
            TryPlay();
        }
    }
}

[System.Serializable]
public class EnteredSceneForFirstTimeTrigger : StoryDialogueTrigger
{
    [Header("Scene")]
    public string sceneName;

    protected override void HookEvents()
    {
        RunManager.SceneChangedEvent += OnSceneChanged;
    }

    protected override void UnhookEvents()
    {
        RunManager.SceneChangedEvent -= OnSceneChanged;
    }

    private void OnSceneChanged(string s)
    {
        // An empty sceneName turns this trigger off.
        if (string.IsNullOrEmpty(sceneName)) return;
        if (!string.Equals(s, sceneName, System.StringComparison.OrdinalIgnoreCase)) return;
        // "First time" holds only through the base class's playOnlyOnce flag; without it, every
        // entry plays.
        TryPlay();
    }
}

[System.Serializable]
public class OverworldTownEnteredTrigger : StoryDialogueTrigger
{
    protected override void HookEvents()
    {
        Overworld_Town.OverworldTownEnteredEvent += OnOverworldTownEntered;
    }

    protected override void UnhookEvents()
    {
        Overworld_Town.OverworldTownEnteredEvent -= OnOverworldTownEntered;
    }

    private void OnOverworldTownEntered()
    {
        TryPlay();
    }
}
