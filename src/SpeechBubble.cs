using Febucci.UI;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// World-space speech bubble that:
/// - Scales in from 0 up to a target scale.
/// - Optionally flips itself vertically if it would clip off the top of the screen.
/// - Flips the text inside the bubble along with the bubble so it stays readable.
/// </summary>
public class SpeechBubble : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Image bubbleImage;
    [SerializeField] private TMP_Text speechText;
    [SerializeField] private TypewriterByCharacter speechTextTypewriter;

    [Header("Pooling")]
    public PooledObjectData thisPooledObject;

    [Header("Scale Animation")]
    public AnimationCurve bubbleScaleCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    public float bubbleScaleUpDuration = 0.2f;

    [Header("Screen Flip")]
    [Tooltip("If true, the bubble will flip vertically when it would go off the top of the screen.")]
    [SerializeField] private bool flipIfOffTop = true;

    [Tooltip("How close to the top of the viewport before we consider it \"off\". " +
             "1 = strict, 0.98 = small padding.")]
    [Range(0.8f, 1.1f)]
    [SerializeField] private float viewportTopThreshold = 1f;

    private Coroutine _displayRoutine;
    private Vector3 _targetScale = Vector3.one;

    public void DisplaySpeechBubble(
        Vector2 pos,
        string text,
        Transform parent = null,
        float duration = 3f,
        Color? bubbleColor = null,
        Color? textColor = null)
    {
        // A new request cancels any display already running on this bubble, so reusing a bubble
        // restarts it cleanly.
        if (_displayRoutine != null)
            StopCoroutine(_displayRoutine);

        _displayRoutine = StartCoroutine(DisplayRoutine(
            pos,
            text,
            parent,
            duration,
            bubbleColor ?? Color.white,
            textColor ?? Color.black));
    }

    private IEnumerator DisplayRoutine(
        Vector2 pos,
        string text,
        Transform parent,
        float duration,
        Color bubbleColor,
        Color textColor)
    {
        if (parent != null)
        {
            // When no parent is given, the bubble keeps whatever parent it already had.
            transform.SetParent(parent, true); // keep world position
        }

        // Position in world space.
        Vector3 worldPos = new Vector3(pos.x, pos.y, transform.position.z);
        transform.position = worldPos;

        // Colors for bubble + text.
        if (bubbleImage != null)
            bubbleImage.color = bubbleColor;

        if (speechText != null)
        {
            speechText.color = textColor;
            // The text is cleared up front so an old message does not appear while the bubble
            // scales up.
            speechText.text = string.Empty;
        }

        _targetScale = Vector3.one;
        // The flip must be decided before the text flip and before the scale is zeroed, because
        // the measurement needs the full-size scale.
        ComputeFlipIfOffTop();        // We'll apply _targetScale (possibly flipped) onto the transform.
        UpdateTextFlipForTargetScale();

        // Start fully scaled down.
        transform.localScale = Vector3.zero;

        // --- Scale bubble from 0 -> target (with optional vertical flip) ---
        float elapsed = 0f;
        while (elapsed < bubbleScaleUpDuration)
        {
            // Unscaled time keeps the bubble animating while Time.timeScale is 0. A duration of
            // zero or less skips straight to the final scale.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / bubbleScaleUpDuration);
            // Unclamped lerp lets a curve that overshoots 1 briefly grow the bubble past its
            // target.
            float k = bubbleScaleCurve != null ? bubbleScaleCurve.Evaluate(t) : t;

            transform.localScale = Vector3.LerpUnclamped(Vector3.zero, _targetScale, k);
            yield return null;
        }

        transform.localScale = _targetScale;

        // --- Text animation once fully scaled ---
        if (speechTextTypewriter != null)
        {
            speechTextTypewriter.ShowText(text);
        }
        else if (speechText != null)
        {
            speechText.text = text;
        }

        // --- Display time ---
        float timer = 0f;
        while (timer < duration)
        {
            timer += Time.unscaledDeltaTime;
            yield return null;
        }

        // --- Scale bubble back down to 0 ---
        elapsed = 0f;
        Vector3 startScale = _targetScale;

        while (elapsed < bubbleScaleUpDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / bubbleScaleUpDuration);
            // Use inverse curve for shrink-down (or just 1 - t if no curve)
            float k = bubbleScaleCurve != null ? bubbleScaleCurve.Evaluate(1f - t) : 1f - t;

            // The shrink evaluates the curve at 1 - t and lerps by 1 - k. The scale therefore
            // traces the grow curve in reverse, from the target down to zero.
            transform.localScale = Vector3.LerpUnclamped(startScale, Vector3.zero, 1f - k);
            yield return null;
        }

        // Ensure fully scaled down.
        transform.localScale = Vector3.zero;

        // --- Return to pool or disable ---
        if (thisPooledObject != null)
        {
            // Falls through from Singleton to GameSingleton and then to plain deactivation. The
            // bubble is always removed, even when no pool manager is reachable.
            if (Singleton.Instance != null && Singleton.Instance.objectPoolManager != null)
            {
                Singleton.Instance.objectPoolManager.ReturnToPool(thisPooledObject, gameObject);
            }
            else if (GameSingleton.Instance != null && GameSingleton.Instance.objectPoolManager != null)
            {
                GameSingleton.Instance.objectPoolManager.ReturnToPool(thisPooledObject, gameObject);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
        else
        {
            gameObject.SetActive(false);
        }

        // Cleared so a later DisplaySpeechBubble call does not stop a coroutine that has already
        // finished.
        _displayRoutine = null;
    }

    // ------------------------------------------------------------
    // Screen-based flip logic
    // ------------------------------------------------------------

    /// <summary>
    /// Checks if the bubble's corners would be above the top of the screen
    /// when fully scaled, and flips targetScale.y if needed.
    /// </summary>
    private void ComputeFlipIfOffTop()
    {
        if (!flipIfOffTop || bubbleImage == null)
            return;

        // Need a camera to project to viewport space.
        Camera cam = GetWorldCamera();
        if (cam == null)
            return;

        // Temporarily apply the non-flipped target scale to measure bounds.
        Vector3 originalScale = transform.localScale;
        // GetWorldCorners reads the current transform, so the full-size scale is applied just for
        // this measurement.
        transform.localScale = _targetScale;

        // Get world-space corners of the bubble's RectTransform.
        Vector3[] corners = new Vector3[4];
        bubbleImage.rectTransform.GetWorldCorners(corners);

        float maxY = float.MinValue;

        for (int i = 0; i < 4; i++)
        {
            Vector3 viewportPoint = cam.WorldToViewportPoint(corners[i]);
            maxY = Mathf.Max(maxY, viewportPoint.y);
        }

        // Only the top edge is tested. A flipped bubble then grows downward from its pivot.
        if (maxY > viewportTopThreshold)
        {
            // We are going off the top of the screen: flip vertically.
            _targetScale.y *= -1f;
        }

        // Restore original runtime scale; we'll set _targetScale later.
        transform.localScale = originalScale;
    }

    /// <summary>
    /// Ensures the text inside the bubble is visually upright after the bubble flips.
    /// </summary>
    private void UpdateTextFlipForTargetScale()
    {
        if (speechText == null)
            return;

        var rect = speechText.rectTransform;
        Vector3 s = rect.localScale;

        float absY = Mathf.Abs(s.y);
        // A zero Y scale would have no sign to flip, so it is treated as 1.
        if (absY == 0f)
            absY = 1f;

        // If the bubble is flipped (negative Y), flip the text inside too.
        s.y = _targetScale.y < 0f ? -absY : absY;

        rect.localScale = s;
    }

    /// <summary>
    /// Tries to resolve a camera for ScreenSpaceCamera canvases and
    /// falls back to Camera.main for others.
    /// </summary>
    private Camera GetWorldCamera()
    {
        Camera cam = null;

        // If this bubble is under a Canvas with a worldCamera set, use that.
        var canvas = GetComponentInParent<Canvas>();
        // Only a world-space canvas's worldCamera is used. Any other canvas setup falls back to
        // Camera.main, which may be null, and then the flip check is skipped.
        if (canvas != null && canvas.renderMode == RenderMode.WorldSpace && canvas.worldCamera != null)
        {
            cam = canvas.worldCamera;
        }

        if (cam == null)
        {
            cam = Camera.main;
        }

        return cam;
    }
}
