/*
 * Moves a camera controller's offset toward a configured value while the player is inside this
 * trigger, and back to the controller's default offset when the player leaves. The player and
 * controller are both read from the singleton; the controller is resolved again on enter in case
 * it was missing at Awake. Enter and exit share one lerp coroutine, and a new request replaces any
 * running one.
 */
using System.Collections;
using UnityEngine;

/// Triggers a temporary camera offset while the player is inside this trigger.
/// On exit, it lerps back to the camera's default offset.
[RequireComponent(typeof(Collider2D))]
public class EmberdriftCameraOffsetTrigger : MonoBehaviour
{
    [Header("Camera Offset While Inside Trigger")]
    [Tooltip("World-space offset to apply while the player is inside this trigger.")]
    public Vector2 offset = new Vector2(3f, 0f);

    [Header("Lerp Settings")]
    [Tooltip("How fast the camera offset should lerp toward the target offset.")]
    public float offsetLerpSpeed = 2f;

    private EmberdriftCameraController _cameraController;
    private Coroutine _lerpCoroutine;
    private bool _playerInside;

    private void Reset()
    {
        var col = GetComponent<Collider2D>();
        if (col != null)
        {
            // The enter and exit callbacks only fire for a trigger collider, so adding or
            // resetting the component in the editor marks it as one.
            col.isTrigger = true;
        }
    }

    private void Awake()
    {
        TryResolveCameraController();
    }

    private void TryResolveCameraController()
    {
        if (_cameraController != null)
        {
            return;
        }

        if (EmberdriftSingleton.Instance != null)
        {
            _cameraController = EmberdriftSingleton.Instance.emberdriftCameraController;
        }
    }

    private bool IsEmberdriftPlayer(Collider2D other)
    {
        if (EmberdriftSingleton.Instance == null || EmberdriftSingleton.Instance.characterController == null)
        {
            return false;
        }

        var playerController = EmberdriftSingleton.Instance.characterController;

        // Most robust check: the player's Transform is the same as the singleton's characterController transform.
        if (other.transform == playerController.transform)
        {
            return true;
        }

        // Fallback: if the collider is a child, compare the controller component also.
        var otherController = other.GetComponentInParent<EmberdriftCharacterController>();
        // This catches colliders on child objects of the player, whose own transform differs from
        // the controller's.
        return otherController != null && otherController == playerController;
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!IsEmberdriftPlayer(other))
        {
            return;
        }

        // A player with several colliders can raise enter more than once, and this flag ignores
        // the repeats.
        if (_playerInside)
        {
            return;
        }

        _playerInside = true;
        TryResolveCameraController();
        if (_cameraController == null)
        {
            return;
        }

        StartLerpTo(offset);
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (!IsEmberdriftPlayer(other))
        {
            return;
        }

        if (!_playerInside)
        {
            return;
        }

        _playerInside = false;

        // If no controller was ever resolved, there is nothing to restore.
        if (_cameraController == null)
        {
            return;
        }

        StartLerpTo(_cameraController.DefaultOffset);
    }

    private void StartLerpTo(Vector2 targetOffset)
    {
        if (_lerpCoroutine != null)
        {
            // Stopping the old routine first keeps two lerps from writing the offset on the same
            // frames.
            StopCoroutine(_lerpCoroutine);
        }

        _lerpCoroutine = StartCoroutine(LerpOffsetRoutine(targetOffset));
    }

    private IEnumerator LerpOffsetRoutine(Vector2 targetOffset)
    {
        if (_cameraController == null)
        {
            yield break;
        }

        // The start is captured once, so a lerp that interrupts another one begins from the partly
        // moved offset.
        var start = _cameraController.offset;
        var t = 0f;

        while (t < 1f && _cameraController != null)
        {
            // With a speed of 2, t reaches 1 after about 0.5 seconds, whatever the frame rate.
            t += offsetLerpSpeed * Time.deltaTime;
            _cameraController.offset = Vector2.Lerp(start, targetOffset, t);
            yield return null;
        }

        if (_cameraController != null)
        {
            _cameraController.offset = targetOffset;
        }

        // Clearing the handle keeps StartLerpTo from stopping a coroutine that has already
        // finished.
        _lerpCoroutine = null;
    }
}
