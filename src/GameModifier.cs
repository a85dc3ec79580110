/*
 * Base for modifiers that react to game state machine events. Every hook does nothing by default,
 * so subclasses override only the events they need.
 */
using UnityEngine;

[System.Serializable]
public abstract class GameModifier
{
    public virtual void OnModAdd(GameStateMachine gsm)
    {

    }

    public virtual void OnStateMachineStart(GameStateMachine gsm)
    {
        
    }

    public virtual void OnBoardFinishedPopulating(GameStateMachine gsm)
    {

    }

    public virtual void RemoveModifier(GameStateMachine gsm)
    {

    }

    public virtual void OnSceneLoaded(string scene, GameObject sceneParent)
    {

    }
}
