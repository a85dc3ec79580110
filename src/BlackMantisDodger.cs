/*
 * Moves this object in repeated hops to random points in a ring around centerPoint, or around the
 * world origin when it is unset, fading the sprite's opacity along each hop. Start caches the
 * sprite colour, places the object at a random point and launches one endless coroutine. That
 * coroutine alternates a timed move with a wait, reading both lengths from the difficulty values
 * on every cycle. While the shared pause manager reports paused, both timers stop advancing.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class BlackMantisDodger : MonoBehaviour
{
    [Header("Spawn Settings")]
    public Transform centerPoint;
    
    public float minRadius = 1f;
    public float maxRadius = 3f;

    [Tooltip("Speed multiplier per difficulty.")]
    public DifficultyFloat speedMultiplier;

    [Tooltip("Duration of each move per difficulty.")]
    public DifficultyFloat moveDuration;

    [Tooltip("Delay between moves per difficulty.")]
    public DifficultyFloat delayBetweenMoves;

    [Header("Movement Settings")]
    [Tooltip("Defines how speed changes over the move duration (0 to 1).")]
    public AnimationCurve speedCurve = AnimationCurve.Linear(0, 1, 1, 1);

    [Tooltip("Assign your SpriteRenderer here to control opacity.")]
    public SpriteRenderer spriteRenderer;

    [Header("Fade Settings")]
    public AnimationCurve opacityCurve = AnimationCurve.Linear(0, 1, 1, 1);

    private Rigidbody2D rb;
    /// <summary>
    /// Only its alpha is replaced during a move, so the opacity curve sets absolute alpha rather
    /// than scaling the original. It is restored after each hop.
    /// </summary>
    private Color baseColor;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
    }

    private void Start()
    {
        if (spriteRenderer != null)
        {
            baseColor = spriteRenderer.color;
        }
        transform.position = GetRandomPosition();
        StartCoroutine(DodgeRoutine());
    }

    private IEnumerator DodgeRoutine()
    {
        while (true)
        {
            // A pause before a hop clears velocity and rechecks next frame without choosing a
            // target.
            if (Singleton.Instance.pauseManager.isPaused)
            {
                rb.linearVelocity = Vector2.zero;
                yield return null;
                continue;
            }

            Vector2 startPos = transform.position;
            Vector2 targetPos = GetRandomPosition();
            float duration = moveDuration.GetFloat();
            float elapsed = 0f;

            // A duration of zero or less skips this loop, so the object snaps straight to the
            // target.
            while (elapsed < duration)
            {
                if (!Singleton.Instance.pauseManager.isPaused)
                {
                    elapsed += Time.deltaTime;
                    // With duration 0.5 and elapsed 0.6, the ratio clamps to 1, so the last frame
                    // lands on the target.
                    float normalizedTime = Mathf.Clamp01(elapsed / duration);
                    transform.position = Vector2.Lerp(startPos, targetPos, normalizedTime);
                    
                    if (spriteRenderer != null)
                    {
                        Color color = baseColor;
                        color.a = opacityCurve.Evaluate(normalizedTime);
                        spriteRenderer.color = color;
                    }
                }
                yield return null;
            }

            transform.position = targetPos;
            rb.linearVelocity = Vector2.zero;

            if (spriteRenderer != null)
            {
                spriteRenderer.color = baseColor;
            }

            float delay = delayBetweenMoves.GetFloat();
            float delayTimer = 0f;
            while (delayTimer < delay)
            {
                if (!Singleton.Instance.pauseManager.isPaused)
                {
                    delayTimer += Time.deltaTime;
                }
                yield return null;
            }
        }
    }

    private Vector2 GetRandomPosition()
    {
        float angle = Random.Range(0f, 360f);
        Vector2 direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
        // Distance is uniform in radius, not area. For example, angle 90 and distance 2 give an
        // offset of (0, 2).
        float distance = Random.Range(minRadius, maxRadius);

        // Unity's bool conversion treats a missing or destroyed centerPoint as false, so the
        // origin is used.
        return (centerPoint ? (Vector2)centerPoint.position : Vector2.zero) + (direction * distance);
    }
}
