using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Leaves decaying "after image" trails by spawning lightweight sprite copies.
/// Each instance decays on its own independently over time.
/// Attach to any GameObject with a SpriteRenderer.
/// </summary>
public class AfterImageTrail : MonoBehaviour
{
    [Header("Spawn Settings")]
    [Tooltip("Time interval between after image spawns (seconds).")]
    public float spawnInterval = 0.1f;

    [Tooltip("Maximum number of after images at once.")]
    public int maxAfterImages = 10;

    [Header("Fade Settings")]
    [Tooltip("Lifetime of each after image (seconds).")]
    public float fadeDuration = 0.5f;

    [Tooltip("Curve controlling opacity over normalized lifetime (0=start,1=end).")]
    public AnimationCurve fadeCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

    [Tooltip("The SpriteRenderer whose sprite will be used for after images.")]
    public SpriteRenderer sourceRenderer;

    private float spawnTimer;
    private readonly Queue<GameObject> activeImages = new Queue<GameObject>();

    void Awake()
    {
        if (sourceRenderer == null)
            sourceRenderer = GetComponent<SpriteRenderer>();
    }

    void OnEnable()
    {
        spawnTimer = 0f;
    }

    void OnDisable()
    {
        while (activeImages.Count > 0)
        {
            GameObject img = activeImages.Dequeue();
            if (img != null)
                Destroy(img);
        }
    }

    void Update()
    {
        spawnTimer += Time.deltaTime;
        // Resetting to zero rather than subtracting drops the overshoot, so at most one ghost
        // spawns per frame and the real spacing is never shorter than spawnInterval.
        if (spawnTimer >= spawnInterval)
        {
            spawnTimer = 0f;
            SpawnAfterImage();
        }
    }

    void SpawnAfterImage()
    {
        if (sourceRenderer.sprite == null)
            return;

        // If we're at the cap, dequeue the oldest entry and destroy it right away.
        if (activeImages.Count >= maxAfterImages)
        {
            GameObject oldest = activeImages.Dequeue();
            // Ghosts whose fade already ended stay queued as destroyed objects, which compare
            // equal to null. They still count toward the cap until they are dequeued here.
            if (oldest != null)
                Destroy(oldest); // fast pop
        }

        // Create and mirror the after image
        GameObject ghost = new GameObject("AfterImage");
        // Use world position/rotation/scale
        ghost.transform.position   = transform.position;
        ghost.transform.rotation   = transform.rotation;
        // The ghost has no parent and gets localScale, not lossyScale, so scale from a parent of
        // this object is not carried over.
        ghost.transform.localScale = transform.localScale;

        var sr = ghost.AddComponent<SpriteRenderer>();
        sr.sprite       = sourceRenderer.sprite;
        sr.flipX        = sourceRenderer.flipX;
        sr.flipY        = sourceRenderer.flipY;
        sr.sortingLayerID = sourceRenderer.sortingLayerID;
        // One below the source in the same sorting layer, so the ghost draws behind the sprite.
        sr.sortingOrder   = sourceRenderer.sortingOrder - 1;

        // Track and start independent decay
        activeImages.Enqueue(ghost);
        StartCoroutine(FadeAndDestroy(ghost, sr));
    }

    IEnumerator FadeAndDestroy(GameObject obj, SpriteRenderer sr)
    {
        float elapsed = 0f;
        // This is the new renderer's own color, not sourceRenderer.color, so the source's tint is
        // not copied and only alpha is animated.
        Color originalColor = sr.color;

        while (elapsed < fadeDuration)
        {
            // If the object was already popped because the cap was reached, bail out.
            if (sr == null)
                yield break;

            // With fadeDuration 0.5 and elapsed 0.25, t is 0.5 and the default linear curve gives
            // alpha 0.5.
            float t     = Mathf.Clamp01(elapsed / fadeDuration);
            float alpha = fadeCurve.Evaluate(t);
            var col     = originalColor;
            col.a       = alpha;
            sr.color    = col;

            // Advanced after drawing, so the first frame shows the curve at t = 0.
            elapsed     += Time.deltaTime;
            yield return null;
        }

        // Ensure the alpha is at curve end, but skip if already destroyed
        if (sr != null)
        {
            var col = originalColor;
            col.a       = fadeCurve.Evaluate(1f);
            sr.color    = col;
        }
        Destroy(obj);
        yield break;
    }
}
