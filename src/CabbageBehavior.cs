/*
 * Abstract base for Cabbage add-on components: every hook is an empty virtual that subclasses
 * override as needed, sharing the owning Cabbage reference.
 */
using System;
using UnityEngine;

public abstract class CabbageBehavior : MonoBehaviour
{
    /// <summary>
    /// Not serialized, so it is set at runtime by Init or OnFullReset.
    /// </summary>
    [NonSerialized]
    protected Cabbage cabbage;
    
    public virtual void Init(Cabbage c)
    {
        cabbage = c;
    }

    /// <summary>
    /// Passed by ref so overrides can change the bonk parameters the caller sees.
    /// </summary>
    public virtual void OnBonk(ref BonkParams bp)
    {
    }

    public virtual void OnWallCollide(Collision2D other)
    {
        
    }
    
    public virtual void OnCabbageCollide(Cabbage c, Collision2D other)
    {
        
    }
    
    public virtual void OnCabbageOverlap(Cabbage c)
    {
        
    }

    public virtual void OnFullReset()
    {
        // Falls back to the Cabbage on the same GameObject when Init never ran; overrides should
        // call base to keep this.
        if (cabbage == null)
        {
            cabbage = GetComponent<Cabbage>();
        }
    }
    public virtual void Refresh()
    {
    }

    public virtual void CabbageSpawnedAsResultOfMerge(Cabbage a, Cabbage b)
    {
    }
    

    public virtual void OnCabbageScored()
    {
        
    }

    public virtual void MakeUnBonkable()
    {
    }

    public virtual void Tick()
    {
    }

    public virtual void OnBounceStateExited()
    {
    }

    public virtual void RemoveBehavior()
    {
    }


}
