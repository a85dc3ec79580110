/*
 * Steers a kinematic body toward the first Ball that enters its trigger and keeps following it
 * with a PID controller. OnTriggerEnter2D locks onto a ball and resets the controller state.
 * FixedUpdate then turns the position error into a velocity each physics step. A static
 * Ball.BallDisabledEvent, subscribed while enabled, releases the ball and stops the body.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D))]
public class FollowBallPID : MonoBehaviour, ISpawnBehavior
{
    

    [Header("PID Gains")]
    public float Kp = 5f;
    public float Ki = 0f;
    public float Kd = 0.1f;

    [Header("Speed Limits")]
    public float maxSpeed = 10f;

    [Header("Detection")]
    [Tooltip("Collider (set as trigger) to detect Ball entry")]
    public Collider2D triggerCollider;

    private Rigidbody2D rb;
    private Ball currentBall;

    private Vector2 integral;
    private Vector2 lastError;
    public MoreMountains.Feedbacks.MMF_Player followStartFeel;

    void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        integral = Vector2.zero;
        lastError = Vector2.zero;

        // Being kinematic, the body is moved only by the velocity FixedUpdate sets. Collisions and
        // other forces do not push it.
        rb.bodyType = RigidbodyType2D.Kinematic;

        if (triggerCollider == null)
            Debug.LogWarning("Trigger Collider not assigned on " + name);
    }

    public void OnSpawn()
    {

        
    }

    void OnEnable()
    {
        Ball.BallDisabledEvent += OnBallDisabled;
    }

    void OnDisable()
    {
        Ball.BallDisabledEvent -= OnBallDisabled;
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        // Only one ball is followed at a time. Later entries are ignored until OnBallDisabled
        // clears currentBall.
        if (currentBall != null)
            return;

        var ball = other.GetComponent<Ball>();
        if (ball != null)
        {
            currentBall = ball;
            // The integral and last error are cleared so a new chase does not inherit windup or a
            // stale derivative from the previous ball.
            integral = Vector2.zero;
            lastError = Vector2.zero;
            if (followStartFeel != null)
                followStartFeel.PlayFeedbacks();
            
        }
    }

    void FixedUpdate()
    {
        if (currentBall == null)
            return;

        Vector2 target = currentBall.transform.position;
        Vector2 current = rb.position;

        Vector2 error = target - current;
        integral += error * Time.fixedDeltaTime;
        // With Kp 5, Kd 0.1, a 0.02 s step and a first error of (2,0) against a zero last error:
        // the P term is (10,0) and the derivative is (100,0). Its D term is (10,0), so the
        // velocity comes to (20,0) before clamping.
        Vector2 derivative = (error - lastError) / Time.fixedDeltaTime;

        Vector2 velocity = Kp * error
                         + Ki * integral
                         + Kd * derivative;

        // The example's (20,0) is clamped to length maxSpeed, giving (10,0). Direction is kept and
        // only magnitude is limited.
        velocity = Vector2.ClampMagnitude(velocity, maxSpeed);

        rb.linearVelocity = velocity;
        lastError = error;
    }

    private void OnBallDisabled(Ball b)
    {
        if (b == currentBall)
        {
            currentBall = null;
            // Zeroing the velocity matters because a kinematic body would otherwise keep drifting
            // at its last set velocity.
            rb.linearVelocity = Vector2.zero;
        }
    }
}
