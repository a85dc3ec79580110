/*
 * Reacts to bonks by activating a target object and playing optional feedbacks and a sound. When
 * temporary, a countdown in Update deactivates the object again. Remove returns the object to the
 * pool.
 */
using MoreMountains.Feedbacks;
using UnityEngine;

public class ActivateGameobjectOnBonk : MonoBehaviour, IBonkable
{
    public bool ballOnly = true;
    public PooledObjectData pooledObjectReference;
    public GameObject objectToActivate;
    public MMF_Player bonkPlayer;
    public SFXInfo bonkSFX;

    public bool temporary;
    public float temporaryDuration = 0.5f;
    /// <summary>
    /// Reset on every bonk, so repeated bonks extend visibility. It ticks down with scaled time.
    /// </summary>
    private float durationCountdown;
    
    public void Bonk(BonkParams bp)
    {
        // With ballOnly set, bonks not treated as ball bonks leave the object untouched.
        if (ballOnly && !bp.treatAsBall)
        {
            return;
        }
        
        objectToActivate.SetActive(true);
        if (bonkPlayer != null) bonkPlayer.PlayFeedbacks();
        bonkSFX.Play(transform.position);

        if (temporary) durationCountdown = temporaryDuration;
    }

    private void Update()
    {
        if (temporary && durationCountdown > 0f)
        {
            durationCountdown -= Time.deltaTime;
            if (durationCountdown <= 0f)
            {
                objectToActivate.SetActive(false);
            }
        }
    }

    public void Remove()
    {
        // Guard if manager is gone
        if (GameSingleton.Instance != null && pooledObjectReference != null)
        {
            GameSingleton.Instance.objectPoolManager.ReturnToPool(pooledObjectReference, this.gameObject);
        }
    }

    // Expose root object
    public GameObject GetGameObject() => this.gameObject;
}
