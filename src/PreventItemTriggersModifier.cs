/*
 * Disables item triggers when the board finishes populating and re-enables them on removal.
 */
using UnityEngine;

[System.Serializable]
public class PreventItemTriggersModifier : GameModifier
{
    public bool preventItemTriggers = true;
    public bool turnOffTimer = true;
    public bool resetGravity = true;

    public override void OnBoardFinishedPopulating(GameStateMachine gsm)
    {
        if (gsm == null) return;
        gsm.AllowItemTriggers(!preventItemTriggers, resetGravity, turnOffTimer, GameStateMachine.TimerMode.none, 10f);
    }

    public override void RemoveModifier(GameStateMachine gsm)
    {
        if (gsm == null) return;
        // Removal ignores this modifier's fields and passes the same fixed arguments every time.
        gsm.AllowItemTriggers(true, true, false, GameStateMachine.TimerMode.none, 10f);
    }
}
