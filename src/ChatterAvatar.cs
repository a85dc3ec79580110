/*
 * Drives one chatter's on-screen avatar. A small movement state machine, ticked from Update,
 * either moves the avatar straight to a point, wanders it on a leash around TargetPosition, or
 * holds it still, and picks a directional sprite from the movement. A coroutine runs the speech
 * bubble's fade-in, hold and fade-out, and a second coroutine can tint that bubble while it stays
 * visible. MoveTo and TeleportTo set TargetPosition, and the mosey leash and the stand-still snap
 * read it back. On a bonk, attached behaviors are told first, then the static event fires and the
 * effects play.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ChatterAvatar : MonoBehaviour, ISpawnBehavior, IBonkable
{
    [Header("Render")]
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] Transform spriteScaler;
    [HideInInspector]
    public Skin skin;
    /// <summary>
    /// Directional sprites that ApplySkin overwrites; ApplyFacing falls back to spriteDown when the
    /// requested one is null.
    /// </summary>
    [SerializeField] private Sprite spriteUp;
    [SerializeField] private Sprite spriteDown;
    [SerializeField] private Sprite spriteLeft;
    [SerializeField] private Sprite spriteRight;

    [Header("Auto Scale for Small Sprites")]
    [SerializeField] private bool autoScaleSmallSprites = true;
    /// <summary>
    /// Sprite width in texture pixels that renders at scale 1; other widths are scaled by this
    /// value divided by the width.
    /// </summary>
    [SerializeField] private float referenceSpritePixels = 512f;

    [Header("Animation / FX")]
    [SerializeField] private Animator animator;
    [SerializeField] private MMF_Player spawnFeel;
    [SerializeField] private MMF_Player hideFeel;

    [Header("Labels")]
    [SerializeField] private TMP_Text nameTMP;
    [SerializeField] private TMP_Text scoreTMP;

    [Header("Mosey Movement")]
    [SerializeField] float moseySpeed = 2f;
    [SerializeField] float moseyStepMin = 0.6f;
    [SerializeField] float moseyStepMax = 1.4f;
    /// <summary>
    /// Leash radius around TargetPosition; a mosey step that would leave this circle is pulled back
    /// onto its edge.
    /// </summary>
    [SerializeField] float moseyRadius = 3f;

    [Header("Mosey Stops (face Down while stopped)")]
    [SerializeField] bool enableMoseyStops = true;
    /// <summary>
    /// Checked once per step pick: this fraction of picks become a pause facing Down instead of a
    /// walk.
    /// </summary>
    [SerializeField, Range(0f, 1f)] float moseyStopChance = 0.45f;
    [SerializeField] float moseyStopMin = 0.25f;
    [SerializeField] float moseyStopMax = 0.9f;

    // --- Hard mosey boundaries (world rect) ---
    [Header("Mosey Hard Limits (World Rect)")]
    [SerializeField] bool useHardMoseyLimits = false;
    /// <summary>
    /// Read as (min, max) by Mathf.Clamp in MoseyState, and only while useHardMoseyLimits is true.
    /// </summary>
    [SerializeField] Vector2 hardXRange = new Vector2(-7f, 7f); // will be min/max
    [SerializeField] Vector2 hardYRange = new Vector2(-4f, 4f);

    [Header("Avoidance")]
    [Tooltip("If true, try to avoid active cabbages while moseying (requires GameSingleton).")]
    [SerializeField] bool avoidCabbages;

    // - avoidRadius: the radius of the forcefield (world units) around each cabbage
    // - avoidStrength: overall strength of steering away
    [SerializeField, Min(0f)] float avoidRadius = 1.2f;
    [Tooltip("How strongly to steer away from nearby cabbages (0.5–2 is a good range).")]
    [SerializeField, Min(0f)] float avoidStrength = 1.0f;

    [Header("Move-To")]
    [SerializeField] float moveSpeed = 6f;
    /// <summary>
    /// Floor on move time, applied both in MoveTo and in the MovingToNewPositionState constructor,
    /// so an explicit duration below it is raised too.
    /// </summary>
    [SerializeField] float minMoveDuration = 0.12f;

    /// <summary>
    /// Last point requested by MoveTo or TeleportTo; the mosey leash centres on it and
    /// StandStillState snaps onto it.
    /// </summary>
    public Vector2 TargetPosition { get; private set; }
    /// <summary>
    /// Null until the first SwitchState, so until then Update only repositions the bubble.
    /// </summary>
    State _state;

    [Header("Bonking")]
    public PooledObjectData bonkVFX;
    public SFXInfo bonkSFX;
    public MMF_Player bonkFeel;

    private void Awake()
    {
        // Starts off; ReevaluateBonkCollider turns it on later, on spawn and whenever behaviors
        // change.
        bonkCollider.enabled = false;
    }

    /// <summary>
    /// Hysteresis band for the bubble: left of -2.4 it moves to the right anchor, right of 2.4 to
    /// the left anchor, and between the two it keeps its last side.
    /// </summary>
    private float xPositionForBubbleFlip = 2.4f;

    /// <summary>
    /// Behaviors are called before bonkedAvatar is filled in; the static event listeners receive bp
    /// with it set to this avatar.
    /// </summary>
    public void Bonk(BonkParams bp)
    {
        // Notify behaviors first (so they can do custom stuff / change state)
        for (int i = 0; i < attachedBehaviors.Count; i++)
        {
            var b = attachedBehaviors[i];
            if (b != null)
                b.OnChatterBonked(bp);
        }

        bp.bonkedAvatar = this;
        ChatterAvatarBonkedEvent?.Invoke(bp);

        if (bonkVFX != null)
        {
            bonkVFX.Spawn(bp.collisionPos, default(Quaternion));
        }

        bonkSFX.Play(bp.collisionPos);
        bonkFeel.PlayFeedbacks();
    }

    public void Remove()
    {
        // Despawning goes through the avatars feature instead of deactivating this object
        // directly.
        Singleton.Instance.gameModeAvatarsFeature.DespawnOne(this);
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    #region Behavior Management
    /// <summary>Add a behavior (component should implement ChatterAvatarBehavior).</summary>
    public void AddBehavior(ChatterAvatarBehavior newBehavior)
    {
        if (newBehavior == null) return;

        // A duplicate is not added twice, but AssignAvatar still runs again for it.
        if (!attachedBehaviors.Contains(newBehavior))
            attachedBehaviors.Add(newBehavior);

        newBehavior.AssignAvatar(this);
        ReevaluateBonkCollider();
    }

    /// <summary>Remove a previously added behavior.</summary>
    public void RemoveBehavior(ChatterAvatarBehavior behavior)
    {
        if (behavior == null) return;
        // Re-evaluating here turns the collider off when the last behavior that wanted it is
        // removed, unless colliders are forced on.
        attachedBehaviors.Remove(behavior);
        ReevaluateBonkCollider();
    }

    /// <summary>Enable/disable the root collider based on any behavior that requires it or if global forcefield is on.</summary>
    public void ReevaluateBonkCollider()
    {
        // Starts false, so with no behaviors and no forced colliders the collider ends disabled.
        bool needs = false;

        // Check behavior flags
        for (int i = 0; i < attachedBehaviors.Count; i++)
        {
            var b = attachedBehaviors[i];
            if (b != null && b.enableChatterCollider)
            {
                needs = true;
                break;
            }
        }

        // Or forced on by pets etc.
        if (Singleton.Instance.gameModeAvatarsFeature.AreCollidersForcedOn())
            needs = true;

        // Apply
        if (bonkCollider != null)
            bonkCollider.enabled = needs;
    }
    #endregion

    #region Crown
    public GameObject crown;
    public void ActivateCrown()
    {
        crown.SetActive(true);
    }

    public void DeactivateCrown()
    {
        crown.SetActive(false);
    }
    #endregion

    /// <summary>
    /// Copies all four sprites from the skin, rescales from the down sprite's width, then re-faces.
    /// The renderer's current sprite is compared with the new skin's sprites, so unless the two
    /// skins share a sprite, the avatar ends up facing Down.
    /// </summary>
    public void ApplySkin(Skin s)
    {
        if (s == null) return;
        skin = s;

        spriteUp = s.upSprite;
        spriteDown = s.downSprite;
        spriteLeft = s.leftSprite;
        spriteRight = s.rightSprite;
        if (spriteDown != null) AdjustSpriteScaleForSize(spriteDown);

        if (spriteRenderer != null)
        {
            var cur = spriteRenderer.sprite;
            if (cur == spriteUp) Face(FaceDir.Up);
            else if (cur == spriteDown) Face(FaceDir.Down);
            else if (cur == spriteLeft) Face(FaceDir.Left);
            else if (cur == spriteRight) Face(FaceDir.Right);
            else Face(FaceDir.Down);
        }
    }

    /// <summary>
    /// Scales spriteScaler, not the renderer. For example, with a reference of 512, a
    /// 256-pixel-wide sprite gets (2, 2, 1) and a 1024-pixel one gets (0.5, 0.5, 1). A ratio within
    /// 0.01 of 1 snaps to exactly one.
    /// </summary>
    private void AdjustSpriteScaleForSize(Sprite s)
    {
        if (!autoScaleSmallSprites || spriteRenderer == null || s == null) return;

        // Sprite.rect is in "texture pixels"; compare to your reference resolution.
        float w = s.rect.width;
        if (w <= 0f) { spriteScaler.localScale = Vector3.one; return; }

        float ratio = referenceSpritePixels / w;
        if (Mathf.Abs(ratio - 1f) < 0.01f)
        {
            spriteScaler.localScale = Vector3.one;
        }
        else
        {
            spriteScaler.localScale = new Vector3(ratio, ratio, 1f);
        }
    }

    /// <summary>
    /// The third argument switches the hard world-rect clamp on or off together with the new
    /// ranges.
    /// </summary>
    public void SetMoseyLimits(Vector2 xRange, Vector2 yRange, bool markOutOfBounds)
    {
        hardXRange = xRange;
        hardYRange = yRange;
        useHardMoseyLimits = markOutOfBounds;
    }

    // ISpawnBehavior (called by your avatars feature that owns queue/spawn rules)
    public void OnSpawn()
    {
        // Only the bubble's alpha is zeroed here; the bubble object's active state is left as it
        // is.
        speechBubble.alpha = 0f;
        // Animate in (scale up, pop, grow, whatever)
        spawnFeel.PlayFeedbacks();
        ReevaluateBonkCollider();
    }

    void Update()
    {
        // Uses scaled time, so movement stops while Time.timeScale is 0, unlike the bubble fades,
        // which use unscaled time.
        _state?.Tick(Time.deltaTime);

        if (transform.position.x < -xPositionForBubbleFlip) SwapBubbleToRightSide();
        if (transform.position.x > xPositionForBubbleFlip) SwapBubbleToLeftSide();
    }

    #region Chat Bubble Attaching
    [Header("Chat Bubble")]
    [Tooltip("CanvasGroup that controls the speech bubble's visibility (alpha).")]
    [SerializeField] private CanvasGroup speechBubble;
    [SerializeField] private Image speechBubbleImage;

    [SerializeField] private Transform leftBubbleTransform;
    [SerializeField] private Transform rightBubbleTransform;
    [SerializeField] private GameObject bubbleAndTextParent;
    [SerializeField] private GameObject bubble;

    [SerializeField] private MMF_Player bubbleFeel;

    [SerializeField] private Material bubbleDefaultMaterial;
    [SerializeField] private Material bubbleRainbowMaterial;
    [SerializeField] private SFXInfo answerCorrectSFX;

    [Tooltip("Optional: The TMP label inside the speech bubble. If assigned, we'll set .text and let your typewriter animate it.")]
    [SerializeField] private TMP_Text chatText;

    [Tooltip("Optional: Your typewriter component. If it auto-animates on text change, just assign and forget.")]
    [SerializeField] private Component chatTypewriter; // Febucci / TextAnimator comp, etc.

    [Header("Chat Bubble Timings")]
    [Tooltip("Seconds to fade in the bubble.")]
    [SerializeField, Min(0f)] float chatFadeInSeconds = 0.12f;
    [Tooltip("How long (seconds) the message stays up after typing finishes.")]
    [SerializeField, Min(0f)] float chatVisibleSeconds = 4f;
    [Tooltip("Seconds to fade out the bubble.")]
    [SerializeField, Min(0f)] float chatFadeOutSeconds = 0.25f;

    // If you chain messages, I keep the last routine so a new message can interrupt.
    private Coroutine _chatRoutine;

    /// <summary>
    /// The bubble graphic is mirrored with a negative x scale so its tail points the other way.
    /// </summary>
    private void SwapBubbleToLeftSide()
    {
        bubbleAndTextParent.transform.position = leftBubbleTransform.position;
        bubble.transform.localScale = new Vector3(-1f, 1f, 1f);
    }

    private void SwapBubbleToRightSide()
    {
        bubbleAndTextParent.transform.position = rightBubbleTransform.position;
        bubble.transform.localScale = new Vector3(1f, 1f, 1f);
    }

    /// <summary>
    /// Shows a speech bubble with the given text.
    /// Bubble fades in, types (if the typewriter auto-starts on text change), holds, then fades out.
    /// Repeated calls interrupt and restart the sequence.
    /// </summary>
    public void ChatterSentMessage(string message)
    {
        // Empty or null messages, or chat display switched off globally, leave any current bubble
        // untouched.
        if (string.IsNullOrEmpty(message)) return;
        if (!Singleton.Instance.twitchModeManager.ShowChatMessages) return;

        // Stop previous if any
        if (_chatRoutine != null)
        {
            // Stopping mid-fade leaves the alpha where it was; ChatRoutine resets it to 0 at its
            // start.
            StopCoroutine(_chatRoutine);
            _chatRoutine = null;
        }

        // Kick off fresh
        _chatRoutine = StartCoroutine(ChatRoutine(message));

        // Plays on every accepted message, including ones that restart a bubble already showing.
        bubbleFeel.PlayFeedbacks();
    }

    /// <summary>
    /// Runs on real time. With the defaults, 0.12 s fade-in, 4 s hold and 0.25 s fade-out add up to
    /// about 4.37 s before the bubble deactivates. Text reveal is left to the typewriter component.
    /// </summary>
    private IEnumerator ChatRoutine(string message)
    {
        if (speechBubble == null) yield break;

        // Ensure the object is active so fades can animate
        if (!speechBubble.gameObject.activeSelf)
            speechBubble.gameObject.SetActive(true);

        // Make sure we start invisible
        speechBubble.alpha = 0f;

        // Set text; the typewriter component (if present) is responsible for revealing over time.
        if (chatText != null)
        {
            chatText.text = message;
        }

        // --- Fade In ---
        if (chatFadeInSeconds > 0f)
        {
            float t = 0f;
            while (t < chatFadeInSeconds)
            {
                t += Time.unscaledDeltaTime; // UI timing in real-time even if Time.timeScale = 0
                speechBubble.alpha = Mathf.Clamp01(t / chatFadeInSeconds);
                yield return null;
            }
        }
        else
        {
            speechBubble.alpha = 1f;
        }

        // We intentionally don't wait for the typewriter to finish; the readable "hold" is what matters.

        // --- Hold (visible duration) ---
        if (chatVisibleSeconds > 0f)
        {
            // A realtime wait keeps the hold length independent of Time.timeScale.
            yield return new WaitForSecondsRealtime(chatVisibleSeconds);
        }

        // --- Fade Out ---
        if (chatFadeOutSeconds > 0f)
        {
            float t = 0f;
            while (t < chatFadeOutSeconds)
            {
                t += Time.unscaledDeltaTime;
                speechBubble.alpha = 1f - Mathf.Clamp01(t / chatFadeOutSeconds);
                yield return null;
            }
        }
        else
        {
            speechBubble.alpha = 0f;
        }

        // Deactivate it to save draws
        speechBubble.gameObject.SetActive(false);

        // Cleared so the next message or HideSpeechBubbleImmediate does not try to stop a finished
        // routine.
        _chatRoutine = null;
    }

    /// <summary>Hide immediately (no fade), useful if bubble is parented to a pooled object or despawn.</summary>
    public void HideSpeechBubbleImmediate()
    {
        // Stops any running fade first so it cannot raise the alpha again after this hides the
        // bubble.
        if (speechBubble == null) return;
        if (_chatRoutine != null)
        {
            StopCoroutine(_chatRoutine);
            _chatRoutine = null;
        }
        speechBubble.alpha = 0f;
        // Deactivating the bubble also ends MarkAnswerAccepted_Co's hold loop, which then restores
        // the default material.
        speechBubble.gameObject.SetActive(false);
    }


    #endregion

    public void SetName(string username)
    {
        if (nameTMP) nameTMP.text = username;
        // The name is kept separately from the label, so it is stored even when nameTMP is not
        // assigned.
        _userName = username;
    }

    public void SetChatterInfo(ChatterInfo ci)
    {
        chatterInfo = ci;
    }

    public void SetScore(int score)
    {
        if (scoreTMP) scoreTMP.text = score.ToString();
    }

    [HideInInspector]
    public ChatterInfo chatterInfo;

    [HideInInspector]
    public string _userName;

    // --- Behavior / spawn hooks ---

    public void Show()
    {
        // Reactivates a hidden avatar before playing the spawn feedback.
        var go = this.gameObject;
        if (go && !go.activeSelf) go.SetActive(true);
        spawnFeel.PlayFeedbacks();
    }

    public void Hide()
    {
        StartCoroutine(HideCoroutine());
    }

    public void HideImmediate()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Waits 0.6 s of scaled time, then deactivates; deactivating the object stops every coroutine
    /// on this component, including the chat routine.
    /// </summary>
    IEnumerator HideCoroutine()
    {
        hideFeel.PlayFeedbacks();
        yield return new WaitForSeconds(0.6f);
        this.gameObject.SetActive(false);
    }

    /// <summary>
    /// Sets the target and position at once without switching state.
    /// </summary>
    public void TeleportTo(Vector2 worldPos)
    {
        TargetPosition = worldPos;
        var t = transform;
        if (t) t.position = worldPos;
    }

    public void MoveTo(Vector2 worldPos, float duration = 0f)
    {
        TargetPosition = worldPos;
        var t = transform;
        if (!t) return;

        // Without an explicit duration, time is distance over moveSpeed, floored at
        // minMoveDuration. For example, 3 units at 6 gives 0.5 s, while 0.3 units gives 0.05 s,
        // which is raised to 0.12 s. Speed is floored at 0.0001 so a zero speed does not divide by
        // zero.
        float dur = duration > 0f ? duration :
            Mathf.Max(minMoveDuration, Vector2.Distance(t.position, worldPos) / Mathf.Max(0.0001f, moveSpeed));

        // The start is captured from the current position, so a move begun mid-walk continues from
        // wherever the avatar is.
        SwitchState(new MovingToNewPositionState(this, t.position, worldPos, dur));
    }

    public void MoseyAroundCurrentPosition()
    {
        SwitchState(new MoseyState(this));
    }
    public void StandStill()
    {
        SwitchState(new StandStillState(this));
    }

    public void MakeCelebrate()
    {
        animator?.SetTrigger("celebrate");
    }

    public enum FaceDir { Up, Down, Left, Right }
    /// <summary>
    /// A null sprite for the chosen direction falls back to the down sprite in ApplyFacing.
    /// </summary>
    public void Face(FaceDir dir)
    {
        switch (dir)
        {
            case FaceDir.Up: ApplyFacing(spriteUp); break;
            case FaceDir.Down: ApplyFacing(spriteDown); break;
            case FaceDir.Left: ApplyFacing(spriteLeft); break;
            case FaceDir.Right: ApplyFacing(spriteRight); break;
        }
    }

    // ---- Simple internal movement state machine ----

    abstract class State
    {
        /// <summary>
        /// Each state holds its owning avatar; Enter, Exit and Tick default to doing nothing.
        /// </summary>
        protected readonly ChatterAvatar a; protected State(ChatterAvatar a) { this.a = a; }
        public virtual void Enter() { }
        public virtual void Exit() { }
        public virtual void Tick(float dt) { }
    }

    void SwitchState(State s)
    {
        // The old state's Exit runs before the new state's Enter, so a walking state stops the
        // walk animation before the next state sets its own.
        _state?.Exit(); _state = s; _state?.Enter();
    }

    class StandStillState : State
    {
        public StandStillState(ChatterAvatar a) : base(a) { }
        public override void Enter()
        {
            a.SetWalking(false);
            // The snap means that calling StandStill while moseying puts the avatar back on
            // TargetPosition, and that a finished move lands exactly on the target.
            var t = a.transform; if (t) t.position = a.TargetPosition;
        }
    }

    class MovingToNewPositionState : State
    {
        readonly Vector3 start, end;
        readonly float duration;
        float t;

        public MovingToNewPositionState(ChatterAvatar a, Vector3 start, Vector3 end, float duration)
            : base(a)
        {
            this.start = start; this.end = end;
            // Re-applies the floor, so an explicit duration passed to MoveTo cannot go below
            // minMoveDuration.
            this.duration = Mathf.Max(duration, a.minMoveDuration);
        }

        public override void Enter()
        {
            // Facing is chosen once from the whole displacement, not updated per frame.
            a.FaceToward(end - start);
            a.SetWalking(true);
            t = 0f;
        }

        public override void Tick(float dt)
        {
            t += dt;
            // Progress is elapsed time over duration, clamped; for example, 0.25 s into a 0.5 s
            // move puts the avatar halfway.
            float p = Mathf.Clamp01(t / duration);
            var tr = a.transform;
            if (tr) tr.position = Vector3.Lerp(start, end, p);
            // Switching from inside Tick is fine because nothing in this state runs after the
            // call.
            if (p >= 1f) a.StandStill();
        }

        public override void Exit() => a.SetWalking(false);
    }

    class MoseyState : State
    {
        /// <summary>
        /// timer counts down to the next pick; dir is a unit vector while walking and zero while
        /// paused.
        /// </summary>
        float timer;
        Vector3 dir;
        bool paused;

        public MoseyState(ChatterAvatar a) : base(a) { }

        public override void Enter()
        {
            paused = false;
            PickNewStepOrPause();
        }

        public override void Tick(float dt)
        {
            // The timer runs down while paused as well, which is what ends a pause.
            timer -= dt;

            var t = a.transform;
            if (!t) return;

            if (!paused)
            {
                Vector3 next = t.position + dir * (a.moseySpeed * dt);

                // leash around the target position
                Vector2 center = a.TargetPosition;
                Vector2 toNext = (Vector2)next - center;
                // A step that leaves the leash circle is placed on its edge, and the timer is
                // zeroed so a new direction is picked on this same tick.
                if (toNext.magnitude > a.moseyRadius)
                {
                    next = (Vector3)(center + toNext.normalized * a.moseyRadius);
                    timer = 0f;
                }

                // hard world-rect clamp
                if (a.useHardMoseyLimits)
                {
                    // This rect clamp runs after the leash, so the rect wins when the two
                    // disagree.
                    next.x = Mathf.Clamp(next.x, a.hardXRange.x, a.hardXRange.y);
                    next.y = Mathf.Clamp(next.y, a.hardYRange.x, a.hardYRange.y);
                }

                t.position = next;
            }

            if (timer <= 0f) PickNewStepOrPause();
        }

        void PickNewStepOrPause()
        {
            // If stopping is enabled, decide whether to pause this cycle.
            if (a.enableMoseyStops && UnityEngine.Random.value < a.moseyStopChance)
            {
                paused = true;

                // Stand still + face Down
                a.SetWalking(false);
                a.Face(FaceDir.Down);

                // Random time to remain stopped
                timer = UnityEngine.Random.Range(a.moseyStopMin, a.moseyStopMax);

                // Ensure no movement this cycle
                dir = Vector3.zero;
                return;
            }

            paused = false;

            // Normally one of the four cardinal directions is chosen at random.
            Vector2[] dirs = { Vector2.up, Vector2.down, Vector2.left, Vector2.right };
            Vector2 d2 = dirs[UnityEngine.Random.Range(0, dirs.Length)];

            // Gently aim back toward target sometimes
            Vector2 toTarget = a.TargetPosition - (Vector2)a.transform.position;
            // On about 35% of walking picks, if the avatar is more than 0.1 units from its target
            // (squared distance 0.01), it aims straight at the target, possibly diagonally.
            if (toTarget.sqrMagnitude > 0.01f && UnityEngine.Random.value < 0.35f)
                d2 = toTarget.normalized;

            dir = new Vector3(d2.x, d2.y, 0f).normalized;

            if (a.avoidCabbages)
            {
                Vector2 avoid = a.ComputeAvoidance((Vector2)a.transform.position);
                if (avoid.sqrMagnitude > 0f)
                {
                    // Adds the scaled push to the step direction. For example, right (1,0) plus an
                    // upward push (0,1) at strength 1 gives a diagonal. Right plus a direct push
                    // (-1,0) at strength 1 cancels out, the length check fails, and the direction
                    // stays right.
                    Vector3 blended = dir + (Vector3)(avoid * a.avoidStrength);
                    if (blended.sqrMagnitude > 0.0001f)
                        dir = blended.normalized;
                }
            }

            // The sprite follows the dominant axis of the blended direction.
            a.FaceToward(dir);
            a.SetWalking(true);
            timer = UnityEngine.Random.Range(a.moseyStepMin, a.moseyStepMax);
        }

        public override void Exit() => a.SetWalking(false);
    }

    #region Helpers

    /// <summary>
    /// Returns a unit vector pointing away from nearby active cabbages, or zero when there are
    /// none, they cancel out, or no game state is available.
    /// </summary>
    private Vector2 ComputeAvoidance(Vector2 pos)
    {
        if (!avoidCabbages) return Vector2.zero;

        var gsm = GameSingleton.Instance != null ? GameSingleton.Instance.gameStateMachine : null;
        if (gsm == null) return Vector2.zero;

        Vector2 push = Vector2.zero;

        // A tiny floor keeps the radius positive so the squared range test stays meaningful when
        // avoidRadius is 0.
        float R = Mathf.Max(avoidRadius, 0.0001f);
        float R2 = R * R;

        var list = gsm.activeCabbages;
        if (list == null || list.Count == 0) return Vector2.zero;

        for (int i = 0; i < list.Count; i++)
        {
            var c = list[i];
            if (c == null) continue;

            var go = c.gameObject;
            if (go == null || !go.activeInHierarchy) continue;

            Vector2 cp = c.transform.position;

            Vector2 away = pos - cp;
            float d2 = away.sqrMagnitude;
            if (d2 > R2) continue;    // outside the forcefield
            // A cabbage at exactly this position gives no direction, so it is skipped.
            if (d2 <= 0.000001f) continue;

            // Stronger when closer. Using inverse-distance and clamping to stay sane.
            float invDist = 1f / Mathf.Sqrt(d2);
            // The weight is 1/distance capped at 2.5, so every cabbage within 0.4 units counts
            // equally. For example, at 0.8 units the weight is 1.25, and at 0.2 units it is capped
            // at 2.5.
            float weight = Mathf.Clamp(invDist, 0f, 2.5f);

            push += away.normalized * weight;
        }

        // If nothing nearby, or vectors cancel, return zero.
        if (push.sqrMagnitude < 0.000001f) return Vector2.zero;

        // Normalized here, so the final push strength comes only from avoidStrength.
        return push.normalized;
    }

    private void FaceToward(Vector3 delta)
    {
        // Ties go to the vertical axis, and a zero delta faces Up because delta.y >= 0.
        if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) Face(delta.x >= 0 ? FaceDir.Right : FaceDir.Left);
        else Face(delta.y >= 0 ? FaceDir.Up : FaceDir.Down);
    }

    private void ApplyFacing(Sprite spriteOverride)
    {
        if (spriteRenderer)
        {
            // If the chosen sprite is missing, the down sprite is used; if both are missing, the
            // renderer keeps its current sprite.
            if (spriteOverride) spriteRenderer.sprite = spriteOverride;
            else if (spriteDown) spriteRenderer.sprite = spriteDown;
        }
    }

    private void SetWalking(bool walking)
    {
        if (animator) animator.SetBool("isWalking", walking);
    }

    /// <summary>
    /// Restarts the tint routine; the new routine sets the rainbow material again.
    /// </summary>
    public void MarkAnswerAccepted()
    {
        if (_answerCorrectRoutine != null)
        {
            StopCoroutine(_answerCorrectRoutine);
        }
        _answerCorrectRoutine = StartCoroutine(MarkAnswerAccepted_Co());
    }

    private Coroutine _answerCorrectRoutine;

    private IEnumerator MarkAnswerAccepted_Co()
    {
        if (chatText == null || speechBubble == null) yield break;

        // wait up to 0.5s for the bubble to become active
        float safety = 0.5f;
        // Waits at most 0.5 s of real time for the bubble to appear, then continues either way; if
        // it never appears, the hold loop below exits at once and the default material comes back
        // on the same frame.
        while (!speechBubble.gameObject.activeSelf && safety > 0f)
        {
            safety -= Time.unscaledDeltaTime;
            yield return null;
        }

        speechBubbleImage.material = bubbleRainbowMaterial;
        answerCorrectSFX.Play(transform.position);

        // hold while bubble is visible
        while (speechBubble.gameObject.activeSelf)
        {
            yield return null;
        }

        speechBubbleImage.material = bubbleDefaultMaterial;
        _answerCorrectRoutine = null;
    }
    #endregion


    #region Behaviors
    /// <summary>
    /// Read by Bonk and ReevaluateBonkCollider, both of which skip null entries.
    /// </summary>
    [Header("Behaviors")]
    [Tooltip("All behaviors currently attached to this avatar.")]
    [HideInInspector]
    public List<ChatterAvatarBehavior> attachedBehaviors = new List<ChatterAvatarBehavior>();

    public Color _defaultChatColor = Color.black;

    public delegate void BonkParamsEvent(BonkParams bp);
    /// <summary>
    /// Static and shared by every avatar, so subscribers hear bonks from all chatters.
    /// </summary>
    public static BonkParamsEvent ChatterAvatarBonkedEvent;

    [Tooltip("Parent transform for runtime-attached behaviors.")]
    public Transform attachedBehaviorParent;

    [Header("Brain Stacks")]
    [Tooltip("Anchor where brain stack objects will be spawned as children.")]
    public Transform brainStackTransform;

    [Header("Bonk Collider")]
    [Tooltip("Circle used when any behavior requests chatter-collider interaction.")]
    public CircleCollider2D bonkCollider;

    /// <summary>
    /// Lazily creates a child named AttachedBehaviors at local origin the first time it is asked
    /// for.
    /// </summary>
    public Transform GetAttachedBehaviorParent()
    {
        if (attachedBehaviorParent == null)
        {
            GameObject go = new GameObject("AttachedBehaviors");
            attachedBehaviorParent = go.transform;
            attachedBehaviorParent.SetParent(transform, false);
            attachedBehaviorParent.localPosition = Vector3.zero;
        }
        return attachedBehaviorParent;
    }

    #endregion
}
