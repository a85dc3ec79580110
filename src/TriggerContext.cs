using UnityEngine;

/// <summary>
/// Fields the caller leaves unset stay null, or Vector2.zero for the vector fields.
/// </summary>
public class TriggerContext
{
    public Ball ball;                // The ball that owns this activation
    public Cabbage cabbage;          // Cabbage context (if any)
    public Vector2 point;            // Trigger point (e.g., collision or pin)
    public Vector2 normal;           // Collision normal (optional)
    public Vector2 relativeVelocity; // Relative velocity at impact (optional)
    public Item itemA;
    public GameObject collidedObject;
    public ChatterAvatar chatterAvatar;
}
