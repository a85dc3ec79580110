/*
 * Turns a pooled trigger bubble into a carrier for the first Ball that touches it, holding that
 * ball frozen at the bubble's centre. The bubble pops when weapon fire is pressed, when it rises
 * above maxY, or when a random countdown runs out. Popping releases the ball, plays the effects
 * and hands the bubble back to its pool. OnEnable restarts the countdown on every reuse, and
 * OnDisable releases any ball still held.
 */
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class Bubble : MonoBehaviour, ISpawnBehavior
{
    [Header("Pool Reference")]
    [Tooltip("PooledObjectData for bubble itself, used to despawn back into pool")]
    public PooledObjectData bubblePool;

    [Header("Timer Settings")]
    [Tooltip("Minimum time in seconds before the bubble pops")]
    public float minPopDelay = 2f;
    [Tooltip("Maximum time in seconds before the bubble pops")]
    public float maxPopDelay = 5f;

    [Header("Y Limit")]
    [Tooltip("Maximum Y position before the bubble auto-pops")]
    public float maxY = 10f;

    [Header("Launch Settings")]
    [Tooltip("Minimum pop angle in degrees (0 = right, 90 = up)")]
    public float minPopAngle = 75f;
    [Tooltip("Maximum pop angle in degrees (0 = right, 90 = up)")]
    public float maxPopAngle = 105f;
    [Tooltip("Minimum pop speed")]
    public float minPopSpeed = 5f;
    [Tooltip("Maximum pop speed")]
    public float maxPopSpeed = 10f;

    [Header("Pop Effects")]
    [Tooltip("Pooled VFX to play when popping")]
    public PooledObjectData popVFX;
    [Tooltip("SFX to play when popping")]
    public SFXInfo popSFX;

    private Collider2D trigger;
    private float countdownTimer;

    // Store the currently attached ball
    private Ball attachedBall;

    private void Awake()
    {
        trigger = GetComponent<Collider2D>();
        // Forced to a trigger so that overlaps reach OnTriggerEnter2D instead of pushing objects
        // away.
        trigger.isTrigger = true;
    }

    private void OnEnable()
    {
        OnSpawn();
    }

    // Called when bubble is despawned
    private void OnDisable()
    {
        // If a ball is still attached, detach it safely
        if (attachedBall != null)
        {
            DetachBall(attachedBall);
            attachedBall = null;
        }
    }

    private void Update()
    {
        // A pop caused by weapon fire passes false, so the ball is released without a new launch
        // velocity.
        if (Singleton.Instance.playerInputManager.weaponFireDown)
        {
            Pop(false);
            return;
        }

        // Auto pop if above maxY
        if (transform.position.y > maxY)
        {
            Pop();
            return;
        }

        countdownTimer -= Time.deltaTime;
        if (countdownTimer <= 0f)
        {
            Pop();
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Holds one ball at most. Further overlaps are ignored until the held ball is released.
        if (attachedBall != null) return;

        Ball ball = other.GetComponent<Ball>();
        if (ball != null)
        {
            AttachBall(ball);
        }
    }

    private void AttachBall(Ball ball)
    {
        attachedBall = ball;

        // Parenting with a zero local position makes the ball ride along with the bubble. Turning
        // off simulation and the collider stops physics from moving it or setting off more
        // triggers.
        ball.transform.SetParent(transform);
        ball.transform.localPosition = Vector3.zero;

        if (ball.rb != null)
            ball.rb.simulated = false;

        if (ball.col != null)
            ball.col.enabled = false;
    }

    private void DetachBall(Ball ball)
    {
        if (ball.rb != null)
            ball.rb.simulated = true;

        if (ball.col != null)
            ball.col.enabled = true;

        // Reparent the ball back to the game world
        if (ball.transform.parent == transform)
        {
            if (GameSingleton.Instance != null)
            {
                ball.transform.SetParent(GameSingleton.Instance.objectPoolManager.transform);
            }
            else
            {
                ball.transform.SetParent(null);
            }
        }
    }

    public void Pop(bool applyVel = true)
    {
        if (attachedBall != null)
        {
            Ball ball = attachedBall;

            DetachBall(ball);

            float angle = Random.Range(minPopAngle, maxPopAngle);
            float speed = Random.Range(minPopSpeed, maxPopSpeed);

            float radians = angle * Mathf.Deg2Rad;
            // Example: angle 90 gives dir (0, 1), so a speed of 7 sends the ball straight up at 7.
            // The defaults of 75–105 degrees keep launches mostly upward.
            Vector2 dir = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));

            if (ball.rb != null && applyVel)
                ball.rb.linearVelocity = dir * speed;

            // Cleared before the bubble goes back to its pool, so OnDisable does not detach the
            // ball a second time.
            attachedBall = null;
        }

        // Play pooled VFX
        if (popVFX)
        {
            popVFX.Spawn((Vector2)transform.position, Quaternion.identity);
        }

        // Play SFX
        if (popSFX != null)
        {
            popSFX.Play(transform.position);
        }

        if (bubblePool)
        {
            // Disable bubble and return to pool
            GameSingleton.Instance.objectPoolManager.ReturnToPool(bubblePool, gameObject);
        }   
        else
        {
            // Fallback if not pooled
            gameObject.SetActive(false);
        }
    }

    // Pools call this when this object is activated
    public void OnSpawn()
    {
        // With the defaults, each spawn pops after somewhere between 2 and 5 seconds.
        countdownTimer = Random.Range(minPopDelay, maxPopDelay);
    }
}
