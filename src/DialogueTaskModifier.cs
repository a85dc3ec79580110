/*
 * Starts a configured dialogue task at one chosen game state machine event, either startup or the
 * board finishing populating, and passes along the pause flag.
 */
using UnityEngine;

public class DialogueTaskModifier : GameModifier
{
    [SerializeReference]public DialogueTask task;
    public enum TaskTiming{gsmStart, boardFinishedPopulating};
    /// <summary>
    /// Each of the two hooks below checks this value, so only the matching event starts the task.
    /// </summary>
    public TaskTiming taskTiming;

    public bool pause = true;

    public override void OnStateMachineStart(GameStateMachine gsm)
    {
        if(taskTiming == TaskTiming.gsmStart)
            StartTask();
    }
    public override void OnBoardFinishedPopulating(GameStateMachine gsm)
    {
        if(taskTiming == TaskTiming.boardFinishedPopulating)
            StartTask();
    }

    void StartTask()
    {   
        Singleton.Instance.dialogueManager.PlayDialogueTask(task, pause);
    }
}
