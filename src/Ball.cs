using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A ball fired from the launcher. It falls and bounces under physics; every object it hits that is IBonkable is
/// bonked for the ball's bonkValue. Boosts may raise its bonk value, scale or make it pierce, for good or only until
/// its apex (the top of its current rise). A piercing ball passes through what it bonks. Killing it deactivates it,
/// which takes it out of play and back to its pool.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class Ball : MonoBehaviour, ISpawnBehavior
{
    public static Action<Ball> BallSpawnedEvent;
    public static Action<Ball> BallDisabledEvent;
    public static Action<Ball, Collision2D> BallCollidedEvent;

    [Header("References")]
    public Rigidbody2D rb;
    public Collider2D col;
    [Tooltip("Child that keeps a fixed world rotation while the ball spins; made at start when empty.")]
    public Transform noRotationTransform;
    [Tooltip("The pool entry this ball returns to when it leaves play.")]
    public PooledObjectData pooledObjectReference;

    [Header("Bonking")]
    public double baseBonkValue = 1;
    public double bonkValue = 1;
    public bool isPiercing;

    [Header("Physics")]
    public float baseGravityScale = 1f;
    [Tooltip("Velocity before the last physics step, so collision handlers can see it as it was.")]
    public Vector2 lastPrePhysicsVelocity;

    private float scale = 1f;
    private bool permanentPierce;
    private bool waitingForApex;
    private double apexBonkValueAdd;
    private float apexScaleAdd;
    private bool apexPierce;
    private readonly List<GameObject> apexTrails = new List<GameObject>();
    private readonly List<Collider2D> piercedColliders = new List<Collider2D>();
    private Vector2 pausedVelocity;

    void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody2D>();
        if (col == null) col = GetComponent<Collider2D>();
        if (noRotationTransform == null)
        {
            noRotationTransform = new GameObject("NoRotation").transform;
            noRotationTransform.SetParent(transform, false);
        }
        rb.gravityScale = baseGravityScale;
    }

    /// <summary>
    /// A pooled ball starts fresh on every spawn.
    /// </summary>
    public void OnSpawn()
    {
        bonkValue = baseBonkValue;
        permanentPierce = false;
        isPiercing = false;
        ClearApexBoosts();
        SetScale(1f);
        rb.gravityScale = baseGravityScale;
        rb.linearVelocity = Vector2.zero;
        rb.angularVelocity = 0f;
        lastPrePhysicsVelocity = Vector2.zero;
    }

    /// <summary>
    /// Sends the ball off at velocity; listeners hear of the new ball here.
    /// </summary>
    public void Launch(Vector2 velocity)
    {
        rb.linearVelocity = velocity;
        lastPrePhysicsVelocity = velocity;
        BallSpawnedEvent?.Invoke(this);
    }

    void OnEnable()
    {
        PauseManager.GamePausedEvent += HoldForPause;
        PauseManager.GameUnPausedEvent += HoldForPause;
    }

    /// <summary>
    /// While the game is paused the ball hangs where it is; unpaused, it goes on at the velocity it had.
    /// </summary>
    void HoldForPause()
    {
        bool paused = PauseManager.IsPaused();
        if (paused) pausedVelocity = rb.linearVelocity;
        else if (!rb.simulated) rb.linearVelocity = pausedVelocity;
        rb.simulated = !paused;
    }

    void OnDisable()
    {
        PauseManager.GamePausedEvent -= HoldForPause;
        PauseManager.GameUnPausedEvent -= HoldForPause;
        foreach (var other in piercedColliders)
        {
            if (other != null && col != null) Physics2D.IgnoreCollision(col, other, false);
        }
        piercedColliders.Clear();
        ClearApexBoosts();
        BallDisabledEvent?.Invoke(this);

        ObjectPoolManager pool = ObjectPoolManager.Listing(pooledObjectReference);
        if (pool != null && pool.IsInitialized)
        {
            pool.ReturnToPoolDeferred(pooledObjectReference, gameObject);
        }
    }

    void FixedUpdate()
    {
        lastPrePhysicsVelocity = rb.linearVelocity;
        // The apex is the first step at which the ball no longer rises.
        if (waitingForApex && rb.linearVelocity.y <= 0f)
        {
            ClearApexBoosts();
        }
    }

    void LateUpdate()
    {
        noRotationTransform.rotation = Quaternion.identity;
    }

    void OnCollisionEnter2D(Collision2D collision)
    {
        BallCollidedEvent?.Invoke(this, collision);
        ContactPoint2D contact = collision.GetContact(0);
        bool bonked = BonkAll(collision.collider, contact.point, contact.normal);

        // A piercing ball goes on as if the bonked object were not there.
        if (bonked && isPiercing && col != null)
        {
            Physics2D.IgnoreCollision(col, collision.collider);
            piercedColliders.Add(collision.collider);
            rb.linearVelocity = lastPrePhysicsVelocity;
        }
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        Vector2 point = other.ClosestPoint(transform.position);
        BonkAll(other, point, (point - (Vector2)transform.position).normalized);
    }

    /// <summary>
    /// Bonks every IBonkable on the collider's object. A ball that carries an enabled Bonker leaves the bonking to it.
    /// </summary>
    bool BonkAll(Collider2D other, Vector2 point, Vector2 normal)
    {
        IBonkable[] bonkables = other.GetComponents<IBonkable>();
        if (bonkables.Length == 0) return false;
        Bonker bonker = GetComponent<Bonker>();
        if (bonker != null && bonker.bonkerEnabled) return true;

        BonkParams.BonkEach(bonkables, this, true, bonkValue, point, normal);
        return true;
    }

    public void KillBall()
    {
        if (!gameObject.activeSelf) return;
        gameObject.SetActive(false);
    }

    public void SetVelocity(Vector2 velocity)
    {
        rb.linearVelocity = velocity;
    }

    public void SetScale(float newScale)
    {
        scale = newScale;
        ApplyScale();
    }

    void ApplyScale()
    {
        float s = scale + apexScaleAdd;
        transform.localScale = new Vector3(s, s, 1f);
    }

    public Transform GetNoRotationTransform()
    {
        return noRotationTransform;
    }

    public void AddBonkValue(double add)
    {
        bonkValue += add;
    }

    /// <summary>
    /// Adds to the bonk value until the apex; the trail (if any) is put away with it.
    /// </summary>
    public void AddBonkValueUntilApex(double add, GameObject trail)
    {
        bonkValue += add;
        apexBonkValueAdd += add;
        if (trail != null) apexTrails.Add(trail);
        waitingForApex = true;
    }

    public void AddScaleUntilApex(float add)
    {
        apexScaleAdd += add;
        ApplyScale();
        waitingForApex = true;
    }

    public void MakeBallPierce()
    {
        permanentPierce = true;
        isPiercing = true;
    }

    public void MakePiercingUntilApex()
    {
        apexPierce = true;
        isPiercing = true;
        waitingForApex = true;
    }

    /// <summary>
    /// Takes back everything given until the apex.
    /// </summary>
    void ClearApexBoosts()
    {
        bonkValue -= apexBonkValueAdd;
        apexBonkValueAdd = 0;
        if (apexScaleAdd != 0f)
        {
            apexScaleAdd = 0f;
            ApplyScale();
        }
        if (apexPierce)
        {
            apexPierce = false;
            isPiercing = permanentPierce;
        }
        foreach (var trail in apexTrails)
        {
            if (trail != null) trail.SetActive(false);
        }
        apexTrails.Clear();
        waitingForApex = false;
    }
}
