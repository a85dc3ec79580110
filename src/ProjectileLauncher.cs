/*
 * Spawns pooled projectiles from this object's position and aims them at the game's launcher or at
 * a fixed or tracked world point. Each shot can be several bursts, and each burst fans its
 * projectiles across a spread angle. triggerType picks what starts a sequence: a repeating timer
 * coroutine, the item-triggered event when it matches a boss slot's current item, or 2D collision
 * and trigger contacts. The public Fire method can also start one. Every sequence runs
 * FireSequenceRoutine, which can first flash a windup on a sprite's material property. Non-timer
 * starts share the isOnCooldown flag, which a cooldown coroutine holds to block new sequences.
 */
using System.Collections;
using System.Collections.Generic;
using MoreMountains.Feedbacks;
using UnityEngine;

public class ProjectileLauncher : MonoBehaviour
{
    /// <summary>
    /// Chooses what GetBaseDirection aims at; LauncherPosition falls back to transform.right when
    /// the launcher can't be found.
    /// </summary>
    public enum TargetType
    {
        WorldPosition,
        LauncherPosition
    }

    /// <summary>
    /// OnEnable reads this to start the timer or subscribe to Item.ItemTriggeredEvent, and the
    /// event and collision handlers re-check it on every call, so input meant for another mode is
    /// ignored.
    /// </summary>
    public enum TriggerType
    {
        Timer,
        OnBossItemTriggered,
        OnThisCollided
    }

    [Header("Targeting")]
    public TargetType targetType = TargetType.LauncherPosition;
    /// <summary>
    /// The timer waits this long and then runs the whole sequence (windup and every burst) before
    /// waiting again, so the real period is this plus the sequence length.
    /// </summary>
    [Min(0.01f)]
    public float timeBetweenProjectiles = 1f;

    /// <summary>
    /// The default ~0 sets every bit, so every layer passes IsInLayerMask.
    /// </summary>
    [Tooltip("Only collisions/triggers with objects on these layers will fire.")]
    public LayerMask collisionLayerMask = ~0;

    /// <summary>
    /// When null, FireSequenceRoutine exits at once, with no windup or FX.
    /// </summary>
    [Header("Projectile")]
    public PooledObjectData projectileToSpawn;
    /// <summary>
    /// Used only for WorldPosition targeting when dynamicWorldTarget is unset; as a Vector2 it
    /// converts with z 0 before the launcher position is subtracted.
    /// </summary>
    public Vector2 worldTargetPosition;
    public Transform dynamicWorldTarget;

    [Header("Burst Settings")]
    [Min(1)]
    [Tooltip("How many projectiles to spawn each time we fire.")]
    public int projectilesPerBurst = 1;

    /// <summary>
    /// Bursts within one sequence share a single windup, which plays only before the first.
    /// </summary>
    [Min(1)]
    [Tooltip("How many bursts to fire each time we are triggered.")]
    public int numberOfBursts = 1;

    /// <summary>
    /// Waited only between bursts, never after the last; zero fires every burst in the same frame.
    /// </summary>
    [Min(0f)]
    [Tooltip("Delay between bursts within a single firing sequence.")]
    public float timeBetweenBursts = 0.1f;

    [Header("Trigger")]
    public TriggerType triggerType = TriggerType.Timer;

    /// <summary>
    /// An out-of-range index makes GetBossItemAtIndex return null, so no item event can match.
    /// </summary>
    [Min(0)]
    [Tooltip("Index into Singleton.Instance.itemManager.bossSlots to listen for.")]
    public int bossItemIndex;

    [Tooltip("If true, only collisions with a Ball component will trigger.")]
    public bool ballOnly;

    /// <summary>
    /// Zero or less turns the cooldown off; timer-driven sequences never use it.
    /// </summary>
    [Header("Cooldown")]
    [Min(0f)]
    [Tooltip("If > 0, non-timer triggers will be ignored during this cooldown after a shot is fired.")]
    public float cooldownDuration;

    /// <summary>
    /// Projectiles are spaced evenly from minus half to plus half of this around the aim: 3
    /// projectiles at 30 leave at -15, 0 and +15 degrees. With one projectile the step is 0, so it
    /// leaves at the aim angle minus half the spread.
    /// </summary>
    [Tooltip("Total spread angle (in degrees) around the main direction.")]
    public float spreadAngle;

    /// <summary>
    /// Zero leaves the spawned body's velocity as the pool set it.
    /// </summary>
    [Header("Projectile Motion")]
    [Min(0f)]
    public float projectileSpeed = 10f;

    /// <summary>
    /// SerializeReference lets the list hold different modifier subclasses; each is initialized in
    /// Awake and applied to every spawned projectile.
    /// </summary>
    [Header("Spawned Object Modifiers")]
    [SerializeReference]
    public List<SpawnedObjectModifier> spawnedObjectModifiers = new List<SpawnedObjectModifier>();

    [Header("FX")]
    public MMF_Player shotFeel;
    public SFXInfo shotSFX;
    public PooledObjectData shotVFX;

    [Header("Windup")]
    public bool showWindup;
    public SpriteRenderer windupSpriteRenderer;

    [Min(0f)]
    public float windupDuration = 0.5f;

    [Tooltip("Shader material property name to toggle (float).")]
    public string materialPropertyName = "_WindupFlash";

    /// <summary>
    /// The flash frequency is lerped from this to windupEndFreq over windupDuration; while it is
    /// zero or less the property stays at windupOffValue.
    /// </summary>
    [Tooltip("Flashes start at this frequency (times per second).")]
    public float windupStartFreq = 2f;

    [Tooltip("Flashes end at this frequency (times per second).")]
    public float windupEndFreq = 12f;

    [Tooltip("Value to apply when 'on' during the flash.")]
    public float windupOnValue = 1f;

    [Tooltip("Value to apply when 'off' / idle.")]
    public float windupOffValue = 0f;

    /// <summary>
    /// Plays only on an off-to-on flip, tracked through windupWasOn.
    /// </summary>
    [Tooltip("Optional SFX to play each time the windup property flips to the 'on' value.")]
    public SFXInfo windupOnSFX;

    /// <summary>
    /// Handle kept so StopTimer can end the loop; null when no timer runs.
    /// </summary>
    private Coroutine timerRoutine;
    private MaterialPropertyBlock windupMPB;
    private bool windupWasOn;

    /// <summary>
    /// Set for cooldownDuration seconds by CooldownRoutine and cleared in OnDisable.
    /// </summary>
    private bool isOnCooldown;

    private bool IsTimerTrigger => triggerType == TriggerType.Timer;
    private bool IsBossItemTrigger => triggerType == TriggerType.OnBossItemTriggered;
    private bool IsCollisionTrigger => triggerType == TriggerType.OnThisCollided;
    private bool UsesWorldTarget => targetType == TargetType.WorldPosition;

    private bool ShowCooldown => !IsTimerTrigger;

    /// <summary>
    /// Modifiers are initialized with null arguments, and the windup property is forced to its off
    /// value so the sprite starts unflashed.
    /// </summary>
    private void Awake()
    {
        if (spawnedObjectModifiers != null)
        {
            foreach (var modifier in spawnedObjectModifiers)
            {
                modifier?.InitializeModifier(null, null);
            }
        }

        ResetWindupProperty();
    }

    private void OnEnable()
    {
        if (triggerType == TriggerType.Timer)
        {
            StartTimer();
        }

        if (triggerType == TriggerType.OnBossItemTriggered)
        {
            Item.ItemTriggeredEvent += OnItemTriggered;
        }
    }

    /// <summary>
    /// Clearing the cooldown lets a re-enabled launcher fire at once.
    /// </summary>
    private void OnDisable()
    {
        StopTimer();

        if (triggerType == TriggerType.OnBossItemTriggered)
        {
            Item.ItemTriggeredEvent -= OnItemTriggered;
        }

        ResetWindupProperty();
        isOnCooldown = false;
    }

    /// <summary>
    /// Stopping first keeps a second StartTimer call from running two loops.
    /// </summary>
    private void StartTimer()
    {
        StopTimer();

        if (timeBetweenProjectiles <= 0f)
        {
            timeBetweenProjectiles = 0.01f;
        }

        timerRoutine = StartCoroutine(TimerRoutine());
    }

    private void StopTimer()
    {
        if (timerRoutine != null)
        {
            StopCoroutine(timerRoutine);
            timerRoutine = null;
        }
    }

    /// <summary>
    /// Yielding the nested sequence makes the loop wait for the windup and every burst before
    /// starting the next wait.
    /// </summary>
    private IEnumerator TimerRoutine()
    {
        while (true)
        {
            yield return new WaitForSeconds(Mathf.Max(0.01f, timeBetweenProjectiles));
            yield return FireSequenceRoutine();
        }
    }

    private void OnItemTriggered(Item item)
    {
        if (!IsBossItemTrigger)
        {
            return;
        }

        // The slot's item is read fresh on each event, so swapping items in the slot changes which
        // item fires this launcher.
        Item bossItem = GetBossItemAtIndex(bossItemIndex);

        if (bossItem == null)
        {
            return;
        }

        if (item == bossItem && isActiveAndEnabled)
        {
            if (!CanFireFromExternalTrigger())
            {
                return;
            }

            // The cooldown is started before the sequence; CooldownRoutine sets the flag
            // synchronously, so a second trigger in the same frame is already blocked.
            BeginCooldownIfNeeded();
            StartCoroutine(FireSequenceRoutine());
        }
    }

    /// <summary>
    /// Each link from the singleton to the slot is checked, and any missing one returns null.
    /// </summary>
    private Item GetBossItemAtIndex(int index)
    {
        if (Singleton.Instance == null || Singleton.Instance.itemManager == null)
        {
            return null;
        }

        var mgr = Singleton.Instance.itemManager;

        if (mgr.bossSlots == null)
        {
            return null;
        }

        if (index < 0 || index >= mgr.bossSlots.Count)
        {
            return null;
        }

        var slot = mgr.bossSlots[index];

        if (slot == null)
        {
            return null;
        }

        return slot.currentItem;
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        HandleCollisionOrTrigger(collision.gameObject);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        HandleCollisionOrTrigger(other.gameObject);
    }

    /// <summary>
    /// Filters in order: trigger mode, enabled state, layer, the optional Ball component, then
    /// cooldown.
    /// </summary>
    private void HandleCollisionOrTrigger(GameObject other)
    {
        if (!IsCollisionTrigger)
        {
            return;
        }

        if (!isActiveAndEnabled)
        {
            return;
        }

        if (!IsInLayerMask(other.layer, collisionLayerMask))
        {
            return;
        }

        if (ballOnly && other.GetComponent<Ball>() == null)
        {
            return;
        }

        if (!CanFireFromExternalTrigger())
        {
            return;
        }

        BeginCooldownIfNeeded();
        StartCoroutine(FireSequenceRoutine());
    }

    /// <summary>
    /// Layer 8 checks bit 1 &lt;&lt; 8 = 256 of the mask.
    /// </summary>
    private bool IsInLayerMask(int layer, LayerMask mask)
    {
        return (mask.value & (1 << layer)) != 0;
    }

    /// <summary>
    /// Same gate and cooldown as the other external triggers; in Timer mode it fires without any
    /// cooldown.
    /// </summary>
    public void Fire()
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        if (!CanFireFromExternalTrigger())
        {
            return;
        }

        BeginCooldownIfNeeded();
        StartCoroutine(FireSequenceRoutine());
    }

    private IEnumerator FireSequenceRoutine()
    {
        if (projectileToSpawn == null)
        {
            yield break;
        }

        if (showWindup)
        {
            yield return WindupRoutine();
        }

        for (int burst = 0; burst < numberOfBursts; burst++)
        {
            FireSingleBurst();

            if (burst < numberOfBursts - 1 && timeBetweenBursts > 0f)
            {
                yield return new WaitForSeconds(timeBetweenBursts);
            }
        }
    }

    /// <summary>
    /// Spawns one fan of projectiles at the current aim and plays the shot FX once for the whole
    /// burst.
    /// </summary>
    private void FireSingleBurst()
    {
        if (projectileToSpawn == null)
        {
            return;
        }

        Vector2 baseDir = GetBaseDirection();

        // A target sitting on the launcher gives a near-zero vector with no usable angle, so the
        // launcher's facing is used instead.
        if (baseDir.sqrMagnitude < 0.0001f)
        {
            baseDir = transform.right;
        }

        // Direction (0, 1) gives 90 degrees; the spread is laid out around this angle.
        float baseAngleDeg = Mathf.Atan2(baseDir.y, baseDir.x) * Mathf.Rad2Deg;

        int count = Mathf.Max(1, projectilesPerBurst);
        float totalSpread = spreadAngle;
        // 4 projectiles over 60 degrees gives a step of 20, starting 30 degrees below the aim.
        float step = count > 1 ? totalSpread / (count - 1) : 0f;
        float startAngle = baseAngleDeg - totalSpread * 0.5f;

        PlayShotFX();

        for (int i = 0; i < count; i++)
        {
            float angleDeg = startAngle + step * i;
            float angleRad = angleDeg * Mathf.Deg2Rad;

            // The rotation uses the same angle as the velocity, so each projectile faces the way
            // it travels.
            Vector2 dir = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad)).normalized;

            Quaternion rotation = Quaternion.AngleAxis(angleDeg, Vector3.forward);

            GameObject projectile = projectileToSpawn.Spawn(transform.position, rotation);
            // A null spawn is skipped, and the rest of the fan still fires.
            if (projectile == null)
            {
                continue;
            }

            Rigidbody2D rb = projectile.GetComponent<Rigidbody2D>();
            if (rb != null && projectileSpeed > 0f)
            {
                rb.linearVelocity = dir * projectileSpeed;
            }

            // Modifiers run after the velocity is set, so they can change it.
            if (spawnedObjectModifiers != null)
            {
                foreach (var modifier in spawnedObjectModifiers)
                {
                    modifier?.ApplyModifier(projectile);
                }
            }
        }
    }

    /// <summary>
    /// The vector is not normalized; its length is the distance to the target.
    /// </summary>
    private Vector2 GetBaseDirection()
    {
        Vector3 origin = transform.position;

        if (targetType == TargetType.LauncherPosition)
        {
            if (GameSingleton.Instance != null &&
                GameSingleton.Instance.gameStateMachine != null &&
                GameSingleton.Instance.gameStateMachine.launcher != null)
            {
                Vector3 targetPos = GameSingleton.Instance.gameStateMachine.launcher.transform.position;
                return (targetPos - origin);
            }
        }
        else
        {
            Vector3 targetPos;

            if (dynamicWorldTarget != null)
            {
                targetPos = dynamicWorldTarget.position;
            }
            else
            {
                targetPos = worldTargetPosition;
            }

            return (targetPos - origin);
        }

        // Reached only when LauncherPosition is chosen but the launcher can't be found.
        return transform.right;
    }

    private void PlayShotFX()
    {
        if (shotFeel != null)
        {
            shotFeel.PlayFeedbacks(transform.position);
        }

        if (shotSFX != null)
        {
            shotSFX.Play(default);
        }

        if (shotVFX != null)
        {
            shotVFX.Spawn(transform.position, Quaternion.identity);
        }
    }

    /// <summary>
    /// Timer mode and a non-positive cooldown always pass; otherwise firing is allowed only while
    /// no cooldown runs.
    /// </summary>
    private bool CanFireFromExternalTrigger()
    {
        if (IsTimerTrigger)
        {
            return true;
        }

        if (cooldownDuration <= 0f)
        {
            return true;
        }

        return !isOnCooldown;
    }

    /// <summary>
    /// Does nothing when a cooldown is already running, so repeated triggers don't extend it.
    /// </summary>
    private void BeginCooldownIfNeeded()
    {
        if (IsTimerTrigger)
        {
            return;
        }

        if (cooldownDuration <= 0f)
        {
            return;
        }

        if (isOnCooldown)
        {
            return;
        }

        StartCoroutine(CooldownRoutine());
    }

    private IEnumerator CooldownRoutine()
    {
        isOnCooldown = true;
        yield return new WaitForSeconds(cooldownDuration);
        isOnCooldown = false;
    }

    /// <summary>
    /// Flashes the material property between the on and off values over windupDuration, with the
    /// flashes speeding up from start to end frequency, then resets it to off.
    /// </summary>
    private IEnumerator WindupRoutine()
    {
        if (windupDuration <= 0f)
        {
            ResetWindupProperty();
            yield break;
        }

        // With no renderer or property name, the windup still takes its full time but nothing
        // flashes.
        if (windupSpriteRenderer == null || string.IsNullOrEmpty(materialPropertyName))
        {
            yield return new WaitForSeconds(windupDuration);
            yield break;
        }

        float elapsed = 0f;

        if (windupMPB == null)
        {
            windupMPB = new MaterialPropertyBlock();
        }

        windupWasOn = false;

        while (elapsed < windupDuration)
        {
            // Time is added before sampling, so the first frame already shows a value past zero.
            elapsed += Time.deltaTime;

            float t = Mathf.Clamp01(elapsed / windupDuration);

            float freq = Mathf.Lerp(windupStartFreq, windupEndFreq, t);
            float value = windupOffValue;

            if (freq > 0f)
            {
                // A positive sine means on: at 2 Hz and 0.1 s, sin(0.4π) > 0, so the value is
                // windupOnValue.
                float sine = Mathf.Sin(2f * Mathf.PI * freq * elapsed);
                value = sine >= 0f ? windupOnValue : windupOffValue;
            }

            SetWindupProperty(value);
            yield return null;
        }

        ResetWindupProperty();
    }

    /// <summary>
    /// Reads the renderer's block first so other per-renderer overrides are kept, then writes only
    /// this float.
    /// </summary>
    private void SetWindupProperty(float value)
    {
        if (windupSpriteRenderer == null || string.IsNullOrEmpty(materialPropertyName))
        {
            return;
        }

        if (windupMPB == null)
        {
            windupMPB = new MaterialPropertyBlock();
        }

        windupSpriteRenderer.GetPropertyBlock(windupMPB);
        int id = Shader.PropertyToID(materialPropertyName);
        windupMPB.SetFloat(id, value);
        windupSpriteRenderer.SetPropertyBlock(windupMPB);

        // Any value that matches windupOnValue counts as on, even when the off value is used, so
        // setting both to the same number makes every write count as on.
        bool isOn = Mathf.Approximately(value, windupOnValue);
        if (isOn && !windupWasOn && windupOnSFX != null)
        {
            windupOnSFX.Play(default);
        }
        windupWasOn = isOn;
    }

    /// <summary>
    /// Clearing windupWasOn first means the next on-flash of a later windup plays its SFX again.
    /// </summary>
    private void ResetWindupProperty()
    {
        if (windupSpriteRenderer == null || string.IsNullOrEmpty(materialPropertyName))
        {
            return;
        }

        windupWasOn = false;
        SetWindupProperty(windupOffValue);
    }
}
