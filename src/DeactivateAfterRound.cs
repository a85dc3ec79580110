/*
 * Hides its GameObject when the game state machine exits the bounce state, listening only while
 * enabled.
 */
using UnityEngine;

public class DeactivateAfterRound : MonoBehaviour
{
    void OnEnable()
    {
        GameStateMachine.ExitingBounceStateAction += BounceStateExitedListener;
    }
    void OnDisable()
    {
        GameStateMachine.ExitingBounceStateAction -= BounceStateExitedListener;
    }
    void BounceStateExitedListener() { gameObject.SetActive(false); }
}
