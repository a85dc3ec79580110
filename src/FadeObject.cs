using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fades material floats of a renderer: FadeForward runs each property from its start value to its end value over
/// duration (restarting a fade in progress), so the line flashes at the start value's strength and settles.
/// </summary>
public class FadeObject : MonoBehaviour
{
    [System.Serializable]
    public class FadeProperty
    {
        public string materialFloatName;
        public float materialFloatStartValue;
        public float materialFloatEndValue;
    }

    public Renderer targetRenderer;
    public List<FadeProperty> properties = new List<FadeProperty>();
    [Min(0f)] public float duration = 0.5f;
    public AnimationCurve fadeCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    Coroutine fadeRoutine;

    void Awake()
    {
        if (targetRenderer == null) targetRenderer = GetComponent<Renderer>();
    }

    public void FadeForward()
    {
        if (fadeRoutine != null) StopCoroutine(fadeRoutine);
        if (!isActiveAndEnabled) { Apply(1f); return; }
        fadeRoutine = StartCoroutine(FadeRoutine());
    }

    IEnumerator FadeRoutine()
    {
        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            Apply(fadeCurve.Evaluate(t / duration));
            yield return null;
        }
        Apply(1f);
        fadeRoutine = null;
    }

    void Apply(float k)
    {
        if (targetRenderer == null) return;
        Material mat = targetRenderer.material;
        foreach (FadeProperty p in properties)
            if (p != null && !string.IsNullOrEmpty(p.materialFloatName))
                mat.SetFloat(p.materialFloatName, Mathf.LerpUnclamped(p.materialFloatStartValue, p.materialFloatEndValue, k));
    }
}
