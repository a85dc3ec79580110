/*
 * Supplies the position where the run begins and plays one-off start effects there: pooled VFX,
 * SFX, Feel feedbacks, object toggles and a screen shake. GetSpawnPosition is used both by callers
 * and by PlayStartEffects, so the effects land where the character appears.
 */
using UnityEngine;
using MoreMountains.Feedbacks;

/// <summary>
/// Marks where the Emberdrift run should begin.
/// The game manager can query this for the spawn position,
/// and it can play VFX/SFX/Feel and toggle objects when the run actually starts.
/// </summary>
public class EmberdriftStartPoint : MonoBehaviour
{
    [Tooltip("Where the character actually spawns/breaks out. If null, uses this transform.")]
    public Transform spawnPoint;

    public float startScreenShake = 1f;

    [Tooltip("VFX spawned when the character breaks out of the tank at the start.")]
    public PooledObjectData startVFX;

    [Tooltip("SFX played when the character breaks out at the start.")]
    public SFXInfo startSFX;

    [Tooltip("Feel (camera shake, etc.) played when the character breaks out at the start.")]
    public MMF_Player startFeel;

    [Tooltip("Objects to activate when the run actually starts (after countdown).")]
    public GameObject[] activateOnStart;

    [Tooltip("Objects to deactivate when the run actually starts (after countdown).")]
    public GameObject[] deactivateOnStart;


    /// <summary>
    /// Falls back to this object's own position when spawnPoint is unset.
    /// </summary>
    public Vector3 GetSpawnPosition()
    {
        if (spawnPoint != null)
            return spawnPoint.position;

        return transform.position;
    }

    public void PlayStartEffects()
    {
        Vector3 pos = GetSpawnPosition();

        if (startVFX != null)
            startVFX.Spawn(pos);

        // Unlike the VFX, the sound is played with a default position rather than the spawn point.
        if (startSFX != null)
            startSFX.Play(default);

        if (startFeel != null)
            startFeel.PlayFeedbacks();

        foreach (var go in activateOnStart)
        {
            if (go != null)
                go.SetActive(true);
        }

        // Deactivation runs after activation, so an object listed in both arrays ends up inactive.
        foreach (var go in deactivateOnStart)
        {
            if (go != null)
                go.SetActive(false);
        }

        // Only values above 0.1 shake the screen. For example, 0.05 does nothing, while the
        // default of 1 shakes.
        if(startScreenShake > 0.1f)
        {
            Singleton.Instance.screenShaker.ShakeScreen(startScreenShake);
        }
    }
}
