/*
 * Instantiates the spinner prefab at the dialogue box's item slot parent. After half a second it
 * runs SpinRoutine until done, then destroys the spinner if destroyAfter is set. The context and
 * its dialogueBox must be non-null.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SpinWheelDialogueTask : DialogueTask
{
    public WheelSpinner wheelSpinnerPrefab;
    public bool destroyAfter;
    public override IEnumerator RunTask(DialogueContext dc)
    {
        WheelSpinner spinner = Object.Instantiate(wheelSpinnerPrefab, dc.dialogueBox.itemSlotParent.transform.position, Quaternion.identity);
        yield return new WaitForSeconds(.5f);
        Task spinTask = new Task(spinner.SpinRoutine(dc));
        while (spinTask.Running) yield return null;
        if (destroyAfter) Object.Destroy(spinner.gameObject);
    }
}
