using System.Collections;
using UnityEngine;

/// <summary>
/// Simple fade to black overlay for the start of a run. After the fade,
/// subsequent tasks are expected to handle teleporting and fading back.
/// </summary>
[System.Serializable]
public class FadeToBlackDialogueTask : DialogueTask
{
    [Tooltip("Seconds to fade the blackout in.")]
    public float fadeInDuration = 1f;
    [Tooltip("Alpha to reach when fully black (1 = opaque).")]
    private float targetAlpha = 1f;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        var ui = Singleton.Instance?.uiManager;
        // Without a UIManager, it logs a warning and ends without any blackout.
        if (ui == null)
        {
            Debug.LogWarning("FadeToBlackDialogueTask: UIManager not found.");
            yield break;
        }

        // The task finishes only when the UI manager's fade coroutine finishes.
        yield return ui.FadeBlackoutIn(fadeInDuration, targetAlpha);
    }
}
