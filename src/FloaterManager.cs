using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Spawns the floating texts and sprite effects of the game: pop floaters for points, info
/// floaters for messages, sprite floaters with an icon, and copies of a sprite that scale up or
/// float up while fading out. Floaters are reused once they have finished.
/// </summary>
public class FloaterManager : MonoBehaviour
{
    [Header("Floater kinds")]
    public FloaterReference popFloater;
    public FloaterReference infoFloater;
    public FloaterReference spriteFloater;

    [Header("Sprite fade-outs")]
    [Tooltip("Used when a caller passes a duration of zero or less.")]
    public float defaultFadeOutDuration = 0.4f;
    [Tooltip("Extra scale reached by a scale fade-out at intensity 1.")]
    public float scaleUpPerIntensity = 0.5f;
    [Tooltip("World units risen by a float-up fade-out at intensity 1.")]
    public float floatUpPerIntensity = 1f;

    readonly Dictionary<Floater, List<Floater>> floaters = new Dictionary<Floater, List<Floater>>();

    /// <summary>
    /// Shows text at pos with the reference's floater prefab; an idle one is reused when there is
    /// one. Returns null when the reference has no prefab.
    /// </summary>
    public Floater SpawnFloater(FloaterReference reference, string text, Vector2 pos, Color color = default, float scale = 1f)
    {
        return Spawn(reference, text, pos, color, scale, null, false);
    }

    public Floater SpawnPopFloater(string text, Vector2 pos, Color color, float scale = 1f)
    {
        return Spawn(popFloater, text, pos, color, scale, null, false);
    }

    public Floater SpawnInfoFloater(string text, Vector2 pos, Color color, float scale = 1f)
    {
        return Spawn(infoFloater, text, pos, color, scale, null, false);
    }

    public Floater SpawnSpriteFloater(string text, Vector2 pos, Sprite icon, Color color, float scale, bool isHolofoil)
    {
        return Spawn(spriteFloater, text, pos, color, scale, icon, isHolofoil);
    }

    Floater Spawn(FloaterReference reference, string text, Vector2 pos, Color color, float scale, Sprite icon, bool holofoil)
    {
        if (reference == null || reference.floaterPrefab == null)
        {
            Debug.LogWarning("[FloaterManager] No floater prefab for \"" + text + "\".");
            return null;
        }

        Floater prefab = reference.floaterPrefab;
        if (!floaters.TryGetValue(prefab, out List<Floater> list))
        {
            list = new List<Floater>();
            floaters[prefab] = list;
        }
        list.RemoveAll(f => f == null);

        Floater floater = list.Find(f => !f.gameObject.activeSelf);
        if (floater == null)
        {
            floater = Instantiate(prefab, transform);
            list.Add(floater);
        }
        floater.Show(text, pos, color, scale, icon, holofoil);
        return floater;
    }

    /// <summary>
    /// A copy of the renderer's sprite grows by scaleUpPerIntensity * intensity while it fades
    /// out over duration (a duration of zero or less uses the default).
    /// </summary>
    public GameObject SpawnScaleSpriteFadeOut(SpriteRenderer sr, float intensity, float duration)
    {
        if (sr == null || sr.sprite == null) return null;
        return StartFade(CopyOf(sr), intensity, duration, false);
    }

    public GameObject SpawnScaleSpriteFadeOut(Vector2 pos, Sprite sprite, Quaternion rot, float scale, float intensity, float duration)
    {
        if (sprite == null) return null;
        var go = new GameObject("ScaleSpriteFadeOut");
        go.transform.SetPositionAndRotation(pos, rot);
        go.transform.localScale = new Vector3(scale, scale, 1f);
        go.AddComponent<SpriteRenderer>().sprite = sprite;
        return StartFade(go.GetComponent<SpriteRenderer>(), intensity, duration, false);
    }

    /// <summary>
    /// A copy of the renderer's sprite rises floatUpPerIntensity * intensity while it fades out
    /// over duration (a duration of zero or less uses the default).
    /// </summary>
    public GameObject SpawnFloatUpSpriteFadeOut(SpriteRenderer sr, float intensity, float duration)
    {
        if (sr == null || sr.sprite == null) return null;
        return StartFade(CopyOf(sr), intensity, duration, true);
    }

    SpriteRenderer CopyOf(SpriteRenderer sr)
    {
        var go = new GameObject(sr.gameObject.name + " FadeOut");
        go.transform.SetPositionAndRotation(sr.transform.position, sr.transform.rotation);
        go.transform.localScale = sr.transform.lossyScale;
        var copy = go.AddComponent<SpriteRenderer>();
        copy.sprite = sr.sprite;
        copy.color = sr.color;
        copy.flipX = sr.flipX;
        copy.flipY = sr.flipY;
        copy.sharedMaterial = sr.sharedMaterial;
        copy.sortingLayerID = sr.sortingLayerID;
        copy.sortingOrder = sr.sortingOrder;
        return copy;
    }

    GameObject StartFade(SpriteRenderer sr, float intensity, float duration, bool floatUp)
    {
        if (duration <= 0f) duration = defaultFadeOutDuration;
        sr.transform.SetParent(transform, true);
        StartCoroutine(FadeRoutine(sr, intensity, duration, floatUp));
        return sr.gameObject;
    }

    IEnumerator FadeRoutine(SpriteRenderer sr, float intensity, float duration, bool floatUp)
    {
        Transform t = sr.transform;
        Vector3 startPos = t.position;
        Vector3 startScale = t.localScale;
        Color startColor = sr.color;
        float elapsed = 0f;
        while (elapsed < duration && sr != null)
        {
            elapsed += Time.deltaTime;
            float k = Mathf.Clamp01(elapsed / duration);
            if (floatUp) t.position = startPos + Vector3.up * (floatUpPerIntensity * intensity * k);
            else t.localScale = startScale * (1f + scaleUpPerIntensity * intensity * k);
            Color c = startColor;
            c.a = startColor.a * (1f - k);
            sr.color = c;
            yield return null;
        }
        if (sr != null) Destroy(sr.gameObject);
    }
}
