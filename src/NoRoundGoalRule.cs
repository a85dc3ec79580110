/*
 * Turns the round goal off when the state machine starts and again when each board finishes
 * populating, and turns it back on when the modifier is removed.
 */
using System;
using UnityEngine;

[System.Serializable]
public class NoRoundGoalRule : GameModifier
{
    public override void OnStateMachineStart(GameStateMachine gsm)
    {
        if (gsm == null) return;
        gsm.SetNoRoundGoal();
    }

    public override void OnBoardFinishedPopulating(GameStateMachine gsm)
    {
        if (gsm == null) return;
        gsm.SetNoRoundGoal();
    }

    public override void RemoveModifier(GameStateMachine gsm)
    {
        if (gsm == null) return;
        gsm.SetYesRoundGoal();
    }
}
