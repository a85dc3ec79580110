/*
 * Spawns pooled prefabs at positions picked by a geometry mode each time the item triggers, and
 * keeps track of every spawned instance until the item is frozen, unfrozen or destroyed.
 * TriggerItemEffect first builds the full list of positions, then calls SpawnAtPosition once per
 * position. SpawnAtPosition picks a prefab, which is either the fixed one or a weighted pick made
 * by PickPoolOnce, and then parents, scales, rotates and modifies the instance. Every instance is
 * recorded in _spawned together with its pool data, and the freeze, unfreeze and destroy handlers
 * work from that list. GetDescription builds localized text from the same fields, and
 * objectModifiers are initialized in InitializeItemEffect and removed in DestroyItemEffect.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Serialization;

[System.Serializable]
public class SpawnPooledObjectItemEffect : ItemEffect
{
    /// <summary>
    /// Pairs each instance with the exact pool data it came from, so DestroyItemEffect can return
    /// it to the right pool even when random pool selection mixes prefabs.
    /// </summary>
    [System.Serializable] private struct SpawnRecord { public GameObject go; public PooledObjectData pod; public SpawnRecord(GameObject g, PooledObjectData d){ go=g; pod=d; } }
    /// <summary>
    /// Grows by one per successful spawn. It is pruned in OnItemFrozen and cleared only in
    /// DestroyItemEffect when returning is enabled and a pool manager exists.
    /// </summary>
    private readonly List<SpawnRecord> _spawned = new();
    /// <summary>
    /// Grid is also the fallback used by TriggerItemEffect for any unlisted value.
    /// </summary>
    public enum SpawnGeometry { Random, Grid, BallPosition, BallPositionFixedY, BallPositionFixedX, TriggerPoint, Circle }

    [Header("Localization")]
    [Tooltip("Smart template, e.g. Effects/spawnPooledEffect.template = 'Spawn {quantity} {objectName}{descClause}'")]
    static LocalizedString templateLoc = new LocalizedString("Effects", "spawnObject.template");

    [Tooltip("Choose between random spawning within ranges or a uniform grid pattern.")]
    public SpawnGeometry geometry = SpawnGeometry.Random;
    [Tooltip("Random X position range.")]
    public Vector2 xRange = new Vector2(-5f, 5f);
    [Tooltip("Random Y position range.")]
    public Vector2 yRange = new Vector2(-5f, 5f);
    [Tooltip("Radius used when checking for overlaps with cabbages in random mode.")]
    public float cabbageOverlapRadius = 0.5f;
    [Tooltip("If true, ensures spawned positions don't overlap each other.")]
    public bool preventOverlaps;
    [Tooltip("If true, tries to avoid overlapping existing cabbages when picking random positions.")]
    public bool preventOverlapsWithCabbages;
    [Tooltip("Fixed Y position when using BallPositionFixedY.")]
    public float fixedY;
    [Tooltip("Fixed X position when using BallPositionFixedX.")]
    public float fixedX;
    public bool randomRotation;

    [Header("Pool Selection"), Tooltip("If enabled, pick a prefab per spawn from a weighted list instead of using one pooledObject.")]
    public bool selectRandomFromPool;
    public PooledObjectData pooledObject;

    /// <summary>
    /// Used by Random and Circle, and as the reported count in descriptions. BallPosition variants
    /// and TriggerPoint always spawn one object, and Grid uses gridCount instead.
    /// </summary>
    [Tooltip("Number of objects to spawn in random or circle mode.")]
	[SmartValueInclude]
    public int quantity = 1;
    [Tooltip("Total width (X) and height (Y) of the grid area.")]
    public Vector2 gridSize = new Vector2(5f, 5f);
    [Tooltip("Number of columns (X) and rows (Y) in the grid.")]
    public Vector2Int gridCount = new Vector2Int(3, 3);
    [Tooltip("Center position of the grid area.")]
    public Vector2 gridCenter = Vector2.zero;
    /// <summary>
    /// Indexes count over the grid after any tag multiplication. For example, with 3 columns
    /// multiplied by 2, index 3 is the fourth cell of the first row.
    /// </summary>
    [Tooltip("Grid cell indexes to skip in grid mode (0-based, row-major: X changes fastest).")]
    public List<int> skipGridIndexes = new List<int>();

    [Tooltip("Center position of the circle area used for spawning.")]
    public Vector2 circleCenter = Vector2.zero;
    [Tooltip("Radius of the circle used for spawning.")]
    public float circleRadius = 3f;
    public Vector2 rotationAngleRange = new Vector2(0f, 360f);

    public bool makeDescriptionHolofoil;
    public string objectName;
    public string objectDescription;

    [Tooltip("Localized singular display name (e.g., 'Ant')")]
    public LocalizedString objectNameSingularLoc;
    [Tooltip("Localized plural display name (e.g., 'Ants')")]
    public LocalizedString objectNamePluralLoc;
    public LocalizedString objectDescriptionLoc;

    [Tooltip("Optional procedural 'that …' clause generator.")]
    [SerializeReference] public LocalizedDescription localizedObjectDescription;
	
	/// <summary>
	/// When set, the text comes only from localizedObjectDescription, with only the holofoil tag
	/// placed before it.
	/// </summary>
	public bool replaceEntireDescription;

	[FormerlySerializedAs("destroySpawnedOnObjectDestroy")]
	public bool destroySpawnedOnItemDestroy = true; 

	/// <summary>
	/// Wall-parented objects keep the prefab's own scale, because the scale field is applied only
	/// in the non-wall branch.
	/// </summary>
	public bool childOfWall;

	/// <summary>
	/// Multiplies quantity and, per the two flags below, the grid dimensions by the count of items
	/// with specialTag at trigger time.
	/// </summary>
	public bool multiplyQuantityByObjectTag;
    public bool multiplyGridX = true;
    public bool multiplyGridY;
    public SpecialTag specialTag;
	public bool shakeScreenOnSpawn;
    public float shakeIntensity;

    /// <summary>
    /// Applied to the localScale of non-wall spawns and to the overlap distance computed from
    /// colliders.
    /// </summary>
    public float scale = 1f;

	public List<WeightedPoolEntry> randomPool = new List<WeightedPoolEntry>();
    [System.Serializable] public class WeightedPoolEntry { public PooledObjectData pooledObject; public float weight = 1f; }

    /// <summary>
    /// Weighted pick. Entries that are null, have no pooledObject or have weight &lt;= 0 are
    /// ignored. For example, with weights 1 and 3 the total is 4, and r=2.5 passes acc=1 and stops
    /// at acc=4, so the second entry is chosen. It returns null when no entry has positive weight,
    /// and SpawnAtPosition then spawns nothing.
    /// </summary>
    PooledObjectData PickPoolOnce()
    {
        if (!selectRandomFromPool) return pooledObject;

        var pool = randomPool;
        float total = 0f;
        for (int i=0;i<pool.Count;i++)
        {
            var e = pool[i];
            if (e == null || e.pooledObject == null || e.weight <= 0f) continue;
            total += e.weight;
        }
        if (total <= 0f) return null;

        float r = Random.value * total;
        float acc = 0f;
        for (int i=0;i<pool.Count;i++)
        {
            var e = pool[i];
            if (e == null || e.pooledObject == null || e.weight <= 0f) continue;
            acc += e.weight;
            if (r <= acc) return e.pooledObject;
        }
        // Fallback: first valid
        for (int i=0;i<pool.Count;i++) if (pool[i]?.pooledObject != null) return pool[i].pooledObject;
        return null;
    }
	
	/// <summary>
	/// Estimates the minimum centre-to-centre distance between two spawns from the prefab's
	/// collider: a circle gives its diameter, a box its larger side, and any other collider its
	/// larger bounds extent doubled, all times scale. For example, radius 0.5 at scale 2 gives 2. A
	/// result of 0 disables the mutual overlap check.
	/// </summary>
	private float ComputeOverlapForPrefab(PooledObjectData pod)
    {
        if (pod == null || pod.prefab == null) return 0f;
        var go = pod.prefab;

        if (go.GetComponentInChildren<CircleCollider2D>() is CircleCollider2D cc)
            return cc.radius * 2f * scale;

        if (go.TryGetComponent<BoxCollider2D>(out var bc))
            return Mathf.Max(bc.size.x, bc.size.y) * scale;

        if (go.GetComponentInChildren<Collider2D>() is Collider2D c2)
            return Mathf.Max(c2.bounds.extents.x, c2.bounds.extents.y) * 2f * scale;

        return 0f;
    }

	/// <summary>
	/// Picks a prefab on every call, so in random pool mode a single trigger can produce a mix of
	/// prefabs.
	/// </summary>
	void SpawnAtPosition(Vector2 pos)
    {
        var chosen = PickPoolOnce();
        if (chosen == null) return;

        GameObject go = chosen.Spawn(pos, new Quaternion());
        if (go == null) return;

        // record + bind to the exact pool
        _spawned.Add(new SpawnRecord(go, chosen));
		
        if (childOfWall)
        {
            // Each object independently goes to either wall with equal odds.
            if (UnityEngine.Random.value < 0.5f)
            {
                GameObject leftWall = GameSingleton.Instance.gameStateMachine.GetLeftWall();
                if (leftWall != null)
                {
                    go.transform.SetParent(leftWall.transform);
                    // From here pos is interpreted relative to the wall, not in world space.
                    go.transform.localPosition = pos;
                }
            } else {
                GameObject rightWall = GameSingleton.Instance.gameStateMachine.GetRightWall();
                if (rightWall != null)
                {
                    go.transform.SetParent(rightWall.transform);
                    // On the right wall, x is negated and the x scale flipped, so the layout
                    // mirrors the left wall's.
                    go.transform.localPosition = new Vector2(-pos.x, pos.y);
                    // Mirror horizontally.
                    Vector3 localScale = go.transform.localScale;
                    go.transform.localScale = new Vector3(-localScale.x, localScale.y, localScale.z);
                }
            }
        } else {
            go.transform.localScale = new Vector3(scale, scale, 1f);
        }

        if (randomRotation)
        {
            // Random.Range with floats can return either bound, so the default range gives 0 to
            // 360 degrees inclusive.
            float randomAngle = Random.Range(rotationAngleRange.x, rotationAngleRange.y);
            go.transform.rotation = Helpers.AngleDegToRotation(randomAngle);
        }

        if (objectModifiers != null)
        {
            // Modifiers run after transform setup, so they see the final parent, scale and
            // rotation.
            foreach (var mod in objectModifiers) mod?.ApplyModifier(go);
        }

        var spawned = go.GetComponent<SpawnedGameObject>();
        if (spawned != null) {
            // Lets the spawned object refer back to the item that produced it.
            spawned.spawnerItem = owningItem;
        }
    }

    /// <summary>
    /// First collects all positions into spawnPositions, then spawns them in order and optionally
    /// shakes the screen once.
    /// </summary>
    public override void TriggerItemEffect(TriggerContext tc)
    {
        List<Vector2> spawnPositions = new List<Vector2>();

        int spawnCount = quantity;
        Vector2Int currentGridCount = gridCount;
        if (multiplyQuantityByObjectTag)
        {
            // For example, quantity 2 with a count of 3 gives 6 spawns, and a 3x3 grid with
            // multiplyGridX becomes 9x3. A count of 0 gives no Random spawns, but Grid and Circle
            // still produce at least one position because of their Max(1, …) clamps.
            int count = Singleton.Instance.itemManager.GetItemTagCount(specialTag, true, true);
            spawnCount *= count;
            if (multiplyGridX)
            {
                currentGridCount = new Vector2Int(currentGridCount.x * count, currentGridCount.y);
            }
            if (multiplyGridY)
            {
                currentGridCount = new Vector2Int(currentGridCount.x, currentGridCount.y * count);
            }
        }

        switch (geometry)
        {
            case SpawnGeometry.Random:
            {
                for (int i = 0; i < spawnCount; i++)
                {
                    Vector2 candidatePos;

                    // If any overlap prevention is enabled, try to find a non-overlapping spot
                    if (preventOverlaps || preventOverlapsWithCabbages)
                    {
                        // Resolve prefab for overlap calculation exactly once (not per retry)
                        var chosenForOverlap = selectRandomFromPool ? PickPoolOnce() : pooledObject;
                        float overlapDist = preventOverlaps ? ComputeOverlapForPrefab(chosenForOverlap) : 0f;

                        int attempts = 0;
                        // Makes at most 10 attempts. If every one overlaps, the last candidate is
                        // still accepted, so spawnCount is always met.
                        do
                        {
                            candidatePos = new Vector2(
                                Random.Range(xRange.x, xRange.y),
                                Random.Range(yRange.x, yRange.y)
                            );

                            bool overlaps = false;

                            // Check overlap with already accepted positions in this effect
                            if (preventOverlaps && overlapDist > 0f)
                            {
                                // Only compares with positions accepted earlier in this same
                                // trigger, not with objects from earlier triggers.
                                foreach (var p in spawnPositions)
                                {
                                    if (Vector2.Distance(candidatePos, p) < overlapDist)
                                    {
                                        overlaps = true;
                                        break;
                                    }
                                }
                            }

                            // Check overlap with existing cabbages if requested
                            if (!overlaps && preventOverlapsWithCabbages && cabbageOverlapRadius > 0f)
                            {
                                GameStateMachine gsm = GameSingleton.Instance != null ? GameSingleton.Instance.gameStateMachine : null;
                                List<Cabbage> cabbages = gsm != null ? gsm.activeCabbages : null;
                                if (cabbages != null)
                                {
                                    for (int ci = 0; ci < cabbages.Count; ci++)
                                    {
                                        var c = cabbages[ci];
                                        if (c == null) continue;
                                        var go = c.gameObject;
                                        // Inactive cabbages are ignored, so they do not block a
                                        // spot.
                                        if (!go.activeInHierarchy) continue;

                                        Vector2 cabPos = c.transform.position;
                                        if (Vector2.Distance(candidatePos, cabPos) < cabbageOverlapRadius)
                                        {
                                            overlaps = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            attempts++;
                            if (!overlaps) break;
                        }
                        while (attempts < 10);
                    }
                    else
                    {
                        candidatePos = new Vector2(
                            Random.Range(xRange.x, xRange.y),
                            Random.Range(yRange.x, yRange.y)
                        );
                    }

                    spawnPositions.Add(candidatePos);
                }
                    break;
                }
            case SpawnGeometry.BallPosition:
            case SpawnGeometry.BallPositionFixedY:
            case SpawnGeometry.BallPositionFixedX:
            {
                Vector2 basePos;
                // Uses the ball's rigidbody position when a ball is present, otherwise a random
                // point in the ranges. Only one object spawns regardless of quantity.
                if (tc != null && tc.ball != null)
                {
                    basePos = tc.ball.rb.position;
                }
                else
                {
                    basePos = new Vector2(
                        Random.Range(xRange.x, xRange.y),
                        Random.Range(yRange.x, yRange.y)
                    );
                }

                if (geometry == SpawnGeometry.BallPosition)
                {
                    spawnPositions.Add(basePos);
                }
                else if (geometry == SpawnGeometry.BallPositionFixedY)
                {
                    spawnPositions.Add(new Vector2(basePos.x, fixedY));
                }
                else // BallPositionFixedX
                {
                    spawnPositions.Add(new Vector2(fixedX, basePos.y));
                }
                break;
            }
            case SpawnGeometry.TriggerPoint:
            {
                // With no context this falls back to a random point in the X/Y ranges.
                Vector2 triggerPos = tc != null
                    ? tc.point
                    : new Vector2(
                        Random.Range(xRange.x, xRange.y),
                        Random.Range(yRange.x, yRange.y)
                    );
                spawnPositions.Add(triggerPos);
                break;
            }
            case SpawnGeometry.Circle:
            {
                // Spaces the objects evenly starting at angle 0. For example, count 4 gives a step
                // of 90°, placing objects at centre plus (r,0), (0,r), (-r,0) and (0,-r).
                int count = Mathf.Max(1, spawnCount);
                float angleStep = 360f / count;
                for (int i = 0; i < count; i++)
                {
                    float angle = angleStep * i * Mathf.Deg2Rad;
                    Vector2 pos = circleCenter + new Vector2(
                        Mathf.Cos(angle),
                        Mathf.Sin(angle)
                    ) * circleRadius;
                    spawnPositions.Add(pos);
                }
                break;
            }
            case SpawnGeometry.Grid:
            default:
            {
                // Compute grid cell spacing
                int gridX = Mathf.Max(1, currentGridCount.x);
                int gridY = Mathf.Max(1, currentGridCount.y);

                // Cells span the full width edge to edge. For example, width 5 with 3 columns
                // gives a step of 2.5 and x offsets of -2.5, 0 and 2.5. A single column has step 0
                // and sits at the left edge (-width/2), not at the centre.
                float cellStepX = gridX > 1 ? gridSize.x / (gridX - 1) : 0f;
                float cellStepY = gridY > 1 ? gridSize.y / (gridY - 1) : 0f;

                int flatIndex = 0;

                for (int y = 0; y < gridY; y++)
                {
                    for (int x = 0; x < gridX; x++)
                    {
                        // flatIndex also advances on skipped cells, so each index stays tied to
                        // the same cell.
                        if (skipGridIndexes != null && skipGridIndexes.Contains(flatIndex))
                        {
                            flatIndex++;
                            continue;
                        }

                        Vector2 pos = gridCenter + new Vector2(
                            -gridSize.x * 0.5f + cellStepX * x,
                            -gridSize.y * 0.5f + cellStepY * y
                        );

                        spawnPositions.Add(pos);
                        flatIndex++;
                    }
                }

                break;
            }
        }

        // A position yields nothing if PickPoolOnce returns null or the pool spawn fails.
        for (int i = 0; i < spawnPositions.Count; i++)
        {
            SpawnAtPosition(spawnPositions[i]);
        }
		
		if (shakeScreenOnSpawn){
			Singleton.Instance.screenShaker.ShakeScreen(shakeIntensity);
		}
    }

    /// <summary>
    /// The count here ignores the tag multiplier and skipGridIndexes. For example, a 3x3 grid with
    /// two skipped cells still reports 9.
    /// </summary>
    public override string GetDescription()
    {
        StringBuilder builder = new StringBuilder();

        if (makeDescriptionHolofoil) builder.Append("<rainb>");

        if (replaceEntireDescription)
        {
            builder.Append(localizedObjectDescription.GetDescription(null));
            return builder.ToString();
        }

        int spawnCount = 0;

        switch (geometry)
        {
            case SpawnGeometry.Random:
                spawnCount = quantity;
                break;
            case SpawnGeometry.Grid:
                spawnCount = gridCount.x * gridCount.y;
                break;
            case SpawnGeometry.BallPosition:
                spawnCount = quantity;
                break;
            case SpawnGeometry.BallPositionFixedY:
                spawnCount = quantity;
                break;
            case SpawnGeometry.BallPositionFixedX:
                spawnCount = quantity;
                break;
            case SpawnGeometry.Circle:
                spawnCount = quantity;
                break;
            default:
                spawnCount = quantity;
                break;
        }

        // A modifier may take over the whole text:
        foreach (var mod in objectModifiers)
        {
            if (mod.OverrideEffectDescription(out string overridden, spawnCount)) return overridden;
        }

        // In random pool mode the description uses the first valid entry, not a weighted pick.
        GameObject descriptionPrefab = null;
        if (!selectRandomFromPool)
            descriptionPrefab = pooledObject != null ? pooledObject.prefab : null;
        else
            descriptionPrefab = randomPool.FirstOrDefault(e => e != null && e.pooledObject?.prefab != null)?.pooledObject?.prefab;

        // The clause comes from the procedural generator first, then the localized description,
        // then the plain string.
        string effectPartial = localizedObjectDescription != null
            ? localizedObjectDescription.GetDescription(descriptionPrefab)
            : (!objectDescriptionLoc.IsEmpty ? objectDescriptionLoc.GetLocalizedString() : objectDescription);

        string descClause = string.Empty;
        if (!string.IsNullOrWhiteSpace(effectPartial))
        {
            var descClauseLoc = new LocalizedString("Effects", "descClause");
            string formattedClause = !descClauseLoc.IsEmpty
                ? descClauseLoc.GetLocalizedString(effectPartial)
                : $"that {effectPartial}";
            // A single leading space is added, and TrimStart prevents a double space if the
            // localized clause starts with whitespace.
            descClause = " " + formattedClause.TrimStart();
        }

        // Falls back to objectName, or to "object"/"objects". The plain plural just appends "s".
        string singular = !objectNameSingularLoc.IsEmpty
            ? objectNameSingularLoc.GetLocalizedString()
            : (string.IsNullOrEmpty(objectName) ? "object" : objectName);

        string plural = !objectNamePluralLoc.IsEmpty
            ? objectNamePluralLoc.GetLocalizedString()
            : (string.IsNullOrEmpty(objectName) ? "objects" : objectName + "s");

        string displayName = spawnCount == 1 ? singular : plural;
        // This template always receives the plural localized name, whatever the count.
        if (multiplyQuantityByObjectTag)
        {
            SmartDescription sd = new SmartDescription
            {
                templateLoc = new LocalizedString("Effects", "spawnObjectTimesTag"),
                specialTag = specialTag,
                amount = spawnCount,
                objectLoc = objectNamePluralLoc,
                description = localizedObjectDescription?.GetLocalizedString(null)
            };
            builder.Append(sd.GetDescription(null));
            return builder.ToString();
        }
        if (!templateLoc.IsEmpty)
        {
            builder.Append(templateLoc.GetLocalizedString(spawnCount, displayName, descClause));
            return builder.ToString();
        }

        // Returns without using the builder, so the holofoil tag is not applied on this path.
        return $"Spawn {spawnCount} {displayName}{descClause}";
    }

    public override void RandomizePower()
    {
        base.RandomizePower();
        // The integer Random.Range excludes its upper bound, so quantity becomes 1 to 7.
        quantity = Random.Range(1, 8);
    }

	/// <summary>
	/// Gives each modifier the owning item and this effect before any spawning applies them.
	/// </summary>
	public override void InitializeItemEffect(){
		base.InitializeItemEffect();
		foreach (SpawnedObjectModifier mod in objectModifiers)
        {
            mod?.InitializeModifier(owningItem, this);
        }
	}
	
    public override void DestroyItemEffect()
    {
		
        // Returns happen deferred and go to the recorded pool. If returning is off or no pool
        // manager exists, the records are kept and the objects stay in the scene.
        var pool = GameSingleton.Instance != null ? GameSingleton.Instance.objectPoolManager : null;
        if (destroySpawnedOnItemDestroy && pool != null)
        {
            for (int i = 0; i < _spawned.Count; i++)
            {
                var rec = _spawned[i];
                if (rec.go == null || rec.pod == null) continue;

                // Always defer the return to the pool.
                pool.ReturnToPoolDeferred(rec.pod, rec.go);
            }
            _spawned.Clear();
        }

        // Modifiers are removed only after the spawned objects have been queued for return and the
        // base cleanup has run.
        base.DestroyItemEffect();

        // Default: cleanup any registered modifier effects attached to this item's spawned prefabs.
        foreach (var mod in objectModifiers)
        {
            mod?.RemoveModifier();
        }
    }

	/// <summary>
	/// Iterates backwards so RemoveAt does not shift entries still to be visited. Entries already
	/// inactive are dropped, so they are neither re-shown on unfreeze nor returned on destroy.
	/// </summary>
	public override void OnItemFrozen()
	{
		for (int i = _spawned.Count - 1; i >= 0; i--)
		{
			var rec = _spawned[i];
			if (rec.go == null || !rec.go.activeInHierarchy)
			{
				_spawned.RemoveAt(i);
				continue;
			}

			rec.go.SetActive(false);
		}
	}

	/// <summary>
	/// Reactivates every remaining record, which after a freeze means only those the freeze itself
	/// hid.
	/// </summary>
	public override void OnItemUnfrozen()
	{
		for (int i = 0; i < _spawned.Count; i++)
		{
			var rec = _spawned[i];
			if (rec.go != null) rec.go.SetActive(true);
		}
	}

	/// <summary>
	/// SerializeReference lets the list hold different modifier subclasses. Entries may be null,
	/// and most loops here skip them.
	/// </summary>
	[SerializeReference] [SmartValueInclude] public List<SpawnedObjectModifier> objectModifiers = new List<SpawnedObjectModifier>();
}
