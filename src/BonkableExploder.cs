/*
 * Counts ball bonks, shows the remaining count on a text label and, once the difficulty-scaled
 * threshold is reached, plays explosion effects, flings pooled objects outward and disables its
 * GameObject. Bonk feedback always plays on an accepted hit, but counting and exploding happen
 * only while the exploder is active; SetExploderInactive and SetExploderActive toggle that and the
 * label. Enabling the object resets the count, so a disabled exploder comes back at full health.
 */
using MoreMountains.Feedbacks;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class BonkableExploder : MonoBehaviour, IBonkable
{
    [Header("Spawn Settings")]
    public PooledObjectData objectToSpawn;
    public bool ballOnly = true;
    public int quantity = 5;
    public bool spawnAtCollisionPoint = false;
    /// <summary>
    /// Angles are in degrees and each spawn picks uniformly between minAngle and maxAngle; the
    /// default 0 to 360 covers every direction.
    /// </summary>
    public float maxAngle = 360f;
    public float minAngle = 0f;
    public float minVelocity = 5f;
    public float maxVelocity = 10f;

    /// <summary>
    /// Only values above zero are pushed into spawned Bonkers, so the default -1 leaves them
    /// unchanged.
    /// </summary>
    public float overrideBonkPower = -1f;

    [SerializeReference]
    public List<SpawnedObjectModifier> spawnedObjectModifiers = new List<SpawnedObjectModifier>();

    [Header("Explosion Effects")]
    public PooledObjectData explosionVFX;
    public SFXInfo explosionSFX;
    public float explosionScreenShake = 0f;

    [Header("Bonk Feedback")]
    public PooledObjectData bonkVFX;
    public MMF_Player bonkFeel;          // optional extra feel
    public SFXInfo bonkSFX;
    public float bonkScreenShake = 0f;

    [Header("Health")]
    public DifficultyInt numberOfBonksToKill;
    public TMP_Text healthText;

    private int currentBonks = 0;
    private bool exploderActive = true;

    private void Start()
    {
        currentBonks = 0;
        UpdateHealthText();
    }

    private void OnEnable()
    {
        // Remove only disables the object, so resetting here makes a re-enabled exploder start its
        // count over.
        currentBonks = 0;
        UpdateHealthText();
    }

    public void Bonk(BonkParams bp)
    {
        // ball-only filter
        if (ballOnly && !bp.treatAsBall) return;

        // Always play "on bonk" feedback
        if (bonkVFX != null)
            bonkVFX.Spawn(bp.collisionPos, new Quaternion());

        if (bonkSFX != null)
            bonkSFX.Play(bp.collisionPos);

        if (bonkFeel != null)
            bonkFeel.PlayFeedbacks(transform.position, 1);
        
        if (bonkScreenShake > 0.01f)
            Singleton.Instance.screenShaker.ShakeScreen(bonkScreenShake);

        // Feedback above plays even when inactive; from here on the hit only counts while active.
        if (!exploderActive) return;

            // With numberOfBonksToKill at 3, the label reads 2 then 1, and the third bonk reaches
            // 3 and explodes.
            currentBonks++;
            UpdateHealthText();

        // Explode only on final bonk
        if (currentBonks >= numberOfBonksToKill.GetInt())
        {
            Explode(bp);

            // Deactivate
            Remove();
        }
    }

    private void Explode(BonkParams bp)
    {
        if (!exploderActive) return;

        if (explosionVFX != null) explosionVFX.Spawn(transform.position, new Quaternion());
        if (explosionSFX != null) explosionSFX.Play(transform.position);
        if (explosionScreenShake > 0.01f) Singleton.Instance.screenShaker.ShakeScreen(explosionScreenShake);

        Vector2 spawnPos = transform.position;
        // A zero collision point is treated as no point, falling back to this object's position.
        if (spawnAtCollisionPoint && bp.collisionPos != Vector2.zero)
            spawnPos = bp.collisionPos;

        if (objectToSpawn != null)
        {
            for (int i = 0; i < quantity; i++)
            {
                GameObject spawned = objectToSpawn.Spawn(spawnPos, Quaternion.identity);

                // If the spawned object has a Rigidbody2D, apply outward velocity
                if (spawned != null)
                {
                    Rigidbody2D rb = spawned.GetComponent<Rigidbody2D>();
                    if (rb != null)
                    {
                        // The degree angle becomes a unit direction via cosine and sine, then is
                        // scaled by a random speed; for 90 degrees and speed 5 the velocity is (0,
                        // 5).
                        float angle = Random.Range(minAngle, maxAngle) * Mathf.Deg2Rad;
                        float speed = Random.Range(minVelocity, maxVelocity);
                        Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                        rb.linearVelocity = dir * speed;
                        rb.position = spawnPos;
                    }

                    if (overrideBonkPower > 0f)
                    {
                        Bonker bonker = spawned.GetComponentInChildren<Bonker>();
                        if (bonker != null) bonker.SetBonkValue(overrideBonkPower);
                    }

                    // Modifiers run in list order on each spawned object, skipping null entries.
                    if (spawnedObjectModifiers != null)
                    {
                        foreach (var mod in spawnedObjectModifiers)
                        {
                            if (mod != null)
                            {
                                mod.ApplyModifier(spawned);
                            }
                        }
                    }
                }
            }
        }
    }

    private void UpdateHealthText()
    {
        if (healthText != null)
        {
            // Remaining hits are recomputed from GetInt on each update, e.g. 3 minus 1 bonk shows
            // 2.
            healthText.text = $"{numberOfBonksToKill.GetInt() - currentBonks}";
        }
    }

    public void Remove()
    {
        gameObject.SetActive(false);
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public void SetExploderInactive()
    {
        exploderActive = false;
        if (healthText != null && healthText.gameObject != null)
            healthText.gameObject.SetActive(false);
    }

    public void SetExploderActive()
    {
        exploderActive = true;
        if (healthText != null && healthText.gameObject != null)
            healthText.gameObject.SetActive(true);
    }
}
