/*
 * Moves the object along a list of waypoint offsets, measured from where it stands when following
 * starts. Following starts on OnSpawn, or on every enable if restartOnEnable is set.
 * StartFollowing turns the offsets into absolute targets and hold times, then runs a single
 * MoveRoutine coroutine. That coroutine eases across each segment at a constant speed, holds at
 * the waypoint, and asks a local advance function for the next index according to the end
 * condition. While PauseManager reports a pause, both motion and hold timers stand still.
 * OnDisable stops the routine and clears the precomputed lists and ping-pong direction, so the
 * next start rebuilds them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class FollowTrajectory : MonoBehaviour, ISpawnBehavior
{
  
    /// <summary>
    /// An offset is added to the start position's x and y. Negative holdSeconds values are raised
    /// to zero when targets are built.
    /// </summary>
    [System.Serializable]
     public struct Waypoint
    {
        [Tooltip("2D offset from the spawn position.")]
        public Vector2 offset;

        [Min(0f)]
        [Tooltip("Seconds to wait after arriving at this waypoint before moving on.")]
        public float holdSeconds;
    }

    [System.Serializable]
    public enum EndCondition
    {
        LoopEndlessly,          // 0 -> 1 -> 2 -> ... -> N-1 -> 0
        PingPongEndlessly,      // 0 -> 1 -> ... -> N-1 -> N-2 -> ... -> 0
        DeactivateAtEnd         // 0 -> 1 -> ... -> N-1, then deactivate (after final hold)
    }

 

    [Header("Path (2D Offsets)")]
    [Tooltip("Waypoints are relative to the object's position at spawn. Z is preserved from spawn.")]
    public List<Waypoint> trajectoryPoints = new List<Waypoint>();
    /// <summary>
    /// Deactivated at the end of a DeactivateAtEnd path. When null, this GameObject is deactivated
    /// instead.
    /// </summary>
    public GameObject objectToDeactivate;
    [Header("Timing")]
    [Min(0f)]
    [Tooltip("Units per second. Segment duration is distance / speed.")]
    public float speed = 3f;

    /// <summary>
    /// The sampled value is clamped to 0..1 before use, so a curve that overshoots cannot carry the
    /// object past either end of a segment.
    /// </summary>
    [Tooltip("Position curve per segment. X=normalized time (0..1), Y=normalized position (0..1).")]
    public AnimationCurve positionCurveBetweenPoints = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    [Header("Behavior")]
    public EndCondition endCondition = EndCondition.DeactivateAtEnd;

    [Tooltip("If true, restart from the beginning any time this object is (re)enabled.\nOtherwise only starts when spawned via OnSpawn().")]
    public bool restartOnEnable = false;

    [Tooltip("If true, rotate to face the instantaneous travel direction (Z-forward for 2D).")]
    public bool faceDirection = false;

    private Vector3 _spawnPosition;
    private float _spawnZ;

    private Coroutine _moveRoutine;

    // State for ping-pong direction
    private bool _goingForward = true;

    // Precomputed absolute targets
    private readonly List<Vector3> _absoluteTargets = new List<Vector3>();
    /// <summary>
    /// Each index matches the same index in _absoluteTargets. Both are refilled together and
    /// cleared together.
    /// </summary>
    private readonly List<float> _holds = new List<float>();

        public void OnSpawn()
    {
            StartFollowing(fromEnable: false);
        }

    void OnEnable()
    {
        if (restartOnEnable)
            StartFollowing(true);
    }

    void OnDisable()
    {
        // Without this reset, a re-enable would reuse the old targets, which are computed from the
        // previous start position, and could resume ping-pong in the reverse direction.
        if (_moveRoutine != null)
        {
            StopCoroutine(_moveRoutine);
            _moveRoutine = null;
        }
        // Reset ping-pong state so next run is clean
        _absoluteTargets.Clear();
        _holds.Clear();
        _goingForward = true;
    }

    private void StartFollowing(bool fromEnable)
    {
        // A restart stops any running path first, so two routines never move the same transform.
        if (_moveRoutine != null)
        {
            StopCoroutine(_moveRoutine);
            _moveRoutine = null;
        }

        // The start point is read now, not at Awake, so offsets are relative to wherever the
        // object stands when following begins.
        _spawnPosition = transform.position;
        _spawnZ = _spawnPosition.z;

        // Precompute targets once at spawn/enable
        BuildAbsoluteTargetsAndHolds();

        if (_absoluteTargets.Count == 0)
            return;

        _moveRoutine = StartCoroutine(MoveRoutine());
    }

    private void BuildAbsoluteTargetsAndHolds()
    {
        _absoluteTargets.Clear();
        _holds.Clear();

        if (trajectoryPoints == null || trajectoryPoints.Count == 0)
            return;

        for (int i = 0; i < trajectoryPoints.Count; i++)
        {
            var wp = trajectoryPoints[i];
            Vector3 abs = new Vector3(
                _spawnPosition.x + wp.offset.x,
                _spawnPosition.y + wp.offset.y,
                _spawnZ
            );
            _absoluteTargets.Add(abs);
            _holds.Add(Mathf.Max(0f, wp.holdSeconds));
        }
    }

    private IEnumerator MoveRoutine()
    {
        // Start from the spawn position
        int index = 0;                    // next waypoint to move to
        // The first segment runs from the start position to waypoint 0, not from waypoint 0. A
        // zero offset on the first waypoint therefore means a zero-length first segment.
        Vector3 currentStart = _spawnPosition;

        // Advances the index per end condition; returns false when the path is finished
        System.Func<int, bool> advanceIndex = (int i) =>
        {
            switch (endCondition)
            {
                case EndCondition.LoopEndlessly:
                    // With 3 waypoints the order is 0, 1, 2, 0, 1, and so on. After the last point
                    // the next segment heads straight back to waypoint 0.
                    index = (i + 1) % _absoluteTargets.Count;
                    return true;

                case EndCondition.PingPongEndlessly:
                    {
                        if (_goingForward)
                        {
                            if (i + 1 >= _absoluteTargets.Count)
                            {
                                _goingForward = false;
                                // With 4 waypoints, reaching 3 flips direction and targets 2,
                                // giving 0, 1, 2, 3, 2, 1, 0, 1. With a single waypoint the index
                                // stays 0 in both directions.
                                index = Mathf.Max(0, _absoluteTargets.Count - 2);
                            }
                            else index = i + 1;
                        }
                        else
                        {
                            if (i - 1 < 0)
                            {
                                _goingForward = true;
                                index = (_absoluteTargets.Count > 1) ? 1 : 0;
                            }
                            else index = i - 1;
                        }
                        return true;
                    }

                case EndCondition.DeactivateAtEnd:
                default:
                    {
                        // By the time this runs, MoveRoutine has already waited out the last
                        // waypoint's hold. HoldThenDeactivate is therefore given zero seconds and
                        // deactivates on its first step.
                        if (i + 1 >= _absoluteTargets.Count)
                        {
                            // We’ve arrived at the final target; after final hold, deactivate
                            StartCoroutine(HoldThenDeactivate(0f));
                            return false;
                        }
                        index = i + 1;
                        return true;
                    }
            }
        };

        while (true)
        {
            if (_absoluteTargets.Count == 0)
                yield break;

            Vector3 target = _absoluteTargets[index];
            float segmentLen = Vector2.Distance(new Vector2(currentStart.x, currentStart.y),
                                                new Vector2(target.x, target.y));

            // Consecutive waypoints at the same spot, or a first waypoint at offset zero, take
            // this branch. It also avoids dividing by a zero length below.
            if (segmentLen <= Mathf.Epsilon)
            {
                // Zero-length segment: snap to target, hold, advance
                transform.position = target;
                yield return HoldAt(index);

                if (!advanceIndex(index))
                    yield break;

                currentStart = target;
                continue;
            }

            // Segment duration based on speed and distance
            if (speed <= 0f)
            {
                // Non-physical speed: just wait a frame to avoid freezing the app
                if (!isActiveAndEnabled)
                    yield break;
                // With zero speed the routine waits a frame and retries the same segment. It does
                // not advance until speed becomes positive or the component is disabled.
                yield return null;
                continue;
            }

            // For example, a segment of 6 units at speed 3 lasts 2 seconds, whatever the easing
            // curve.
            float duration = segmentLen / speed;
            float elapsed = 0f;

            Vector3 lastPos = transform.position;

            while (elapsed < duration)
            {
                // While paused, elapsed time does not grow, so the segment resumes exactly where
                // it stopped.
                if (PauseManager.IsPaused())
                {
                    yield return null;
                    continue;
                }

                elapsed += Time.deltaTime;

                // Elapsed can overshoot duration on the last frame. Clamping keeps the final
                // sample at 1, which is exactly the target.
                float normalized = (duration > 0f) ? Mathf.Clamp01(elapsed / duration) : 1f;
                float curved = positionCurveBetweenPoints != null ? positionCurveBetweenPoints.Evaluate(normalized) : normalized;
                curved = Mathf.Clamp01(curved);

                // LerpUnclamped is used because the curved value is already clamped to 0..1.
                Vector3 pos = Vector3.LerpUnclamped(currentStart, target, curved);
                pos.z = _spawnZ; // preserve spawn z

                if (faceDirection)
                {
                    // The step from the previous frame's position gives the travel direction.
                    // Steps shorter than about 0.001 units are skipped, so a stalled frame does
                    // not snap the rotation.
                    Vector2 dir = (pos - lastPos);
                    if (dir.sqrMagnitude > 1e-6f)
                    {
                        // Subtracting 90 degrees turns the object's local up axis, rather than its
                        // right axis, toward the travel direction.
                        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                        // For 2D, typically face with rotation around Z
                        transform.rotation = Quaternion.AngleAxis(angle - 90f, Vector3.forward);
                    }
                }

                transform.position = pos;
                lastPos = pos;

                yield return null;
            }

            // Arrive at target, then hold
            transform.position = target;
            // The exact target is set first so rounding in the last frame never leaves the object
            // short. It then holds for that waypoint's seconds.
            yield return HoldAt(index);

            // Prepare next segment
            // Choose next index per end condition (this also handles deactivate)
            if (!advanceIndex(index))
                yield break;

            currentStart = target;
        }
    }

    /// <summary>
    /// An index outside the list counts as no hold. Paused frames do not count toward the hold, and
    /// disabling the component ends the wait early.
    /// </summary>
    private IEnumerator HoldAt(int waypointIndex)
    {
        float hold = (waypointIndex >= 0 && waypointIndex < _holds.Count) ? _holds[waypointIndex] : 0f;
        if (hold <= 0f)
            yield break;

        float waited = 0f;
        while (waited < hold)
        {
            if (!isActiveAndEnabled) yield break;
            if (!PauseManager.IsPaused())
                waited += Time.deltaTime;
            yield return null;
        }
    }

    private IEnumerator HoldThenDeactivate(float holdSeconds)
    {
        // Hold on the final target before deactivating
        float waited = 0f;
        while (waited < holdSeconds)
        {
            if (!isActiveAndEnabled) yield break;
            if (!PauseManager.IsPaused())
                waited += Time.deltaTime;
            yield return null;
        }
        // For DeactivateAtEnd, the whole path is finished here. Once this object is inactive,
        // OnDisable clears its state, and it must be re-enabled or respawned to run again.
        if (objectToDeactivate != null)
        {
            objectToDeactivate.SetActive(false);
        }
        else
        {
            gameObject.SetActive(false);
        }
    }
    
    
    /// <summary>
    /// The preview uses the current transform position as the start. Once the object has moved, the
    /// drawn path shifts with it rather than staying at the recorded start.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        if (trajectoryPoints == null || trajectoryPoints.Count == 0)
            return;

        Vector3 spawn = transform.position;
        float z = spawn.z;

        Gizmos.color = Color.cyan;

        // points
        for (int i = 0; i < trajectoryPoints.Count; i++)
        {
            var wp = trajectoryPoints[i];
            Vector3 p = new Vector3(spawn.x + wp.offset.x,
                spawn.y + wp.offset.y,
                z);
            Gizmos.DrawSphere(p, 0.075f);
        }

        // path
        Vector3 last = spawn;
        Gizmos.color = new Color(0f, 0.75f, 1f, 0.9f);

        for (int i = 0; i < trajectoryPoints.Count; i++)
        {
            var wp = trajectoryPoints[i];
            Vector3 p = new Vector3(spawn.x + wp.offset.x,
                spawn.y + wp.offset.y,
                z);

            Gizmos.DrawLine(last, p);
            last = p;
        }

        // loop closing line
        if (endCondition == EndCondition.LoopEndlessly && trajectoryPoints.Count > 0)
        {
            // The faint closing line runs back to the start position, while the runtime loop
            // returns to waypoint 0. The two match only when waypoint 0's offset is zero.
            Gizmos.color = new Color(0f, 0.75f, 1f, 0.35f);
            Gizmos.DrawLine(last, spawn);
        }
    }
}
