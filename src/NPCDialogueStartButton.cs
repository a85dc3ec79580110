using MoreMountains.Feedbacks;
using UnityEngine;

/// <summary>
/// Pooled world-space button; a trigger positions it, shows it while the player is in range and
/// hides it when they leave.
/// </summary>
public class NPCDialogueStartButton : MonoBehaviour, IButtonBehavior
{
    [Header("Feedbacks")]
    [Tooltip("Feedback to play when the button is shown.")]
    public MMF_Player showFeedback;

    [Tooltip("Feedback to play when the button is hidden (animated hide).")]
    public MMF_Player hideFeedback;

    [Header("SFX")]
    [Tooltip("SFX to play when the button is shown.")]
    public SFXInfo showSFX;

    [Header("Optional UI Control")]
    [Tooltip("CanvasGroup used to control visibility / interactability.")]
    public CanvasGroup canvasGroup; 
    // if assigned, we'll gate interactivity and visuals on it

    private Dialogue dialogue;
    /// <summary>
    /// Passed through to PlayDialogue; kept across calls until InitializeButton sets it again.
    /// </summary>
    private bool _pause = true;
    /// <summary>
    /// Guards Show/Hide so repeated enter or exit events don't restart feedbacks or replay the
    /// sound.
    /// </summary>
    private bool isVisible;

    public void InitializeButton(Vector2 worldPos, Dialogue dialogueToRun, bool pause = true)
    {
        transform.position = worldPos;  // World-space position
        dialogue = dialogueToRun;
        _pause = pause;
    }

    public void ShowButton()
    {
        // Already visible: replaying would restart the pop animation and sound on every trigger
        // event.
        if (isVisible) return;

        isVisible = true;

        // Interactivity ON
        if (canvasGroup != null) 
        { 
            canvasGroup.interactable = true; 
            canvasGroup.blocksRaycasts = true; 
        }

        // If HideFeedback is running, cut to the chase
        if (hideFeedback != null) hideFeedback.StopFeedbacks();

        // Play the show feedback (pop/fade-in/etc)
        if (showFeedback != null)
        {
            // Stopping first makes a quick re-show restart cleanly instead of layering two runs.
            showFeedback.StopFeedbacks(); //avoids stacking if you re-trigger quickly
            showFeedback.PlayFeedbacks();
        }

        if (showSFX != null) showSFX.Play(); 
    }

    public void HideButton()
    {
        // Skips the hide animation when the button was never shown.
        if (!isVisible) return;
        isVisible = false;

        // If ShowFeedback is running, cut to the chase
        if (showFeedback != null) showFeedback.StopFeedbacks();
        
        // Play the hide feedback
        if (hideFeedback != null)
        {
            hideFeedback.StopFeedbacks();
            hideFeedback.PlayFeedbacks();
        }

        // Interactivity OFF right away
        if (canvasGroup != null) 
        { 
            // Interactivity is cut before the hide animation finishes, so a fading button can't be
            // clicked.
            canvasGroup.interactable = false; 
            canvasGroup.blocksRaycasts = false; 
        }
    }

    /// <summary>
    /// Sets alpha to 0 directly and plays no feedback, unlike HideButton; only this path forces
    /// alpha.
    /// </summary>
    public void HideInstant()
    {
        // Useful at spawn so feedback doesn't run
        isVisible = false;

        // If any feedback is running, cut to the chase
        if (showFeedback != null) showFeedback.StopFeedbacks();
        if (hideFeedback != null) hideFeedback.StopFeedbacks();

        if (canvasGroup != null) 
        { 
            canvasGroup.alpha = 0f; 
            canvasGroup.interactable = false; 
            canvasGroup.blocksRaycasts = false; 
        }
    }

    public void ButtonEntered()
    {
    }

    public void ButtonExited()
    {
    }

    /// <summary>
    /// Ignored while hidden, while the CanvasGroup is non-interactable, or while another dialogue
    /// is playing.
    /// </summary>
    public void ButtonDown()
    {
        if (!isVisible) return;
        if (canvasGroup != null && !canvasGroup.interactable) return;

        if (Singleton.Instance.dialogueManager.IsPlayingDialogue())
        {
            return;
        }

        // Play the dialogue if we have one
        if (dialogue == null)
        {
            Debug.LogWarning("NPCDialogueStartButton clicked but no Dialogue assigned.", this);
            return;
        }

        // Try DialogueManager first
        if (Singleton.Instance != null && Singleton.Instance.dialogueManager != null)
        {
            Singleton.Instance.dialogueManager.PlayDialogue(dialogue, _pause);
            // Hidden after starting so the prompt doesn't stay over the character during the
            // conversation.
            HideButton();
            return;
        }
        
        Debug.LogWarning("No DialogueManager on Singleton.Instance; cannot start dialogue.", this);
    }
}
