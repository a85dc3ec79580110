/*
 * Pushes any Rigidbody2D inside its trigger along a fixed direction. Awake forces the collider
 * into trigger mode so overlaps are reported instead of blocking. OnTriggerStay2D adds a per-step
 * force scaled by the fixed timestep. In Impulse mode, OnTriggerEnter2D also adds one full
 * unscaled impulse on entry.
 */
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class ForceZone :MonoBehaviour
{
    

    [Header("Force Settings")]

    [Tooltip("Direction of the force to apply to any Rigidbody2D inside the zone")]
    public Vector2 forceDirection = Vector2.up;

    [Tooltip("Strength (magnitude) of the applied force")]
    public float forceStrength = 10f;

    [Tooltip("Choose Force for continuous push or Impulse for one-off burst on enter")]
    public ForceMode2D forceMode = ForceMode2D.Force;

    public float multiplier = 1f;
    
    private Collider2D _collider;

    private void Reset()
    {
        // Ensure the collider is a trigger in the editor
        _collider = GetComponent<Collider2D>();
        // Reset runs when the component is added or reset in the editor, so the collider shows as
        // a trigger before play.
        _collider.isTrigger = true;
    }

    private void Awake()
    {
        _collider = GetComponent<Collider2D>();
        // Without trigger mode the trigger callbacks below would never fire.
        if (!_collider.isTrigger)
            _collider.isTrigger = true;
    }

    private void OnTriggerStay2D(Collider2D other)
    {
        // attachedRigidbody lets a child collider still push its parent body. Colliders without a
        // body are ignored.
        Rigidbody2D rb = other.attachedRigidbody;
        if (rb != null)
        {
            // Apply force continuously every physics frame
            Vector2 scaledForce = forceDirection.normalized * forceStrength * multiplier;
            // For example, direction (3,4) normalizes to (0.6,0.8). At strength 10, multiplier 1
            // and a 0.02 s fixed step, each stay call adds (0.12,0.16) in forceMode. This call
            // runs in Impulse mode too, adding small impulses every step.
            rb.AddForce(scaledForce * Time.fixedDeltaTime, forceMode);
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Extra impulse upon entering when in Impulse mode
        if (forceMode == ForceMode2D.Impulse)
        {
            Rigidbody2D rb = other.attachedRigidbody;
            if (rb != null)
            {
                Vector2 scaledForce = forceDirection.normalized * forceStrength * multiplier;
                // This entry impulse is not scaled by the timestep. In the example above it adds
                // (6,8) at once.
                rb.AddForce(scaledForce, ForceMode2D.Impulse);
            }
        }
    }





}
