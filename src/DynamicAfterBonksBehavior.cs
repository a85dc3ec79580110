/*
 * Counts bonks while the cabbage is kinematic. When the count reaches a threshold, the cabbage
 * becomes a dynamic rigidbody, gets a push, and optionally gets custom gravity plus drop FX. Tick
 * then watches the falling cabbage, and once its rigidbody drops to floorY or below, it is
 * respawned in a clear random spot in the configured box. Each respawn multiplies the threshold
 * (clamped), raises the bonk multiplier and color level, and raises both the instance and static
 * events. bonkProgress and currentHitsToDrop are shared by OnBonk, MakeDynamic, the respawn path
 * and the countdown text, and Init or OnFullReset sets them to their base values.
 */
using System;
using FMODUnity;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using TMPro;

[DisallowMultipleComponent]
public class DynamicAfterBonksBehavior : CabbageBehavior 
{

    [Header("Drop Trigger")]
    public double baseHitsToDrop = 3;                 // starting “hits needed”
    [Tooltip("After each respawn, multiply the hits required to drop again.")]
    public double hitsToDropMultPerRespawn = 1.25;    // e.g., 3 → 3.75 → 4.69 → ...
    [Tooltip("Clamp the required hits so it doesn't grow unbounded.")]
    public double maxHitsToDrop = 9999;
    [Tooltip("If true, each bonk contributes its (non-negative) bonk power to the drop counter. If false, each bonk = +1.")]
    public bool useBonkPowerForHits = false;

    public float forceApplyOnDynamic = 3f;
    /// <summary>
    /// Magnitude range for the random-direction push used when no usable bonk normal exists.
    /// </summary>
    public Vector2 randomForceOnDynamicRange = new Vector2(0, 4);

    [Header("Gravity While Falling")]
    public bool useCustomGravity = false;
    /// <summary>
    /// Passed to SetGravity only when useCustomGravity is true.
    /// </summary>
    public float gravityWhileFalling = 2.5f;

    [Header("Bottom Detection")]
    [Tooltip("If true, colliding with bottom triggers a respawn.")]
    public bool respawnOnBottom = true;
    [Tooltip("If no tag match, treat any contact with y <= this as bottom.")]
    const float floorY = -5f;

    [Header("Respawn Placement (world space)")]
    public Vector2 respawnXRange = new Vector2(-3f, 3f);
    /// <summary>
    /// Each respawn attempt draws x and y uniformly from these ranges.
    /// </summary>
    public Vector2 respawnYRange = new Vector2(2f, 3.75f); // spawn near TOP on purpose
    [Min(1)]
    public int maxRespawnAttempts = 16;

    [Header("State Reset On Respawn")]
    public bool resetVelocityOnRespawn = true;
    public bool resetToKinematicOnRespawn = true;
    public bool resetGravityOnRespawn = true;
    public bool resetSizeToStarting;
    public bool resetPoints;

    [Header("Progression On Respawn")]
    [Tooltip("After each respawn, multiply the cabbage's bonk multiplier by this value.")]
    public double bonkMultAddPerRespawn = 1d;
    
    [Header("Optional FX")]
    public SFXInfo dropSfx;
    public PooledObjectData dropVfx;
    public PooledObjectData respawnVfx;
    public SFXInfo respawnSFX;

    // runtime
    double bonkProgress = 0;                 // counts toward currentHitsToDrop
    double currentHitsToDrop;                // mutable threshold that scales after each respawn
    /// <summary>
    /// Lower bound for the threshold and slack in the drop test, so progress summed from fractional
    /// powers, such as ten bonks of 0.1 landing at 0.9999999, still meets a threshold of 1.
    /// </summary>
    const double EPS = 0.0001;

    /// <summary>
    /// Receives the same params object as the instance event after each respawn, for listeners that
    /// hold no reference to this behavior.
    /// </summary>
    public static event Action<RespawnAndProgressParams> GlobalRespawnAndProgressEvent;
    public event Action<RespawnAndProgressParams> RespawnAndProgressEvent;
    public class RespawnAndProgressParams
    {
        public Cabbage cabbage;
        public double newBonkMultiplier;
        public double newHitsToDrop;
        public Vector2 fallThroughWorldPos;
    }
    
    public override void Init(Cabbage c)
    {
        base.Init(c);
        // Counters are set before the text is drawn so the countdown shows the full base
        // threshold.
        ResetCountersToBase();
        UpdateCountdownText();
        
    }

    public override void OnFullReset()
    {
        base.OnFullReset();
        ResetCountersToBase();
        // Gravity reset is gated by the respawn flag here too.
        if (resetGravityOnRespawn)
        {
            cabbage.ResetGravity();
        }
        
        UpdateCountdownText();
    }

    void ResetCountersToBase()
    {
        bonkProgress = 0;
        currentHitsToDrop = ClampHits(baseHitsToDrop);
    }

    /// <summary>
    /// Examples: 0 becomes EPS; 12000 with a max of 9999 becomes 9999; a max of 0 pins every result
    /// to EPS.
    /// </summary>
    double ClampHits(double v)
    {
        v = Math.Max(v, EPS);
        return Math.Min(v, Math.Max(maxHitsToDrop, EPS));
    }

    public override void OnBonk(ref BonkParams bp)
    {
        // Bonks on a falling cabbage do not count, so progress only builds while it is kinematic.
        if (cabbage.isDynamic) return;

        // progress toward drop
        if (useBonkPowerForHits)
        {
            var inc = Math.Max(0, bp.bonkerPower);
            bonkProgress += inc;
        }
        else
        {
            bonkProgress += 1;
        }

        UpdateCountdownText();

        // With a threshold of 3.75 and +1 per bonk, the fourth bonk (progress 4) triggers the
        // drop.
        if (bonkProgress + EPS >= currentHitsToDrop)
        {
            MakeDynamic(bp);
        }
    }

    /// <summary>
    /// bp is null when called from ForceDynamicNow, which selects the random push and spawns FX at
    /// the transform's position.
    /// </summary>
    void MakeDynamic(BonkParams bp = null)
    {
        // reset progress
        bonkProgress = 0;

        cabbage.MakeDynamic();

        // fall immediately & bounce
        if (bp != null && bp.normal.magnitude > 0.01f)
        {
            cabbage.rb.AddForce(bp.normal);
        }
        else
        {
            var forceMagnitude = UnityEngine.Random.Range(randomForceOnDynamicRange.x, randomForceOnDynamicRange.y);
            var angleDeg = UnityEngine.Random.Range(0f, 360f);
            var randomUnit = Helpers.AngleDegToVector2(angleDeg);
            var applyForce = randomUnit * forceMagnitude;
            cabbage.rb.AddForce(applyForce);
        }

        if (useCustomGravity)
        {
            cabbage.SetGravity(gravityWhileFalling);
        }
        
        dropSfx?.Play(cabbage.transform.position);
        
        var fxSpawnPos = bp != null ? bp.collisionPos : (Vector2)transform.position;
        
        if (dropVfx != null)
        {
            dropVfx.Spawn(
                fxSpawnPos, 
                default(Quaternion)
            );
        }
    }

    /// <summary>
    /// Only dynamic cabbages with respawnOnBottom enabled are checked each tick.
    /// </summary>
    public override void Tick()
    {
        if (!respawnOnBottom) return;
        if (!cabbage.isDynamic) return;

        // Respawn once we're below a certain world Y.
        if (cabbage.rb.position.y > floorY) return;

        RespawnAndIncreaseMult();
    }

    void RespawnAndIncreaseMult()
    {
        // Captured before the move so listeners learn where the cabbage fell.
        var fallThroughWorldPos = (Vector2)cabbage.transform.position;
        
        // Respawn FIRST (so next requirement belongs to the respawned entity)
        RespawnAtNewSpot();

        // Update mutable threshold after respawn and multiply so the next requirement increases
        currentHitsToDrop = ClampHits(currentHitsToDrop * hitsToDropMultPerRespawn);

        // fresh counter
        bonkProgress = 0;
        
        cabbage.bonkMultiplier += bonkMultAddPerRespawn;
        // Color level stops at maxColorLevel. MergeBehavior's Refresh is used when present, and
        // UpdateColorLevel is used otherwise.
        cabbage.colorLevel = Mathf.Min(cabbage.colorLevel + 1, cabbage.maxColorLevel);
        var merge = cabbage.GetComponentInChildren<MergeBehavior>();
        if (merge != null)
        {
            merge.Refresh();
        }
        else
        {
            cabbage.UpdateColorLevel();
        }

        UpdateCountdownText();

        
        var param = new RespawnAndProgressParams()
        {
            cabbage = cabbage,
            newBonkMultiplier = cabbage.bonkMultiplier,
            newHitsToDrop = currentHitsToDrop,
            fallThroughWorldPos = fallThroughWorldPos
        };
        // Raised last, after the text update, so listeners see the respawned position and the new
        // multiplier and threshold.
        RespawnAndProgressEvent?.Invoke(param);
        GlobalRespawnAndProgressEvent?.Invoke(param);
    }
    
    public override void OnBounceStateExited()
    {
        if (resetGravityOnRespawn)
        {
            cabbage.ResetGravity();
        }
    }

    /// <summary>
    /// Physics state, size and points are reset before a spot is picked, so the cabbage lands
    /// kinematic and at its reset size.
    /// </summary>
    void RespawnAtNewSpot()
    {
        // Stop physics
        if (resetVelocityOnRespawn && cabbage.rb != null)
        {
            cabbage.rb.linearVelocity  = Vector2.zero;
            cabbage.rb.angularVelocity = 0f;
        }

        // Back to a kinematic “upper band” state
        if (resetToKinematicOnRespawn)
            cabbage.MakeUnDynamic();

        if (resetGravityOnRespawn)
            cabbage.ResetGravity();
        
        if (resetSizeToStarting)
        {
            cabbage.sizeLevel = cabbage.startingSizeLevel;
            var grow = cabbage.GetComponentInChildren<GrowBehavior>();
            if (grow != null)
            {
                // Refresh rescales the transform to match the restored size level.
                grow.Refresh();
            }
        }

        if (resetPoints)
        {
            cabbage.points = 0;
        }
        
        // Pick a random position in the configured world-space box
        var pos = cabbage.transform.position;
        // Tries up to maxRespawnAttempts random spots and keeps the current z.
        for (int i = 0; i < maxRespawnAttempts; i++)
        {
            float x = UnityEngine.Random.Range(respawnXRange.x, respawnXRange.y);
            float y = UnityEngine.Random.Range(respawnYRange.x, respawnYRange.y);

            var candidate = new Vector3(x, y, pos.z);

            if (cabbage.IsWorldPosClear(candidate))
            {
                pos = candidate;
                break;
            }
        }

        cabbage.transform.position = pos;

        if (respawnVfx != null)
        {
            var vfx = respawnVfx.Spawn((Vector2)pos, Quaternion.identity);
            // Scales the respawn effect to match the cabbage's current scale.
            vfx.transform.localScale = cabbage.transform.localScale;
        }

        respawnSFX.Play(cabbage.transform.position);
    }

    /// <summary>
    /// Shows the remaining hits unless the cabbage is set to show points; a threshold of 3.75 with
    /// progress 2 shows 1.75 after suffix formatting.
    /// </summary>
    void UpdateCountdownText()
    {
        if (cabbage == null || cabbage.pointsText == null) return;
        if (cabbage.showCurrentPoints) return;

        var remaining = Math.Max(0, currentHitsToDrop - bonkProgress);
        cabbage.pointsText.text = Helpers.FormatWithSuffix(remaining);
    }

    // Convenience: if you want a manual trigger (e.g., via button)
    public void ForceDynamicNow()
    {
        MakeDynamic();
    }
}
