/*
 * Hands control from dialogue to the Emberdrift scene and back. It hides and deactivates the
 * dialogue box, clears the dialogue pause and the player pause, and loads the scene exclusively
 * through the run manager. It then waits frame by frame until the platformer raises its run-exited
 * event. Afterwards it unsubscribes and, when a scene name is set, moves the player to that scene
 * at the given spawn.
 */
using System.Collections;
using UnityEngine;

public class EmberdriftDialogueTask : DialogueTask
{
    [Header("Return Destination")]
    [SerializeField]
    private string sceneName;

    [SerializeField]
    private string spawnId;

    public static readonly string EmberdriftSceneName = "Emberdrift";

    public override IEnumerator RunTask(DialogueContext context)
    {
        bool runCompleted = false;

        // The local handler sets this call's own runCompleted flag, and the same delegate instance
        // is needed to unsubscribe from the static event later.
        void OnExited() => runCompleted = true;
        PlatformerStateMachine.EmberdriftRunExited += OnExited;

        // Hide the dialogue box so it doesn't interfere with the Emberdrift UI
        if (context != null && context.dialogueBox != null)
        {
            context.dialogueBox.HideDialogueBox();
            context.dialogueBox.gameObject.SetActive(false);
        }

        // Ensure the dialogue pause is cleared before loading the new scene
        if (Singleton.Instance != null && Singleton.Instance.dialogueManager != null)
        {
            Singleton.Instance.dialogueManager.SetDialogueForcingPause(false);
        }

        // Lift any player pause (e.g. if interacted with while paused)
        if (Singleton.Instance != null && Singleton.Instance.pauseManager != null)
        {
            Singleton.Instance.pauseManager.SetPaused(false);
        }

        if (Singleton.Instance != null && Singleton.Instance.runManager != null)
        {
            Singleton.Instance.runManager.GoToSceneExclusive(EmberdriftSceneName);
        }
        else
        {
            Debug.LogWarning("EmberdriftDialogueTask: RunManager or Singleton.Instance is missing – cannot load Emberdrift scene.");
            // Unsubscribes before leaving early, otherwise the handler would stay attached to the
            // static event with no coroutine waiting on it.
            PlatformerStateMachine.EmberdriftRunExited -= OnExited;
            yield break;
        }

        while (!runCompleted)
        {
            yield return null;
        }

        PlatformerStateMachine.EmberdriftRunExited -= OnExited;

        // Return the player to the overworld
        if (!string.IsNullOrEmpty(sceneName))
        {
            // This branch is reached only when a scene name is set, and spawnId is passed on as it
            // is, even if it is empty.
            if (Singleton.Instance != null && Singleton.Instance.overworldManager != null)
            {
                Singleton.Instance.overworldManager.ChangeSceneBySpawn(sceneName, spawnId);
            }
            else
            {
                Debug.LogWarning("EmberdriftDialogueTask: OverworldManager or Singleton.Instance is missing – cannot return to overworld.");
            }
        }
    }
}
