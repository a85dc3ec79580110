/*
 * Switches the music manager to the configured FMOD event and finishes in the same frame.
 */
using UnityEngine;
using System.Collections;
using Unity.Collections;
using FMODUnity;

public class ChangeMusicDialogueTask : DialogueTask
{
    public EventReference music;
    public override IEnumerator RunTask(DialogueContext dc)
    {
        Singleton.Instance.musicManager.ChangeMusic(music, true, false);
        yield break;
    }
}
