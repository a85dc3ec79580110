/*
 * Sets the state machine's timer mode and duration each time the board finishes populating.
 */
using UnityEngine;

public class TimerModifier : GameModifier
{
    public GameStateMachine.TimerMode timerMode;
    public float timerDuration = 10f;

    public override void OnBoardFinishedPopulating(GameStateMachine gsm)
    {
        gsm.SetTimerMode(timerMode, timerDuration);
    }
}
