/*
 * Calls RemoveLife on the player stats, then waits one second before the dialogue moves on.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RemoveLifeDialogueTask : DialogueTask
{
    public override IEnumerator RunTask(DialogueContext dc)
    {
        Singleton.Instance.playerStats.RemoveLife();
        yield return new WaitForSeconds(1f);
    }
}
