/*
 * Spawns one or more pooled lightning strikes per trigger, each running from a start point to an
 * end point that ResolvePoint picks independently. The base strike count can be multiplied by the
 * number of inventory items carrying chosen tags, so a tag count of zero means no strikes at all.
 * An endpoint comes from the trigger point, a random spot in a rectangle, or a random active ball
 * or cabbage, with the mouse position as fallback. The description picks one of two static shared
 * templates by count and can be wrapped in rainbow tags.
 */
using System.Collections.Generic;
using UnityEngine;

public class LightningGeneralItemEffect : ItemEffect
{
    [Header("Spawn Settings")]
    [Tooltip("Base number of lightning strikes to spawn per trigger (before any tag multipliers).")]
    public int strikesToSpawn = 1;

    [Header("Strike Prefab (pooled)")]
    public PooledObjectData lightningStrikePooledObject;

    [Tooltip("Bonk power passed to LightningStrike.ActivateLightningStrike().")]
    public double bonkPower = 10;

    [Tooltip("Sets LightningStrike.strikeWidth before activation.")]
    public float strikeWidth = 0.5f;

    public enum PointSource
    {
        TriggerPoint,
        WorldPosition,
        RandomBall,
        RandomCabbage
    }

    [Header("Endpoints")]
    public PointSource startPointSource = PointSource.TriggerPoint;
    public PointSource endPointSource = PointSource.WorldPosition;

    /// <summary>
    /// Random X for START in [min,max] (used when startPointSource == WorldPosition).
    /// </summary>
    [Tooltip("Random X for START in [min,max].")]
    public Vector2 startXRange = new Vector2(-8, 8);
    /// <summary>
    /// Random Y for START in [min,max] (used when startPointSource == WorldPosition).
    /// </summary>
    [Tooltip("Random Y for START in [min,max].")]
    public Vector2 startYRange = new Vector2(4, -4);

    /// <summary>
    /// Random X for END in [min,max] (used when endPointSource == WorldPosition).
    /// </summary>
    [Tooltip("Random X for END in [min,max].")]
    public Vector2 endXRange = new Vector2(-8, 8);
    /// <summary>
    /// Random Y for END in [min,max] (used when endPointSource == WorldPosition).
    /// </summary>
    [Tooltip("Random Y for END in [min,max].")]
    public Vector2 endYRange = new Vector2(4, -4);

    /// <summary>
    /// Applied after both endpoints are resolved, so the end keeps its own Y but takes the start's
    /// X, whatever its source.
    /// </summary>
    [Header("Verticality")]
    [Tooltip("If true, forces end.x = start.x so strikes are vertical.")]
    public bool lockEndXToStartX = false;

    [Header("Quantity Multiplier by Item Tags")]
    [Tooltip("Tags to count for the quantity multiplier.")]
    public List<SpecialTag> tagsToMultiply = new List<SpecialTag>();

    [Tooltip("Include normal (non-perk) items when counting tags.")]
    public bool includeNormalItems = true;

    [Tooltip("Include perks when counting tags.")]
    public bool includePerks = true;

    /// <summary>
    /// When enabled, strikesToSpawn acts per tagged item: strikesToSpawn 2 with 3 tagged items
    /// gives 6 strikes.
    /// </summary>
    [Tooltip("If true, multiplies the number of strikes by the count of items with any of these tags in the player's inventory.")]
    public bool multiplyByItemsWithTag = false;

    /// <summary>
    /// Wraps the whole description text in &lt;rainb&gt; and &lt;/rainb&gt;.
    /// </summary>
    public bool makeDescriptionHolofoil = false;

    /// <summary>
    /// Both templates are static and shared across instances, so GetDescription writes their amount
    /// fields right before each read.
    /// </summary>
    private static SmartDescription lightningDescriptionTemplateSingular = new SmartDescription
    {
        templateLoc = new UnityEngine.Localization.LocalizedString("Effects", "lightningGeneral.singular"),
    };

    private static SmartDescription lightningDescriptionTemplatePlural = new SmartDescription
    {
        templateLoc = new UnityEngine.Localization.LocalizedString("Effects", "lightningGeneral.plural"),
    };

    public override void TriggerItemEffect(TriggerContext tc)
    {
        if (lightningStrikePooledObject == null) return;

        // May be null; ResolvePoint then falls back to the mouse position for the ball and cabbage
        // sources.
        var gsm = GameSingleton.Instance?.gameStateMachine;

        // Determine final strike count (with optional multiplier)
        int count = Mathf.Max(0, strikesToSpawn);

        if (multiplyByItemsWithTag)
        {
            // Source from ItemTags via ItemManager
            int tagCount = Singleton.Instance.itemManager.GetItemTagCount(tagsToMultiply, includeNormalItems, includePerks);
            // Both factors are clamped at zero, so the product is never negative, and a tag count
            // of zero cancels every strike.
            count *= Mathf.Max(0, tagCount);
        }
        if(count <= 0) return;

        for (int i = 0; i < count; i++)
        {
            // Points are resolved per strike, so random sources give each strike its own start and
            // end.
            Vector2 start = ResolvePoint(startPointSource, tc, gsm, startXRange, startYRange);
            Vector2 end = ResolvePoint(endPointSource, tc, gsm, endXRange, endYRange);

            if (lockEndXToStartX) end.x = start.x;

            var spawned = lightningStrikePooledObject.Spawn(start, Quaternion.identity);
            // A failed spawn or a missing LightningStrike component skips only that strike, not
            // the rest of the loop.
            if (spawned == null) continue;

            var strike = spawned.GetComponent<LightningStrike>();
            if (strike == null) continue;

            // Width is assigned before ActivateLightningStrike, the order the strikeWidth tooltip
            // describes.
            strike.strikeWidth = strikeWidth;
            strike.ActivateLightningStrike(start, end, bonkPower);
        }
    }

    /// <summary>
    /// Returns one world point for the given source; the x and y ranges are used only by
    /// WorldPosition.
    /// </summary>
    private static Vector2 ResolvePoint(PointSource src, TriggerContext tc, GameStateMachine gsm, Vector2 xRange, Vector2 yRange)
    {
        switch (src)
        {
            case PointSource.TriggerPoint:
                // With no trigger context, the current mouse world position stands in for the
                // trigger point.
                if (tc != null)
                {
                    return tc.point;
                }
                return Singleton.Instance.playerInputManager.mousePosWorldSpace;

            // Min and Max order each range, so the reversed default (4, -4) still gives a Y
            // between -4 and 4.
            case PointSource.WorldPosition:
                // Random in rectangle defined by the two ranges
                return new Vector2(
                    Random.Range(Mathf.Min(xRange.x, xRange.y), Mathf.Max(xRange.x, xRange.y)),
                    Random.Range(Mathf.Min(yRange.x, yRange.y), Mathf.Max(yRange.x, yRange.y))
                );

            case PointSource.RandomBall:
                {
                    var list = gsm != null ? gsm.activeBalls : null;
                    // An empty or missing list, or a null entry picked at random, falls back to
                    // the mouse position instead of trying another ball.
                    if (list != null && list.Count > 0)
                    {
                        var ball = list[Random.Range(0, list.Count)];
                        if (ball != null) return ball.transform.position;
                    }
                    // fallback
                    return Singleton.Instance.playerInputManager.mousePosWorldSpace;
                }

            case PointSource.RandomCabbage:
                {
                    var list = gsm != null ? gsm.activeCabbages : null;
                    if (list != null && list.Count > 0)
                    {
                        var c = list[Random.Range(0, list.Count)];
                        if (c != null) return c.transform.position;
                    }
                    return Singleton.Instance.playerInputManager.mousePosWorldSpace;
                }
        }

        // default
        return Singleton.Instance.playerInputManager.mousePosWorldSpace;
    }




    public override string GetDescription()
    {
        SmartDescription descriptionTemplateToUse = lightningDescriptionTemplateSingular;
        // Only strikesToSpawn picks singular or plural, not the tag-multiplied count, so 1 strike
        // times 4 tagged items still reads singular.
        if(strikesToSpawn > 1)
        {
            descriptionTemplateToUse = lightningDescriptionTemplatePlural;
        }



        descriptionTemplateToUse.amount = strikesToSpawn;
        // Bonk power is narrowed from double to float for the template's second value.
        descriptionTemplateToUse.amount2 = (float)bonkPower;
        string retStr = "";
        if (makeDescriptionHolofoil)
        {
            retStr += "<rainb>";
        }
        retStr += descriptionTemplateToUse.GetDescription();
        if (makeDescriptionHolofoil)
        {
            retStr += "</rainb>";
        }
        return retStr;
    }

}
