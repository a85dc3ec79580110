using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// One option of a ChoiceDialogueTask: its button label, an optional cost in coins or metacurrency, the
/// conditions it needs (with the line played when they are not met) and the branch it runs. The cost is
/// paid when the branch starts.
/// </summary>
[Serializable]
public class DialogueChoice
{
    public enum CostType { None, Coins, Metacurrency }

    public string choiceButtonLabel;
    public LocalizedString choiceButtonLabelLoc;

    public CostType costType;
    [Tooltip("Coins paid for this choice (Coins cost type).")]
    public float cost;
    public MetacurrencyCost metacurrencyCost;

    [SerializeReference] public List<DialogueCondition> conditions = new List<DialogueCondition>();
    public DialogueLine conditionsNotMetLine;

    [SerializeReference] public DialogueTask choiceTask;

    [NonSerialized] public DialogueButton dialogueButton;

    /// <summary>
    /// True when every condition is met; no conditions count as met.
    /// </summary>
    public bool AreConditionsMet(DialogueContext dc)
    {
        if (conditions == null) return true;
        foreach (DialogueCondition c in conditions)
        {
            if (c != null && !c.IsConditionMet())
                return false;
        }
        return true;
    }

    /// <summary>
    /// Pays the cost, then runs the branch to its end.
    /// </summary>
    public IEnumerator RunChoiceBranch(DialogueContext dc)
    {
        switch (costType)
        {
            case CostType.Coins:
                if (cost > 0f)
                    Singleton.Instance.playerStats.AddCoins(-cost, false);
                break;
            case CostType.Metacurrency:
                if (metacurrencyCost != null && metacurrencyCost.amount > 0)
                    metacurrencyCost.SubtractPlayerMetacurrency();
                break;
        }

        if (choiceTask == null) yield break;
        Task t = new Task(choiceTask.RunTask(dc), true);
        while (t.Running)
            yield return null;
    }
}
