/*
 * Turns an object about Z from a start angle to an end angle each time it spawns, shaping progress
 * with an animation curve. OnSpawn starts a coroutine that advances a timer by frame time,
 * skipping frames while the game's pause check is true unless ignorePause is set, and then snaps
 * to the end angle. Disabling the object stops the coroutine.
 */
using System.Collections;
using UnityEngine;

public class RotateOverTimeOnSpawn : MonoBehaviour, ISpawnBehavior
{
    [Header("Rotation")]
    [Tooltip("Angle in degrees to start at (Z axis).")]
    public float startAngle = 0f;

    [Tooltip("Angle in degrees to end at (Z axis).")]
    public float endAngle = 180f;

    [Tooltip("Seconds to complete the rotation.")]
    public float duration = 1f;

    [Tooltip("Animation curve mapping 0→1 time to interpolation amount.")]
    public AnimationCurve curve = AnimationCurve.Linear(0, 0, 1, 1);

    [Header("Space")]
    [Tooltip("If true, rotate in local space (localEulerAngles.z). Otherwise, world space (eulerAngles.z).")]
    public bool useLocalRotation = true;

    [Header("Pause Handling")]
    [Tooltip("If false, the timer pauses while the game is paused (via PauseManager.IsPaused()).")]
    public bool ignorePause = false;

    private Coroutine _rotateCo;

    public void OnSpawn()
    {
        // Start fresh each spawn
        if (_rotateCo != null) StopCoroutine(_rotateCo);
        _rotateCo = StartCoroutine(RotateRoutine());
    }

    private IEnumerator RotateRoutine()
    {
        // Initialize at start angle
        SetZ(startAngle);

        float t = 0f;
        // With zero or negative duration the loop is skipped and the object jumps straight to
        // endAngle.
        while (t < duration)
        {
            // Optional pause awareness
            if (!ignorePause && IsGamePaused())
            {
                // The timer does not advance, so a paused game holds the current angle.
                yield return null;
                continue;
            }

            t += Time.deltaTime;

            // The clamp stops the last frame from overshooting, e.g. t of 1.02 with a duration of
            // 1 gives 1.
            float normalized = duration > 0f ? Mathf.Clamp01(t / duration) : 1f;
            float curved = curve != null ? curve.Evaluate(normalized) : normalized;
            float angle = Mathf.Lerp(startAngle, endAngle, curved);

            SetZ(angle);
            yield return null;
        }

        // Snap to exact end at completion
        SetZ(endAngle);
        _rotateCo = null;
    }

    private void SetZ(float zDeg)
    {
        if (useLocalRotation)
        {
            var e = transform.localEulerAngles;
            e.z = zDeg;
            transform.localEulerAngles = e;
        }
        else
        {
            var e = transform.eulerAngles;
            e.z = zDeg;
            transform.eulerAngles = e;
        }
    }

    private static bool IsGamePaused()
    {
        // Uses the project's centralized pause logic
        return PauseManager.IsPaused();
    }

    // Stop when disabled
    void OnDisable()
    {
        if (_rotateCo != null)
        {
            StopCoroutine(_rotateCo);
            // Cleared so a later OnSpawn does not stop a coroutine that has already ended.
            _rotateCo = null;
        }
    }
}
