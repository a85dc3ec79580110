/*
 * Clicking this collider asks the game state machine to stop the current try, then notifies static
 * listeners.
 */
using System;
using UnityEngine;

public class StopTryButton : MonoBehaviour
{
    public static Action StopButtonPressedAction;
    
    private void OnMouseDown()
    {
        if (GameSingleton.Instance != null)
        {
            GameSingleton.Instance.gameStateMachine.StopTry();
        }
        
        StopButtonPressedAction?.Invoke();
    }
}
