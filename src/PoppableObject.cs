/*
 * A bonkable object with health that loses hit points on each accepted bonk and pops at zero. Bonk
 * filters the hit, plays the hit effects, works out the damage and updates the HP label. When
 * health reaches 0 it calls Pop. Pop plays the pop effects, spawns the configured drops with
 * optional random launch velocities, then calls Remove to return the object to a pool or
 * deactivate it. OnEnable refills health, so a reused pooled instance starts full.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class PoppableObject : MonoBehaviour, IBonkable
{
    /// <summary>
    /// One drop entry; Pop spawns count copies of objectToSpawn, each with its own random offset
    /// and rotation.
    /// </summary>
    [System.Serializable]
    public class SpawnOnPop
    {
        public PooledObjectData objectToSpawn;
        /// <summary>
        /// A count of 0 makes Pop skip the entry.
        /// </summary>
        [Min(0)] public int count = 1;

        [Tooltip("Random XY offset for each spawn, centered around this object.")]
        public Vector2 randomOffsetRange = new Vector2(0.15f, 0.15f);

        [Tooltip("Give spawned object a random Z rotation?")]
        public bool randomizeRotation = true;
    }

    [Header("Health")]
    [Min(1)] public int maxHealth = 3;

    [Tooltip("If true, only bonks from Balls (bp.treatAsBall == true) will count.")]
    public bool onlyBonkableByBalls = true;

    [Tooltip("HP removed per bonk (ignored if UseBonkerPower is enabled).")]
    [Min(1)] public int damagePerBonk = 1;

    /// <summary>
    /// Remove deactivates or pools this object, not necessarily this component's own GameObject.
    /// </summary>
    public GameObject parentObject;

    [ReadOnlyInInspector]
    public int currentHealth = 0;

    [Tooltip("If true, damage = ceil(abs(bonkerPower) * BonkerPowerMultiplier).")]
    public bool useBonkerPower = false;
    /// <summary>
    /// Negative values are treated as 0, which still yields the minimum of 1 damage.
    /// </summary>
    public float bonkerPowerMultiplier = 1f;

    [Header("Optional Pool Return")]
    [Tooltip("If this object comes from a pool, set its data to return to pool on Remove/Pop.")]
    public PooledObjectData pooledObjectReference;

    [Header("UI")]
    public TMP_Text hpText;

    [Header("Bonk FX")]
    public PooledObjectData bonkVFX;
    public SFXInfo bonkSFX;
    [Tooltip("More Mountains Feel player to trigger on bonk.")]
    public MoreMountains.Feedbacks.MMF_Player bonkFeel;

    [Header("Pop FX")]
    public PooledObjectData popVFX;
    public SFXInfo popSFX;
    [Tooltip("More Mountains Feel player to trigger on pop.")]
    public MoreMountains.Feedbacks.MMF_Player popFeel;
    public float screenShakeIntensity = 0f;

    [Header("What to spawn when HP reaches 0")]
    public List<SpawnOnPop> spawnsOnPop = new List<SpawnOnPop>();

    [Header("Spawn Launch (Rigidbody2D only)")]
    [Tooltip("If true, spawned objects with a Rigidbody2D will receive a random launch velocity.")]
    public bool applyLaunchVelocity = true;

    [Tooltip("Speed range used when applying launch velocity to spawned objects.")]
    public Vector2 launchSpeedRange = new Vector2(2f, 6f);

    [Tooltip("Angle range (degrees). 0° points to the +X (right).")]
    public Vector2 launchAngleRange = new Vector2(0f, 360f);
    /// <summary>
    /// In Local space, the object's Z rotation is added to the sampled angle.
    /// </summary>
    public AngleSpace launchAngleSpace = AngleSpace.World;

    private void OnEnable()
    {
        // Health is clamped to at least 1 here as well, in case maxHealth was set below 1 at
        // runtime.
        currentHealth = Mathf.Max(1, maxHealth);
        UpdateHPText();
    }

    private void OnValidate()
    {
        maxHealth = Mathf.Max(1, maxHealth);

        // Keep HP text neat while editing (including prefabs in editor)
        if (!Application.isPlaying && hpText != null)
        {
            int display = Mathf.Max(1, maxHealth);
            hpText.text = Helpers.FormatWithSuffix(display);
        }
        // Together with the next line, keeps 0 <= x <= y. For example, (-1, -3) becomes (0, 0).
        launchSpeedRange.x = Mathf.Max(0f, launchSpeedRange.x);
        launchSpeedRange.y = Mathf.Max(launchSpeedRange.x, launchSpeedRange.y);

        if (launchAngleRange.x > launchAngleRange.y)
        {
            float tmp = launchAngleRange.x;
            launchAngleRange.x = launchAngleRange.y;
            launchAngleRange.y = tmp;
        }
    }

    public void Bonk(BonkParams bp)
    {
        // Accepted when either treatAsBall is set or a ball reference is present.
        if (onlyBonkableByBalls && !bp.treatAsBall && bp.ball == null)
            return;

        if (bonkSFX != null) bonkSFX.Play(bp.collisionPos);
        if (bonkVFX != null) bonkVFX.Spawn(bp.collisionPos, Quaternion.identity);
        if (bonkFeel != null) bonkFeel.PlayFeedbacks(bp.collisionPos);

        int damage = damagePerBonk;
        if (useBonkerPower)
        {
            // Example: bonkerPower -2.3 with multiplier 1.5 gives 3.45, rounded up to 4 damage.
            float scaled = Mathf.Ceil(Mathf.Abs((float)bp.bonkerPower) * Mathf.Max(0f, bonkerPowerMultiplier));
            // Always at least 1 damage when using this mode
            damage = Mathf.Max(1, (int)scaled);
        }

        // Clamped so health never goes below 0 and the label never shows a negative number.
        currentHealth = Mathf.Max(0, currentHealth - damage);
        UpdateHPText();

        if (currentHealth <= 0)
            Pop(bp.collisionPos);
    }

    public void Remove()
    {
        // Only GameSingleton's pool is used here. Otherwise parentObject is deactivated, so it
        // must be assigned on that path.
        if (pooledObjectReference != null && GameSingleton.Instance != null)
            GameSingleton.Instance.objectPoolManager.ReturnToPool(pooledObjectReference, parentObject);
        else
            parentObject.SetActive(false);
    }

    public GameObject GetGameObject()
    {
        return this.gameObject;
    }

    private void UpdateHPText()
    {
        if (hpText != null)
        {
            hpText.text = Helpers.FormatWithSuffix(currentHealth);
        }
    }

    private void Pop(Vector2 fxPosition)
    {
        // FX on the popping object
        if (popSFX != null) popSFX.Play(fxPosition);
        // The sound plays at the hit point, while the visual and feel effects use the object's
        // center.
        if (popVFX != null) popVFX.Spawn(this.transform.position, Quaternion.identity);
        if (popFeel != null) popFeel.PlayFeedbacks(this.transform.position);
        if (screenShakeIntensity > 0.01f && Singleton.Instance != null)
            Singleton.Instance.screenShaker.ShakeScreen(screenShakeIntensity);

        // Spawn logic (configurable)
        if (spawnsOnPop != null && spawnsOnPop.Count > 0)
        {
            foreach (var entry in spawnsOnPop)
            {
                if (entry.objectToSpawn == null || entry.count <= 0)
                    continue;

                for (int i = 0; i < entry.count; i++)
                {
                    Vector3 pos = transform.position;

                    // Random XY offset
                    pos.x += Random.Range(-entry.randomOffsetRange.x, entry.randomOffsetRange.x);
                    pos.y += Random.Range(-entry.randomOffsetRange.y, entry.randomOffsetRange.y);

                    // Random Z rotation if desired
                    Quaternion rot = entry.randomizeRotation
                        ? Quaternion.Euler(0f, 0f, Random.Range(0f, 360f))
                        : Quaternion.identity;
                    GameObject spawned = entry.objectToSpawn.Spawn(pos, rot);

                    if (spawned == null) continue;

                    // An upper speed of 0 turns launching off even when applyLaunchVelocity is
                    // true.
                    if (applyLaunchVelocity && launchSpeedRange.y > 0f)
                    {
                        // Checks the spawned root first, then its children.
                        Rigidbody2D rb2d = spawned.GetComponent<Rigidbody2D>();
                        if (rb2d == null)
                            rb2d = spawned.GetComponentInChildren<Rigidbody2D>();

                        if (rb2d != null)
                        {
                            float speed = Random.Range(launchSpeedRange.x, launchSpeedRange.y);
                            // Example: an angle of 30° in Local space on an object rotated 90°
                            // launches at 120°.
                            float angle = Random.Range(launchAngleRange.x, launchAngleRange.y);
                            if (launchAngleSpace == AngleSpace.Local)
                                angle += this.transform.eulerAngles.z;

                            float rad = angle * Mathf.Deg2Rad;
                            // A unit vector, so 0° gives (1, 0) and the speed alone sets the
                            // velocity's size.
                            Vector2 dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));

                            // Replaces any velocity the pooled object already had.
                            rb2d.linearVelocity = dir * speed;
                        }
                    }
                }
            }
        }
        // Runs last, after every drop has used this object's position and rotation.
        Remove();
    }

    public enum AngleSpace
    {
        World,
        Local
    }
}

/// <summary>
/// A marker attribute with no data, applied to currentHealth above.
/// </summary>
public class ReadOnlyInInspectorAttribute : PropertyAttribute { }
