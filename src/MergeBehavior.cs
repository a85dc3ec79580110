using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// Merges with other overlapping merge-capable cabbages into one cabbage of a higher color level.
/// On a wall hit it pops and hands its points to a lower-scoring active cabbage.
/// </summary>
public class MergeBehavior : CabbageBehavior
{   
    void Start()
    {
        Refresh();   
    }

    public override void Refresh()
    {
        cabbage.UpdateColorLevel();
    }

    public override void OnWallCollide(Collision2D other)
    {
        // Pops only when another active cabbage could take its points. Dynamic and unpoppable
        // cabbages never pop here.
        if (GameSingleton.Instance.gameStateMachine.GetNumberActiveCabbages() > 1 && !cabbage.isDynamic && !cabbage.unPoppable)
        {
            PopAndTransferPointsToLowestCabbage(other.GetContact(0).point);
        }
    }

    //other cabbage == the cabbage we are now colliding with (recieving) a bonk from (this cabbage is the one giving a bonk)
    public override void OnCabbageCollide(Cabbage c, Collision2D other)
    {
        if (cabbage.isDynamic && c != null && c.enabled) //Fix for potential null pointers that way
        {
            BonkParams bp = new BonkParams();
            bp.bonkedCabbage = c;
            bp.bonkerPower = Singleton.Instance.playerStats.dynamicCabbageBonkPower;
            bp.collisionPos = other.GetContact(0).point;
            c.Bonk(bp);   
        } 
    }

    public override void OnCabbageOverlap(Cabbage c)
    {
        // Both cabbages of an overlapping pair have this behavior, so Merge is normally reached
        // from each side.
        var mergeBehavior = c.GetComponent<MergeBehavior>();
        if (mergeBehavior == null)
        {
            return;
        }
        
        Merge(c);
    }

    
    public override void OnFullReset()
    {
        base.OnFullReset();
        cabbage.colorLevel = 0;
        Refresh();
    }

    public float bonkMultPerColor = 1.5f;

    //Pop this cabbage and give its points to the active cabbage with the fewest points below its own
    public void PopAndTransferPointsToLowestCabbage(Vector2 popPos)
    {
        // Candidates need strictly fewer points than this cabbage. If this cabbage holds the
        // lowest score, or ties for it, none qualifies and the else branch pops with true.
        // Example: at 10 points with others at 3, 7 and 12, the 3-point cabbage receives them and
        // ends at 13.
        Cabbage mergingWith = (GameSingleton.Instance.gameStateMachine.activeCabbages.Where(c => c.points < cabbage.points && c != cabbage)).OrderBy(c => c.points).FirstOrDefault();
        if (mergingWith != null)
        {
            mergingWith.points += cabbage.points;
            mergingWith.bonkMultiplier = Math.Max(cabbage.bonkMultiplier, mergingWith.bonkMultiplier);
            mergingWith.colorLevel = Mathf.Max(cabbage.colorLevel, mergingWith.colorLevel);

            foreach (var behavior in mergingWith.behaviors)
            {
                behavior.Refresh();
            }

            mergingWith.UpdatePointsAndMultText();

            
            // Zeroed before Pop so the popped cabbage no longer holds the points it just handed
            // over.
            cabbage.points = 0;
            cabbage.Pop(popPos, false);
            
        }
        else
        {
            cabbage.Pop(popPos, true);
        }
    }

    public void Merge(Cabbage otherCabbage)
    {
        if (cabbage.isHarvesting || otherCabbage.isHarvesting)
        {
            return;
        }

        // isMerging is set on both cabbages below, so the second overlap call for the same pair
        // returns here instead of merging twice.
        if (cabbage.isMerging || otherCabbage.isMerging)
        {
            return;
        }
        if (!cabbage.col.enabled || !otherCabbage.col.enabled)
        {
            return;
        }
        if (cabbage.isDynamic || otherCabbage.isDynamic)
        {
            return;
        }
        if (cabbage.unPoppable || otherCabbage.unPoppable)
        {
            return;
        }

        if (!GameStateMachine.IsInBounceState())
        {
            return;
        }

        cabbage.isMerging = true;
        otherCabbage.isMerging = true;

        // Calculate midpoint position for the new cabbage
        Vector2 midpoint = 0.5f * (transform.position + otherCabbage.transform.position); //The average of both positions being very clever
        
        //We'll do a coin flip on whether the cabbage is spawned under the first cabbage or second cabbage
        float flip = UnityEngine.Random.value;
        Transform parentTransform = transform.parent;
        if (flip < 0.5f)
        {
            parentTransform = otherCabbage.transform.parent;
        }

        // Determine the new color level (for example, one higher than the current one, capped at maximum)
        int newColorLevel = Mathf.Min(Mathf.Max(cabbage.colorLevel, otherCabbage.colorLevel) + 1, cabbage.maxColorLevel);

        // Spawn a new cabbage from an object pool
        
        PooledObjectData poolData = cabbage.pooledObjectReference;
        // forceThisTypeOnMerge on the other cabbage overrides which prefab the merged cabbage
        // spawns from.
        if (otherCabbage.forceThisTypeOnMerge)
        {
            poolData = otherCabbage.pooledObjectReference;
        }
        Cabbage newCabbage = poolData.Spawn(midpoint, Quaternion.identity).GetComponent<Cabbage>();
        newCabbage.transform.SetParent(parentTransform);
        // newColorLevel is one above the higher input, capped: levels 2 and 3 give 4, and two
        // cabbages already at maxColorLevel stay there.
        newCabbage.SetColorLevel(newColorLevel);
        
        newCabbage.points = otherCabbage.points + cabbage.points;
        // Only this cabbage's unbonkable flag is checked; when set, the merged cabbage starts with
        // zero points.
        if (cabbage.unbonkable)
        {
            newCabbage.points = 0;
        }
        // Example: multipliers 2 and 3 with bonkMultPerColor 1.5 give (2 + 3) * 1.5 = 7.5.
        newCabbage.bonkMultiplier = (otherCabbage.bonkMultiplier + cabbage.bonkMultiplier) * bonkMultPerColor;
        
        // Merge hooks run before Refresh, so any state they set is in place when each behavior
        // refreshes.
        foreach (var behavior in newCabbage.behaviors)
        {
            behavior.CabbageSpawnedAsResultOfMerge(cabbage, otherCabbage);
        }
        
        foreach (var behavior in newCabbage.behaviors)
        {
            behavior.Refresh();
        }
         
        newCabbage.bonkFeel.PlayFeedbacks(transform.position, 2f);    //Make the cabbage feel much bigger/meatier than it typically would feel for a bonk        
        newCabbage.popSFX.Play(midpoint);
        newCabbage.popFeel.PlayFeedbacks();
        newCabbage.pointsTextFeel.PlayFeedbacks();
        newCabbage.UpdatePointsAndMultText();

        GameSingleton.Instance.gameStateMachine.AddActiveCabbage(newCabbage);
        
        var vfx = newCabbage.popVFX.Spawn(midpoint, Quaternion.identity);


        //Scale the vfx by this cabbage's vfx scale, capped
        float sizeFactor = cabbage.GetVFXScale();
        // Caps the effect size at 4 however large the source cabbage is.
        sizeFactor = Mathf.Min(sizeFactor, 4);
        vfx.transform.localScale = new Vector3(sizeFactor, sizeFactor, 1);
        
        Singleton.Instance.screenShaker.ShakeScreen();
        
        GameSingleton.Instance.gameStateMachine.RemoveActiveCabbage(cabbage);
        GameSingleton.Instance.gameStateMachine.RemoveActiveCabbage(otherCabbage);
        // This cabbage's variant takes precedence over the other's. Both old cabbages are then
        // stripped of variants.
        if (cabbage.currentVariantType != Cabbage.CabbageVariantType.None)
        {
            newCabbage.SetVariant(cabbage.currentVariantType);
        } else if (otherCabbage.currentVariantType != Cabbage.CabbageVariantType.None)
        {
            newCabbage.SetVariant(otherCabbage.currentVariantType);
        }
        cabbage.SetNoVariant();
        otherCabbage.SetNoVariant();
        
        Cabbage.CabbageMergedParams mergeParams = new Cabbage.CabbageMergedParams();
        mergeParams.pos = midpoint;
        mergeParams.newCabbage = newCabbage;
        mergeParams.scale = sizeFactor;
        mergeParams.oldCabbageA = cabbage;
        mergeParams.oldCabbageB = otherCabbage;
        // The pre-destroy event fires while both old cabbages are still active. CabbageMergedEvent
        // fires after both are deactivated.
        Cabbage.CabbageMergedEventPreDestroy?.Invoke(mergeParams);
        
        // Remove both old cabbages from the scene.
        gameObject.SetActive(false);
        otherCabbage.gameObject.SetActive(false);
        
        Cabbage.CabbageMergedEvent?.Invoke(mergeParams);
    }



    /// <summary>
    /// Leaving the bounce state always reverts a dynamic cabbage.
    /// </summary>
    public override void OnBounceStateExited()
    {
        base.OnBounceStateExited();
        if (cabbage.isDynamic)
        {
            cabbage.MakeUnDynamic();
        }
    }
}
