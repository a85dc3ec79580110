/*
 * Reacts to a Rigidbody2D entering its trigger collider, filtering by an optional Ball
 * requirement, a minimum speed and a forward-direction check. An accepted entry raises the static
 * event, plays the optional sound, pooled visual and feedback effects, swaps sprite materials and
 * deactivates listed objects. With destroyOnTrigger set, it can hand a sprite to the floater
 * manager for a fade, then destroys itself.
 */
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Event that triggers when a Rigidbody2D passes correctly through this trigger zone.
/// - Ignores entries moving against the trigger's forward (red axis) if requireForwardMotion is true
/// - Detects lossyScale.x and flips the axis when scaled negatively
/// - Uses FMOD One-Shot (SFXInfo) and optional MMF_Player feedbacks
/// - Can self-destruct or fade-out after triggering
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class EffectPhysicalTrigger : MonoBehaviour
{
    [Tooltip("Minimum speed to count as a valid pass (0 to ignore).")]
    public float minSpeed = 0f;

    [Header("Gating")]
    [Tooltip("If true, only accept if the Rigidbody2D is moving 'forward' along this object's local +X (red axis). If localScale.x is negative, the direction is flipped.")]
    public bool requireForwardMotion = true;
    public bool ballOnly=true;

    [Header("Feels")]
    public SFXInfo triggerSFX;
    public PooledObjectData triggerVFX;
    public MMF_Player triggerFeel;

    [Header("One-shot Actions")]
    [Tooltip("Deactivate these objects on trigger (SetActive(false)).")]
    public List<GameObject> deactivateOnTrigger = new List<GameObject>();

    [Tooltip("Destroy this GameObject right after triggering.")]
    public bool destroyOnTrigger = false;

    public enum FadeOutSpriteType
    {
        none,
        scaleUp,
        floatUp
    }

    public FadeOutSpriteType fadeOutSpriteType = FadeOutSpriteType.none;
    public SpriteRenderer srForFadeOut;

    public float fadeOutSpriteDuration = 0.4f;
    public float fadeOutSpriteIntensity = 1f;

    [Header("Material Swap (optional)")]
    [Tooltip("Material applied while idle/armed.")]
    public Material normalMaterial;
    [Tooltip("Material applied when triggered.")]
    public Material triggeredMaterial;

    public SpriteRenderer[] spriteRenderers;

    /// <summary>
    /// Static, so subscribers hear every instance; raised once per accepted pass, before any effect
    /// plays.
    /// </summary>
    public static event Action<EffectPhysicalTrigger, Rigidbody2D> EffectPhysicalTriggerActivated;

    void Reset()
    {
        var col = GetComponent<Collider2D>();
        if (col) col.isTrigger = true; // keep triggers only
    }

    void OnEnable()
    {
        // Reapplying the idle material on each enable undoes a triggered material left from an
        // earlier activation.
        ApplyMaterial(normalMaterial);   // show "idle" look when activated
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        // With ballOnly set, colliders without a Ball component are dropped before any other
        // check.
        if (ballOnly && other.GetComponent<Ball>() ==null) return;

        Rigidbody2D rb = other.attachedRigidbody;
        if (rb == null) return;

        // Speed gate
        if (minSpeed > 0f)
        {
            // Squared values skip a square root: with minSpeed 2, a velocity of (1, 1) has
            // sqrMagnitude 2, below 4, and is rejected.
            if (rb.linearVelocity.sqrMagnitude < (minSpeed * minSpeed)) return;
        }

        // Directional gate
        if (requireForwardMotion)
        {
            // A negative world X scale mirrors the object, so with lossyScale.x of -1 and right
            // (1, 0), forward becomes (-1, 0).
            Vector2 forward = transform.right * (transform.lossyScale.x >= 0f ? 1f : -1f);
            Vector2 vel = rb.linearVelocity;

            float dot = Vector2.Dot(vel.normalized, forward.normalized);
            // Velocity (-3, 0) against forward (1, 0) gives dot -1 and is dropped; a zero velocity
            // normalizes to zero, giving dot 0, and is dropped too.
            if (dot <= 0f) return; // moving backwards (or no motion) → ignore
        }

        EffectPhysicalTriggerActivated?.Invoke(this, rb);

        // --- Action ---
        if (triggerSFX != null) triggerSFX.Play(transform.position); // 1-shot
        if (triggerVFX != null) triggerVFX.Spawn(transform.position, Quaternion.identity);
        if (triggerFeel != null) triggerFeel.PlayFeedbacks(transform.position);
        if (triggeredMaterial != null) ApplyMaterial(triggeredMaterial);

        // Deactivate targets (checking null elements for safety)
        if (deactivateOnTrigger != null)
        {
            for (int i = 0; i < deactivateOnTrigger.Count; i++)
            {
                if (deactivateOnTrigger[i] != null)
                {
                    deactivateOnTrigger[i].SetActive(false);
                }
            }
        }

        // One-shot destroy
        if (destroyOnTrigger)
        {
            // The fade works on a sprite passed to the floater manager, so it starts before the
            // Destroy below.
            if (fadeOutSpriteType != FadeOutSpriteType.none)
            {
                // Without an assigned fade sprite, the first SpriteRenderer on this object or its
                // children is used.
                SpriteRenderer sr = srForFadeOut == null ? GetComponentInChildren<SpriteRenderer>() : srForFadeOut;
                if (sr == null) return;

                switch (fadeOutSpriteType)
                {
                    case FadeOutSpriteType.none:
                        break;
                    case FadeOutSpriteType.scaleUp:
                        Singleton.Instance.floaterManager.SpawnScaleSpriteFadeOut(sr, fadeOutSpriteIntensity, fadeOutSpriteDuration);
                        break;
                    case FadeOutSpriteType.floatUp:
                        Singleton.Instance.floaterManager.SpawnFloatUpSpriteFadeOut(sr, fadeOutSpriteIntensity, fadeOutSpriteDuration);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            Destroy(gameObject);
        }
    }

    // --- Helpers ---
    void ApplyMaterial(Material m)
    {
        // A null material leaves every renderer unchanged, so an unset material keeps the current
        // look.
        if (m == null) return;

        foreach(SpriteRenderer sr in spriteRenderers)
        {
            if (sr != null)
            {
                sr.material = m;
            }
        }
    }
}
