/*
 * Asset holding an ordered list of dialogue tasks; PlayDialogue hides the choice buttons, then
 * runs each task in turn against the shared context.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[CreateAssetMenu(fileName = "Dialogue", menuName = "Dialogue/Dialogue")]
public class Dialogue : ScriptableObject
{
    [SerializeReference] // Enable serialization of polymorphic types
    public List<DialogueTask> dialogueTasks;

    public IEnumerator PlayDialogue(DialogueContext dc)
    {
        dc.dialogueBox.HideAllChoiceButtons();
        // play all tasks
        for(int i = 0; i < dialogueTasks.Count; i++)
        {
            Task t = new Task(dialogueTasks[i].RunTask(dc), true);
            // Waits frame by frame until this task finishes, so the next task never starts early.
            while (t.Running)
            {
                yield return null;
            }
        }
    }
}
