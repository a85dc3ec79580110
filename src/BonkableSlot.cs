using UnityEngine;

/// <summary>
/// Monobehavior that contains a reference to a settable IBonkable interface.
/// 
/// Expected use is a GameObject spawned during spawning an SO that needs a reference
/// to a IBonkable that cannot be set by the SO (instead the script reference is set at runtime).
/// </summary>
public class BonkableSlot : MonoBehaviour
{
    /// <summary>
    /// An interface field, so Unity does not serialize it; it must be assigned at runtime.
    /// </summary>
    public IBonkable bonkable;
}
