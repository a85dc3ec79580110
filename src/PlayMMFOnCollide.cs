/*
 * Plays a Feel MMF_Player when a 2D collision or trigger enter passes layer, tag and speed checks.
 * Both physics callbacks run the same filters and choose a play position: the contact point, the
 * closest point on the other collider, or this object's position. They then pass it to TryPlay,
 * which applies the cooldown and the play-once limit. Update counts the cooldown down each frame.
 * An unassigned player is looked up once in Awake, so it must sit on this same GameObject.
 */
using MoreMountains.Feedbacks;
using UnityEngine;

public class PlayMMFOnCollide : MonoBehaviour
{
    [Header("Feedbacks")]
    [Tooltip("The MMFPlayer to play. If left null, we'll try GetComponent<MMFPlayer>().")]
    public MMF_Player mmf;

    [Header("When To Play")]
    [Tooltip("Play on CollisionEnter2D (non-trigger collider hits).")]
    public bool onCollisionEnter = true;

    [Tooltip("Play on TriggerEnter2D (this collider isTrigger or entering a trigger).")]
    public bool onTriggerEnter;

    [Header("Filters")]
    [Tooltip("Only react to these layers. Leave empty to allow all.")]
    public LayerMask reactToLayers = ~0;

    [Tooltip("Optional: only react if the other object has one of these tags. Leave empty to allow all.")]
    public string[] reactToTags;

    [Tooltip("Minimum relative speed required to play (0 = no minimum).")]
    public float minRelativeSpeed = 0f;

    [Tooltip("If true, uses the first contact point (if available) as the play position.")]
    public bool useContactPoint = true;

    [Header("Behavior")]
    [Tooltip("If true, play only once then disable this component.")]
    public bool playOnce = false;

    [Tooltip("Cooldown time between plays (seconds). 0 = no cooldown.")]
    public float cooldown;

    /// <summary>
    /// Seconds left before another play is allowed; TryPlay sets it and Update counts it down, so
    /// it can end slightly below zero.
    /// </summary>
    private float _cooldownTimer;
    /// <summary>
    /// Set on every play, but only read when playOnce is true.
    /// </summary>
    private bool _hasPlayed;

    private void Awake()
    {
        if (mmf == null)
        {
            mmf = GetComponent<MMF_Player>();
        }
    }

    private void Update()
    {
        if (_cooldownTimer > 0f)
        {
            _cooldownTimer -= Time.deltaTime;
        }
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (!onCollisionEnter) return;

        if (!PassesFilters(collision.collider)) return;

        // Uses the magnitude of the relative velocity, e.g. (3, 4) gives 5, which passes a minimum
        // of 5 because the check is >=.
        if (!PassesSpeedThreshold(collision.relativeVelocity.magnitude)) return;

        Vector3 pos = transform.position;
        if (useContactPoint && collision.contactCount > 0)
        {
            pos = collision.GetContact(0).point;
        }

        TryPlay(pos);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!onTriggerEnter) return;

        if (!PassesFilters(other)) return;

        // Triggers carry no velocity, so 0 is tested and any minRelativeSpeed above zero rejects
        // every trigger.
        if (!PassesSpeedThreshold(0f)) return;

        Vector3 pos = useContactPoint
            ? (Vector3)ClosestPointOrSelf(other)
            : transform.position;

        TryPlay(pos);
    }

    private void TryPlay(Vector3 position)
    {
        if (mmf == null) return;

        // Both guards sit before PlayFeedbacks, so a blocked call changes no state.
        if (_cooldownTimer > 0f) return;
        if (playOnce && _hasPlayed) return;

        mmf.PlayFeedbacks(position);

        _hasPlayed = true;

        if (cooldown > 0f)
            _cooldownTimer = cooldown;

        // Disabling stops Update from ticking the cooldown, and the _hasPlayed check above still
        // blocks any later play.
        if (playOnce)
            enabled = false;
    }

    /// <summary>
    /// The layer test shifts 1 by the other object's layer and masks it (layer 8 gives 256). If any
    /// tags are listed, one non-empty entry must then match; a null or empty array allows every
    /// tag.
    /// </summary>
    private bool PassesFilters(Collider2D other)
    {
        // Layer filter
        if ((reactToLayers.value & (1 << other.gameObject.layer)) == 0)
            return false;

        // Tag filter
        if (reactToTags != null && reactToTags.Length > 0)
        {
            bool match = false;
            for (int i = 0; i < reactToTags.Length; i++)
            {
                if (!string.IsNullOrEmpty(reactToTags[i]) && other.CompareTag(reactToTags[i]))
                {
                    match = true;
                    break;
                }
            }
            if (!match) return false;
        }

        return true;
    }

    private bool PassesSpeedThreshold(float speed)
    {
        // A negative minimum is clamped to 0, so any speed passes.
        return speed >= Mathf.Max(0f, minRelativeSpeed);
    }

    /// <summary>
    /// Returns a point on the other collider that best represents where this object is/moves.
    /// For collisions, ideally use ContactPoint; for triggers, use closest point from this center.
    /// </summary>
    private Vector2 ClosestPointOrSelf(Collider2D col)
    {
        // Try closest point from this object's position first
        var myCollider = GetComponent<Collider2D>();
        // Measures from the center of this object's collider bounds, or from the transform when it
        // has no Collider2D.
        Vector2 from = myCollider ? (Vector2)myCollider.bounds.center : (Vector2)transform.position;

        // When the point is already inside the other collider, that point itself is returned.
        if (!col.OverlapPoint(from))
            return col.ClosestPoint(from);

        return from; // fallback
    }
}
