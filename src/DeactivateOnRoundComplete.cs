/*
 * Deactivates its GameObject on the state machine's clear-board action, subscribed only while
 * enabled.
 */
using UnityEngine;
using UnityEngine.Events;

public class DeactivateOnRoundComplete : MonoBehaviour
{
    void OnEnable()
    {
        GameStateMachine.ClearBoardAction += ClearBoardListener;
    }
    void OnDisable()
    {
        GameStateMachine.ClearBoardAction -= ClearBoardListener;
    }
    void ClearBoardListener() { gameObject.SetActive(false); }
}
