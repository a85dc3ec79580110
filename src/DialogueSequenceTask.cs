/*
 * Runs a serialized list of dialogue tasks one after another. Each task is wrapped in a Task and
 * polled once per frame until it stops running, and only then does the next one start.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class DialogueSequenceTask : DialogueTask
{
    [SerializeReference]
    public List<DialogueTask> dialogueTasks;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        for (int i = 0; i < dialogueTasks.Count; i++)
        {
            Task t = new Task(dialogueTasks[i].RunTask(dc));
            while (t.Running)
            {
                yield return null;
            }
        }
    }
}
