/*
 * Counts down hits from dynamic cabbages: OnSpawn loads the hit budget from a difficulty value,
 * and each collision with a Cabbage whose isDynamic is set decrements it, plays the bonk effects,
 * and at zero deactivates the object with the kill effects.
 */
using UnityEngine;
using TMPro;
using MoreMountains.Feedbacks;

public class KilledByDynamicCabbages : MonoBehaviour, ISpawnBehavior
{
    public DifficultyInt numberHitsToKill;
    /// <summary>
    /// Set only by OnSpawn, so a hit before OnSpawn goes from 0 to -1 and kills at once.
    /// </summary>
    int numberHitsCountdown;
    public SFXInfo killSFX;
    public PooledObjectData killVFX;
    public TMP_Text countdownText;
    public SFXInfo bonkSFX;
    public PooledObjectData bonkVFX;
    public MMF_Player bonkFeel;

    public void OnCollisionEnter2D(Collision2D other)
    {
        var myCabbage = other.gameObject.GetComponent<Cabbage>();
        if (myCabbage == null) return;
        if (!myCabbage.isDynamic) return;
        numberHitsCountdown--;
        if (countdownText != null)
            countdownText.text = $"{numberHitsCountdown}";
        bonkSFX.Play(transform.position);
        // Spawned at the first contact point, not at this object's position.
        if(bonkVFX != null) bonkVFX.Spawn(other.contacts[0].point);
        if(bonkFeel != null) bonkFeel.PlayFeedbacks();

        // Using <= 0 means a budget of 0 or less still kills on the first hit.
        if (numberHitsCountdown <= 0)
        {
            killSFX.Play(transform.position);
            if(killVFX != null) killVFX.Spawn(transform.position);
            gameObject.SetActive(false);    
        }
    }

    public void OnSpawn()
    {
        numberHitsCountdown = numberHitsToKill.GetInt();
        if (countdownText != null)
            countdownText.text = $"{numberHitsCountdown}";
    }
}
