/*
 * Turns off pause through the pause manager and finishes in the same frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UnpauseDialogueTask : DialogueTask
{
    public override IEnumerator RunTask(DialogueContext dc)
    {
        Singleton.Instance.pauseManager.SetPaused(false);
        yield break;
    }
}
