/*
 * Deactivates the object when the board is cleared or the run ends, with both subscriptions held
 * only while the component is enabled.
 */
using UnityEngine;

public class DeactivateOnBoardClear : MonoBehaviour
{
    private void OnEnable()
    {
        GameStateMachine.ClearBoardAction += OnBoardClear;
        RunManager.RunEndedEvent += OnBoardClear;
    }

    private void OnDisable()
    {
        GameStateMachine.ClearBoardAction -= OnBoardClear;
        RunManager.RunEndedEvent -= OnBoardClear;
    }

    private void OnBoardClear()
    {
        gameObject.SetActive(false);
    }
}
