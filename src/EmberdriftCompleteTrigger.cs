using System;
using UnityEngine;
using MoreMountains.Feedbacks;

/// <summary>
/// Place this in the level in the "complete" zone.
/// When the player triggers it, it plays VFX/SFX/Feel and then
/// broadcasts an event so other systems (e.g., UI) can react.
/// </summary>
public class EmberdriftCompleteTrigger : MonoBehaviour
{
    [Header("Feedback")]
    [Tooltip("VFX spawned when the player hits the complete trigger.")]
    public PooledObjectData completeVFX;

    [Tooltip("SFX played when the player hits the complete trigger.")]
    public SFXInfo completeSFX;

    [Tooltip("Feel (camera shake, etc.) played when the player hits the complete trigger.")]
    public MMF_Player completeFeel;

    [Header("Object Toggles")]
    [Tooltip("Objects to activate when the trigger is hit.")]
    public GameObject[] activateOnTrigger;

    [Tooltip("Objects to deactivate when the trigger is hit.")]
    public GameObject[] deactivateOnTrigger;

    /// <summary>
    /// Fired when the player completes the level via this trigger.
    /// The argument is this trigger component, so listeners can
    /// access any additional data if needed.
    /// </summary>
    public static event Action<EmberdriftCompleteTrigger> EmberdriftCompleteTriggered;

    private bool _triggered = false;

    private void OnTriggerEnter2D(Collider2D other)
    {
        // One-shot: _triggered is never reset, so each trigger instance completes the level at
        // most once.
        if (_triggered)
            return;

        // Only player should trigger this
        var emberdrift = other.GetComponentInParent<EmberdriftCharacterController>();
        if (emberdrift == null)
            return;

        _triggered = true;

        // --- Feedback ---
        // Prefer the controller's rigidbody position for VFX if available
        Vector3 spawnPos = emberdrift.rb != null
            ? (Vector3)emberdrift.rb.position
            : emberdrift.transform.position;

        if (completeVFX != null)
            completeVFX.Spawn(spawnPos);

        if (completeSFX != null)
            completeSFX.Play(default);

        if (completeFeel != null)
            completeFeel.PlayFeedbacks();

        // --- Object Toggles ---
        if (activateOnTrigger != null)
        {
            // Null entries are skipped, so empty slots in the inspector arrays are harmless.
            foreach (var go in activateOnTrigger)
            {
                if (go != null)
                    go.SetActive(true);
            }
        }

        if (deactivateOnTrigger != null)
        {
            foreach (var go in deactivateOnTrigger)
            {
                if (go != null)
                    go.SetActive(false);
            }
        }

        // --- Behaviour Logic / Event ---
        EmberdriftCompleteTriggered?.Invoke(this);
    }
}
