/*
 * Shows a set of choice buttons in the dialogue box and runs the branch of whichever choice the
 * player picks. Each choice is bound to the button at the same index and labelled with its
 * localized or plain label plus a cost suffix; the buttons are then polled every frame. A pick the
 * player cannot afford, or whose conditions fail, plays a reply line, restores the dialogue text
 * and clears that button so the player can choose again. Once a valid choice is found, the buttons
 * are hidden and its branch runs to completion.
 */
using UnityEngine;
using UnityEngine.Localization;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Unity.Collections;

public class ChoiceDialogueTask : DialogueTask
{
    public DialogueCharacter dialogueCharacter;
    [SerializeReference] public List<DialogueChoice> choices;
    private static LocalizedString cantAffordLoc = new LocalizedString("Dialogue", "CantAfford");

    public override IEnumerator RunTask(DialogueContext dc)
    {
        // Show buttons for each choice
        dc.dialogueBox.ActivateButtons(choices.Count);
        for (int i = 0; i < choices.Count; i++)
        {
            var choice = choices[i];
            // Buttons are taken by index, so the dialogue box must hold at least as many choice
            // buttons as there are choices.
            choice.dialogueButton = dc.dialogueBox.choiceButtons[i];
            choice.dialogueButton.buttonPressed = false;
            string costSuffix = GetCostString(choice);

            string labelText = choice.choiceButtonLabel;
            if (choice.choiceButtonLabelLoc != null && !choice.choiceButtonLabelLoc.IsEmpty)
            {
                labelText = choice.choiceButtonLabelLoc.GetLocalizedString();
            }

            choice.dialogueButton.SetText(labelText + costSuffix);
        }

        // Saved so the prompt can be restored after a can't-afford or conditions-not-met reply
        // overwrites the dialogue text.
        string originalText = dc.dialogueBox.dialogueText.text;
        IEnumerator taskToRun = null;
        // Wait for player to select a choice
        while (taskToRun == null)
        {
            // Check each button
            int selectedIndex = -1;
            for (int i = 0; i < choices.Count; i++)
            {
                // If several buttons are pressed in the same frame, the lowest index wins.
                if (choices[i].dialogueButton.buttonPressed)
                {
                    selectedIndex = i;
                    break;
                }
            }

            if (selectedIndex < 0)
            {
                yield return null;
                continue;
            }

            DialogueChoice choice = choices[selectedIndex];

            if (!CanAfford(choice))
            {
                // If choice is too expensive, print a message and reset buttons
                DialogueLine line = new DialogueLine
                {
                    dialogueLine = cantAffordLoc.GetLocalizedString(),
                    dialogueCharacter = dialogueCharacter
                };
                // The reply is spoken by this task's dialogueCharacter and must finish before the
                // player can choose again.
                Task runTask = new Task(line.RunTask(dc), true);
                while (runTask.Running)
                    yield return null;

                dc.dialogueBox.dialogueText.text = originalText;

                // Reset the pressed states
                choice.dialogueButton.buttonPressed = false;
                continue;
            }

            if (choice.AreConditionsMet(dc))
            {
                // The branch enumerator is kept here and run only after the loop, once the buttons
                // are hidden.
                taskToRun = choice.RunChoiceBranch(dc);
                break;
            }
            else
            {
                // Conditions not met: play the fallback line
                Task runTask = new Task(choice.conditionsNotMetLine.RunTask(dc), true);
                while (runTask.Running)
                    yield return null;
                dc.dialogueBox.dialogueText.text = originalText;
                // Reset the pressed states
                choice.dialogueButton.buttonPressed = false;
                continue;
            }
        }
        dc.dialogueBox.HideAllChoiceButtons();
        Task t = new Task(taskToRun, true);
        while (t.Running)
        {
            yield return null;
        }
    }


    /// <summary>
    /// Builds the text added under a button label. For coins, a cost of 50 gives a new line with
    /// "(50", the coin icon and ")"; for metacurrency, the currency's own icon-and-cost string in
    /// brackets. Zero or negative costs, a missing metacurrency cost and other cost types add
    /// nothing.
    /// </summary>
    private string GetCostString(DialogueChoice choice)
    {
        if (choice == null)
            return string.Empty;

        switch (choice.costType)
        {
            case DialogueChoice.CostType.Coins:
                if (choice.cost <= 0f)
                    return "";
                return $"\n({choice.cost}{LanguageManager.coinIcon})";

            case DialogueChoice.CostType.Metacurrency:
                if (choice.metacurrencyCost != null && choice.metacurrencyCost.amount > 0)
                    return "\n(" + choice.metacurrencyCost.GetIconAndCostString() + ")";
                return "";

            default:
                return "";
        }
    }

    /// <summary>
    /// Returns true if the player can afford this option either via coins or metacurrency.
    /// </summary>
    private bool CanAfford(DialogueChoice choice)
    {
        if (choice == null)
            return true;

        switch (choice.costType)
        {
            case DialogueChoice.CostType.Coins:
                // Compares the cost with the player's current coins, so a cost equal to the
                // balance is affordable; nothing is deducted in this method.
                return choice.cost <= Singleton.Instance.playerStats.coins;

            case DialogueChoice.CostType.Metacurrency:
                if (choice.metacurrencyCost == null)
                    return true; // no metacurrency needed

                // If metacurrency is 0 or negative, they can always afford it
                if (choice.metacurrencyCost.amount <= 0)
                    return true;

                return choice.metacurrencyCost.PlayerCanAfford();

            default:
                return true;
        }
    }
}
