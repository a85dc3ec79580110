using System.Collections;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;

/// <summary>
/// A pooled world text that effects place and update. It can play a bonk feedback and fade out,
/// after which it goes back to its pool (or just deactivates when it has none).
/// </summary>
public class GenericSpawnableText : MonoBehaviour
{
    [Tooltip("The pool entry this text came from; set by the spawner when empty.")]
    public PooledObjectData pooledObjectData;
    public TMP_Text text;
    public MMF_Player bonkFeel;

    Coroutine fadeRoutine;
    float baseAlpha = 1f;
    bool baseAlphaRead;

    void OnEnable()
    {
        if (text == null) text = GetComponentInChildren<TMP_Text>();
        if (text == null) return;
        // A reused text starts fully visible again.
        if (!baseAlphaRead)
        {
            baseAlpha = text.color.a;
            baseAlphaRead = true;
        }
        Color c = text.color;
        c.a = baseAlpha;
        text.color = c;
    }

    void OnDisable()
    {
        fadeRoutine = null;
    }

    public void PlayBonkFeel(float intensity)
    {
        if (bonkFeel != null) bonkFeel.PlayFeedbacks(transform.position, intensity);
    }

    /// <summary>
    /// Fades the text's alpha to zero over duration, then returns it to its pool. A duration of
    /// zero or less returns it at once. A second call restarts the fade from the current alpha.
    /// </summary>
    public void FadeOut(float duration)
    {
        if (!isActiveAndEnabled) return;
        if (fadeRoutine != null) StopCoroutine(fadeRoutine);
        fadeRoutine = StartCoroutine(FadeRoutine(duration));
    }

    IEnumerator FadeRoutine(float duration)
    {
        float startAlpha = text != null ? text.color.a : 0f;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            if (text != null)
            {
                Color c = text.color;
                c.a = Mathf.Lerp(startAlpha, 0f, Mathf.Clamp01(elapsed / duration));
                text.color = c;
            }
            yield return null;
        }
        fadeRoutine = null;
        ObjectPoolManager.ReturnOrDeactivate(pooledObjectData, gameObject);
    }
}
