using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Plays dialogues and single dialogue tasks in the dialogue box, one at a time as far as callers check
/// IsPlayingDialogue. A dialogue may pause the game while it plays; the pause is lifted when it ends.
/// nextSpecificDialogue is the dialogue a dialogue-only scene plays when it opens.
/// </summary>
public class DialogueManager : MonoBehaviour
{
    public DialogueBox dialogueBox;
    public Dialogue nextSpecificDialogue;

    private int playingCount;
    private bool forcingPause;

    public bool IsPlayingDialogue()
    {
        return playingCount > 0;
    }

    /// <summary>
    /// Starts the dialogue after delay seconds (real time). It counts as playing from this call on.
    /// </summary>
    public void PlayDialogue(Dialogue dialogue, bool pause, float delay = 0f)
    {
        if (dialogue == null) return;
        new Task(Play(dialogue.PlayDialogue, pause, delay), true);
    }

    public void PlayDialogueTask(DialogueTask task, bool pause)
    {
        if (task == null) return;
        new Task(Play(task.RunTask, pause, 0f), true);
    }

    /// <summary>
    /// Pauses the game for the dialogue, or lifts the pause the dialogue set.
    /// </summary>
    public void SetDialogueForcingPause(bool pause)
    {
        bool wasForcing = forcingPause;
        forcingPause = pause;
        PauseManager pm = Singleton.Instance != null ? Singleton.Instance.pauseManager : null;
        if (pm == null) return;
        if (pause) pm.SetPaused(true);
        else if (wasForcing) pm.SetPaused(false);
    }

    IEnumerator Play(Func<DialogueContext, IEnumerator> routine, bool pause, float delay)
    {
        playingCount++;
        if (delay > 0f)
            yield return new WaitForSecondsRealtime(delay);
        if (pause)
            SetDialogueForcingPause(true);

        // The box is wired in the scene; a scene that only holds one inactive box still finds it.
        if (dialogueBox == null)
            dialogueBox = FindFirstObjectByType<DialogueBox>(FindObjectsInactive.Include);
        DialogueContext dc = new DialogueContext { dialogueBox = dialogueBox };
        if (dialogueBox != null)
        {
            dialogueBox.SetDialogueText("", false);
            dialogueBox.SetCharacterNameText("");
            dialogueBox.ShowDialogueBox();
        }

        Task t = new Task(routine(dc), true);
        while (t.Running)
            yield return null;

        if (dialogueBox != null)
            dialogueBox.HideDialogueBox();
        if (pause)
            SetDialogueForcingPause(false);
        playingCount--;
    }
}
