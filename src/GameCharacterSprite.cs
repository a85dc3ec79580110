using System;
using UnityEngine;

/// <summary>
/// Drives a SpriteRenderer with swappable sprite arrays for different moods:
/// idle, happy, sad, celebrating.
///
/// Timing:
///   - Any time a new array is selected, animation "rewinds" to the first frame.
///   - While a mood is active, we advance frames on a specified beat cadence.
///
/// Moods:
///   - Idle       : default, and whenever the state machine starts, exits or a boss phase starts
///   - Happy      : when the round goal is over-hit
///   - Sad        : on round fail
///   - Celebrating: on massively over-scored round
///
/// Bouncing:
///   - Idle: no bounce.
///   - Happy: use existing BounceToBeat with a strong amplitude preset.
///   - Sad: no bounce.
///   - Celebrating: much bigger bounce preset.
/// </summary>
public class GameCharacterSprite : MonoBehaviour
{
    [Header("Rendering")]
    public SpriteRenderer spriteRenderer;

    [Header("Bounce To Beat")]
    public BounceToBeat bounceToBeat;

    [Tooltip("Bounce amplitude when happy.")]
    public float happyBounceAmount = 0.15f;

    [Tooltip("Bounce amplitude when celebrating (big win).")]
    public float celebratingBounceAmount = 0.25f;

    [Tooltip("Curve for happy bounce.")]
    public AnimationCurve happyBounceCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Tooltip("Curve for celebrating bounce.")]
    public AnimationCurve celebratingBounceCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Header("Animation Timing")]
    [Tooltip("How many beats should pass before advancing one animation frame.")]
    public int beatsPerFrame = 1;

    [Tooltip("Multiplier threshold over round goal to switch from happy → celebrating.")]
    public double celebrateMultThreshold = 10d;

    /// <summary>
    /// Static, so Unity does not serialize it and the header and tooltip show nothing in the
    /// inspector; one value applies to every instance.
    /// </summary>
    [Header("Sprite Scaling")]
    [Tooltip("Local scale to use for a 1024x1536 sprite.")]
    private static float scaleFor1024x1536 = 0.45f;

    enum AnimState
    {
        None,
        Idle,
        Happy,
        Sad,
        Celebrating
    }

    // Current animation state management
    AnimState _currentState = AnimState.None;
    Sprite[] _currentSprites;
    int _currentFrameIndex = 0;
    bool _currentLoops = false;
    int _beatsSinceLastFrame = 0;

    MusicManager _musicManager;

    // Skin handling
    Skin _currentSkin;

    // Cached base local position from the prefab before any offsets are
    // applied by skins. This ensures we always start from the character's
    // “home” position even after changing skins.
    Vector3 _baseLocalPosition;
    /// <summary>
    /// Set once and never cleared, so the home position is read only the first time a renderer
    /// exists. Later skin offsets are always added to that position, never to an already-offset
    /// one.
    /// </summary>
    bool _hasCachedBasePosition = false;

    void CacheBaseLocalPosition()
    {
        if (spriteRenderer == null || _hasCachedBasePosition)
            return;

        _baseLocalPosition = spriteRenderer.transform.localPosition;
        _hasCachedBasePosition = true;
    }

    void UpdateSpriteOffsetForSkin(Skin skin)
    {
        if (spriteRenderer == null)
            return;

        CacheBaseLocalPosition();

        Vector2 offset = skin != null ? skin.offsetForGameView : Vector2.zero;
        // Example: home (0, 1, 0) with a skin offset of (0.2, -0.1) gives (0.2, 0.9, 0). A null
        // skin puts the sprite back at home.
        spriteRenderer.transform.localPosition = _baseLocalPosition + (Vector3)offset;
    }

    void OnEnable()
    {
        if (spriteRenderer == null)
        {
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }

        if (bounceToBeat == null)
        {
            bounceToBeat = GetComponent<BounceToBeat>();
        }

        // Try to grab skin from the SkinManager at startup so we can initialize
        // idle sprite if available, and so offsets are applied from the very
        // beginning.
        CacheBaseLocalPosition();

        // The home position is cached just above, before any offset is applied, so it is the
        // prefab's own position.
        _currentSkin = Singleton.Instance != null && Singleton.Instance.skinManager != null
            ? Singleton.Instance.skinManager.currentSkin
            : null;
        UpdateSpriteOffsetForSkin(_currentSkin);

        // Subscribe to game events
        GameStateMachine.GameStateMachineStartedAction += OnGameStateMachineStarted;
        GameStateMachine.RoundGoalOverHitEvent += OnRoundGoalOverHit;
        GameStateMachine.EnteringScoringActionMissedRoundGoal += OnRoundFailed;

        GameStateMachine.ExitingGameStateMachineAction += OnExitingGSM;

        BossFightManager.bossPhaseStartedEvent += OnBossPhaseStarted;

        _musicManager = Singleton.Instance != null
            ? Singleton.Instance.musicManager
            : null;

        if (_musicManager == null && Singleton.Instance != null)
        {
            _musicManager = Singleton.Instance.musicManager;
        }

        if (_musicManager != null)
        {
            // Beat events only reach this object when a music manager existed at enable time;
            // without one, frames never advance.
            _musicManager.MusicBeatEvent += OnMusicBeat;
        }

        // Start idle animation as the default state.
        StartIdleAnimation();
    }

    void OnDisable()
    {
        // Every static event subscribed in OnEnable is removed here. A missed one would keep
        // calling this object after it is disabled or destroyed.
        GameStateMachine.GameStateMachineStartedAction -= OnGameStateMachineStarted;
        GameStateMachine.RoundGoalOverHitEvent -= OnRoundGoalOverHit;
        GameStateMachine.EnteringScoringActionMissedRoundGoal -= OnRoundFailed;
        GameStateMachine.ExitingGameStateMachineAction -= OnExitingGSM;

        BossFightManager.bossPhaseStartedEvent -= OnBossPhaseStarted;

        if (_musicManager != null)
        {
            _musicManager.MusicBeatEvent -= OnMusicBeat;
        }
    }

    // --- GAME EVENT HANDLERS ---

    void OnGameStateMachineStarted()
    {
        // Go idle when the state machine starts.
        StartIdleAnimation();
    }


    void OnRoundGoalOverHit(double overMult)
    {
        var skin = GetCurrentSkin();
        // With no skin, the current animation is left unchanged.
        if (skin == null) return;

        // Example: with the default threshold of 10, an overMult of 12 celebrates and 3 is happy.
        // Missing celebrating sprites fall back to happy, then to idle.
        if (overMult >= celebrateMultThreshold &&
            skin.celebratingSprites != null &&
            skin.celebratingSprites.Length > 0)
        {
            PlayAnimation(skin.celebratingSprites, AnimState.Celebrating, loop: true);
        }
        else if (skin.happySprites != null && skin.happySprites.Length > 0)
        {
            PlayAnimation(skin.happySprites, AnimState.Happy, loop: true);
        }
        else
        {
            StartIdleAnimation();
        }
    }

    void OnRoundFailed()
    {
        var skin = GetCurrentSkin();
        if (skin == null) return;

        if (skin.sadSprites != null && skin.sadSprites.Length > 0)
        {
            PlayAnimation(skin.sadSprites, AnimState.Sad, loop: true);
        }
        else
        {
            StartIdleAnimation();
        }
    }

    void OnExitingGSM()
    {
        StartIdleAnimation();
    }

    void OnMusicBeat()
    {
        if (_currentSprites == null || _currentSprites.Length == 0)
            return;

        _beatsSinceLastFrame++;
        // Zero or negative beatsPerFrame acts as 1. Example: a value of 2 advances one frame on
        // every second beat.
        int threshold = Mathf.Max(1, beatsPerFrame);

        if (_beatsSinceLastFrame >= threshold)
        {
            _beatsSinceLastFrame = 0;
            AdvanceFrame();
        }
    }

    Skin GetCurrentSkin()
    {
        // Once a skin is cached it is kept. Only OnEnable reads the manager's current skin again,
        // so a skin change shows after the next enable.
        if (_currentSkin == null &&
            Singleton.Instance != null &&
            Singleton.Instance.skinManager != null)
        {
            _currentSkin = Singleton.Instance.skinManager.currentSkin;

            // Skin might have been lazily initialized or changed since OnEnable;
            // make sure offsets are applied every time we (re)acquire it.
            UpdateSpriteOffsetForSkin(_currentSkin);
        }
        return _currentSkin;
    }

    // --- ANIMATION CONTROL ---

    void StartIdleAnimation()
    {
        var skin = GetCurrentSkin();
        if (skin == null || spriteRenderer == null)
            return;

        if (skin.idleSprites != null && skin.idleSprites.Length > 0)
        {
            // Idle plays the whole idle array, repeating.
            PlayAnimation(skin.idleSprites, AnimState.Idle, loop: true);
            return;
        }

        if (skin.dialogueSprite != null)
        {
            _currentState     = AnimState.Idle;
            // A single frame that is not looped, so AdvanceFrame holds it in place.
            _currentSprites   = new[] { skin.dialogueSprite };
            _currentFrameIndex= 0;
            _currentLoops     = false;
            _beatsSinceLastFrame = 0;

            spriteRenderer.sprite = skin.dialogueSprite;
            ApplyScaleFromSpriteSize(skin.dialogueSprite);
            UpdateSpriteOffsetForSkin(skin);
            SetIdleBouncing();
            return;
        }

        // With no idle or dialogue sprite, the current sprite stays on screen but bouncing stops.
        SetIdleBouncing();
    }

    void PlayAnimation(Sprite[] sprites,
                       AnimState newState,
                       bool loop)
    {
        if (sprites == null || sprites.Length == 0 || spriteRenderer == null)
            return;

        // If we're already in this state with the same array, don't restart.
        if (_currentState == newState && _currentSprites == sprites)
            return;

        // The check above compares array references, so repeated over-hit or fail events keep the
        // frame position instead of rewinding.
        _currentState = newState;
        _currentSprites = sprites;
        _currentFrameIndex = 0;
        _currentLoops = loop;
        _beatsSinceLastFrame = 0;

        // Rewind the animation on mode change.
        spriteRenderer.sprite = _currentSprites[0];
        ApplyScaleFromSpriteSize(_currentSprites[0]);
        UpdateSpriteOffsetForSkin(GetCurrentSkin());

        switch (newState)
        {
            case AnimState.Idle:
                SetIdleBouncing();
                break;
            case AnimState.Happy:
                SetHappyBouncing();
                break;
            case AnimState.Sad:
                SetSadBouncing();
                break;
            case AnimState.Celebrating:
                SetCelebratingBouncing();
                break;
            // None marks only the state before the first animation; passing it here throws.
            default:
                throw new ArgumentOutOfRangeException(nameof(newState), newState, null);
        }
    }

    void AdvanceFrame()
    {
        if (_currentSprites == null || _currentSprites.Length == 0 || spriteRenderer == null)
            return;

        _currentFrameIndex++;

        // Looping wraps to frame 0. Otherwise the last frame is held on every later beat.
        if (_currentFrameIndex >= _currentSprites.Length)
        {
            if (_currentLoops)
            {
                _currentFrameIndex = 0;
            }
            else
            {
                _currentFrameIndex = _currentSprites.Length - 1; // hold last frame
            }
        }

        if (_currentFrameIndex >= 0 && _currentFrameIndex < _currentSprites.Length)
        {
            var sprite = _currentSprites[_currentFrameIndex];
            spriteRenderer.sprite = sprite;
            ApplyScaleFromSpriteSize(sprite);
            UpdateSpriteOffsetForSkin(GetCurrentSkin());
        }
    }

    // --- BOUNCE PRESET HELPERS ---

    void SetIdleBouncing()
    {
        if (bounceToBeat == null)
            return;

        // No bounce in idle.
        bounceToBeat.enabled = false;
    }

    void SetHappyBouncing()
    {
        if (bounceToBeat == null)
            return;

        bounceToBeat.enabled = true;
        bounceToBeat.amplitude = happyBounceAmount;

        // A null or keyless curve keeps whatever curve BounceToBeat already had; the amplitude is
        // still applied.
        if (happyBounceCurve != null && happyBounceCurve.length > 0)
        {
            bounceToBeat.bounceCurve = happyBounceCurve;
        }
    }

    void SetSadBouncing()
    {
        if (bounceToBeat == null)
            return;

        // No bounce in sad.
        bounceToBeat.enabled = false;
    }

    void SetCelebratingBouncing()
    {
        if (bounceToBeat == null)
            return;

        bounceToBeat.enabled = true;
        bounceToBeat.amplitude = celebratingBounceAmount;

        if (celebratingBounceCurve != null && celebratingBounceCurve.length > 0)
        {
            bounceToBeat.bounceCurve = celebratingBounceCurve;
        }
    }

    void OnBossPhaseStarted(BossFightManager.BossPhaseParams bpp){
        StartIdleAnimation();
    }

    /// <summary>
    /// Scales every sprite to fit the 1024x1536 reference box. Example: 512x768 gives min(2, 2) =
    /// 2, so the scale is 0.9. 1024x1024 gives min(1, 1.5) = 1, so the scale is 0.45.
    /// </summary>
    void ApplyScaleFromSpriteSize(Sprite sprite)
    {
        if (spriteRenderer == null || sprite == null)
            return;

        // Use the underlying packed rect size from the sprite.
        Rect rect = sprite.rect;
        float width = rect.width;
        float height = rect.height;

        // A zero-sized rect would divide by zero, so the scale is left as it is.
        if (width <= 0f || height <= 0f)
            return;

        // Compute how much we need to scale this sprite so that,
        // conceptually, it matches a 1024x1536 size at our base scale.
        float scaleX = 1024f / width;
        float scaleY = 1536f / height;

        // Use uniform scaling based on the smaller axis so we preserve aspect.
        float spriteScale = Mathf.Min(scaleX, scaleY);

        // Scale that base large scale by the per-sprite factor.
        var finalScale = scaleFor1024x1536 * spriteScale;

        var t = spriteRenderer.transform;

        // Preserve the flip sign (e.g., facing left vs right) so we don't
        // accidentally drop the flip introduced in the editor.
        float sign = Mathf.Sign(t.localScale.x);
        if (Mathf.Approximately(sign, 0f))
            sign = 1f;

        // Y is always positive; only X keeps the flip sign, and Z is untouched.
        t.localScale = new Vector3(finalScale * sign, finalScale, t.localScale.z);
    }
}
