using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;

/// <summary>
/// A short-lived text (and optional icon) that pops in at a world position, rises and fades out,
/// then deactivates so FloaterManager can reuse it.
/// </summary>
public class Floater : MonoBehaviour
{
    public TMP_Text text;
    public SpriteRenderer iconRenderer;
    [Tooltip("Shown only for holofoil sprite floaters.")]
    public GameObject holofoilEffect;
    public MMF_Player spawnFeel;

    [Header("Motion")]
    public float lifetime = 1f;
    [Tooltip("World units risen over the lifetime.")]
    public float riseDistance = 1f;
    [Tooltip("Scale multiplier at spawn, easing back to 1 over popTime.")]
    public float popScale = 1.3f;
    public float popTime = 0.15f;

    float age;
    Vector3 startPos;
    Vector3 targetScale;
    Color textColor = Color.white;
    Color iconColor = Color.white;
    bool prefabColorsRead;

    /// <summary>
    /// Starts the floater. A fully transparent colour (the default) keeps the prefab's own text
    /// colour; a null icon hides the icon.
    /// </summary>
    public void Show(string message, Vector2 pos, Color color, float scale, Sprite icon = null, bool holofoil = false)
    {
        if (!prefabColorsRead)
        {
            if (text != null) textColor = text.color;
            if (iconRenderer != null) iconColor = iconRenderer.color;
            prefabColorsRead = true;
        }

        Color shownText = color == default ? textColor : color;
        if (text != null)
        {
            text.text = message ?? "";
            text.color = shownText;
        }
        if (iconRenderer != null)
        {
            iconRenderer.sprite = icon;
            iconRenderer.color = iconColor;
            iconRenderer.gameObject.SetActive(icon != null);
        }
        if (holofoilEffect != null) holofoilEffect.SetActive(holofoil);

        age = 0f;
        startPos = new Vector3(pos.x, pos.y, transform.position.z);
        targetScale = Vector3.one * scale;
        transform.position = startPos;
        transform.localScale = targetScale * popScale;
        gameObject.SetActive(true);
        if (spawnFeel != null) spawnFeel.PlayFeedbacks();
    }

    void Update()
    {
        age += Time.deltaTime;
        float t = lifetime > 0f ? Mathf.Clamp01(age / lifetime) : 1f;

        transform.position = startPos + Vector3.up * (riseDistance * t);
        float pop = popTime > 0f ? Mathf.Clamp01(age / popTime) : 1f;
        transform.localScale = targetScale * Mathf.Lerp(popScale, 1f, pop);

        // Fully visible for the first half, then fades linearly to nothing.
        float alpha = t < 0.5f ? 1f : 1f - (t - 0.5f) * 2f;
        if (text != null)
        {
            Color c = text.color;
            c.a = alpha;
            text.color = c;
        }
        if (iconRenderer != null)
        {
            Color c = iconRenderer.color;
            c.a = alpha * iconColor.a;
            iconRenderer.color = c;
        }

        if (age >= lifetime)
        {
            gameObject.SetActive(false);
        }
    }
}
