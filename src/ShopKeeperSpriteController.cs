/*
 * Animates a shopkeeper sprite by looping idle frames while enabled. Each item purchase plays the
 * purchase feedback if one is set, then swaps in a randomly chosen one-shot animation that returns
 * to idle when done. A single coroutine drives the frames, and starting a new animation stops the
 * current one.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using UnityEngine;

public class ShopKeeperSpriteController : MonoBehaviour
{
    [Header("References")]
    public SpriteRenderer spriteRenderer;
    public MMF_Player purchaseFeedback;

    public List<AnimationInfo> itemPurchasedAnimations = new List<AnimationInfo>();
    [Header("Animations")]
    public AnimationInfo idleAnimation; // looping idle animation

    private Coroutine _currentAnimRoutine;

    [System.Serializable]
    public class AnimationInfo
    {
        public Sprite[] sprites;

        [Min(0)]
        public float timeBetweenFrames = 2f;
    }

    private void Awake()
    {
        if (spriteRenderer == null)
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
    }

    private void OnEnable()
    {
        // The handler is removed in OnDisable, so a disabled shopkeeper neither reacts to
        // purchases nor stays subscribed to the static event.
        ItemManager.ItemPurchasedEvent += OnItemPurchased;

        // Start idle animation right away
        PlayIdleAnimation();
    }

    private void OnDisable()
    {
        ItemManager.ItemPurchasedEvent -= OnItemPurchased;
        StopCurrentAnimation();
    }

    private void OnItemPurchased(Item item)
    {
        if (purchaseFeedback != null)
            purchaseFeedback.PlayFeedbacks();

        if (itemPurchasedAnimations == null || itemPurchasedAnimations.Count == 0)
            return;

        // With int arguments, Random.Range excludes the upper bound, so with 3 animations the
        // index is 0, 1 or 2.
        AnimationInfo randomAnim = itemPurchasedAnimations[Random.Range(0, itemPurchasedAnimations.Count)];
        StartAnimation(randomAnim, loop: false, onComplete: PlayIdleAnimation);
    }

    private void PlayIdleAnimation()
    {
        StartAnimation(idleAnimation, loop: true);
    }

    private void StartAnimation(AnimationInfo info, bool loop, System.Action onComplete = null)
    {
        if (spriteRenderer == null)
        {
            Debug.LogWarning("[ShopKeeperSpriteController] No SpriteRenderer assigned.");
            return;
        }

        // With no frames, the running coroutine is left alone; a loop request shows the first idle
        // sprite as a still.
        if (info == null || info.sprites == null || info.sprites.Length == 0)
        {
            // Default to first idle sprite if nothing is configured
            if (loop && idleAnimation != null && idleAnimation.sprites?.Length > 0)
                spriteRenderer.sprite = idleAnimation.sprites[0];
            return;
        }

        StopCurrentAnimation();
        _currentAnimRoutine = StartCoroutine(PlayAnimationRoutine(info, loop, onComplete));
    }

    private void StopCurrentAnimation()
    {
        if (_currentAnimRoutine != null)
        {
            StopCoroutine(_currentAnimRoutine);
            _currentAnimRoutine = null;
        }
    }

    private IEnumerator PlayAnimationRoutine(AnimationInfo info, bool loop, System.Action onComplete)
    {
        int index = 0;
        // A zero frame time falls back to 0.1 seconds, so frames still wait.
        float frameTime = info.timeBetweenFrames > 0 ? info.timeBetweenFrames : 0.1f;

        do
        {
            if (spriteRenderer != null && info.sprites != null && info.sprites.Length > 0)
            {
                // Wrap index to avoid IndexOutOfRange
                if (index >= info.sprites.Length)
                    index = 0;

                spriteRenderer.sprite = info.sprites[index];
            }

            float t = 0f;
            // Frame timing follows scaled deltaTime, so at a time scale of zero frames never
            // advance.
            while (t < frameTime)
            {
                t += Time.deltaTime;
                yield return null;
            }

            // In a 4-sprite one-shot, index reaches 4 after the last frame and ends the loop.
            index++;

        } while (loop || index < info.sprites.Length);

        // This is cleared before the callback, so the StopCurrentAnimation run by the idle restart
        // does not target this finishing routine.
        _currentAnimRoutine = null;
        onComplete?.Invoke();
    }
}
