using System.Collections;
using MoreMountains.Feedbacks;
using UnityEngine;

/// <summary>
/// A pooled line that effects place and update (measuring lines and the like). It can take a color and width,
/// play a flash feedback and fade out, after which it goes back to its pool (or just deactivates when it has none).
/// </summary>
public class GenericLineRenderer : MonoBehaviour
{
    [Tooltip("The pool entry this line came from; set by the spawner when empty.")]
    public PooledObjectData pooledObjectData;
    public LineRenderer line;
    public MMF_Player flashFeel;

    Coroutine fadeRoutine;
    Color baseStartColor = Color.white;
    Color baseEndColor = Color.white;
    float baseWidth = -1f;

    void Awake()
    {
        if (line == null) line = GetComponentInChildren<LineRenderer>();
        if (line == null) return;
        baseStartColor = line.startColor;
        baseEndColor = line.endColor;
        baseWidth = line.startWidth;
    }

    void OnEnable()
    {
        // A reused line starts with the prefab's color and width again.
        if (line == null) return;
        line.startColor = baseStartColor;
        line.endColor = baseEndColor;
        if (baseWidth >= 0f) line.startWidth = line.endWidth = baseWidth;
    }

    void OnDisable()
    {
        fadeRoutine = null;
    }

    public void SetColor(Color color)
    {
        if (line == null) return;
        line.startColor = color;
        line.endColor = color;
    }

    public void SetWidth(float width)
    {
        if (line == null) return;
        line.startWidth = width;
        line.endWidth = width;
    }

    public void PlayFlashFeel(float intensity)
    {
        if (flashFeel != null) flashFeel.PlayFeedbacks(transform.position, intensity);
    }

    /// <summary>
    /// Fades the line's alpha to zero over duration, then returns it to its pool. A duration of zero or less
    /// returns it at once. A second call restarts the fade from the current alpha.
    /// </summary>
    public void FadeOut(float duration)
    {
        if (!isActiveAndEnabled) return;
        if (fadeRoutine != null) StopCoroutine(fadeRoutine);
        fadeRoutine = StartCoroutine(FadeRoutine(duration));
    }

    IEnumerator FadeRoutine(float duration)
    {
        Color start = line != null ? line.startColor : Color.clear;
        Color end = line != null ? line.endColor : Color.clear;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            if (line != null)
            {
                float k = 1f - Mathf.Clamp01(elapsed / duration);
                line.startColor = new Color(start.r, start.g, start.b, start.a * k);
                line.endColor = new Color(end.r, end.g, end.b, end.a * k);
            }
            yield return null;
        }
        fadeRoutine = null;
        ObjectPoolManager.ReturnOrDeactivate(pooledObjectData, gameObject);
    }
}
