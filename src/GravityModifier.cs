/*
 * Sets gravity once the board is populated.
 */
using UnityEngine;

public class GravityModifier : GameModifier
{
    public Vector2 newGravityVector = new Vector2(0f, -9.81f);

    public override void OnBoardFinishedPopulating(GameStateMachine gsm)
    {
        // Uses the global GameSingleton state machine rather than the gsm argument.
        GameSingleton.Instance.gameStateMachine.SetGravity(newGravityVector);
    }
}
