/*
 * Uses the saved int as an index into dialogueOptions, plays that dialogue and waits for it, then
 * can advance the saved int so the next run picks the following option, wrapping to 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SelectDialogueFromSavedInt : DialogueTask
{
    [Header("Saved Int Source")]
    public SavedIntVariable savedInt;

    [Header("Dialogue Options (index selected from SavedInt)")]
    public List<Dialogue> dialogueOptions = new List<Dialogue>();

    [Header("Behavior")]
    [Tooltip("If true, the SavedInt will be incremented after playing. If it reaches or exceeds the number of options, it wraps to 0.")]
    public bool incrementAfterPlay = false;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        if (savedInt == null || dialogueOptions == null || dialogueOptions.Count == 0)
            yield break;

        // Out-of-range values fall back to index 0 without changing the stored value; a stored 5
        // with 3 options plays option 0.
        int index = savedInt.GetValue();

        // Clamp / safety check
        if (index < 0 || index >= dialogueOptions.Count)
            index = 0;

        Dialogue dialogue = dialogueOptions[index];

        if (dialogue != null)
        {
            Task t = new Task(dialogue.PlayDialogue(dc));
            while (t.Running)
                yield return null;
        }

        // Re-reads the stored value instead of reusing index. With 3 options, a stored 2 becomes 3
        // and wraps to 0, and a stored 7 becomes 8 and also wraps to 0. A null option is not
        // played, but the increment still happens.
        if (incrementAfterPlay)
        {
            int next = savedInt.GetValue() + 1;
            if (next >= dialogueOptions.Count || next < 0)
                next = 0;

            savedInt.SetValue(next);
        }
    }
}
