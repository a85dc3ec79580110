/*
 * Moves the game's launcher to a random point inside a world-space rectangle when the item effect
 * fires, animating the move over time. TriggerItemEffect finds the launcher through the game
 * singleton and picks a target with TryGetRandomTargetPosition. It then runs MoveLauncherRoutine
 * as a coroutine hosted on the GameStateMachine. The routine turns firing off for the move and
 * restores the earlier setting afterwards. _moveRoutine and _previousAllowFiring carry that state,
 * so a new trigger can cancel an unfinished move and put firing back first.
 */
using System.Collections;
using UnityEngine;

[System.Serializable]
public class MoveLauncherWithinBoundsItemEffect : ItemEffect
{
    [Header("Bounds (World Space)")]
    [Tooltip("Minimum (x,y) world position the launcher can be moved to.")]
    public Vector2 minWorldPos = new Vector2(-4.0f, -3.5f);

    [Tooltip("Maximum (x,y) world position the launcher can be moved to.")]
    public Vector2 maxWorldPos = new Vector2(4.0f, -1.0f);

    [Header("Axes")]
    [Tooltip("If true, only X is randomized; Y stays as-is.")]
    public bool onlyMoveHorizontally = true;

    [Tooltip("If true, only Y is randomized; X stays as-is.")]
    public bool onlyMoveVertically = false;

    [Header("Movement")]
    [Tooltip("How long (in seconds) it takes to move the launcher.")]
    public float moveDuration = 0.25f;

    [Tooltip("Optional ease curve for the movement (0..1 on both axes).")]
    public AnimationCurve moveCurve = AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f);

    [Header("Overlap Avoidance")]
    [Tooltip("If true, the launcher will only move to a position that does not overlap certain layers within a given radius.")]
    public bool preventOverlapWithLayers = false;

    [Tooltip("Layers that should NOT be overlapped by the launcher at its new position.")]
    public LayerMask overlapLayers;

    [Tooltip("Radius around the new launcher position to test for overlaps.")]
    public float overlapRadius = 0.75f;

    [Tooltip("Maximum random samples to try before giving up on finding a non-overlapping position.")]
    public int maxRandomSamples = 20;

    /// <summary>
    /// Handle to the running move coroutine, null when idle; it was started on the
    /// GameStateMachine, so it must be stopped through that same object.
    /// </summary>
    private Coroutine _moveRoutine;
    /// <summary>
    /// Firing flag saved by the running routine; null means nothing is saved, so the restore in
    /// TriggerItemEffect keeps the current flag.
    /// </summary>
    private bool? _previousAllowFiring;

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (GameSingleton.Instance == null 
            || GameSingleton.Instance.gameStateMachine == null
            || GameSingleton.Instance.gameStateMachine.launcher == null)
        {
            Debug.LogWarning("MoveLauncherWithinBoundsItemEffect: Missing GameStateMachine or Launcher.");
            return;
        }

        GameStateMachine gsm = GameSingleton.Instance.gameStateMachine;
        Transform launcherTransform = gsm.launcher.transform;

        Vector3 currentPos = launcherTransform.position;

        // Clamp duration so it never goes negative
        if (moveDuration < 0f)
        {
            // Writes back to the serialized field, so the clamp stays on this instance for later
            // triggers.
            moveDuration = 0f;
        }

        Vector3 targetPos;
        // Returning here happens before any running move is stopped, so a failed pick leaves an
        // in-progress move untouched.
        if (!TryGetRandomTargetPosition(currentPos, out targetPos))
        {
            Debug.LogWarning("MoveLauncherWithinBoundsItemEffect: Could not find a non-overlapping position; launcher will not move.");
            return;
        }

        // Stop any in-progress movement so overlapping effects don't fight
        if (_moveRoutine != null)
        {
            gsm.StopCoroutine(_moveRoutine);
            // Stopping the coroutine skips its own restore at the end, so the saved flag is put
            // back here; without this, the new routine would save the already-false flag and
            // firing would stay off after it finishes.
            gsm.allowFiring = _previousAllowFiring ?? gsm.allowFiring;
            _moveRoutine = null;
        }

        // Run the movement on the GameStateMachine
        _moveRoutine = gsm.StartCoroutine(MoveLauncherRoutine(gsm, launcherTransform, currentPos, targetPos));
    }

    private bool TryGetRandomTargetPosition(Vector3 currentPos, out Vector3 targetPos)
    {
        // Helper to generate a random X/Y candidate given current axes settings
        Vector2 GenerateCandidate()
        {
            // Random.value runs from 0 to 1, so each axis lands between min and max; with the
            // defaults and a value of 0.25, x = -4 + 0.25 * 8 = -2.
            float x = Mathf.Lerp(minWorldPos.x, maxWorldPos.x, Random.value);
            float y = Mathf.Lerp(minWorldPos.y, maxWorldPos.y, Random.value);

            // When both flags are true or both are false, neither axis is held, so both are
            // randomized.
            if (onlyMoveHorizontally && !onlyMoveVertically)
            {
                y = currentPos.y;
            }
            else if (onlyMoveVertically && !onlyMoveHorizontally)
            {
                x = currentPos.x;
            }

            return new Vector2(x, y);
        }

        // If we don't care about overlaps at all, just return the first candidate
        if (!preventOverlapWithLayers)
        {
            Vector2 candidate = GenerateCandidate();
            targetPos = new Vector3(candidate.x, candidate.y, currentPos.z);
            return true;
        }

        // At least one sample is tried even when maxRandomSamples is zero or negative.
        int samples = Mathf.Max(1, maxRandomSamples);

        // Try a few random positions and pick the first that doesn't hit forbidden layers
        for (int i = 0; i < samples; i++)
        {
            Vector2 candidate = GenerateCandidate();
            // Any 2D collider on overlapLayers within overlapRadius of the candidate point rejects
            // it and another sample is drawn.
            Collider2D col = Physics2D.OverlapCircle(candidate, overlapRadius, overlapLayers);
            if (col == null)
            {
                targetPos = new Vector3(candidate.x, candidate.y, currentPos.z);
                return true;
            }
        }

        // Could not find a suitable position within the sample budget
        targetPos = currentPos; // Fallback, but we won't move in this case
        return false;
    }

    private IEnumerator MoveLauncherRoutine(GameStateMachine gsm, Transform launcherTransform, Vector3 startPos, Vector3 targetPos)
    {
        // Temporarily disallow firing while moving (if that was already on, restore it)
        bool previousAllowFiring = gsm.allowFiring;
        // Also stored in the field so TriggerItemEffect can restore it if this routine is stopped
        // mid-move.
        _previousAllowFiring = previousAllowFiring;
        gsm.allowFiring = false;

        // The duration is read once, so edits to moveDuration during the move do not change this
        // run.
        float duration = Mathf.Max(0.0f, moveDuration);

        if (duration <= 0.0f)
        {
            launcherTransform.position = targetPos;
        }
        else
        {
            float elapsed = 0.0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // With duration 0.25 and 0.1 s elapsed, t = 0.4; the clamp holds t at 1 when the
                // last frame overshoots.
                float t = Mathf.Clamp01(elapsed / duration);

                // Optional easing curve
                if (moveCurve != null && moveCurve.keys.Length > 0)
                {
                    // Vector3.Lerp clamps t to 0..1, so a curve that overshoots cannot push the
                    // launcher past either end.
                    t = moveCurve.Evaluate(t);
                }

                launcherTransform.position = Vector3.Lerp(startPos, targetPos, t);

                yield return null;
            }

            // Snap to final position
            launcherTransform.position = targetPos;
        }

        // Restore whatever allowFiring state was before
        gsm.allowFiring = previousAllowFiring;

        // Clearing both fields marks the effect idle, so the next trigger has nothing to stop or
        // restore.
        _moveRoutine = null;
        _previousAllowFiring = null;
    }

    /// <summary>
    /// Uses the same flag checks as GenerateCandidate, so setting both flags reads as a full random
    /// position.
    /// </summary>
    public override string GetDescription()
    {
        if (onlyMoveHorizontally && !onlyMoveVertically)
        {
            return "move the launcher to a random horizontal position";
        }
        else if (onlyMoveVertically && !onlyMoveHorizontally)
        {
            return "move the launcher to a random vertical position";
        }
        else
        {
            return "move the launcher to a random position within its bounds";
        }
    }
}
