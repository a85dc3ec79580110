/*
 * On Start, plays the dialogue queued as next by the dialogue manager in this object's dialogue
 * box. It then sends the run to the map once the dialogue ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlaySpecificDialogue : MonoBehaviour
{
    public DialogueBox dialogueBox;

    private void Start()
    {
        PlayDialogue(Singleton.Instance.dialogueManager.nextSpecificDialogue);

    }

    public void PlayDialogue(Dialogue d)
    {
        DialogueContext dc = new DialogueContext()
        {
            dialogueBox = dialogueBox
        };

        new Task(PlayDialogueTask(d, dc), true);
    }

    public IEnumerator PlayDialogueTask(Dialogue d, DialogueContext dc)
    {
        Task dialogueTask = new Task(d.PlayDialogue(dc), true);
        // Polls once per frame, so GoToMap runs only after the inner task's Running flag turns
        // false.
        while (dialogueTask.Running)
        {
            yield return null;
        }
        Singleton.Instance.runManager.GoToMap();
    }
}
