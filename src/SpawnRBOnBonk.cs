/*
 * Spawns pooled objects when a Ball or Bonker touches this object, and launches each one with a
 * randomized velocity. The collision and trigger callbacks cache a contact point and a normal,
 * which GetSpawnPosition and SpawnOne read later, so placement and direction follow the latest
 * hit. TriggerSpawn picks how many to spawn: either fixedQuantity, or a quantity banked over time
 * while the game is in the bouncing state. It then spawns them all at once, or adds them to a
 * queue that Update drains at spawnsPerSecond. Public setters let other code swap the object,
 * counts, sprites and modifiers at runtime.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using MoreMountains.Feedbacks;

public class SpawnRBOnBonk : MonoBehaviour
{
    public enum PositionMode { ThisTransform, BonkPoint }
    public enum VelocityMode { WorldDirection, BonkNormal }
    public enum QuantityMode { FixedQuantity, BanksWithTime }

    [Header("Spawn")]
    public PooledObjectData objectToSpawn;
    public bool ballOnly = false;
    public SpriteRenderer thisSpriteRenderer;

    [Header("Effects")]
    public PooledObjectData spawnVFX;
    public SFXInfo spawnSFX;
    public SFXInfo bonkSFX;
    public MMF_Player bonkFeel;

    [Header("Position Settings")]
    public PositionMode positionMode = PositionMode.ThisTransform;
    public bool useSurfaceOffset = false;
    [Min(0f)] public float surfaceOffset = 0.05f;

    [Header("Velocity Settings")]
    public VelocityMode velocityMode = VelocityMode.WorldDirection;
    public Vector2 worldDirection = Vector2.up;
    [Tooltip("Angle spread applied to the chosen direction (degrees)")]
    public float velocitySpread = 15f;
    public Vector2 velocityRange = new Vector2(3f, 6f);
    public Vector2 angularVelocityRange = new Vector2(0, 0);

    [Header("Quantity Settings")]
    public QuantityMode quantityMode = QuantityMode.FixedQuantity;
    [Tooltip("How many objects to spawn per bonk when using FixedQuantity")]
    public int fixedQuantity = 1;
    [Tooltip("Banked quantity gained per second when using BanksWithTime")]
    public float quantityPerSecond = 1f;
    public bool spawnInSingleBurst = false;
    public TMP_Text bankedQuantityText;
    /// <summary>
    /// Fractional count built up in Update. TriggerSpawn uses only its whole part and then zeroes
    /// it, and leaving the bouncing state also zeroes it.
    /// </summary>
    private float bankedQuantity = 0;
    [Tooltip("When not spawning in a single burst, we drip spawns at this rate.")]
    public float spawnsPerSecond = 10;
    /// <summary>
    /// Seconds until the next queued spawn. It can go negative within a frame and gains one
    /// interval per spawn.
    /// </summary>
    private float spawnTimer = 0;
    private int spawnQueue = 0;

    [SerializeReference]
    public List<SpawnedObjectModifier> spawnedObjectModifiers = new List<SpawnedObjectModifier>();
    /// <summary>
    /// Sprite put on each spawned object's first child SpriteRenderer; null leaves spawned sprites
    /// unchanged.
    /// </summary>
    private Sprite overrideSprite;

    /// <summary>
    /// Direction taken from the latest hit, used for the surface offset and for BonkNormal
    /// velocity; it starts as up.
    /// </summary>
    private Vector2 _cachedHitNormal = Vector2.up;
    private Vector2 _cachedBonkPoint;
    private bool _hasCachedBonkPoint;

    [Header("Collision Safety")]
    [Tooltip("If true, newly spawned objects will temporarily ignore this object's colliders.")]
    public bool ignoreAttachedColliders = false;

    [Tooltip("How long the spawned object should ignore this object's colliders (seconds).")]
    [Min(0f)]
    public float ignoreAttachedCollidersDuration = 0.35f;


    void OnEnable()
    {
        // Paired with the removal in OnDisable so the static event does not call a disabled
        // spawner.
        GameStateMachine.ExitingBounceStateAction += OnBounceStateExited;
    }

    void OnDisable()
    {
        GameStateMachine.ExitingBounceStateAction -= OnBounceStateExited;
    }

    void OnBounceStateExited()
    {
        // The bank does not carry past the bouncing state, and the label is refreshed to show 0.
        bankedQuantity = 0;
        UpdateBankedText();
    }

    void Update()
    {
        bool isBouncing = GameSingleton.Instance.gameStateMachine.currentState is GameStateMachine.BouncingState;
        // Banking only accrues while unpaused and bouncing: with quantityPerSecond 1, 2.7 seconds
        // of bouncing gives 2.7.
        if (quantityMode == QuantityMode.BanksWithTime && !PauseManager.IsPaused() && isBouncing)
        {
            bankedQuantity += quantityPerSecond * Time.deltaTime;
            UpdateBankedText();
        }

        if (!spawnInSingleBurst && spawnQueue > 0)
        {
            spawnTimer -= Time.deltaTime;
            // The clamp avoids dividing by zero for a zero or negative rate; 10 per second gives a
            // 0.1 s interval.
            float interval = 1f / Mathf.Max(0.0001f, spawnsPerSecond);
            // Looping lets a long frame catch up. With a 0.1 s interval and a 0.25 s frame
            // starting at timer 0, the timer goes to -0.25, and three spawns bring it back to
            // 0.05.
            while (spawnTimer <= 0f && spawnQueue > 0)
            {
                SpawnOne();
                spawnQueue--;
                spawnTimer += interval;
            }
        }
    }

    void OnCollisionEnter2D(Collision2D col)
    {
        if (col.contactCount > 0)
        {
            var contact = col.GetContact(0);
            // Only the first contact is used; its normal is negated, and a near-zero normal falls
            // back to up.
            _cachedHitNormal = contact.normal.sqrMagnitude > 1e-6f ? -contact.normal : Vector2.up;
            _cachedBonkPoint = contact.point;
            _hasCachedBonkPoint = true;
        }
        CheckCollision(col.collider);
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        // Store closest point, and an outward-ish normal approximation
        Vector2 closest = other.ClosestPoint(transform.position);
        // Points from the other collider's closest point toward this object's position. When the
        // two coincide, as when the position lies inside the other collider, the previous normal
        // is kept.
        Vector2 outwardish = (Vector2)transform.position - closest;
        if (outwardish.sqrMagnitude > 1e-6f) _cachedHitNormal = outwardish.normalized;

        _cachedBonkPoint = closest;
        _hasCachedBonkPoint = true;
        CheckCollision(other);
    }

    private void CheckCollision(Collider2D col)
    {
        var ball = col.GetComponent<Ball>();
        // With ballOnly set, Bonker contacts are ignored; otherwise either a Ball or a Bonker
        // triggers, and anything else does nothing.
        if (ballOnly && ball == null) return;

        if (col.GetComponent<Ball>() != null || col.GetComponent<Bonker>() != null)
        {
            TriggerSpawn();
        }
    }

    void TriggerSpawn()
    {
        // Bonk sound and feedback play on every qualifying hit, even when the spawn count turns
        // out to be zero.
        bonkSFX.Play();
        if (bonkFeel != null)
        {
            bonkFeel.PlayFeedbacks();
        }
        int qty = fixedQuantity;
        switch (quantityMode)
        {
            case QuantityMode.BanksWithTime:
                // The fraction is lost: a bank of 2.7 spawns 2, then resets to 0.
                qty = Mathf.FloorToInt(bankedQuantity);
                bankedQuantity = 0;
                UpdateBankedText();
                break;
        }

        // In burst mode the effects play once here, even if qty is 0, and SpawnOne skips its
        // per-object effects.
        if (spawnInSingleBurst == true)
        {
            for (int i = 0; i < qty; i++)
            {
                SpawnOne();
            }

            // Single pass SFX and VFX
            Vector3 position = GetSpawnPosition();
            spawnSFX.Play();
            if (spawnVFX != null)
            {
                spawnVFX.Spawn(position, default(Quaternion));
            }
        }
        else
        {
            // Queue for gradual spawning over time
            spawnQueue += qty;
            // Resetting makes the next Update spawn at once, even while an earlier hit's queue is
            // still draining.
            spawnTimer = 0f;
        }
    }

    Vector3 GetSpawnPosition()
    {
        Vector3 position = transform.position;
        switch (positionMode)
        {
            case PositionMode.ThisTransform:
                break;
            case PositionMode.BonkPoint:
                // Before any hit has been recorded, BonkPoint mode keeps this transform's
                // position.
                if (_hasCachedBonkPoint)
                {
                    position = _cachedBonkPoint;
                    if (useSurfaceOffset)
                    {
                        // Pushes the point off the surface along the cached normal, 0.05 units
                        // with the default offset.
                        Vector2 tangentNormal = _cachedHitNormal.sqrMagnitude > 1e-6f ? _cachedHitNormal.normalized : Vector2.up;
                        position += (Vector3)(tangentNormal * surfaceOffset);
                    }
                }
                else
                {
                    print("Boop");
                }
                break;
        }
        return position;
    }

    void SpawnOne()
    {
        if (objectToSpawn == null) return;

        Vector3 position = GetSpawnPosition();

        // Spawn the object
        var obj = objectToSpawn.Spawn(position, Quaternion.identity);

        // In drip mode each queued spawn plays its own VFX and SFX at its own position.
        if (!spawnInSingleBurst)
        {
            if (spawnVFX != null)
            {
                spawnVFX.Spawn(position, default(Quaternion));
            }
            spawnSFX.Play();
        }

        if (obj == null) return;

        // Optional: Temporarily ignore collisions between the spawned object and this spawner's colliders
        if (ignoreAttachedColliders)
        {
            // Try fast-path: a helper on the spawned object
            var bridge = obj.GetComponentInChildren<SpawnedGameObject>();
            // Includes colliders on inactive children.
            Collider2D[] mine = GetComponentsInChildren<Collider2D>(true);

            if (bridge != null)
            {
                bridge.IgnoreColliders(mine, ignoreAttachedCollidersDuration);
            }
            else
            {
                // Fallback: collect the spawned object's colliders and toggle ignore both ways for a duration
                Collider2D[] theirs = obj.GetComponentsInChildren<Collider2D>(true);
                StartCoroutine(TempIgnorePairs(theirs, mine, ignoreAttachedCollidersDuration));
            }
        }

        // Apply velocity to rigidbody (if it has one)
        if (obj.TryGetComponent<Rigidbody2D>(out var rb))
        {
            Vector2 dir;
            switch (velocityMode)
            {
                case VelocityMode.WorldDirection:
                    dir = worldDirection.normalized;
                    break;
                case VelocityMode.BonkNormal:
                    // Use cached bonk normal, fallback to worldDirection
                    dir = (_cachedHitNormal.sqrMagnitude > 1e-6f ? _cachedHitNormal : worldDirection).normalized;
                    break;
                default:
                    dir = worldDirection.normalized;
                    break;
            }

            // Angle spread
            float theta = Random.Range(-velocitySpread * 0.5f, velocitySpread * 0.5f);
            Vector2 dirSpread = (Quaternion.Euler(0f, 0f, theta) * dir).normalized;

            float mag = Random.Range(velocityRange.x, velocityRange.y);
            // The default range (0, 0) gives no spin.
            float ang = Random.Range(angularVelocityRange.x, angularVelocityRange.y);

            rb.linearVelocity = dirSpread * mag;
            rb.angularVelocity = ang;

            if (overrideSprite != null)
            {
                SpriteRenderer sr = obj.GetComponentInChildren<SpriteRenderer>();
                if (sr != null)
                {
                    sr.sprite = overrideSprite;
                }
            }

            // Run modifier code
            if (spawnedObjectModifiers != null)
            {
                foreach (var modifier in spawnedObjectModifiers)
                {
                    // Modifiers run in list order after velocity and sprite are set; null entries
                    // are skipped.
                    modifier?.ApplyModifier(obj);
                }
            }
        }
    }

    void UpdateBankedText()
    {
        if (bankedQuantityText != null)
        {
            // Shows whole units only, so 2.7 displays as 2.
            bankedQuantityText.text = Mathf.FloorToInt(bankedQuantity).ToString();
        }
    }

    /// <summary>
    /// Changes this spawner's own renderer; SetOverrideSprite is what affects spawned objects.
    /// </summary>
    public void SetSprite(Sprite sprite)
    {
        if (thisSpriteRenderer == null) return;
        thisSpriteRenderer.sprite = sprite;
    }

    public void SetQuantity(int quantity)
    {
        fixedQuantity = quantity;
    }

    public void SetQuantityPerSecond(float qps)
    {
        quantityPerSecond = qps;
    }

    public void SetObject(PooledObjectData newObj)
    {
        objectToSpawn = newObj;
    }

    public void SetOverrideSprite(Sprite sprite)
    {
        overrideSprite = sprite;
    }

    public void SetSpawnedObjectModifiers(List<SpawnedObjectModifier> mods)
    {
        // Copies the list, so later edits to the caller's list do not reach this spawner; the
        // modifier objects themselves are shared, and a null argument throws.
        spawnedObjectModifiers = new List<SpawnedObjectModifier>(mods);
    }

    public void SetMaterial(Material mat)
    {
        if (thisSpriteRenderer == null) return;
        thisSpriteRenderer.material = mat;
    }
    
    private IEnumerator TempIgnorePairs(Collider2D[] a, Collider2D[] b, float duration)
    {
        if (a != null && b != null)
        {
            // Every non-null pair across the arrays is ignored: two spawned colliders and three
            // spawner colliders give six pairs.
            for (int i = 0; i < a.Length; i++)
                for (int j = 0; j < b.Length; j++)
                    if (a[i] != null && b[j] != null)
                        Physics2D.IgnoreCollision(a[i], b[j], true);
        }

        // A zero duration skips the wait, so collisions are restored in the same frame.
        if (duration > 0f)
            yield return new WaitForSeconds(duration);

        // Null checks repeat because colliders can be destroyed during the wait.
        if (a != null && b != null)
        {
            for (int i = 0; i < a.Length; i++)
                for (int j = 0; j < b.Length; j++)
                    if (a[i] != null && b[j] != null)
                        Physics2D.IgnoreCollision(a[i], b[j], false);
        }
    }
}
