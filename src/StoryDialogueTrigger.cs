/*
 * Base for serializable story triggers. InitializeTrigger stores the manager and subscribes
 * through the subclass's HookEvents, and RemoveTrigger unsubscribes. When a subclass event calls
 * TryPlay, one dialogue is picked at random or in a cycling order and handed to the dialogue
 * manager. With playOnlyOnce, a SaveManager story flag keyed by saveDataName blocks later plays.
 * That flag is set only after a non-null dialogue is handed off.
 */
using System.Collections.Generic;
using UnityEngine;


[System.Serializable]
public abstract class StoryDialogueTrigger
{
    [Header("Dialogue")]
    public List<Dialogue> dialoguesToPlay = new List<Dialogue>();

    public enum SelectionMode { Random, InSequence }
    public SelectionMode selectionMode = SelectionMode.InSequence;

    [Tooltip("If true, pause gameplay while the dialogue plays.")]
    public bool pauseDialogue;

    [Tooltip("If true, will set a bool flag in SaveManager using 'saveDataName' after the first play and never trigger again.")]
    public bool playOnlyOnce = true;

    [Tooltip("Key used in SaveManager's storyFlags dictionary.")]
    public string saveDataName = "story.flag.uniqueName";

    // sequence cursor
    [System.NonSerialized] private int _sequenceIndex;

    protected StoryManager storyManager;
    protected SaveManager Save => Singleton.Instance.saveManager;
    protected DialogueManager DMan => Singleton.Instance.dialogueManager;

    public virtual void InitializeTrigger(StoryManager manager)
    {
        storyManager = manager;
        HookEvents();
    }

    public virtual void RemoveTrigger(StoryManager manager)
    {
        UnhookEvents();
    }

    protected abstract void HookEvents();
    protected abstract void UnhookEvents();

    protected bool AlreadyPlayedOnce()
    {
        // With playOnlyOnce false the flag is never read, so the trigger can fire every time.
        return playOnlyOnce && Save.GetStoryFlag(saveDataName);
    }

    protected void MarkPlayed()
    {
        if (playOnlyOnce)
            Save.SetStoryFlag(saveDataName, true);
    }

    protected void TryPlay()
    {
        if (dialoguesToPlay == null || dialoguesToPlay.Count == 0)
            return;

        if (AlreadyPlayedOnce())
            return;

        Dialogue dlg = null;

        if (selectionMode == SelectionMode.Random)
        {
            // The int overload excludes the upper bound, so idx runs from 0 to Count-1.
            int idx = Random.Range(0, dialoguesToPlay.Count);
            dlg = dialoguesToPlay[idx];
        }
        else
        {
            // InSequence
            _sequenceIndex = Mathf.Clamp(_sequenceIndex, 0, Mathf.Max(0, dialoguesToPlay.Count - 1));
            // The clamp guards against a list that shrank since the last call: a cursor of 5 on a
            // 3-item list becomes 2 and plays item 2, then advances to 3 % 3 = 0. The cursor
            // advances even when the picked entry is null.
            dlg = dialoguesToPlay[_sequenceIndex];
            _sequenceIndex = (_sequenceIndex + 1) % Mathf.Max(1, dialoguesToPlay.Count);
        }

        if (dlg != null)
        {
            // A null pick plays nothing and leaves the played flag unset, so a later trigger can
            // still play.
            DMan.PlayDialogue(dlg, pauseDialogue, 0.5f);
            MarkPlayed();
        }
    }
}
