using System;
using UnityEngine;

/// <summary>
/// Collectable coin for Emberdrift. Requires a Collider2D on the same GameObject.
/// When the player triggers it, it plays SFX, spawns pooled VFX, fires a static event,
/// and then hides/destroys itself.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class EmberdriftCoin : MonoBehaviour
{
    [Header("Visuals")]
    [Tooltip("SpriteRenderer used for the coin visuals and floater sprite.")]
    public SpriteRenderer coinSpriteRenderer;

    [Tooltip("VFX spawned when the coin is picked up.")]
    public PooledObjectData pickupVFX;

    [Tooltip("SFX played when the coin is picked up.")]
    public SFXInfo pickupSFX;

    [Tooltip("If true, this object will be deactivated on pickup (instead of destroyed).")]
    public bool deactivateOnPickup = true;

    /// <summary>
    /// Fired when the coin is collected. The argument is this coin component.
    /// Listeners can use this to update score, currency, etc.
    /// </summary>
    public static event Action<EmberdriftCoin> EmberdriftCoinCollectedEvent;

    private bool _collected = false;

    private void Reset()
    {
        var col = GetComponent<Collider2D>();
        col.isTrigger = true;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Only respond to the Emberdrift character
        var emberdrift = other.GetComponent<EmberdriftCharacterController>()
                         ?? other.GetComponentInParent<EmberdriftCharacterController>();
        if (emberdrift == null)
            return;

        Collect();
    }

    /// <summary>
    /// Guarded by _collected so the pickup runs once per instance, even if several colliders of the
    /// character enter in the same frame.
    /// </summary>
    private void Collect()
    {
        if (_collected)
            return;

        _collected = true;

        // VFX
        if (pickupVFX != null)
            pickupVFX.Spawn(transform.position);

        // SFX
        if (pickupSFX != null)
            pickupSFX.Play(default);

        // Floater: show the coin sprite floating up & fading out
        if (coinSpriteRenderer != null &&
            Singleton.Instance != null &&
            Singleton.Instance.floaterManager != null)
        {
            Singleton.Instance.floaterManager.SpawnFloatUpSpriteFadeOut(coinSpriteRenderer, 1f, -1f);
        }

        // Event for any listeners (Score, Currency, etc.)
        EmberdriftCoinCollectedEvent?.Invoke(this);

        // Deactivating keeps the instance so it can be reactivated later. Destroying removes it
        // for good, and Destroy only takes effect at the end of the frame.
        if (deactivateOnPickup)
        {
            gameObject.SetActive(false);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
