/*
 * Plays a dialogue chosen by the pet manager's current pet, then waits until that dialogue's Task
 * stops running. With no pet manager it prefers nullPetDialogue and falls back to
 * notOnListDialogue. A null current pet uses nullPetDialogue only. Otherwise the first matching
 * list entry wins, else notOnListDialogue. If the chosen dialogue ends up null, nothing plays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SelectDialogueFromCurrentPet : DialogueTask
{
    [Serializable]
    public class PetDialogueEntry
    {
        public PetDefinition pet;
        public Dialogue dialogue;
    }

    public List<PetDialogueEntry> petDialogues = new List<PetDialogueEntry>();
    public Dialogue nullPetDialogue;
    public Dialogue notOnListDialogue;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        PetManager petManager = null;

        if (Singleton.Instance != null)
        {
            petManager = Singleton.Instance.petManager;
        }

        Dialogue chosenDialogue = null;

        if (petManager == null)
        {
            // No pet manager found
            chosenDialogue = nullPetDialogue != null ? nullPetDialogue : notOnListDialogue;
        }
        else
        {
            PetDefinition current = petManager.currentPet;

            if (current == null)
            {
                chosenDialogue = nullPetDialogue;
            }
            else
            {
                // Try to find a matching entry
                for (int i = 0; i < petDialogues.Count; i++)
                {
                    var entry = petDialogues[i];
                    // Null entries are skipped, and with duplicate pets the earliest entry wins.
                    if (entry != null && entry.pet == current)
                    {
                        chosenDialogue = entry.dialogue;
                        break;
                    }
                }

                // Also covers a matching entry whose dialogue is null, which falls through to
                // notOnListDialogue.
                if (chosenDialogue == null)
                {
                    chosenDialogue = notOnListDialogue;
                }
            }
        }

        if (chosenDialogue == null)
        {
            // Nothing to play
            yield break;
        }

        Task t = new Task(chosenDialogue.PlayDialogue(dc));
        // Yielding each frame keeps this task running until the wrapped dialogue finishes.
        while (t.Running)
        {
            yield return null;
        }
    }
}
