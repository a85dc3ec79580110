/*
 * Destroys its GameObject outright, rather than deactivating it, when the state machine clears the
 * board.
 */
using UnityEngine;
using UnityEngine.Events;

public class DestroyOnRoundComplete : MonoBehaviour
{
    void OnEnable()
    {
        GameStateMachine.ClearBoardAction += ClearBoardListener;
    }
    void OnDisable()
    {
        GameStateMachine.ClearBoardAction -= ClearBoardListener;
    }
    void ClearBoardListener() { Destroy(gameObject); }
}
