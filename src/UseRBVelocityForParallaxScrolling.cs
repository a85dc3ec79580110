/*
 * Scrolls the material's parallax offset from this body's velocity. Start seeds the running offset
 * from the material's current vector. Each frame it adds the velocity (negated if invert) times
 * scrollMultiplier per axis times deltaTime, writing back only x and y. For example, velocity (10,
 * 0) with multiplier (0.05, 0) and invert moves x by -0.5 per second.
 */
using UnityEngine;

/// <summary>
/// Drives a material's parallax offset using the Rigidbody2D velocity.
/// Attach to an object with a Rigidbody2D; assign the material you want to update.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class UseRBVelocityForParallaxScrolling : MonoBehaviour
{
    [Header("References")]
    public Material parallaxMaterial;

    [Header("Scroll Settings")]
    public Vector2 scrollMultiplier = new Vector2(0.05f, 0f);
    public bool invert = true;
    public string parallaxOffsetProperty = "_ParallaxOffset";

    private Rigidbody2D rb;
    private Vector2 currentOffset;
    private int propertyID;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        // The ID is cached once, so changing parallaxOffsetProperty after Awake has no effect.
        propertyID = Shader.PropertyToID(parallaxOffsetProperty);
    }

    private void Start()
    {
        if (parallaxMaterial != null)
        {
            Vector4 offset = parallaxMaterial.GetVector(propertyID);
            currentOffset = new Vector2(offset.x, offset.y);
        }
    }

    private void Update()
    {
        if (parallaxMaterial == null || rb == null) return;

        Vector2 velocity = rb.linearVelocity;
        if (invert)
            velocity = -velocity;

        currentOffset += velocity * scrollMultiplier * Time.deltaTime;

        // Reading the vector first keeps the material's z and w components unchanged.
        Vector4 parallaxOffsetVector = parallaxMaterial.GetVector(propertyID);
        parallaxOffsetVector.x = currentOffset.x;
        parallaxOffsetVector.y = currentOffset.y;
        parallaxMaterial.SetVector(propertyID, parallaxOffsetVector);
    }
}
