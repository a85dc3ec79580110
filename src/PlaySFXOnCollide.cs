/*
 * Plays this object's sound effect when its 2D collider hits, or optionally enters a trigger with,
 * a collider on an allowed layer, with louder sounds for faster impacts. Collisions use the
 * physics-reported relative velocity, while triggers estimate it from both Rigidbody2D velocities.
 * Both paths feed PlayForSpeed, which maps speed to 0..1, shapes it with the curve, then maps it
 * into the output volume window.
 */
using UnityEngine;

public class PlaySFXOnCollide : MonoBehaviour
{
    [Header("SFX")]
    public SFXInfo sfx;

    [Header("Triggers (optional)")]
    [Tooltip("Also fire when entering a trigger. Speed is estimated from attached Rigidbodies.")]
    public bool includeTriggerEnter = false;
    public bool onlyWhileDynamic = false;
    [Tooltip("Only react to collisions with these layers (the OTHER collider’s layer).")]
    public LayerMask collideWithLayers = ~0;

    [Header("Volume Mapping")]
    [Tooltip("Input speed window (relative collision speed). X = speed mapped to min volume, Y = speed mapped to max volume.")]
    public Vector2 inputRelativeVelocity = new Vector2(0f, 12f);

    [Tooltip("Output volume window. X = min volume, Y = max volume.")]
    public Vector2 outputVolume = new Vector2(0.25f, 0.5f);

    [Tooltip("Optional shaping of the 0..1 volume interpolation.")]
    public AnimationCurve responseCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    [System.NonSerialized]
    public float lastComputedVolume01;

    private Rigidbody2D rb;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
    }

    private void OnCollisionEnter2D(Collision2D c)
    {
        if (!IsLayerAllowed(c.collider.gameObject.layer))
            return;

        float speed = c.relativeVelocity.magnitude;
        PlayForSpeed(speed);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!includeTriggerEnter)
            return;

        if (!IsLayerAllowed(other.gameObject.layer))
            return;

        float speed = EstimateRelativeSpeed(other);
        PlayForSpeed(speed);
    }

    private bool IsLayerAllowed(int otherLayer)
    {
        // Tests the other layer's bit in the mask, so layer 8 checks bit value 256; the default ~0
        // allows every layer.
        return (collideWithLayers.value & (1 << otherLayer)) != 0;
    }

    private void PlayForSpeed(float speed)
    {
        if (sfx == null)
            return;

        // Playback is skipped only when a Rigidbody2D exists and is not dynamic; an object without
        // one still plays.
        if (onlyWhileDynamic && rb != null && rb.bodyType != RigidbodyType2D.Dynamic)
            return;

        // 1) Input window mapping (0..1)
        float t = 0f;
        // Equal window ends would leave InverseLerp with no range, so t stays 0 and the sound
        // plays at minimum volume.
        if (inputRelativeVelocity.x != inputRelativeVelocity.y)
            t = Mathf.InverseLerp(inputRelativeVelocity.x, inputRelativeVelocity.y, speed);

        // 2) Optional curve shaping
        t = Mathf.Clamp01(responseCurve != null ? responseCurve.Evaluate(t) : t);

        lastComputedVolume01 = t;

        // 3) Output window mapping
        float vol = Mathf.Lerp(outputVolume.x, outputVolume.y, t);
        vol = Mathf.Clamp01(vol);

        sfx.Play(transform.position, vol);
    }

    private float EstimateRelativeSpeed(Collider2D other)
    {
        // Try to get velocities from rigidbodies. If missing, treat as 0’s.
        Rigidbody2D rbA = GetComponent<Rigidbody2D>();
        Rigidbody2D rbB = other.attachedRigidbody;

        // A missing Rigidbody2D counts as standing still, so two bodies without one report speed 0
        // and play at minimum volume.
        Vector2 vA = rbA != null ? rbA.linearVelocity : Vector2.zero;
        Vector2 vB = rbB != null ? rbB.linearVelocity : Vector2.zero;

        return (vB - vA).magnitude;
    }
}
