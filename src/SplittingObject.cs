/*
 * Makes a physics object split into smaller clones after it has been bonked enough times. It also
 * forwards each collision to the hit object's IBonkable components. Each clone takes over the
 * parent's settings, has a generation counter one higher and starts with zero bonks. Once the
 * counter reaches maxNumberSplits, the object just plays its effects and goes back to the pool.
 * For example, with maxNumberSplits 2 and 2 copies, one object becomes 2, then 4 that despawn; at
 * a scale multiplier of 0.8 the last generation is 0.64 of the original size.
 */
using MoreMountains.Feedbacks;
using UnityEngine;

[RequireComponent(typeof(Rigidbody2D), typeof(Collider2D))]
public class SplittingObject : MonoBehaviour
{
    [Header("Prefab & Pooling")]
    [Tooltip("Should point to this object's own PooledObjectData prefab")]
    public PooledObjectData pooledObjectRef;

    [HideInInspector]
    public int bonkCount = 0;

    [Header("Splitting Settings")]
    [Tooltip("Number of cabbage-bonks before splitting or despawning")]
    public int bonkLimit = 3;

    [Tooltip("Maximum number of splits in this lineage")]
    public int maxNumberSplits = 2;

    [HideInInspector]
    public int splitNumber = 0;

    [Tooltip("How many copies to spawn when splitting")]
    [Min(1)]
    public int numberOfCopies = 2;

    [Tooltip("Angle spread around the bonk normal (in degrees)")]
    public Vector2 spreadRange = new Vector2(0f, 360f);

    [Tooltip("Initial speed range for spawned copies")]
    public Vector2 speedRange = new Vector2(2f, 5f);

    [Tooltip("Scale multiplier applied to each clone")]
    public float scaleMultiplier = 0.8f;

    [Header("Effects")]
    public SFXInfo splitSFX;
    public PooledObjectData splitVFX;

    // Track the direction from which the last bonk came (world space)
    private Vector2 _lastBonkNormal = Vector2.up;
    public SFXInfo bonkSFX;
    public MMF_Player bonkFeel;

    public double bonkValue = 1;

    private Rigidbody2D _rb;
    private Collider2D _col;

    private void Awake()
    {
        _rb = GetComponent<Rigidbody2D>();
        _col = GetComponent<Collider2D>();
    }

    private void OnCollisionEnter2D(Collision2D other)
    {
        // Collisions with objects that have no IBonkable component are ignored entirely: no count,
        // no sound.
        IBonkable[] bonkables = other.collider.GetComponents<IBonkable>();
        if (bonkables.Length == 0)
            return;

        // Count the bonk once per collision
        bonkCount++;
        bonkSFX.Play(transform.position);
        if (bonkFeel != null)
        {
            bonkFeel.PlayFeedbacks();
        }
        // The split is checked before the Bonk calls below, so the limit is tested against the
        // count that already includes this collision.
        if (bonkCount >= bonkLimit)
        {
            SplitOrDespawn();
        }

        // Call Bonk on every IBonkable component
        foreach (var bonkable in bonkables)
        {
            if (bonkable == null)
                continue;

            // The first contact's normal is kept so that a later split sends the clones out
            // relative to the direction of the last hit.
            ContactPoint2D contact = other.GetContact(0);
            _lastBonkNormal = contact.normal;

            BonkParams hit = new BonkParams
            {
                bonkerPower = bonkValue,
                collisionPos = contact.point,
                normal       = contact.normal,
                bonkable     = bonkable
            };

            // IBonkable handles its own scoring, cooldown per target, etc.
            bonkable.Bonk(hit);
        }
    }

    private void SplitOrDespawn()
    {
        // splitNumber is the generation of this object; 0 is the original, and each split adds
        // one.
        if (splitNumber >= maxNumberSplits)
        {
            // Last bonk, no splitting, just splat and despawn
            if (splitVFX != null)
            {
                splitVFX.Spawn(transform.position);
            }
            splitSFX?.Play(transform.position);

            GameSingleton.Instance.objectPoolManager.ReturnToPool(pooledObjectRef, gameObject);
            return;
        }

        // Split into copies
        for (int i = 0; i < numberOfCopies; i++)
        {
            // Spawn a clone from the pool at this object's position
            GameObject copyObj = pooledObjectRef.Spawn(transform.position, transform.rotation);
            SplittingObject copy = copyObj.GetComponent<SplittingObject>();

            // Copy the relevant config to the clone
            copy.pooledObjectRef  = pooledObjectRef;
            copy.bonkLimit        = bonkLimit;
            copy.maxNumberSplits  = maxNumberSplits;
            // Copying the settings is needed because pooled instances may still hold values from
            // an earlier use. The bonk count is set back so the clone needs a full bonkLimit of
            // hits.
            copy.splitNumber      = splitNumber + 1;
            copy.bonkCount        = 0;
            copy.numberOfCopies   = numberOfCopies;
            copy.bonkValue        = bonkValue;
            copy.spreadRange      = spreadRange;
            copy.speedRange       = speedRange;
            copy.scaleMultiplier  = scaleMultiplier;
            copy.splitSFX         = splitSFX;
            copy.splitVFX         = splitVFX;

            // Shrink the clone relative to the parent
            copyObj.transform.localScale = transform.localScale * scaleMultiplier;

            // Random angle from spreadRange
            float angle = Random.Range(spreadRange.x, spreadRange.y);

            // Rotate the stored bonk normal around Z by the random angle to get the outward direction
            Quaternion rot = Quaternion.Euler(0f, 0f, angle);
            // The stored normal is rotated about Z. A normal of (0,1) rotated by 90 degrees gives
            // (-1,0). With the default range of 0 to 360, any direction is possible.
            Vector2 dir = (Vector2)(rot * (Vector3)_lastBonkNormal);

            float speed = Random.Range(speedRange.x, speedRange.y);
            Rigidbody2D copyRb = copyObj.GetComponent<Rigidbody2D>();
            if (copyRb != null)
            {
                // Speed is set directly on the clone, which replaces any velocity it had when it
                // came from the pool.
                copyRb.linearVelocity = dir.normalized * speed;
            }
        }

        // Despawn the parent after spawning children
        if (splitVFX != null)
        {
            splitVFX.Spawn(transform.position);
        }
        splitSFX?.Play(transform.position);
        GameSingleton.Instance.objectPoolManager.ReturnToPool(pooledObjectRef, gameObject);
    }
}
