using UnityEngine;

/// <summary>
/// Base for avatar add-ons. Bonk handling does nothing until a subclass overrides it.
/// </summary>
public class ChatterAvatarBehavior : MonoBehaviour
{
    /// <summary>
    /// The avatar this behavior is attached to (assigned at runtime).
    /// </summary>
    [Tooltip("The avatar this behavior is attached to (assigned at runtime).")]
    public ChatterAvatar owningAvatar;

    /// <summary>
    /// If true, this behavior requests the avatar's bonk collider be enabled.
    /// </summary>
    [Tooltip("If true, this behavior requests the avatar's bonk collider be enabled.")]
    public bool enableChatterCollider = false;

    /// <summary>
    /// If true, this behavior will be reparented under
    /// avatar.attachedBehaviorParent.
    /// </summary>
    [Tooltip("If true, this behavior will be reparented under avatar.attachedBehaviorParent.")]
    public bool parentToAvatar = true;

    /// <summary>
    /// Called by the avatar when it adopts this behavior.
    /// Also responsible for moving this GameObject under the avatar if desired.
    /// </summary>
    public virtual void AssignAvatar(ChatterAvatar newAvatar)
    {
        owningAvatar = newAvatar;

        // With no avatar or parentToAvatar off, the transform stays where it is.
        if (owningAvatar != null && parentToAvatar)
        {
            Transform parentCandidate = owningAvatar.GetAttachedBehaviorParent();
            // worldPositionStays is false, so the prefab's local position, rotation and scale are
            // kept relative to the new parent.
            transform.SetParent(parentCandidate, false);
        }
    }

    /// <summary>
    /// Called by the avatar when it receives a bonk.
    /// Concrete behaviors override this to implement specific effects.
    /// </summary>
    public virtual void OnChatterBonked(BonkParams bp)
    {
        // Base class does nothing.
    }

    /// <summary>
    /// If this behavior is disabled at the component level, make sure we
    /// tell the owning avatar so that capability flags and bonk control
    /// can be recalculated.
    /// </summary>
    protected virtual void OnDisable()
    {
        // Disabling detaches for good: re-enabling does not re-register, so AssignAvatar must run
        // again. Overrides need to call base or the avatar is never told.
        if (owningAvatar != null)
        {
            owningAvatar.RemoveBehavior(this);
            owningAvatar = null;
        }
    }
}
