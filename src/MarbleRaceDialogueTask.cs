using System.Collections;
using UnityEngine;

/// <summary>
/// Runs a marble race from dialogue in the marble scene: its selector picks a runner for the biome and the task
/// waits for the race to end, the winner's line and the bet's outcome included.
/// </summary>
public class MarbleRaceDialogueTask : DialogueTask
{
    public override IEnumerator RunTask(DialogueContext dc)
    {
        MarbleRaceSelector selector = MarbleSingleton.Instance != null ? MarbleSingleton.Instance.marbleRaceSelector : null;
        if (selector == null)
        {
            Debug.LogWarning("MarbleRaceDialogueTask: no MarbleSingleton with a race selector in the scene.");
            yield break;
        }

        // The race runs on the selector, which stops it when the run ends.
        yield return selector.StartCoroutine(selector.RunRace(dc));
    }
}
