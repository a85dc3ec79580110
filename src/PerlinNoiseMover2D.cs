/*
 * Moves a spawned 2D rigidbody in a smooth wander around its spawn point. OnSpawn records that
 * point and picks random noise offsets, and each physics step samples Perlin noise for each axis
 * and turns it into a target offset. It then sets the velocity that reaches the target in one
 * fixed step, and until OnSpawn runs, the origin is the world origin.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class PerlinNoiseMover2D : MonoBehaviour, ISpawnBehavior
{
    [Header("Noise Settings")]
    [Tooltip("Scale of Perlin noise input. Higher values produce smoother motion.")]
    public Vector2 noiseScale = new Vector2(1f, 1f);

    [Tooltip("Speed at which noise input evolves over time.")]
    public Vector2 noiseSpeed = new Vector2(1f, 1f);

    [Tooltip("Maximum displacement from the original position.")]
    public Vector2 noiseStrength = new Vector2(1f, 1f);

    private Rigidbody2D rb;
    private Vector2 initialPosition;
    private float offsetX;
    private float offsetY;

    void FixedUpdate()
    {
        float time = Time.time;

        // Generate Perlin noise values
        float noiseX = Mathf.PerlinNoise((time * noiseSpeed.x + offsetX) / noiseScale.x, 0f);
        float noiseY = Mathf.PerlinNoise(0f, (time * noiseSpeed.y + offsetY) / noiseScale.y);

        // Noise in roughly 0..1 is recentred to -1..1 and scaled, so noise 0.75 with strength 2
        // gives a 1-unit offset.
        float moveX = (noiseX - 0.5f) * 2f * noiseStrength.x;
        float moveY = (noiseY - 0.5f) * 2f * noiseStrength.y;

        // Target position
        Vector2 targetPosition = initialPosition + new Vector2(moveX, moveY);

        // Calculate velocity to reach target position this frame.
        Vector2 newVelocity = (targetPosition - rb.position) / Time.fixedDeltaTime;

        // Directly set linear velocity.
        rb.linearVelocity = newVelocity;
    }

    private void OnEnable()
    {
        rb = GetComponent<Rigidbody2D>();
    }

    public void OnSpawn()
    {
        if (rb == null)
        {
            rb = GetComponent<Rigidbody2D>();
        }

        // Store starting position
        initialPosition = transform.position;

        // Random offsets to make motion unique per object
        offsetX = Random.Range(0f, 1000f);
        offsetY = Random.Range(0f, 1000f);
    }
}
