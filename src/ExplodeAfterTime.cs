/*
 * Counts down from delay seconds after each enable, then explodes once and deactivates itself. The
 * explosion plays a sound, spawns an effect at the object's position and optionally shakes the
 * screen. It then spawns quantity objects at the same spot, each given a random launch direction
 * and speed and an optional hue tint. Re-enabling the object restarts the countdown.
 */
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Spawns multiple projectiles at a given point after a delay,
/// with configurable spread, quantity, speed, and optional hue variation.
/// Also plays SFX and spawns a pooled VFX on explosion.
/// Requires a Collider2D.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class ExplodeAfterTime : MonoBehaviour
{
    [Header("Spawn Settings")]
    [Tooltip("Pooled object prefab to launch (must have Rigidbody2D).")]
    public PooledObjectData objectToSpawn;

    [Header("Timing")]
    [Tooltip("Time in seconds before explosion triggers.")]
    public float delay = 2f;

    [Header("Launch Settings")]
    [Tooltip("Number of objects to spawn.")]
    public int quantity = 8;
    [Tooltip("Min and max launch angle in degrees.")]
    public Vector2 angleRange = new Vector2(0f, 360f);
    [Tooltip("Min and max launch speed (units/sec).")]
    public Vector2 speedRange = new Vector2(3f, 6f);
    public Vector2 screenShakeIntensity = new Vector2(0, 1f);

    [Header("Hue Variation")]
    [Tooltip("Hue range (0-1) for sprite & trail tint.")]
    public bool varyHue = true;
    public Vector2 hueRange = new Vector2(0f, 1f);
    [Tooltip("If true, each object gets its own random hue; otherwise all share one hue.")]
    public bool randomPerObject = true;

    [Header("Effects")]
    [Tooltip("Optional sound effect to play on explosion.")]
    public SFXInfo explosionSfx;
    [Tooltip("Optional pooled VFX prefab to spawn on explosion.")]
    [FormerlySerializedAs ("vfxPrefab")]
    public PooledObjectData vfxPooledObject;

    /// <summary>
    /// Seconds left before the explosion; reset to delay on every enable.
    /// </summary>
    float _timer;

    void OnEnable()
    {
        _timer = delay;
    }

    void Update()
    {
        _timer -= Time.deltaTime;
        if (_timer <= 0f)
        {
            Explode();
            // Deactivating stops Update from running, so Explode fires only once per enable, and
            // OnEnable resets the timer for the next use.
            gameObject.SetActive(false);
        }
    }

    void Explode()
    {
        // Play sound
        if (explosionSfx != null)
            explosionSfx.Play(Vector3.zero);

        // Spawn VFX
        if (vfxPooledObject != null)
            vfxPooledObject.Spawn(transform.position, Quaternion.identity);
        
        // The shake is skipped when the upper bound is near zero; with the default (0, 1), the
        // strength is random between 0 and 1.
        if(screenShakeIntensity.y > 0.001f)
            Singleton.Instance.screenShaker.ShakeScreen(UnityEngine.Random.Range(screenShakeIntensity.x, screenShakeIntensity.y));

        // Drawn once so every spawned object shares a single colour; when randomPerObject is true,
        // this value is never read.
        float sharedHue = randomPerObject ? 0f : Random.Range(hueRange.x, hueRange.y);

        for (int i = 0; i < quantity; i++)
        {
            // 1) Spawn from pool at this object's position
            GameObject go = objectToSpawn.Spawn(transform.position, Quaternion.identity);

            // 2) Pick random angle & speed
            Rigidbody2D rb = go.GetComponent<Rigidbody2D>();
            // Objects without a Rigidbody2D are still spawned and tinted, but not launched.
            if (rb != null)
            {
                // Example: an angle of 90 degrees gives direction (0, 1), so a speed of 4 yields a
                // velocity of (0, 4), straight up; the default range of 0 to 360 covers every
                // direction.
                float angle = Random.Range(angleRange.x, angleRange.y) * Mathf.Deg2Rad;
                float spd = Random.Range(speedRange.x, speedRange.y);
                rb.linearVelocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * spd;
            }

            // 3) Apply hue to sprite/trail
            if (varyHue)
            {
                float hue = randomPerObject ? Random.Range(hueRange.x, hueRange.y) : sharedHue;
                // Saturation and value are fixed at 1, so only the hue varies; a hue of 0 gives
                // pure red.
                Color c = Color.HSVToRGB(hue, 1f, 1f);

                // SpriteRenderer
                var sr = go.GetComponentInChildren<SpriteRenderer>();
                if (sr != null) sr.color = c;

                // TrailRenderer
                var tr = go.GetComponentInChildren<TrailRenderer>();
                if (tr != null)
                {
                    tr.startColor = c;
                    // Same colour with zero alpha, so the trail fades out along its length.
                    tr.endColor = new Color(c.r, c.g, c.b, 0f);
                }
            }
        }
    }
}
