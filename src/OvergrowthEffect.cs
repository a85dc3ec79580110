/*
 * Spawns pooled overgrowth objects on the cabbage from the trigger context and sets their growth
 * and bonker power. The spawn count, growth and bonker power each start from an inspector value
 * and can be multiplied by the inventory count of their own tag. All three counts use the shared
 * includeNormalItems and includePerks flags. Each spawned object is parented to the cabbage,
 * initialised from it, and then given the final values.
 */
using System;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.Serialization;

[Serializable]
public class OvergrowthEffect : ItemEffect
{
    [Header("Overgrowth Pool")]
    [Tooltip("Pooled prefab reference for Overgrowth objects.")]
    public PooledObjectData overgrowthPooledObject;
    
    [Header("Overgrowth Spawn Count")]
    [Min(1)]
    public int numberToAdd = 1;
    /// <summary>
    /// Both flags apply to all three tag counts below.
    /// </summary>
    public bool includeNormalItems = true, includePerks = true;
    [Tooltip("Multiply spawn count by # of items with this tag in inventory.")]
    public bool multiplyCountByTag = false;
    public SpecialTag countMultiplierTag;

    [Header("Growth Power")]
    [Tooltip("Base growth power per Overgrowth (controls extension length).")]
    public float growthPower = 1f;
    [Tooltip("Multiply growth power by # of items with this tag in inventory.")]
    public bool multiplyGrowthByTag = false;
    public SpecialTag growthMultiplierTag;

    [Header("Bonker Power")]
    [Tooltip("Base bonker power per Overgrowth (controls agent strength).")]
    [SmartValueInclude]
    public float bonkerPower = 1f;
    [Tooltip("Multiply bonker power by # of items with this tag in inventory.")]
    public bool multiplyBonkerByTag = false;
    public SpecialTag bonkerMultiplierTag;

    public override void TriggerItemEffect(TriggerContext tc)
    {
        // Nothing spawns without a context, a cabbage and a pool asset.
        if (tc == null || tc.cabbage == null || overgrowthPooledObject == null) return;

        var agent = tc.cabbage;

        // base values
        int spawnCount = numberToAdd;
        float growth   = growthPower;
        float bonker   = bonkerPower;

        // apply per-spawn tag multipliers (same as PowerLine)
        if (multiplyCountByTag && countMultiplierTag != null)
        {
            int count = Singleton.Instance.itemManager.GetItemTagCount(
                itemTag: countMultiplierTag,
                includeNormalItems: includeNormalItems,
                includePerks: includePerks
            );
            // Negative counts are clamped to 0; e.g. numberToAdd 2 with 3 tagged items spawns 6
            // objects, and 0 tagged items spawns none.
            spawnCount *= Mathf.Max(0, count);
        }
        if (multiplyGrowthByTag && growthMultiplierTag != null)
        {
            int count = Singleton.Instance.itemManager.GetItemTagCount(
                itemTag: growthMultiplierTag,
                includeNormalItems: includeNormalItems,
                includePerks: includePerks
            );
            // As with the count, 0 tagged items gives zero growth per bonk.
            growth *= Mathf.Max(0, count);
        }
        if (multiplyBonkerByTag && bonkerMultiplierTag != null)
        {
            int count = Singleton.Instance.itemManager.GetItemTagCount(
                itemTag: bonkerMultiplierTag,
                includeNormalItems: includeNormalItems,
                includePerks: includePerks
            );
            bonker *= Mathf.Max(0, count);
        }

        // spawn
        for (int i = 0; i < spawnCount; i++)
        {
            var go = overgrowthPooledObject.Spawn(agent.transform.position, Quaternion.identity);
            // A null spawn is skipped and the loop moves on to the next one.
            if (go == null) continue;

            // parent to Cabbage so it moves/rotates with it
            go.transform.SetParent(agent.transform, worldPositionStays: false);

            // initialize from source Cabbage (Overgrowth.Initialize copies position/rotation + collider params)
            var og = go.GetComponentInChildren<Overgrowth>();
            // Initialize runs after parenting; growth and bonker power are assigned after it, so
            // these values replace anything it sets for those fields.
            og.Initialize(agent);

            // apply core params (like PowerLine initial values)
            og.growthDistancePerBonk = growth;
            og.bonkerPower           = bonker;
        }
    }

    public override string GetDescription()
    {
        // No description text is produced.
        return "";
    }
}
