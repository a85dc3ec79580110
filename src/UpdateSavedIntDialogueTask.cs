/*
 * Reads the saved int, then sets it, adds to it or subtracts from it, and writes the result back.
 * A null target does nothing.
 */
using System.Collections;
using UnityEngine;

public class UpdateSavedIntDialogueTask : DialogueTask
{
    [Header("Target")]
    public SavedIntVariable target;

    [Header("Operation")]
    public OperationType operation;

    [Tooltip("For Set: this is the exact value.\nFor Add/Subtract: this is the amount to add or subtract.")]
    public int value;

    public enum OperationType
    {
        Set,        // target = value
        Add,        // target = target + value
        Subtract    // target = target - value
    }

    public override IEnumerator RunTask(DialogueContext context)
    {
        if (target != null)
        {
            int current = target.GetValue();
            // Starting from the current value means an unlisted operation writes back the same
            // number.
            int newValue = current;

            switch (operation)
            {
                case OperationType.Set:
                    newValue = value;
                    break;

                case OperationType.Add:
                    newValue = current + value;
                    break;

                case OperationType.Subtract:
                    // Results are not clamped; a current 4 minus 6 stores -2.
                    newValue = current - value;
                    break;
            }

            // SetValue is called even when the value did not change, as with Set to the same
            // number.
            target.SetValue(newValue);
        }

        yield break;
    }
}
