using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sprays prefab instances with random sprite, sorting order, scale, velocity and spin, either on a
/// repeating timer or as a one-shot burst; the prefab must carry a SpriteRenderer and a Rigidbody2D
/// or each instance is destroyed right after creation.
/// </summary>
public class RandomizedPrefabSpawner : MonoBehaviour
{
    [Header("Prefab Settings")]
    [Tooltip("The prefab to spawn (must have SpriteRenderer and Rigidbody2D)")]
    public GameObject prefab;

    [Header("Spawn Timing")]
    [Tooltip("Time between spawns in seconds")]
    public float spawnInterval = 0.5f;

    [Tooltip("Start spawning automatically on Start()")]
    public bool autoStart = true;

    [Header("Burst Mode")]
    [Tooltip("Enable burst mode instead of continuous spawning")]
    public bool useBurstMode = false;

    [Tooltip("Number of objects to spawn in a burst")]
    public int burstCount = 10;

    [Tooltip("Delay before spawning the burst (0 for immediate)")]
    public float burstDelay = 0f;

    [Tooltip("If true, burst will trigger on Start()")]
    public bool burstOnStart = false;
    
    [Header("Trailer Finale Mode")]
    [Tooltip("Enable cinematic finale effect with even spread and edge velocity boost")]
    public bool trailerFinaleMode = false;
    
    [Tooltip("Speed multiplier for objects at the edges (center uses normal speed)")]
    [Range(1f, 5f)]
    public float edgeSpeedMultiplier = 2f;

    [Header("Spawn Area")]
    [Tooltip("Size of the box area to spawn within")]
    public Vector2 spawnBoxSize = new Vector2(5f, 5f);

    [Header("Velocity Settings")]
    [Tooltip("Base direction for spawned objects (will be randomized by spread)")]
    public Vector2 baseDirection = Vector2.up;

    [Tooltip("Minimum speed of spawned objects")]
    public float minSpeed = 2f;

    [Tooltip("Maximum speed of spawned objects")]
    public float maxSpeed = 5f;

    [Tooltip("Maximum angle deviation from base direction in degrees")]
    [Range(0f, 180f)]
    public float directionSpread = 30f;

    [Header("Sprite Settings")]
    [Tooltip("List of possible sprites to randomly choose from")]
    public List<Sprite> possibleSprites = new List<Sprite>();

    [Header("Sorting Order")]
    [Tooltip("Minimum sorting order for spawned sprites")]
    public int minSortingOrder = 0;

    [Tooltip("Maximum sorting order for spawned sprites")]
    public int maxSortingOrder = 100;

    [Header("Scale Settings")]
    [Tooltip("Minimum scale multiplier")]
    public float minScale = 0.5f;

    [Tooltip("Maximum scale multiplier")]
    public float maxScale = 1.5f;

    [Header("Rotation Settings")]
    [Tooltip("Minimum angular velocity (degrees per second)")]
    public float minAngularVelocity = -180f;

    [Tooltip("Maximum angular velocity (degrees per second)")]
    public float maxAngularVelocity = 180f;

    private Coroutine spawnCoroutine;
    /// <summary>
    /// Sorting orders handed out in the current burst, or recently in continuous mode; cleared
    /// after each burst and, in continuous mode, once it passes 1000 entries.
    /// </summary>
    private HashSet<int> usedSortingOrders = new HashSet<int>();
    /// <summary>
    /// Shuffled pool consumed from the front during a burst; once empty, GetUniqueSortingOrder
    /// falls back to random picks.
    /// </summary>
    private List<int> availableSortingOrders = new List<int>();

    void Start()
    {
        // Burst mode takes priority: with useBurstMode set, autoStart is ignored, and without
        // burstOnStart nothing spawns until TriggerBurst is called.
        if (useBurstMode && burstOnStart)
        {
            TriggerBurst();
        }
        else if (autoStart && !useBurstMode)
        {
            StartSpawning();
        }
    }

    public void StartSpawning()
    {
        // Guard keeps a second call from starting a parallel spawn loop; StopSpawning nulls the
        // handle so spawning can be restarted.
        if (spawnCoroutine == null)
        {
            spawnCoroutine = StartCoroutine(SpawnRoutine());
        }
    }

    public void StopSpawning()
    {
        if (spawnCoroutine != null)
        {
            StopCoroutine(spawnCoroutine);
            spawnCoroutine = null;
        }
    }

    public void TriggerBurst()
    {
        // Bursts are not tracked, so overlapping calls run side by side and StopSpawning does not
        // cancel them.
        StartCoroutine(BurstRoutine());
    }

    public void TriggerBurst(int count, float delay = 0f)
    {
        StartCoroutine(BurstRoutine(count, delay));
    }

    /// <summary>
    /// Nullable parameters let the parameterless overload fall back to the inspector values while
    /// an explicit count or delay, including 0, still overrides them.
    /// </summary>
    System.Collections.IEnumerator BurstRoutine(int? customCount = null, float? customDelay = null)
    {
        int count = customCount ?? burstCount;
        float delay = customDelay ?? burstDelay;
        
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }

        // Initialize sorting order pool for guaranteed unique sorting orders
        InitializeSortingOrderPool(count);

        // Create a shuffled copy of the sprites list for even distribution
        List<Sprite> shuffledSprites = new List<Sprite>(possibleSprites);
        // Shuffling then cycling with i % Count spreads sprites evenly: 10 objects over 3 sprites
        // gives counts of 4, 3 and 3 in random order.
        ShuffleList(shuffledSprites);

        // Spawn all objects at once
        for (int i = 0; i < count; i++)
        {
            // Cycle through shuffled sprites to ensure even distribution
            Sprite spriteToUse = shuffledSprites.Count > 0 ? shuffledSprites[i % shuffledSprites.Count] : null;
            
            if (trailerFinaleMode)
            {
                // In finale mode an empty sprite list yields a null sprite here, but
                // SpawnPrefabFinale returns early on an empty list, so nothing spawns.
                SpawnPrefabFinale(spriteToUse, i, count);
            }
            else
            {
                SpawnPrefab(spriteToUse);
            }
        }
        
        // Clear used sorting orders after each burst
        usedSortingOrders.Clear();
    }

    /// <summary>
    /// Spawns immediately, then waits; runs until StopSpawning or until this component is disabled
    /// or destroyed.
    /// </summary>
    System.Collections.IEnumerator SpawnRoutine()
    {
        while (true)
        {
            // No sprite is passed, so each continuous spawn picks a random sprite from
            // possibleSprites.
            SpawnPrefab();
            yield return new WaitForSeconds(spawnInterval);
        }
    }

    public void SpawnPrefab(Sprite sprite = null)
    {
        if (prefab == null)
        {
            Debug.LogWarning("RandomizedPrefabSpawner: No prefab assigned!");
            return;
        }

        if (possibleSprites == null || possibleSprites.Count == 0)
        {
            Debug.LogWarning("RandomizedPrefabSpawner: No sprites assigned!");
            return;
        }

        // Instantiate the prefab
        GameObject spawnedObj = Instantiate(prefab, transform.position, Quaternion.identity);

        // Random position within box area (relative to spawner's position)
        float randomX = Random.Range(-spawnBoxSize.x / 2f, spawnBoxSize.x / 2f);
        float randomY = Random.Range(-spawnBoxSize.y / 2f, spawnBoxSize.y / 2f);
        Vector2 randomOffset = new Vector2(randomX, randomY);
        // The offset is applied to x and y only, so z is reset to 0 rather than taken from the
        // spawner.
        spawnedObj.transform.position = (Vector2)transform.position + randomOffset;

        // Get required components
        SpriteRenderer spriteRenderer = spawnedObj.GetComponent<SpriteRenderer>();
        Rigidbody2D rb = spawnedObj.GetComponent<Rigidbody2D>();
        
        // Try to find TrailRenderer in the prefab (either on root or in children)
        TrailRenderer trailRenderer = spawnedObj.GetComponentInChildren<TrailRenderer>();

        if (spriteRenderer == null)
        {
            Debug.LogWarning("RandomizedPrefabSpawner: Prefab is missing SpriteRenderer component!");
            Destroy(spawnedObj);
            return;
        }

        if (rb == null)
        {
            Debug.LogWarning("RandomizedPrefabSpawner: Prefab is missing Rigidbody2D component!");
            Destroy(spawnedObj);
            return;
        }

        // Set random sprite (use provided sprite or pick random from list)
        Sprite randomSprite = sprite != null ? sprite : possibleSprites[Random.Range(0, possibleSprites.Count)];
        spriteRenderer.sprite = randomSprite;

        // Set guaranteed unique sorting order - pick from available pool instead of pure randomization
        spriteRenderer.sortingOrder = GetUniqueSortingOrder();

        // Set random scale
        float randomScale = Random.Range(minScale, maxScale);
        spawnedObj.transform.localScale = Vector3.one * randomScale;
        
        // Scale the TrailRenderer width proportionally if it exists
        if (trailRenderer != null)
        {
            // Multiplies the prefab's own width, so a 0.5 scale halves whatever width the prefab
            // was authored with.
            trailRenderer.widthMultiplier *= randomScale;
        }

        // Set velocity in random direction with random speed
        Vector2 randomDirection = GetRandomDirection();
        float randomSpeed = Random.Range(minSpeed, maxSpeed);
        // The direction is a unit vector, so the resulting speed is exactly randomSpeed.
        rb.linearVelocity = randomDirection * randomSpeed;

        // Set random angular velocity (rotation)
        float randomAngularVelocity = Random.Range(minAngularVelocity, maxAngularVelocity);
        rb.angularVelocity = randomAngularVelocity;
    }
    
    // Special spawn method for trailer finale with cinematic effects
    void SpawnPrefabFinale(Sprite sprite, int index, int totalCount)
    {
        if (prefab == null)
        {
            Debug.LogWarning("RandomizedPrefabSpawner: No prefab assigned!");
            return;
        }

        if (possibleSprites == null || possibleSprites.Count == 0)
        {
            Debug.LogWarning("RandomizedPrefabSpawner: No sprites assigned!");
            return;
        }

        // Instantiate the prefab
        GameObject spawnedObj = Instantiate(prefab, transform.position, Quaternion.identity);

        // EVEN SPREAD: Calculate horizontal position across the entire width
        // Objects are spread evenly from left edge to right edge
        float normalizedPosition = totalCount > 1 ? (float)index / (float)(totalCount - 1) : 0.5f; // 0 to 1
        // With width 10 and 5 objects, normalized positions 0, 0.25, 0.5, 0.75, 1 give x of -5,
        // -2.5, 0, 2.5, 5; a single object sits at the centre.
        float horizontalPosition = Mathf.Lerp(-spawnBoxSize.x / 2f, spawnBoxSize.x / 2f, normalizedPosition);
        
        // Still add some vertical variation for visual interest
        float verticalPosition = Random.Range(-spawnBoxSize.y / 2f, spawnBoxSize.y / 2f);
        
        Vector2 spawnOffset = new Vector2(horizontalPosition, verticalPosition);
        spawnedObj.transform.position = (Vector2)transform.position + spawnOffset;

        // Get required components
        SpriteRenderer spriteRenderer = spawnedObj.GetComponent<SpriteRenderer>();
        Rigidbody2D rb = spawnedObj.GetComponent<Rigidbody2D>();
        TrailRenderer trailRenderer = spawnedObj.GetComponentInChildren<TrailRenderer>();

        if (spriteRenderer == null)
        {
            Debug.LogWarning("RandomizedPrefabSpawner: Prefab is missing SpriteRenderer component!");
            Destroy(spawnedObj);
            return;
        }

        if (rb == null)
        {
            Debug.LogWarning("RandomizedPrefabSpawner: Prefab is missing Rigidbody2D component!");
            Destroy(spawnedObj);
            return;
        }

        // Set sprite
        spriteRenderer.sprite = sprite;

        // Set guaranteed unique sorting order
        spriteRenderer.sortingOrder = GetUniqueSortingOrder();

        // Set random scale
        float randomScale = Random.Range(minScale, maxScale);
        
        // FLIP ON MIRROR: Determine if this object is on the left or right side
        bool isOnRightSide = normalizedPosition > 0.5f;
        
        // Apply scale and mirror horizontally for right-side objects
        Vector3 objectScale = Vector3.one * randomScale;
        if (isOnRightSide)
        {
            // The exact centre (0.5) is not mirrored; only positions strictly right of centre
            // flip.
            objectScale.x *= -1f; // Mirror horizontally
        }
        
        spawnedObj.transform.localScale = objectScale;
        
        // Scale the TrailRenderer width proportionally
        if (trailRenderer != null)
        {
            // Uses the unsigned scale so mirrored objects do not get a negative trail width.
            trailRenderer.widthMultiplier *= randomScale;
        }

        // Set velocity in random direction with random speed
        Vector2 randomDirection = GetRandomDirection();
        
        // EDGE VELOCITY BOOST: Objects at the edges move faster than center objects
        // Calculate distance from center (0 = center, 1 = edge)
        float distanceFromCenter = Mathf.Abs(normalizedPosition - 0.5f) * 2f; // 0 to 1
        // With edgeSpeedMultiplier 2, the centre object keeps 1x, the 0.25 and 0.75 slots get 1.5x
        // and both edges get 2x.
        float speedMultiplier = Mathf.Lerp(1f, edgeSpeedMultiplier, distanceFromCenter);
        
        float randomSpeed = Random.Range(minSpeed, maxSpeed) * speedMultiplier;
        rb.linearVelocity = randomDirection * randomSpeed;

        // Set random angular velocity (rotation)
        float randomAngularVelocity = Random.Range(minAngularVelocity, maxAngularVelocity);
        rb.angularVelocity = randomAngularVelocity;
    }

    /// <summary>
    /// Rotates baseDirection by up to ±directionSpread degrees; a zero baseDirection gives
    /// Atan2(0,0) = 0, i.e. a spread around +x.
    /// </summary>
    Vector2 GetRandomDirection()
    {
        // Calculate random angle within spread cone
        float baseAngle = Mathf.Atan2(baseDirection.y, baseDirection.x) * Mathf.Rad2Deg;
        float randomSpread = Random.Range(-directionSpread, directionSpread);
        // A spread of 180 covers the full circle.
        float finalAngle = (baseAngle + randomSpread) * Mathf.Deg2Rad;
        
        // Convert angle back to direction vector
        return new Vector2(Mathf.Cos(finalAngle), Mathf.Sin(finalAngle));
    }

    void OnDrawGizmosSelected()
    {
        // Draw spawn area
        Gizmos.color = Color.green;
        Gizmos.DrawWireCube(transform.position, new Vector3(spawnBoxSize.x, spawnBoxSize.y, 0f));
        
        // Draw base direction
        Gizmos.color = Color.yellow;
        Gizmos.DrawRay(transform.position, (Vector3)(baseDirection.normalized * 2f));
        
        // Draw spread cone visualization
        Gizmos.color = Color.yellow * 0.5f;
        float baseAngle = Mathf.Atan2(baseDirection.y, baseDirection.x) * Mathf.Rad2Deg;
        Vector2 leftBound = GetDirectionFromAngle(baseAngle - directionSpread);
        Vector2 rightBound = GetDirectionFromAngle(baseAngle + directionSpread);
        
        Gizmos.DrawRay(transform.position, (Vector3)(leftBound * 2f));
        Gizmos.DrawRay(transform.position, (Vector3)(rightBound * 2f));
    }

    Vector2 GetDirectionFromAngle(float angleDegrees)
    {
        float angleRad = angleDegrees * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
    }

    // Initialize the pool of available sorting orders for burst spawning
    void InitializeSortingOrderPool(int count)
    {
        availableSortingOrders.Clear();
        usedSortingOrders.Clear();

        // Create all possible sorting order values in the range
        int range = maxSortingOrder - minSortingOrder + 1;
        if (count > range)
        {
            // Once the pool runs out, later objects in the burst get random orders that only avoid
            // collisions on a best-effort basis.
            Debug.LogWarning($"RandomizedPrefabSpawner: Burst count ({count}) exceeds available sorting order range ({range}). Some objects may share sorting orders.");
        }

        // Populate available sorting orders
        for (int i = minSortingOrder; i <= maxSortingOrder; i++)
        {
            availableSortingOrders.Add(i);
        }

        // Shuffle the available sorting orders to get random but unique selection
        ShuffleList(availableSortingOrders);
    }

    // Get a unique sorting order that hasn't been used by currently spawned sprites
    int GetUniqueSortingOrder()
    {
        // If we have available sorting orders from burst pool, use those first
        if (availableSortingOrders.Count > 0)
        {
            int sortingOrder = availableSortingOrders[0];
            // Removing from the front shifts the whole list; acceptable for pools in the hundreds.
            availableSortingOrders.RemoveAt(0);
            usedSortingOrders.Add(sortingOrder);
            return sortingOrder;
        }

        // For continuous spawning or if pool is exhausted, find a unique sorting order
        int attempts = 0;
        int candidate;
        
        do
        {
            // Random.Range on ints excludes the upper bound, hence the +1 to include
            // maxSortingOrder.
            candidate = Random.Range(minSortingOrder, maxSortingOrder + 1);
            attempts++;
        } 
        while (attempts <= 100 && usedSortingOrders.Contains(candidate));

        // Track this sorting order as used
        usedSortingOrders.Add(candidate);

        // Clean up old sorting orders periodically to prevent infinite memory growth
        if (!useBurstMode && usedSortingOrders.Count > 1000)
        {
            usedSortingOrders.Clear();
        }

        return candidate;
    }

    // Fisher-Yates shuffle algorithm
    void ShuffleList<T>(List<T> list)
    {
        // Each index swaps with a uniformly chosen index at or below it, giving every ordering
        // equal probability; empty or one-item lists are left unchanged.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int randomIndex = Random.Range(0, i + 1);
            T temp = list[i];
            list[i] = list[randomIndex];
            list[randomIndex] = temp;
        }
    }
}
