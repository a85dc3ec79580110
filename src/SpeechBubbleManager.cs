using UnityEngine;

/// <summary>
/// Manages speech bubble spawning. Acts as a small service that:
/// - Holds a default parent canvas / panel in world space.
/// - Pulls bubbles from a pooled prefab.
/// - Exposes a simple static API to show a speech bubble with color overrides.
/// </summary>
public class SpeechBubbleManager : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Default parent for spawned speech bubbles (usually a canvas or panel).")]
    public RectTransform defaultParent;

    [Tooltip("Pooled object data used to spawn speech bubbles.")]
    public PooledObjectData speechBubblePooledObject;

    /// <summary>
    /// Global-ish entry point to spawn a speech bubble from anywhere.
    /// Uses the SpeechBubbleManager configured on Singleton.Instance.
    /// </summary>
    public static void SpawnSpeechBubble(
        Vector2 pos,
        string text,
        Transform parent = null,
        float duration = 3f,
        Color? bubbleColor = null,
        Color? textColor = null)
    {
        if (Singleton.Instance == null)
        {
            Debug.LogWarning("SpeechBubbleManager.SpawnSpeechBubble: Singleton.Instance is null.");
            return;
        }

        SpeechBubbleManager manager = Singleton.Instance.speechBubbleManager;
        if (manager == null)
        {
            Debug.LogWarning("SpeechBubbleManager.SpawnSpeechBubble: Singleton.Instance.speechBubbleManager is not set.");
            return;
        }

        if (manager.speechBubblePooledObject == null)
        {
            Debug.LogWarning("SpeechBubbleManager.SpawnSpeechBubble: speechBubblePooledObject is not assigned on SpeechBubbleManager.");
            return;
        }

        // Get a pooled speech bubble instance.
        GameObject go = manager.speechBubblePooledObject.Spawn(Vector2.zero, Quaternion.identity);
        if (go == null)
        {
            Debug.LogWarning("SpeechBubbleManager.SpawnSpeechBubble: Spawn returned null.");
            return;
        }

        SpeechBubble bubble = go.GetComponent<SpeechBubble>();
        if (bubble == null)
        {
            Debug.LogWarning("SpeechBubbleManager.SpawnSpeechBubble: Spawned object has no SpeechBubble component.");
            return;
        }

        // Determine final parent.
        Transform finalParent = parent;
        // The caller's parent takes priority. With neither parent set, the bubble keeps its pooled
        // parent.
        if (finalParent == null && manager.defaultParent != null)
        {
            finalParent = manager.defaultParent;
        }

        // Display the bubble.
        bubble.DisplaySpeechBubble(
            pos,
            text,
            finalParent,
            duration,
            bubbleColor ?? Color.white,
            textColor ?? Color.black);
    }
}
