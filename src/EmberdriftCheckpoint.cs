using System;
using UnityEngine;
using MoreMountains.Feedbacks;

/// <summary>
/// Marks a checkpoint in the Emberdrift level. When the player drives into this,
/// we play VFX + SFX + Feel and notify all EmberdriftCheckpoint listeners.
/// Requires a Collider2D (trigger).
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class EmberdriftCheckpoint : MonoBehaviour
{
    /// <summary>
    /// SFX is played without a null check, unlike the VFX and Feel fields below, so this field must
    /// be assigned.
    /// </summary>
    public SFXInfo hitSFX;
    public PooledObjectData hitVFX;
    public MMF_Player hitMMF;

    public GameObject activateOnHit;

    [Tooltip("If true, this checkpoint will be registered on Start (useful for the starting checkpoint).")]
    public bool registerOnStart = false;

    /// <summary>
    /// Fired when the player "hits" this checkpoint.
    /// The argument is this checkpoint component.
    /// </summary>
    public static event Action<EmberdriftCheckpoint> EmberdriftCheckpointHit;

    /// <summary>
    /// Runs when the component is added or reset in the editor. RequireComponent guarantees the
    /// collider exists, and it is made a trigger so OnTriggerEnter2D fires.
    /// </summary>
    private void Reset()
    {
        var col = GetComponent<Collider2D>();
        col.isTrigger = true;
    }

    private void Start()
    {
        // Fired from Start, so only listeners subscribed by then receive this starting
        // registration.
        if (registerOnStart)
            EmberdriftCheckpointHit?.Invoke(this);

        if (activateOnHit != null)
            activateOnHit.SetActive(false);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Only care about the Emberdrift character
        var emberdrift = other.GetComponent<EmberdriftCharacterController>()
                       ?? other.GetComponentInParent<EmberdriftCharacterController>();
        if (emberdrift == null)
            return;

        // Feedback
        hitSFX.Play(transform.position);

        if (hitVFX != null)
            hitVFX.Spawn(transform.position);

        if (hitMMF != null)
            hitMMF.PlayFeedbacks();

        // Nothing latches a hit here: every entry by the character replays the feedback and fires
        // the event again.
        if (activateOnHit != null)
            activateOnHit.SetActive(true);
        // Behaviour logic: notify listeners that this checkpoint was hit
        EmberdriftCheckpointHit?.Invoke(this);
    }
}
