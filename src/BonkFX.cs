/*
 * Reacts to a bonk by spawning pooled VFX, playing SFX and running an MMF_Player feedback, all
 * from one point chosen per bonk. Remove does nothing, and GetGameObject returns this object.
 */
using MoreMountains.Feedbacks;
using UnityEngine;

/// <summary>
/// Handles spawning vfx, playing sfx, and play mmfeedbacks when bonked
/// </summary>
public class BonkFX : MonoBehaviour, IBonkable
{
    public bool ballOnly;

    [Header("FX")]
    public PooledObjectData bonkVFX;
    [Tooltip("If assigned, VFX/SFX/Feel will originate from this transform instead of this object's transform.")]
    public Transform spawnPointOverride;
    public MMF_Player bonkFeel;
    public SFXInfo bonkSFX;

    [Header("Spawn Settings")]
    [Tooltip("If true, use the collision point from BonkParams when available; otherwise use this transform (or Spawn Override).")]
    public bool useCollisionPoint = true;

    [Header("VFX Scale (Optional)")]
    [Tooltip("If true, scales the spawned VFX based on bonk power.")]
    public bool scaleVFXByBonkPower = false;
    [Tooltip("Scale per unit of bonk power. 1 + (power * scalePerPower), clamped by VFX Scale Clamp.")]
    public float scalePerPower = 0.1f;
    public Vector2 vfxScaleClamp = new Vector2(0.75f, 3f);

    public void Bonk(BonkParams bp)
    {
        // When ballOnly is set, bonks not flagged treatAsBall produce no effects at all.
        if (ballOnly && !bp.treatAsBall)
        {
            return;
        }

        // Determine spawn position
        Vector2 spawnPos = spawnPointOverride != null ? (Vector2)spawnPointOverride.position : (Vector2)transform.position;
        if (useCollisionPoint)
        {
            // A zero vector is taken to mean there is no collision point, so a real hit exactly at
            // the world origin falls back to the override or this transform.
            if (bp.collisionPos != default)
            {
                spawnPos = bp.collisionPos;
            }
        }

        if (bonkVFX != null)
        {
            GameObject fx = bonkVFX.Spawn(spawnPos, Quaternion.identity);
            if (fx != null && scaleVFXByBonkPower)
            {
                // For example, power 5 with scalePerPower 0.1 gives 1.5, while power 30 gives 4,
                // which the clamp cuts to 3; z stays at 1.
                var s = 1f + ((float)bp.bonkerPower * scalePerPower);
                s = Mathf.Clamp(s, vfxScaleClamp.x, vfxScaleClamp.y);
                fx.transform.localScale = new Vector3(s, s, 1f);
            }
        }

        // overrideSFX silences only this sound; the VFX and the feedback still play.
        if (bonkSFX != null && !bp.overrideSFX)
        {
            bonkSFX.Play(spawnPos);
        }

        if (bonkFeel != null)
        {
            bonkFeel.PlayFeedbacks();
        }
    }
    public void Remove()
    {
        return;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
