/*
 * Dialogue step that grants extra balls through the game state machine, then finishes at once.
 */
using UnityEngine;

public class AddBallsDialogueTask : DialogueTask
{
    public int ballsToAdd = 1;

    public override System.Collections.IEnumerator RunTask(DialogueContext dc)
    {
        GameSingleton.Instance.gameStateMachine.AddExtraBall(ballsToAdd);
        yield break;
    }
}
