using System.Collections;
using UnityEngine;

/// <summary>
/// One step of a dialogue (a line, a choice, a branch, a reward...). Dialogues hold their tasks by
/// [SerializeReference], so a task is a plain serialized object, not a Unity object; it runs as a
/// coroutine on its own Task runner and the dialogue waits for it to finish before the next step.
/// </summary>
[System.Serializable]
public abstract class DialogueTask
{
    public abstract IEnumerator RunTask(DialogueContext dc);

    /// <summary>
    /// Makes an event slot under the dialogue box's item slot parent, at its origin, for an item the
    /// player may take from the dialogue. The caller destroys the slot when done.
    /// </summary>
    public static ItemSlot CreateItemSlot(DialogueContext dc)
    {
        ItemSlot slot = Object.Instantiate(Singleton.Instance.itemManager.itemSlotPrefab, dc.dialogueBox.itemSlotParent);
        slot.transform.localPosition = Vector3.zero;
        slot.isEventSlot = true;
        return slot;
    }

    // Tasks are not Unity objects, so the Object helpers they call are forwarded here.
    protected static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        return Object.Instantiate(original, parent);
    }

    protected static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        return Object.Instantiate(original, position, rotation);
    }

    protected static void Destroy(Object obj, float t = 0f)
    {
        Object.Destroy(obj, t);
    }
}
