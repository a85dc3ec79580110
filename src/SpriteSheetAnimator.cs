/*
 * Plays frame-by-frame sprite animations on a SpriteRenderer, in play mode and, through a preview
 * flag, in the editor. PlayAnimation selects an entry, resets elapsed time and shows its first
 * frame at once. Update then adds delta time, turns it into a frame index from the combined frame
 * rate, and writes the sprite only when that index changes. Looping entries wrap time; one-shot
 * entries hold the last frame and clear the playing and preview flags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ExecuteAlways makes Update run in edit mode too, where it does nothing unless _previewInEditor
/// has been set by PlayAnimation or PreviewInEditor.
/// </summary>
[ExecuteAlways]
public class SpriteSheetAnimator : MonoBehaviour
{
    [Serializable]
    public class SpriteSheetAnimation
    {
        public string animationName;

        [TextArea] public string notes;

        public List<Sprite> frames = new List<Sprite>();

        [Tooltip("If true, loop forever. If false, play once and hold on the last frame.")]
        public bool loop = true;

        [Tooltip("Per-animation speed multiplier. 1 = normal, 2 = twice as fast, 0.5 = half speed.")]
        public float speedMultiplier = 1f;
    }

    [Header("Rendering")]
    public SpriteRenderer spriteRenderer;

    [Header("Animations")]
    public List<SpriteSheetAnimation> animations = new List<SpriteSheetAnimation>();

    [Tooltip("Frames per second at speed=1 and animation speedMultiplier=1.")]
    public float baseFramesPerSecond = 12f;

    [Tooltip("Global speed multiplier applied to all animations.")]
    public float speed = 1f;

    [Tooltip("Animation to start playing automatically on enable.")]
    public int startingAnimationIndex = 0;

    public bool playOnEnable = true;

    private int currentAnimationIndex = -1;
    private int currentFrameIndex;
    private bool isPlaying;
    /// <summary>
    /// Seconds elapsed in the current animation: wrapped for loops, held just short of the end for
    /// one-shots, and reset to zero by PlayAnimation.
    /// </summary>
    private float _timeInCurrentAnimation;
    private bool _previewInEditor;

    private void Reset()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
    }

    private void OnEnable()
    {
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();

        // Start at runtime
        if (Application.isPlaying && playOnEnable && animations.Count > 0)
            PlayAnimation(startingAnimationIndex, true);
    }

    private void OnDisable()
    {
        _previewInEditor = false;
        isPlaying = false;
    }

    private void Update()
    {
        if (spriteRenderer == null) return;
        
        // respect editor preview flag
        if (!Application.isPlaying && !_previewInEditor)
            return;

        if (!isPlaying ||
            currentAnimationIndex < 0 ||
            currentAnimationIndex >= animations.Count)
            return;

        var anim = animations[currentAnimationIndex];
        if (anim == null || anim.frames == null || anim.frames.Count == 0)
            return;

        // Negative global or per-animation speeds are clamped to zero, so the effective rate is
        // never negative; for example, 12 fps × 1 × 0.5 gives 6 fps.
        float effectiveFPS = baseFramesPerSecond * Mathf.Max(0f, speed) * Mathf.Max(0f, anim.speedMultiplier);
        // A zero rate returns before time advances, freezing on the current frame without ending
        // the animation.
        if (effectiveFPS <= 0.0001f)
            return;

        // Advance time
        _timeInCurrentAnimation += Time.deltaTime;

        // Example: 6 frames at 12 fps last 0.5 s, so t = 0.3 maps to floor(3.6) = frame 3, and a
        // looping t = 0.55 wraps to 0.05, which is frame 0.
        float totalDuration = anim.frames.Count / effectiveFPS;
        float t = _timeInCurrentAnimation;

        // Handle looping / one-shot
        if (t >= totalDuration)
        {
            if (anim.loop)
            {
                t = Mathf.Repeat(t, totalDuration);
                _timeInCurrentAnimation = t;
            }
            else
            {
                // Backs off by a thousandth of a frame so t stays inside the last frame: 6 frames
                // at 12 fps give t·fps ≈ 5.999, which is frame 5.
                t = totalDuration - (1f / effectiveFPS) * 0.001f;
                _timeInCurrentAnimation = t;
                isPlaying = false;
                
                // in editor, stop the preview
                if (!Application.isPlaying)
                    _previewInEditor = false;
            }
        }

        // Map time → frame index
        int frameIndex = Mathf.Clamp(
            Mathf.FloorToInt(t * effectiveFPS),
            0,
            anim.frames.Count - 1
        );

        // PlayAnimation already applied frame 0 and set the index, so the sprite is only rewritten
        // when playback crosses into another frame.
        if (frameIndex != currentFrameIndex)
        {
            currentFrameIndex = frameIndex;
            spriteRenderer.sprite = anim.frames[currentFrameIndex];
        }
    }

    // --- Public API ---

    public void PlayAnimation(int index, bool restartIfSame = true)
    {
        if (index < 0 || index >= animations.Count)
        {
            Debug.LogWarning($"SpriteSheetAnimator on {name}: index {index} is out of range.");
            return;
        }

        // With restartIfSame false, a call for the animation that is already playing keeps its
        // time; a stopped or different animation still restarts from zero.
        if (!restartIfSame && index == currentAnimationIndex && isPlaying)
        {
            return;
        }

        currentAnimationIndex = index;
        _timeInCurrentAnimation = 0f;
        currentFrameIndex = 0;
        isPlaying = true;

        ForceApplyCurrentFrame();
        
        // for editor work - enable preview mode
        if (!Application.isPlaying)
            _previewInEditor = true;
    }

    public void PlayAnimation(string animationName, bool restartIfSame = true)
    {
        if (string.IsNullOrEmpty(animationName))
        {
            Debug.LogWarning($"SpriteSheetAnimator on {name}: animationName is null or empty.");
            return;
        }

        // This is an exact, case-sensitive match; if several entries share a name, the first one
        // in the list wins.
        int index = animations.FindIndex(a => a != null && a.animationName == animationName);
        if (index < 0)
        {
            Debug.LogWarning($"SpriteSheetAnimator on {name}: no animation named '{animationName}' found.");
            return;
        }

        PlayAnimation(index, restartIfSame);
    }

    /// <summary>Stops playback (and editor preview) and holds the current frame.</summary>
    public void Stop()
    {
        isPlaying = false;
        _previewInEditor = false;
    }

    /// <summary>Immediately sets the sprite renderer to the current animation frame.</summary>
    void ForceApplyCurrentFrame()
    {
        // Tries GetComponent again when the field is empty, and does nothing if there is still no
        // renderer or no usable frames.
        if (spriteRenderer == null)
            spriteRenderer = GetComponent<SpriteRenderer>();

        if (spriteRenderer == null) return;

        if (currentAnimationIndex < 0 || currentAnimationIndex >= animations.Count)
            return;

        var anim = animations[currentAnimationIndex];
        if (anim == null || anim.frames == null || anim.frames.Count == 0)
            return;

        currentFrameIndex = Mathf.Clamp(currentFrameIndex, 0, anim.frames.Count - 1);
        spriteRenderer.sprite = anim.frames[currentFrameIndex];
    }

    // --- Editor convenience ---
    
    public int previewAnimationIndex;

    void PreviewInEditor()
    {
        if (animations == null || animations.Count == 0) return;
        // Clamps the stored preview index into range, so an out-of-range inspector value plays the
        // first or last animation.
        previewAnimationIndex = Mathf.Clamp(previewAnimationIndex, 0, animations.Count - 1);

        if (!Application.isPlaying)
        {
            _previewInEditor = true;
            PlayAnimation(previewAnimationIndex, restartIfSame: true);
        }
    }

    void StopPreview()
    {
        // Only acts in edit mode; in play mode it leaves playback running.
        if (!Application.isPlaying)
        {
            _previewInEditor = false;
            isPlaying = false;
        }
    }
}
