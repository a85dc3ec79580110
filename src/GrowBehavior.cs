/*
 * Scales the cabbage from its size level. Bonks raise the level (or lower it when reverseGrowth is
 * set), capped at maxSizeLevel, and reaching the cap wraps the level to 1 and raises the color
 * level. UpdateSizeLevel turns sizeLevel into a uniform x/y scale through the selected curve, and
 * Start, Init, bonks, full resets and merges all end there.
 */
using UnityEngine;

public class GrowBehavior : CabbageBehavior
{
    public bool reverseGrowth;

    public enum GrowthMode { Linear, Logarithmic, Root, None }

    [Header("Levels & Hue")]
    public int maxSizeLevel = 70; // From design (frequency side)

    [Header("Scale Controls")] 
    public float startingScale = 0.75f;
    public float scalePerLevel = .22f;
    public GrowthMode growthMode = GrowthMode.Root;

    // Log params if you want nicer control:
    public float logBase = 1.2f;       // base of the logarithm
    public float logMultiplier = 1f;   // extra multiplier on top of log curve
    [Tooltip("Typical range: 0.5-1.0. Lower = gentler growth.")]
    public float rootExponent = 0.52f;  // sub-linear power curve

    void Start()
    {
        Refresh();
    }

    public override void Init(Cabbage c)
    {
        base.Init(c);
        
        c.sizeLevel = c.startingSizeLevel;

        Refresh();
    }

    public override void Refresh()
    {
        UpdateSizeLevel() ;
    }
    
    public override void OnBonk(ref BonkParams bp)
    {
        if (cabbage.unbonkable) return;
        // BonkParams is a reference type, so negating here changes the shared params and any later
        // reader sees the negated power.
        if (reverseGrowth) bp.bonkerPower *= -1;
        //Add the size level from bonk
        cabbage.sizeLevel = Mathf.Min(cabbage.sizeLevel + (float)bp.bonkerPower, maxSizeLevel);
        if (cabbage.sizeLevel < 0) cabbage.sizeLevel = 0;
        
        //Once we reach the max size, we wrap around
        if (cabbage.sizeLevel >= maxSizeLevel)
        {
            cabbage.sizeLevel = 1;
            cabbage.IncrementColorLevel();
            
            var merge = cabbage.GetComponentInChildren<MergeBehavior>();
            if (merge != null)
            {
                merge.Refresh();
            }
        }

        UpdateSizeLevel();
    }

    public void UpdateSizeLevel()
    {
        float newScale;

        switch (growthMode)
        {
            case GrowthMode.Linear:
                // Level 4 gives 0.75 + 4 × 0.22 = 1.63.
                newScale = startingScale + (cabbage.sizeLevel) * scalePerLevel;
                break;

            case GrowthMode.Logarithmic:
                // Level 0 gives a log of 1, which is 0, so the scale is startingScale.
                newScale = startingScale + scalePerLevel * logMultiplier * Mathf.Log(cabbage.sizeLevel + 1, logBase);
                break;

            case GrowthMode.Root:
                // Level 4 with exponent 0.52 gives 4^0.52 ≈ 2.056, so the scale is 0.75 + 0.22 ×
                // 2.056 ≈ 1.20.
                newScale = startingScale + scalePerLevel * Mathf.Pow(cabbage.sizeLevel, rootExponent);
                break;
            
            case GrowthMode.None:
                // Keeps the current x scale, so the size level no longer changes the size.
                newScale = transform.localScale.x;
                break;

            default:
                newScale = startingScale; // fallback
                break;
        }

        // z scale is fixed at 1.
        cabbage.transform.localScale = new Vector3(newScale, newScale, 1f);
    }

    public override void OnFullReset()
    {
        base.OnFullReset();
        cabbage.sizeLevel = cabbage.startingSizeLevel;
        Refresh();
    }

    public override void CabbageSpawnedAsResultOfMerge(Cabbage a, Cabbage b)
    {
        var sizeA = a != null ? a.sizeLevel : cabbage.sizeLevel;
        var sizeB = b != null ? b.sizeLevel : cabbage.sizeLevel;
        // The larger parent level plus one, capped; parents of 5 and 8 give 9. A null parent is
        // replaced by this cabbage's own level.
        var newSize = Mathf.Min(Mathf.Max(sizeA, sizeB) + 1, maxSizeLevel);
        cabbage.sizeLevel = newSize;
        Refresh();
    }
}
