/*
 * Chooses a dialogue task by the player's current integer difficulty level. The first branch whose
 * inclusive range contains that level wins; if none does, the default task is used. The chosen
 * task runs to completion before this task ends. With no match and no default, the task ends at
 * once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DifficultyBranchDialogueTask : DialogueTask
{
    [System.Serializable]
    public class DifficultyCase
    {
        [Tooltip("Inclusive minimum difficulty value to match (casted to int).")]
        public int min;

        [Tooltip("Inclusive maximum difficulty value to match (casted to int).")]
        public int max = 1;

        [Tooltip("Task to run if the range matches.")]
        [SerializeReference] public DialogueTask task;

        /// <summary>
        /// Both ends are inclusive: with min 0 and max 1, difficulties 0 and 1 match and 2 does
        /// not.
        /// </summary>
        public bool Matches(int diff) => diff >= min && diff <= max;
    }

    [Header("Branch Cases (first match wins)")]
    [SerializeReference] public List<DifficultyCase> branches = new();

    [Header("Optional fallback if no branches match")]
    [SerializeReference] public DialogueTask defaultTask;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        // Read current difficulty

        int diff = Singleton.Instance.playerStats.currentDifficulty.difficultyLevel; //this gives as an INT

        DialogueTask selected = null;
        for (int i = 0; i < branches.Count; i++)
        {
            var c = branches[i];
            // Branches without a task are skipped, so a later branch with an overlapping range can
            // still match the same difficulty.
            if (c == null || c.task == null) continue;
            if (c.Matches(diff))
            {
                selected = c.task;
                break;
            }
        }
        if (selected == null)
        {
            selected = defaultTask;
        }

        if (selected == null)
        {
            yield break;
        }

        Task t = new Task(selected.RunTask(dc));
        while (t.Running)
        {
            yield return null;
        }
    }
}
