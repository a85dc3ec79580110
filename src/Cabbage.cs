using System;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;

/// <summary>
/// A bonkable cabbage on the board. Each bonk first runs its behaviors (grow, drop, merge...), then
/// scores bonkerPower * bonkMultiplier: the points are added to the cabbage's own total and
/// banked into the round score. Cabbages overlapping during the bounce state are handed to their
/// behaviors (MergeBehavior merges them), walls and other cabbages hitting it likewise. A popped
/// or removed cabbage leaves the active list and goes back to its pool.
/// </summary>
[DisallowMultipleComponent]
public class Cabbage : MonoBehaviour, IBonkable, ISpawnBehavior
{
    /// <summary>
    /// Raised after every bonk a cabbage takes, with the bonk's params (bonkedCabbage set).
    /// </summary>
    public static event Action<BonkParams> CabbageBonkedEvent;
    /// <summary>
    /// Raised when a pooled cabbage is spawned, after it was reset.
    /// </summary>
    public static event Action<Cabbage> CabbageSpawnedEvent;
    /// <summary>
    /// Raised when a cabbage is removed from the board (Remove or Pop), not on a merge.
    /// </summary>
    public static event Action<Cabbage> CabbageRemovedEvent;
    /// <summary>
    /// Merges are raised by MergeBehavior: PreDestroy while both old cabbages are still active,
    /// CabbageMergedEvent once they are gone.
    /// </summary>
    public static Action<CabbageMergedParams> CabbageMergedEventPreDestroy;
    public static Action<CabbageMergedParams> CabbageMergedEvent;

    public class CabbageMergedParams
    {
        public Vector2 pos;
        public Cabbage newCabbage;
        public float scale;
        public Cabbage oldCabbageA;
        public Cabbage oldCabbageB;
    }

    /// <summary>
    /// The variant kinds under the cabbage's own name, as Cabbage.CabbageVariantType.None.
    /// </summary>
    public static class CabbageVariantType
    {
        public const global::CabbageVariantType None = global::CabbageVariantType.None;
    }

    [Header("References")]
    public SpriteRenderer sr;
    public Rigidbody2D rb;
    public Collider2D col;
    [Tooltip("This cabbage's own pool entry; merges spawn from it and removal returns to it.")]
    public PooledObjectData pooledObjectReference;
    [Tooltip("Filled from this object and its children when left empty.")]
    public List<CabbageBehavior> behaviors = new List<CabbageBehavior>();
    [Tooltip("Variant looks under this cabbage; filled from its children when left empty.")]
    public List<CabbageVariant> variants = new List<CabbageVariant>();

    [Header("Points")]
    public double points;
    public double startingBonkMultiplier = 1;
    public double bonkMultiplier = 1;
    [Tooltip("If true, pointsText shows the points; otherwise a behavior may write it (a countdown).")]
    public bool showCurrentPoints = true;
    public TMP_Text pointsText;
    public TMP_Text pointMultText;
    public Color bonkFloaterColor = Color.white;

    [Header("Levels")]
    public int colorLevel;
    public int maxColorLevel = 7;
    [Tooltip("Sprite colour per colour level; levels past the list use its last colour.")]
    public List<Color> colorLevelColors = new List<Color>();
    public float sizeLevel;
    public float startingSizeLevel = 1;

    [Header("State")]
    public bool isDynamic;
    public bool isMerging;
    public bool isHarvesting;
    public bool unbonkable;
    public bool unPoppable;
    [Tooltip("When this cabbage merges with another, the result spawns from this cabbage's pool entry.")]
    public bool forceThisTypeOnMerge;
    public global::CabbageVariantType currentVariantType = global::CabbageVariantType.None;

    [Header("Feedback")]
    public MMF_Player bonkFeel;
    public MMF_Player pointsTextFeel;
    public MMF_Player popFeel;
    public SFXInfo bonkSFX = new SFXInfo();
    public SFXInfo popSFX = new SFXInfo();
    public PooledObjectData popVFX;

    bool prefabUnbonkable;
    bool prefabUnPoppable;

    void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody2D>();
        if (col == null) col = GetComponent<Collider2D>();
        if (sr == null) sr = GetComponentInChildren<SpriteRenderer>(true);
        if (behaviors.Count == 0) behaviors.AddRange(GetComponentsInChildren<CabbageBehavior>(true));
        if (variants.Count == 0) variants.AddRange(GetComponentsInChildren<CabbageVariant>(true));
        prefabUnbonkable = unbonkable;
        prefabUnPoppable = unPoppable;

        foreach (var behavior in behaviors)
        {
            behavior.Init(this);
        }
        UpdateColorLevel();
        UpdatePointsAndMultText();
    }

    void OnEnable()
    {
        GameStateMachine.ExitingBounceStateAction += BounceStateExitedListener;
    }

    void OnDisable()
    {
        GameStateMachine.ExitingBounceStateAction -= BounceStateExitedListener;

        // A cabbage leaving play by any path (merge, pop, bounds) is no longer an active cabbage
        // and goes back to its pool once the pool is running.
        if (GameSingleton.Instance != null && GameSingleton.Instance.gameStateMachine != null)
        {
            GameSingleton.Instance.gameStateMachine.RemoveActiveCabbage(this);
        }
        ObjectPoolManager mgr = ObjectPoolManager.Listing(pooledObjectReference);
        if (mgr != null && mgr.IsInitialized && pooledObjectReference != null)
        {
            mgr.ReturnToPoolDeferred(pooledObjectReference, gameObject);
        }
    }

    void Update()
    {
        if (PauseManager.IsPaused()) return;

        foreach (var behavior in behaviors.ToArray())
        {
            behavior.Tick();
        }

        if (GameStateMachine.IsInBounceState())
        {
            CheckOverlaps();
        }
    }

    /// <summary>
    /// Hands every other active cabbage whose circle overlaps this one to the behaviors.
    /// </summary>
    void CheckOverlaps()
    {
        if (isMerging || isHarvesting || GameSingleton.Instance == null) return;
        var gsm = GameSingleton.Instance.gameStateMachine;
        if (gsm == null || gsm.activeCabbages == null) return;

        foreach (var other in gsm.activeCabbages.ToArray())
        {
            if (isMerging || !gameObject.activeInHierarchy) return;
            if (other == null || other == this || !other.gameObject.activeInHierarchy || other.isMerging) continue;

            if (!OverlapsAt(other, transform.position)) continue;

            foreach (var behavior in behaviors.ToArray())
            {
                behavior.OnCabbageOverlap(other);
            }
        }
    }

    /// <summary>
    /// World radius of the cabbage's collider (its circle, or half its bounds' width).
    /// </summary>
    public float GetRadius()
    {
        Vector3 s = transform.lossyScale;
        float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y));
        if (col is CircleCollider2D circle) return circle.radius * scale;
        if (col != null) return col.bounds.extents.x;
        return 0.5f * scale;
    }

    /// <summary>
    /// True when this cabbage, placed at worldPos, would overlap no other active cabbage.
    /// </summary>
    public bool IsWorldPosClear(Vector3 worldPos)
    {
        if (GameSingleton.Instance == null || GameSingleton.Instance.gameStateMachine == null) return true;
        var actives = GameSingleton.Instance.gameStateMachine.activeCabbages;
        if (actives == null) return true;
        foreach (var other in actives)
        {
            if (other == null || other == this || !other.gameObject.activeInHierarchy) continue;
            if (OverlapsAt(other, worldPos)) return false;
        }
        return true;
    }

    /// <summary>
    /// True when this cabbage's circle, centred at pos, overlaps the other's.
    /// </summary>
    bool OverlapsAt(Cabbage other, Vector3 pos)
    {
        float reach = GetRadius() + other.GetRadius();
        return ((Vector2)(other.transform.position - pos)).sqrMagnitude < reach * reach;
    }

    void OnCollisionEnter2D(Collision2D other)
    {
        Cabbage otherCabbage = other.gameObject.GetComponent<Cabbage>();
        if (otherCabbage != null)
        {
            foreach (var behavior in behaviors.ToArray())
            {
                behavior.OnCabbageCollide(otherCabbage, other);
            }
            return;
        }

        if (other.gameObject.GetComponent<SideWall>() != null)
        {
            foreach (var behavior in behaviors.ToArray())
            {
                behavior.OnWallCollide(other);
            }
        }
    }

    void BounceStateExitedListener()
    {
        foreach (var behavior in behaviors.ToArray())
        {
            behavior.OnBounceStateExited();
        }
    }

    public void Bonk(BonkParams bp)
    {
        if (bp == null || !gameObject.activeInHierarchy || isHarvesting) return;
        bp.bonkedCabbage = this;

        foreach (var behavior in behaviors.ToArray())
        {
            behavior.OnBonk(ref bp);
        }

        Vector2 fxPos = bp.collisionPos != default ? bp.collisionPos : (Vector2)transform.position;
        if (!unbonkable)
        {
            // Behaviors may have changed the power (a reverse-growth cabbage negates it); a bonk
            // never takes points away.
            double gained = Math.Max(0d, bp.bonkerPower * bonkMultiplier);
            points += gained;
            if (GameSingleton.Instance != null && GameSingleton.Instance.gameStateMachine != null)
            {
                GameSingleton.Instance.gameStateMachine.BankPoints(gained);
                foreach (var behavior in behaviors.ToArray())
                {
                    behavior.OnCabbageScored();
                }
            }
            if (gained > 0 && Singleton.Instance != null && Singleton.Instance.floaterManager != null)
            {
                Singleton.Instance.floaterManager.SpawnPopFloater("+" + Helpers.FormatWithSuffix(gained), transform.position, bonkFloaterColor, 1f);
            }
        }

        if (bonkFeel != null) bonkFeel.PlayFeedbacks(fxPos, 1f);
        if (!bp.overrideSFX) bonkSFX.Play(fxPos);
        if (pointsTextFeel != null) pointsTextFeel.PlayFeedbacks();
        UpdatePointsAndMultText();

        CabbageBonkedEvent?.Invoke(bp);
    }

    public void AddBonkMultiplier(double amount)
    {
        bonkMultiplier += amount;
        UpdatePointsAndMultText();
    }

    public void UpdatePointsAndMultText()
    {
        if (pointsText != null && showCurrentPoints)
        {
            pointsText.text = Helpers.FormatWithSuffix(points);
        }
        if (pointMultText != null)
        {
            // Empty at x1 or below; the margin keeps rounding noise from showing "x1.0".
            pointMultText.text = bonkMultiplier > 1.0001 ? $"x{bonkMultiplier:F1}" : "";
        }
    }

    public void SetColorLevel(int level)
    {
        colorLevel = level;
        UpdateColorLevel();
    }

    public void IncrementColorLevel()
    {
        SetColorLevel(colorLevel + 1);
    }

    /// <summary>
    /// Clamps the level to [0, maxColorLevel] and tints the sprite with that level's colour.
    /// </summary>
    public void UpdateColorLevel()
    {
        colorLevel = Mathf.Clamp(colorLevel, 0, maxColorLevel);
        if (sr != null && colorLevelColors.Count > 0)
        {
            sr.color = colorLevelColors[Mathf.Min(colorLevel, colorLevelColors.Count - 1)];
        }
    }

    /// <summary>
    /// Size of effects spawned for this cabbage: its current world scale.
    /// </summary>
    public float GetVFXScale()
    {
        return Mathf.Abs(transform.lossyScale.x);
    }

    /// <summary>
    /// Lets physics move the cabbage: it falls under gravity and bounces until made undynamic.
    /// </summary>
    public void MakeDynamic()
    {
        isDynamic = true;
        if (rb != null)
        {
            rb.bodyType = RigidbodyType2D.Dynamic;
            rb.WakeUp();
        }
    }

    /// <summary>
    /// Back to a kinematic cabbage that stays where it is.
    /// </summary>
    public void MakeUnDynamic()
    {
        isDynamic = false;
        if (rb != null)
        {
            rb.bodyType = RigidbodyType2D.Kinematic;
            rb.linearVelocity = Vector2.zero;
            rb.angularVelocity = 0f;
        }
    }

    /// <summary>
    /// Shows the variant's look and runs its Initialize; setting the variant it already has
    /// changes nothing. None removes the variant.
    /// </summary>
    public void SetVariant(global::CabbageVariantType type)
    {
        if (type == currentVariantType) return;
        SetNoVariant();
        if (type == global::CabbageVariantType.None) return;

        currentVariantType = type;
        CabbageVariant variant = variants.Find(v => v != null && v.variantType == type);
        if (variant != null)
        {
            variant.Initialize(this);
        }
        else
        {
            Debug.LogWarning($"[Cabbage] {name} has no {type} variant to show.");
        }
    }

    public void SetNoVariant()
    {
        foreach (var variant in variants)
        {
            if (variant != null) variant.Remove();
        }
        currentVariantType = global::CabbageVariantType.None;
    }

    /// <summary>
    /// Pops the cabbage at pos: pop effects, optionally a floater with the points it held, then it
    /// leaves the board. Unpoppable cabbages stay.
    /// </summary>
    public void Pop(Vector2 pos, bool showPointsFloater)
    {
        if (unPoppable || isHarvesting || !gameObject.activeInHierarchy) return;
        isHarvesting = true;
        if (col != null) col.enabled = false;

        popSFX.Play(pos);
        if (popVFX != null)
        {
            GameObject vfx = popVFX.Spawn(pos, Quaternion.identity);
            if (vfx != null)
            {
                float s = Mathf.Min(GetVFXScale(), 4f);
                vfx.transform.localScale = new Vector3(s, s, 1f);
            }
        }
        if (popFeel != null) popFeel.PlayFeedbacks(pos, 1f);
        if (showPointsFloater && points > 0 && Singleton.Instance != null && Singleton.Instance.floaterManager != null)
        {
            Singleton.Instance.floaterManager.SpawnPopFloater(Helpers.FormatWithSuffix(points), pos, bonkFloaterColor, 1f);
        }

        Remove();
    }

    /// <summary>
    /// Takes the cabbage off the board: out of the active list, CabbageRemovedEvent, deactivated
    /// (and so back to its pool).
    /// </summary>
    public void Remove()
    {
        if (GameSingleton.Instance != null && GameSingleton.Instance.gameStateMachine != null)
        {
            GameSingleton.Instance.gameStateMachine.RemoveActiveCabbage(this);
        }
        CabbageRemovedEvent?.Invoke(this);
        gameObject.SetActive(false);
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    /// <summary>
    /// Back to a fresh cabbage: no points, base multiplier, level 0, starting size, not dynamic,
    /// no variant, flags as in the prefab; then each behavior resets itself.
    /// </summary>
    public void FullReset()
    {
        points = 0;
        bonkMultiplier = startingBonkMultiplier;
        colorLevel = 0;
        sizeLevel = startingSizeLevel;
        isMerging = false;
        isHarvesting = false;
        unbonkable = prefabUnbonkable;
        unPoppable = prefabUnPoppable;
        MakeUnDynamic();
        this.ResetGravity();
        SetNoVariant();
        if (col != null) col.enabled = true;

        foreach (var behavior in behaviors.ToArray())
        {
            behavior.OnFullReset();
        }
        UpdateColorLevel();
        UpdatePointsAndMultText();
    }

    public void OnSpawn()
    {
        FullReset();
        CabbageSpawnedEvent?.Invoke(this);
    }
}
