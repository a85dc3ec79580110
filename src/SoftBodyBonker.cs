/*
 * Delivers repeated bonk hits to things touching the soft body, rate-limited separately for each
 * collider. SoftBodyMaker raises enter, stay and exit events. Enter seeds a collider's next
 * allowed time with the current time. Stay bonks once that time is reached and then reschedules
 * it. Exit forgets the collider. Handlers are subscribed in OnEnable and removed in OnDisable,
 * which also clears the schedule. No bonks happen while paused or outside the bounce state.
 */
using MoreMountains.Feedbacks;
using UnityEngine;

[RequireComponent(typeof(SoftBodyMaker))]
public class SoftBodyBonker : MonoBehaviour
{

    SoftBodyMaker _sb;

    [Header("Bonk Settings")]
    [Tooltip("How many bonks per second to deliver while touching.")]
    public float bonksPerSecond = 7f;
    [Tooltip("Amount of bonk power per hit.")]
    public double bonkValue = 1;
    public MMF_Player bonkFeel;
    
    // Per-collider next allowed bonk time
    private System.Collections.Generic.Dictionary<Collider2D, float> _nextBonkTime = new System.Collections.Generic.Dictionary<Collider2D, float>();

    private void Awake()
    {
        _sb = GetComponent<SoftBodyMaker>();
    }

    private void OnEnable()
    {
        _sb.BodyCollisionEnter2D += OnBodyEnter;
        _sb.BodyCollisionStay2D  += OnBodyStay;
        _sb.BodyCollisionExit2D  += OnBodyExit;
    }

    private void OnDisable()
    {
        _sb.BodyCollisionEnter2D -= OnBodyEnter;
        _sb.BodyCollisionStay2D  -= OnBodyStay;
        _sb.BodyCollisionExit2D  -= OnBodyExit;
        _nextBonkTime.Clear();
    }

    private void OnBodyEnter(Collider2D other)
    {
        // Seeding with the current time makes the first qualifying Stay event bonk at once.
        _nextBonkTime[other] = Time.time;
    }

    private void OnBodyStay(Collider2D other)
    {
        if (Singleton.Instance.pauseManager.isPaused)
            return;

        if (!GameStateMachine.IsInBounceState())        
            return;
        
        // Colliders with no entry, such as ones already touching when OnDisable cleared the
        // schedule, are seeded here so they bonk right away.
        if (!_nextBonkTime.ContainsKey(other))
            _nextBonkTime[other] = Time.time;

        // With the default 7 per second, a collider that stays in contact can be hit about every
        // 0.143 s.
        if (Time.time >= _nextBonkTime[other])
        {
            // Every IBonkable on the collider or its children is hit, each getting its own params.
            var bonkables = other.GetComponentsInChildren<IBonkable>();

            foreach (var bonkable in bonkables)
            {
                if (bonkable != null)
                {
                    BonkParams bp = new BonkParams
                    {
                        bonkerPower = bonkValue,
                        collisionPos = other.ClosestPoint(_sb.centerOfMassPosition),
                        normal = Vector2.zero,
                        ball = null,
                        treatAsBall = false,
                        bonkable = bonkable
                    };

                    bonkable.Bonk(bp);
                    
                    // Feedback plays once per bonkable, so a collider carrying three bonkables
                    // plays it three times.
                    if (bonkFeel != null) bonkFeel.PlayFeedbacks();
                }
            }

            // schedule next allowed bonk
            _nextBonkTime[other] = Time.time + 1f / bonksPerSecond;
        }
    }

    private void OnBodyExit(Collider2D other)
    {
        // Dropping the entry means a later re-entry starts fresh with an immediate bonk.
        _nextBonkTime.Remove(other);
    }
}
