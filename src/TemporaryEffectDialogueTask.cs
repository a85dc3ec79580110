/*
 * Adds the configured temporary modifier, with its stack count, to the singleton's temporary
 * modifier manager. A null modifier or zero or negative stacks ends silently. A missing singleton
 * or manager logs a warning first. The task finishes in the same frame.
 */
using System.Collections;
using UnityEngine;

[System.Serializable]
public class TemporaryEffectDialogueTask : DialogueTask
{
    /// <summary>
    /// SerializeReference lets this field hold an instance of any serializable TemporaryModifier
    /// subclass chosen in the inspector.
    /// </summary>
    [Tooltip("The temporary modifier to apply when this dialogue task runs.")]
    [SerializeReference]
    public TemporaryModifier temporaryModifier;
    [Tooltip("How many stacks of the modifier to apply.")]
    public int stacks = 1;

    public override IEnumerator RunTask(DialogueContext dc)
    {
        if (temporaryModifier == null || stacks <= 0)
            yield break;

        if (Singleton.Instance == null)
        {
            Debug.LogWarning("TemporaryEffectDialogueTask: Singleton.Instance is null; cannot apply temporary modifier.");
            yield break;
        }

        TemporaryModifierManager manager = Singleton.Instance.temporaryModifierManager;
        if (manager == null)
        {
            Debug.LogWarning("TemporaryEffectDialogueTask: temporaryModifierManager is null on Singleton.Instance; cannot apply temporary modifier.");
            yield break;
        }

        // The same configured modifier object is passed each time this task runs.
        manager.AddModifier(temporaryModifier, stacks);

        yield break;
    }
}
