/*
 * Picks one of several tagged groups of dialogue tasks by how many owned items carry each group's
 * tag, then plays that group's tasks in order. Each option's tag is counted through the item
 * manager, optionally including normal items and perks, and the options with the highest count are
 * kept. If the best count is zero or less, any option with tasks is picked at random; otherwise a
 * random one is picked among the tied leaders that have tasks. Each task runs as its own Task and
 * finishes before the next starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class ChooseDialogueTasksByTag : DialogueTask
{
    [Serializable]
    public class TaggedTasks
    {
        public SpecialTag tag;

        [Tooltip("These dialogue tasks will play (in order) if this tag wins.")]
        [SerializeReference] public List<DialogueTask> tasks = new();
    }

    [Tooltip("Candidate options. The option whose tag is most-owned will run.")]
    public List<TaggedTasks> options = new();

    [Header("Counting Options")]
    [Tooltip("Count normal inventory items/weapons with the tag.")]
    public bool includeNormalItems = true;

    [Tooltip("Also count owned perks with the tag.")]
    public bool includePerks = true;

    [Header("Debug")]
    public bool logDebug = false;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        // Sanity: must have options
        if (options == null || options.Count == 0)
            yield break;

        // Locate the central item manager.
        var itemManager = Singleton.Instance?.itemManager;
        if (itemManager == null)
        {
            Debug.LogWarning("[ChooseDialogueTasksByTag] ItemManager not found.");
            yield break;
        }

        // Find the max tag count across candidates
        int best = int.MinValue;
        var winners = new List<TaggedTasks>();

        foreach (var opt in options)
        {
            if (opt == null || opt.tag == null) continue;

            int count = itemManager.GetItemTagCount(opt.tag, includeNormalItems, includePerks);

            if (logDebug)
                Debug.Log($"[ChooseDialogueTasksByTag] Tag '{opt.tag.GetTagTitle()}' → {count}");

            // Example: counts of 2, 5 and 5 leave the two options with 5 as winners; a later 7
            // would clear them and keep only itself.
            if (count > best)
            {
                best = count;
                winners.Clear();
                winners.Add(opt);
            }
            else if (count == best)
            {
                winners.Add(opt);
            }
        }

        // Random pick when everything is 0 OR a tie remains
        TaggedTasks chosen;
        if (best <= 0)
        {
            // pick any non-null options that actually have tasks
            var allValid = options.Where(o => o != null && o.tasks != null && o.tasks.Count > 0).ToList();
            if (allValid.Count == 0) yield break;

            chosen = allValid[UnityEngine.Random.Range(0, allValid.Count)];
            if (logDebug)
                Debug.Log($"[ChooseDialogueTasksByTag] No items found. Randomly chose '{chosen.tag?.GetTagTitle() ?? "(null tag)"}'.");
        }
        else
        {
            // chosen is among winners with the max count; random tie-break if needed
            var validWinners = winners.Where(o => o != null && o.tasks != null && o.tasks.Count > 0).ToList();
            // If every leader has an empty task list, the task ends rather than falling back to a
            // lower-scoring option.
            if (validWinners.Count == 0) yield break;

            chosen = validWinners[UnityEngine.Random.Range(0, validWinners.Count)];
            if (logDebug)
                Debug.Log($"[ChooseDialogueTasksByTag] Winner: '{chosen.tag?.GetTagTitle()}' with {best}.");
        }

        // Play the chosen tasks in order
        for (int i = 0; i < chosen.tasks.Count; i++)
        {
            var t = chosen.tasks[i];
            if (t == null) continue;

            var runningTask = new Task(t.RunTask(dc), true);
            while (runningTask.Running) yield return null;
        }
    }
}
