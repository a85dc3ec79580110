/*
 * Runs trueTask when every condition in the list is met and falseTask otherwise, stopping at the
 * first unmet condition. An empty condition list counts as all met. The chosen task runs as its
 * own Task, and this task waits frame by frame until it finishes. A null branch ends the task
 * immediately.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BranchDialogueTask : DialogueTask
{
    [SerializeReference] public List<DialogueCondition> conditions;
    [SerializeReference] public DialogueTask trueTask;
    [SerializeReference] public DialogueTask falseTask;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        // Evaluate all conditions
        DialogueTask taskToRun;
        bool anyFalse = false;
        for (int i = 0; i < conditions.Count; i++)
        {
            if (!conditions[i].IsConditionMet())
            {
                anyFalse = true;
                break;
            }
        }
        if (anyFalse)
        {
            taskToRun = falseTask;
        }
        else
        {
            taskToRun = trueTask;
        }

        // Run the selected branch (could be a DialogueBranch or single DialogueTask)
        if (taskToRun == null)
        {
            yield break;
        }
        var branch = new Task(taskToRun.RunTask(dc), true);
        while (branch.Running)
        {
            yield return null;
        }
    }
}
