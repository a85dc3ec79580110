/*
 * Plays spawn effects through OnSpawn, its ISpawnBehavior member, and on Kill plays death effects,
 * optionally shakes the screen and hands the object back to a pool manager. The pool manager is
 * picked from three singletons in a fixed order: the Emberdrift arena's, then Singleton's, then
 * GameSingleton's. The first one found that has a manager takes the object.
 * EmberdriftObjectRespawner reads pooledObjectReference and respawnOnCheckpoint from this
 * component to decide which objects to restore after a checkpoint respawn.
 */
using MoreMountains.Feedbacks;
using UnityEngine;

public class EmberdriftSpawnable : MonoBehaviour, ISpawnBehavior
{
    [Header("Pooling")]
    [Tooltip("Which pooled object entry this instance belongs to.")]
    public PooledObjectData pooledObjectReference;

    [Header("Checkpoint Respawn")]
    [Tooltip("If true, this object will be respawned when the player is sent back to a checkpoint.")]
    public bool respawnOnCheckpoint = false;

    [Header("Spawn FX")]
    public PooledObjectData spawnVFX;
    public SFXInfo spawnSFX;
    [Tooltip("Optional feel feedbacks to play on spawn.")]
    public MMF_Player spawnFeel;

    [Header("Death FX")]
    public PooledObjectData deathVFX;
    public SFXInfo deathSFX;
    [Tooltip("How hard to shake the screen when this dies.")]
    public float deathScreenShakeIntensity = 1f;

    public void OnSpawn()
    {
        // Spawn FX
        if (spawnSFX != null)
        {
            spawnSFX.Play(transform.position);
        }

        if (spawnVFX != null)
        {
            spawnVFX.Spawn(transform.position);
        }

        // Optional feel
        if (spawnFeel != null)
        {
            spawnFeel.PlayFeedbacks();
        }
    }

    /// <summary>
    /// Called by EmberdriftKillable and EmberdriftLauncher on a killing hit. The effects play at
    /// the current position before the object is pooled or deactivated.
    /// </summary>
    public void Kill()
    {
        // Death FX
        if (deathSFX != null)
        {
            deathSFX.Play(transform.position);
        }

        if (deathVFX != null)
        {
            deathVFX.Spawn(transform.position);
        }

        // Optional screen shake
        if (deathScreenShakeIntensity > 0f &&
            Singleton.Instance != null &&
            Singleton.Instance.screenShaker != null)
        {
            Singleton.Instance.screenShaker.ShakeScreen(deathScreenShakeIntensity);
        }

        // Return to pool (use Emberdrift-local pool manager if available, otherwise fall back)
        if (pooledObjectReference != null)
        {
            // Prefer Emberdrift's arena-specific ObjectPoolManager
            if (EmberdriftSingleton.Instance != null && EmberdriftSingleton.Instance.objectPoolManager != null)
            {
                // Whichever manager takes the object, the final SetActive(false) below still runs,
                // so the object always ends up inactive.
                EmberdriftSingleton.Instance.objectPoolManager.ReturnToPool(pooledObjectReference, gameObject);
            }
            // Fallback to global pool manager (main game / backgrounds)
            else if (Singleton.Instance != null && Singleton.Instance.objectPoolManager != null)
            {
                Singleton.Instance.objectPoolManager.ReturnToPool(pooledObjectReference, gameObject);
            }
            // Final fallback if someone used this spawnable elsewhere with its own pool manager
            else if (GameSingleton.Instance != null && GameSingleton.Instance.objectPoolManager != null)
            {
                GameSingleton.Instance.objectPoolManager.ReturnToPool(pooledObjectReference, gameObject);
            }
            else
            {
                // Last resort: just deactivate
                gameObject.SetActive(false);
                // Returning here only skips a repeat of the deactivation just done.
                return;
            }
        }

        // Always end up deactivated
        gameObject.SetActive(false);
    }
}
