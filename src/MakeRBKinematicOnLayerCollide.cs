using UnityEngine;

/// <summary>
/// Switches RB2D between Dynamic and Kinematic based on layer collisions.
/// 
/// Normal mode (reverseBehavior = false):
///   - Starts as Dynamic (so gravity works).
///   - On first qualifying collision (after optional bounce gating),
///     becomes Kinematic and freezes in place.
/// 
/// Reverse mode (reverseBehavior = true):
///   - Starts as Kinematic (locked/set, e.g. diver hugging a cabbage).
///   - On first qualifying collision (after optional bounce gating),
///     becomes Dynamic and falls naturally.
/// </summary>
public class MakeRBKinematicOnLayerCollide : MonoBehaviour, ISpawnBehavior
{
    [Header("Behavior")]
    [Tooltip("Layers that will cause this object to switch body type.")]
    public LayerMask layers;

    public bool onlyCollideWithDynamicObjects=false;

    [Tooltip("If true and we're switching TO Kinematic, parent this to the collider hit.")]
    public bool parentToObject = false;

    [Header("Reverse Mode")]
    [Tooltip("Off (default): Spawn Dynamic -> become Kinematic on collide.\nOn: Spawn Kinematic -> become Dynamic on collide.")]
    public bool reverseBehavior = false;
    [Tooltip("When reverseBehavior is ON and we switch TO Dynamic, unparent (if parented).")]
    public bool unparentOnDynamic = true;

    public bool onCollide = true;

    public SFXInfo sfx;

    [Header("Optional Bounce Gating")]
    [Tooltip("Require this many qualifying collisions BEFORE switching. 0 = switch on first hit.")]
    public int bouncesBeforeKinematic = 0;

    Rigidbody2D _rb;
    int _remainingBounces;
    bool _hasSwitched;

    public bool onTrigger=false;

    public bool cabbageCollideOnly=false;

    void Awake()
    {
        // Expects a Rigidbody2D on this same GameObject; ResetState uses it without a null check.
        _rb = GetComponent<Rigidbody2D>();
    }

    /// <summary>
    /// Running ResetState on both enable and spawn restores the body type and bounce count when an
    /// object is reused.
    /// </summary>
    void OnEnable()
    {
        ResetState();
    }

    public void OnSpawn()
    {
        ResetState();
    }

    void ResetState()
    {
        if (_rb == null)
            _rb = GetComponent<Rigidbody2D>();

        // Normal mode: Dynamic => will become Kinematic when it hits.
        // Reverse mode: Kinematic => will become Dynamic when it hits.
        _rb.bodyType = reverseBehavior ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;

        // Only zero velocity when we're actually supposed to be Kinematic at spawn.
        if (_rb.bodyType == RigidbodyType2D.Kinematic)
            _rb.linearVelocity = Vector2.zero;

        _hasSwitched = false;
        // Negative counts act as 0.
        _remainingBounces = Mathf.Max(0, bouncesBeforeKinematic);
    }

    public void SetNumberBouncesBeforeKinematic(int num)
    {
        bouncesBeforeKinematic = num;
        // Bounces already counted are discarded. _hasSwitched is not reset, so this has no effect
        // after a switch.
        _remainingBounces = Mathf.Max(0, bouncesBeforeKinematic);
    }
    

    void OnTriggerEnter2D(Collider2D other)
    {
        // onTrigger is off by default and onCollide is on, so only solid collisions count unless
        // changed.
        if(!onTrigger)return;
        CheckCollision(other);
    }

    void OnCollisionEnter2D(Collision2D other)
    {
        if(!onCollide)return;
        CheckCollision(other.collider);
    }

    void CheckCollision(Collider2D other)
    {
        // One switch only, until ResetState runs again.
        if (_hasSwitched)
            return;

        if(onlyCollideWithDynamicObjects){
            // Only the other collider's own GameObject is checked. Colliders with no Rigidbody2D
            // there, such as static ones, pass.
            Rigidbody2D otherRB=other.GetComponent<Rigidbody2D>();
            if(otherRB!=null && otherRB.bodyType==RigidbodyType2D.Kinematic){
                return;
            }
        }


        if (cabbageCollideOnly && other.GetComponent<Cabbage>() == null)
            return;

        // Layer check
        if ((layers.value & (1 << other.gameObject.layer)) == 0)
            return;

        // Optional bounce gating (counts ONLY qualifying collisions)
        if (_remainingBounces > 0)
        {
            // Bounces are counted only after every filter above passes. Example: with 2, the third
            // qualifying hit switches.
            _remainingBounces--;
            return;
        }

        // Switch body type
        if (!reverseBehavior)
        {
            // Classic: Dynamic -> Kinematic (freeze on impact)
            _rb.bodyType = RigidbodyType2D.Kinematic;
            // A Kinematic body keeps moving at its current velocity, so the velocity is cleared to
            // freeze it.
            _rb.linearVelocity = Vector2.zero;

            // Only makes sense to parent when we're kinematic.
            if (parentToObject)
                transform.SetParent(other.transform);

             sfx?.Play(transform.position);
        }
        else
        {
            // Reverse: Kinematic -> Dynamic (fall when hit)
            _rb.bodyType = RigidbodyType2D.Dynamic;

            if (unparentOnDynamic && transform.parent != null)
                transform.SetParent(null);

             sfx?.Play(transform.position);
        }

        _hasSwitched = true;
    }
}
