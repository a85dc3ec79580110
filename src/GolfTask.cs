/*
 * Runs an explanation line, hides the dialogue box, and spawns the golf game prefab at the origin.
 * It then waits on the game's GolfRoutine and destroys the game object once that routine stops
 * running.
 */
using System.Collections;
using UnityEngine;

public class GolfTask : DialogueTask
{
    public GolfStateMachine golfGamePrefab;
    public DialogueLine explanationLine;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        //do explanation

        Task explanationtask = new Task(explanationLine.RunTask(dc));

        while (explanationtask.Running) { yield return null; }

        //hide dialogue box
        dc.dialogueBox.HideDialogueBox();

        //instantiate golf game, run task until destroyed

        GolfStateMachine gsm =  Instantiate(golfGamePrefab, Vector3.zero, Quaternion.identity);
        Task golfTask = new Task(gsm.GolfRoutine(dc));
        while (golfTask.Running) { yield return null; }
        Destroy(gsm.gameObject);
    }


}
