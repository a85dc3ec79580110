/*
 * Plays an intro in which prefab instances spawn one per sixteenth note at random positions,
 * scales and rotations until a music timeline marker or a timeout ends it. At that point each
 * tracked instance is replaced by a pooled burst effect and destroyed, an outer canvas group fades
 * out and an inner one fades in. OnEnable subscribes to the music manager's marker event and
 * starts the sequence unless it has already finished once. StartAnimation resets state and
 * launches the spawn and fallback coroutines, and TriggerExplosionAndFade stops both. Buttons and
 * button effects under the fade-in group stay non-interactive until the cross-fade completes or
 * the component is disabled.
 */
using MoreMountains.Tools;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class IntroAnimationController : MonoBehaviour
{
    [Header("Prefabs & Pools")]
    public GameObject cabbagePrefab;
    public PooledObjectData splodeObject;
    public List<Sprite> replacementSpritePool;
    [Header("CanvasGroups")]
    public CanvasGroup fadeInCanvasGroup;
    public CanvasGroup fadeOutCanvasGroup;

    [Header("Spawn Ranges")]
    public Vector2 xRange;
    public Vector2 yRange;
    public Vector2 scaleRange;
    public Vector2 rotationRange;


    public bool explodeOnMusicMarkerHit = true;

    [Header("Timing")]
    [Tooltip("Beats per minute of your track")]
    public float songBPM = 155f;
    [Tooltip("How long to cross-fade canvases (seconds)")]
    public float fadeDuration = 1f;
    [Tooltip("Maximum time to wait for the intro hit before fallback (seconds)")]
    public float fallbackTime = 8f;
    public Animator splodeAnimator;
    public string splodeAnimationName = "Explode";

    /// <summary>
    /// Seconds between spawns, computed in Start; at 155 BPM it is 60 / 155 / 4 ≈ 0.097 s, roughly
    /// ten spawns per second.
    /// </summary>
    private float sixteenthNoteDuration;
    private Coroutine spawnRoutine;
    private Coroutine fallbackRoutine;
    private bool hasExploded;
    private List<GameObject> spawnedCabbages = new List<GameObject>();
    private readonly List<UnityEngine.UI.Button> _fadeInButtons = new List<UnityEngine.UI.Button>();
    private readonly List<ButtonFX> _fadeInButtonFX = new List<ButtonFX>();

    private const string INTRO_HIT_MARKER = "IntroHit";
    /// <summary>
    /// Set when the explosion runs; after that, re-enabling the object no longer restarts the intro
    /// by itself, though StartAnimation can still be called directly.
    /// </summary>
    private bool hasPlayed;
    /// <summary>
    /// Locks the fade-in buttons before OnEnable and Start, so they cannot be clicked during the
    /// intro.
    /// </summary>
    private void Awake()
    {
        CacheFadeInInteractables();
        SetFadeInInteractables(false);
    }
    void Start()
    {
        // compute 1/16th note duration
        sixteenthNoteDuration = 60f / songBPM / 4f;

        // initial UI states
        if (fadeInCanvasGroup != null) fadeInCanvasGroup.alpha = 0f;
        // The outer group is reactivated because CrossFadeCanvases deactivates it at the end of a
        // previous run.
        if (fadeOutCanvasGroup != null)
        {
            fadeOutCanvasGroup.gameObject.SetActive(true);
            fadeOutCanvasGroup.alpha = 1f;
        }

        SetFadeInInteractables(false);
    }
    void OnEnable()
    {
        // subscribe to the marker event
        Singleton.Instance.musicManager.OnTimelineMarker += HandleMarker;
        if (!hasPlayed)
        {
            StartAnimation();
        }
    }
    void OnDisable()
    {
        // Mirrors the subscription in OnEnable, so markers no longer reach this handler while the
        // object is disabled.
        Singleton.Instance.musicManager.OnTimelineMarker -= HandleMarker;

        //reset states
        if (spawnRoutine != null) StopCoroutine(spawnRoutine);
        if (fallbackRoutine != null) StopCoroutine(fallbackRoutine);

        // Unlocks the fade-in buttons, so disabling the object mid-intro does not leave them stuck
        // non-interactive.
        SetFadeInInteractables(true);
    }

    public void StartAnimation()
    {
        // Recaching picks up buttons added under the fade-in group since Awake, including inactive
        // ones.
        CacheFadeInInteractables();

        if (fadeInCanvasGroup != null) fadeInCanvasGroup.alpha = 0f;
        if (fadeOutCanvasGroup != null)
        {
            fadeOutCanvasGroup.gameObject.SetActive(true);
            fadeOutCanvasGroup.alpha = 1f;
        }
        SetFadeInInteractables(false);
        // Stopping any earlier coroutines keeps a restart from running two spawn loops or two
        // timeouts at once.
        if (spawnRoutine != null) StopCoroutine(spawnRoutine);
        if (fallbackRoutine != null) StopCoroutine(fallbackRoutine);

        hasExploded = false;
        // Only the tracking list is cleared; objects from an earlier run stay as children until
        // the child loop in TriggerExplosionAndFade destroys them.
        spawnedCabbages.Clear();

        spawnRoutine = StartCoroutine(SpawnCabbages());
        fallbackRoutine = StartCoroutine(FallbackTimeout());
    }

    private IEnumerator SpawnCabbages()
    {
        // The pool is shuffled once per run and then cycled in order; with three sprites the
        // indices go 0, 1, 2, 0, 1 and so on.
        Helpers.Shuffle(replacementSpritePool);
        int spriteIndex = 0;
        while (!hasExploded)
        {
            var go = Instantiate(cabbagePrefab, transform);
            float x = Random.Range(xRange.x, xRange.y);
            float y = Random.Range(yRange.x, yRange.y);
            go.transform.localPosition = new Vector3(x, y, 0f);

            float scale = Random.Range(scaleRange.x, scaleRange.y);
            go.transform.localScale = Vector3.one * scale;

            float rot = Random.Range(rotationRange.x, rotationRange.y);
            go.transform.localEulerAngles = new Vector3(0f, 0f, rot);

            // With an empty pool, the prefab keeps its own sprite.
            if (replacementSpritePool.Count > 0)
            {
                var spriteRenderer = go.GetComponentInChildren<SpriteRenderer>();
                if (spriteRenderer != null)
                {
                    Sprite s = replacementSpritePool[spriteIndex];
                    spriteRenderer.sprite = s;

                    spriteIndex++;
                    if (spriteIndex > replacementSpritePool.Count - 1)
                    {
                        spriteIndex = 0;
                    }
                }
            }


            spawnedCabbages.Add(go);
            yield return new WaitForSeconds(sixteenthNoteDuration);
        }
    }

    private IEnumerator FallbackTimeout()
    {
        // wait for the fallback duration
        yield return new WaitForSeconds(fallbackTime);

        // Skips the explosion if the marker already triggered it.
        if (!hasExploded)
        {
            TriggerExplosionAndFade();
        }
    }

    private void HandleMarker(string markerName)
    {
        // When marker explosions are turned off, only the fallback timeout ends the intro.
        if (!explodeOnMusicMarkerHit) return;
        // trigger on your configured drop/hit marker
        if (markerName != INTRO_HIT_MARKER || hasExploded) return;
        TriggerExplosionAndFade();
    }

    private void TriggerExplosionAndFade()
    {
        // Set first, so a marker or timeout arriving later sees the explosion as already done.
        hasExploded = true;
        // stop spawning/fallback
        if (spawnRoutine != null) StopCoroutine(spawnRoutine);
        if (fallbackRoutine != null) StopCoroutine(fallbackRoutine);

        // burst & destroy faller objects
        foreach (var go in spawnedCabbages)
        {
            if (go == null) continue;
            // The pooled effect is spawned at the origin, then moved to the world position of the
            // object it replaces.
            GameObject splode = splodeObject.Spawn(Vector2.zero, default(Quaternion));
            splode.transform.position = go.transform.position;
            splode.transform.rotation = Quaternion.identity;
            Destroy(go);

        }
        spawnedCabbages.Clear();
        // A second pass destroys every child of this transform, including objects no longer in the
        // list.
        foreach (var cabbage in transform)
        {
            Destroy(((Transform)cabbage).gameObject);
        }

        // The two fades run one after the other, so with fadeDuration 1 the handover takes about 2
        // seconds.
        StartCoroutine(CrossFadeCanvases());

        if (splodeAnimator != null && !string.IsNullOrEmpty(splodeAnimationName))
            splodeAnimator.Play(splodeAnimationName);
        hasPlayed = true;
    }

    private IEnumerator CrossFadeCanvases()
    {
        // fade FADE_OUT from 1 to 0
        float elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            // Because t stays below 1 inside the loop, the alpha is set to its exact end value
            // afterwards; a fadeDuration of zero skips the loop and snaps straight to that value.
            float t = elapsed / fadeDuration;
            if (fadeOutCanvasGroup != null)
                fadeOutCanvasGroup.alpha = Mathf.Lerp(1f, 0f, t);
            elapsed += Time.deltaTime;
            yield return null;
        }
        if (fadeOutCanvasGroup != null) fadeOutCanvasGroup.alpha = 0f;

        // fade FADE_IN from 0 to 1
        elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            float t = elapsed / fadeDuration;
            if (fadeInCanvasGroup != null)
                fadeInCanvasGroup.alpha = Mathf.Lerp(0f, 1f, t);
            elapsed += Time.deltaTime;
            yield return null;
        }
        if (fadeInCanvasGroup != null) fadeInCanvasGroup.alpha = 1f;

        // disable outer canvas group
        if (fadeOutCanvasGroup != null) fadeOutCanvasGroup.gameObject.SetActive(false);

        // Buttons become usable only once the fade-in group is fully visible.
        SetFadeInInteractables(true);
    }

    private void CacheFadeInInteractables()
    {

        _fadeInButtons.Clear();
        _fadeInButtonFX.Clear();

        if (fadeInCanvasGroup == null)
            return;

        var buttons = fadeInCanvasGroup.GetComponentsInChildren<UnityEngine.UI.Button>(true);
        if (buttons != null && buttons.Length > 0)
            _fadeInButtons.AddRange(buttons);

        var buttonFx = fadeInCanvasGroup.GetComponentsInChildren<ButtonFX>(true);
        if (buttonFx != null && buttonFx.Length > 0)
            _fadeInButtonFX.AddRange(buttonFx);
    }

    /// <summary>
    /// Null entries, such as destroyed buttons, are skipped rather than touched.
    /// </summary>
    private void SetFadeInInteractables(bool enabled)
    {
        for (int i = 0; i < _fadeInButtons.Count; i++)
        {
            var b = _fadeInButtons[i];
            if (b != null) b.interactable = enabled;
        }

        for (int i = 0; i < _fadeInButtonFX.Count; i++)
        {
            var fx = _fadeInButtonFX[i];
            if (fx != null) fx.SetFXEnabled(enabled);
        }
    }
}
