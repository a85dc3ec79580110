using System.Collections;
using UnityEngine;
using MoreMountains.Feedbacks;

/// <summary>
/// Each counted ball bounce moves this object a fraction of the way toward the target, and it turns
/// back toward its spawn point when it gets close.
/// </summary>
public class FromSpawnToTargetOnBallBounce : MonoBehaviour, ISpawnBehavior
{
    [Header("Step Logic")]
    [Tooltip("Only step once every X ball bounces. 1 = every bounce, 2 = every second bounce, etc.")]
    [Min(1)] public int everyXBounces = 1;

    [Tooltip("Each step moves this fraction of the remaining distance toward the destination (0..1).")]
    [Range(0f, 1f)] public float stepFraction = 0.15f;

    [Tooltip("How long (seconds) a single step animation takes.")]
    [Min(0f)] public float stepDuration = 0.2f;

    [Tooltip("Consider we have arrived when within this distance of the destination.")]
    [Min(0f)] public float arriveThreshold = 0.05f;

    [Header("Positions")]
    [Tooltip("World-space target to move toward.")]
    public Vector3 targetPosition;

    [Header("Facing")]
    [Tooltip("Optional: the transform to rotate so its red axis (+X) points toward the destination. Defaults to this.transform.")]
    public Transform transformToRotate;

    [Header("FX")]
    [Tooltip("Played once at the start of each step.")]
    public MMF_Player stepFeel;

    // internals
    private bool _headingToTarget = true;   // true: spawn->target, false: target->spawn
    private Vector3 _spawnPos;
    private Vector3 CurrentDestination => _headingToTarget ? targetPosition : _spawnPos;

    /// <summary>
    /// Counts every bounce of any Ball, across all balls, for as long as this is enabled.
    /// </summary>
    private int _bounceCounter = 0;
    private int _pendingSteps = 0;
    private bool _isStepping = false;
    private Coroutine _stepCR;

    public void OnSpawn()
    {
        // The spawn position is captured here, so OnSpawn must run before the first step or the
        // return leg heads to the default zero vector.
        _spawnPos = transform.position;
        _headingToTarget = true;

        if (!transformToRotate)
            transformToRotate = transform; // face the rigidbody itself unless overridden
    }

    private void OnEnable()
    {
        Ball.BallCollidedEvent += OnBallCollided;
    }

    private void OnDisable()
    {
        Ball.BallCollidedEvent -= OnBallCollided;
        if (_stepCR != null) StopCoroutine(_stepCR);
        _stepCR = null;
        _isStepping = false;
        _pendingSteps = 0;
    }

    private void OnBallCollided(Ball b, Collision2D col)
    {
        _bounceCounter++;

        int k = Mathf.Max(1, everyXBounces);
        // With everyXBounces 3, bounces 3, 6, 9 each queue a step.
        if (_bounceCounter % k != 0) return;

        // Mark that we owe one (or more) steps; start processing if idle.
        _pendingSteps++;
        TryStartStep();
    }

    private void TryStartStep()
    {
        if (_isStepping || _pendingSteps <= 0) return;
        _stepCR = StartCoroutine(StepOnce());
    }

    private IEnumerator StepOnce()
    {
        _isStepping = true;
        _pendingSteps--;

        // If we're "close enough" to the current destination, immediately flip and use the new destination.
        if ((transform.position - CurrentDestination).sqrMagnitude <= arriveThreshold * arriveThreshold)
        {
            FlipDirection();
        }

        // Compute a fractional step toward the *current* destination.
        Vector3 start = transform.position;
        Vector3 dest = CurrentDestination;
        // Covers a fixed share of what is left, e.g. 0.15 of 10 units is 1.5, then 0.15 of 8.5, so
        // it slows and relies on arriveThreshold to ever flip.
        Vector3 stepTarget = Vector3.Lerp(start, dest, Mathf.Clamp01(stepFraction));

        // Optional FX: play once per step.
        stepFeel?.PlayFeedbacks();

        // Smoothly move to the next intermediate point over stepDuration.
        float t = 0f;
        float dur = Mathf.Max(0f, stepDuration);

        if (dur <= Mathf.Epsilon)
        {
            // Instant step
            transform.position = stepTarget;
            FaceDestination(CurrentDestination);
        }
        else
        {
            while (t < dur)
            {
                t += Time.deltaTime;
                float a = Mathf.Clamp01(t / dur);

                // (Optional) Re-face toward the current destination during the animation
                FaceDestination(CurrentDestination);

                transform.position = Vector3.Lerp(start, stepTarget, a);
                yield return null;
            }
            // Snap exactly to the intermediate target
            transform.position = stepTarget;
        }

        // After completing this step, check if we've effectively reached the (current) destination.
        if ((transform.position - CurrentDestination).sqrMagnitude <= arriveThreshold * arriveThreshold)
        {
            FlipDirection();
            FaceDestination(CurrentDestination); // point along new heading
        }

        _isStepping = false;

        // If more bounces happened while we were stepping, process the next one right away.
        if (_pendingSteps > 0)
            TryStartStep();
    }

    private void FlipDirection()
    {
        _headingToTarget = !_headingToTarget;
    }

    private void FaceDestination(Vector3 destination)
    {
        // Face where we're *going* (destination), with red axis (+X).
        Vector3 from = transformToRotate.position;
        Vector3 to = destination;
        Vector3 desired = to - from;
        // Skips rotation when already at the destination, since a zero vector has no direction.
        if (desired.sqrMagnitude < 1e-8f) return;
        transformToRotate.right = desired.normalized;
    }
}
