/*
 * Places this object at a random point in a ring around centerPoint, or around the world origin if
 * none is set. It then loops forever: wait, fire a pooled projectile straight at the center, wait,
 * glide to a new random ring point, and wait again. Each difficulty value is read fresh every
 * cycle. Every wait after the first one, and the glide itself, advances only on frames where the
 * pause manager is not paused.
 */
using System;
using UnityEngine;
using System.Collections;

[RequireComponent(typeof(Rigidbody2D))]
public class BlackMantisAttacker : MonoBehaviour
{
    [Header("Spawn Settings")]
    [SerializeField] public Transform centerPoint;
    [SerializeField] public float minRadius = 1f;
    [SerializeField] public float maxRadius = 3f;
    [SerializeField] public float firstDelay = 0.4f;

    [Header("Projectile Settings")]
    [Tooltip("PooledObjectData for the projectile prefab.")]
    [SerializeField] public PooledObjectData projectileData;
    [Tooltip("Speed at which the projectile is fired per difficulty.")]
    [SerializeField] public DifficultyFloat projectileSpeeds;

    [Header("Attack Timing")]
    [Tooltip("Delay before firing projectile at start of each attack per difficulty.")]
    [SerializeField] public DifficultyFloat fireDelays;
    [Tooltip("Delay after firing before starting movement per difficulty.")]
    [SerializeField] public DifficultyFloat postFireDelays;
    [Tooltip("Time (in seconds) to move to next attack position per difficulty.")]
    [SerializeField] public DifficultyFloat moveDurations;
    [Tooltip("Delay (in seconds) after finishing movement before the next fire per difficulty.")]
    [SerializeField] public DifficultyFloat delaysBetweenAttacks;
    private void Start()
    {
        // set Initial position
        transform.position = GetRandomPosition();

        // start the attack routine
        StartCoroutine(AttackRoutine());
    }

    private IEnumerator AttackRoutine()
    {
        // This first wait uses WaitForSeconds, so, unlike the later waits, it does not check
        // pauseManager.isPaused.
        yield return new WaitForSeconds(firstDelay);
        while (true)
        {
            // Holds the cycle at its start while paused, checking once per frame.
            while (Singleton.Instance.pauseManager.isPaused)
            {
                yield return null;
            }

            //STEP 1: Fire toward the center point
            float delayFire = fireDelays.GetFloat();
            float timer = 0f;
            // The timer only grows on unpaused frames, so a pause lengthens the real-time wait
            // instead of skipping it.
            while (timer < delayFire)
            {
                if (!Singleton.Instance.pauseManager.isPaused)
                {
                    timer += Time.deltaTime;
                }
                yield return null;
            }

            //actually fire
            GameObject projectile = GameSingleton.Instance.objectPoolManager.Spawn(projectileData, (Vector2)transform.position, transform.rotation);
            // If the pool returns null, this shot is skipped but the cycle still goes on to the
            // delay and the move.
            if (projectile != null)
            {
                Rigidbody2D rb = projectile.GetComponent<Rigidbody2D>();
                if (rb != null)
                {
                    // If the object sits exactly on the center, Unity's normalized gives a zero
                    // vector, so the projectile spawns with no velocity.
                    Vector2 direction = ((centerPoint ? (Vector2)centerPoint.position : Vector2.zero) - (Vector2)transform.position).normalized;
                    rb.linearVelocity = direction * projectileSpeeds.GetFloat();
                }
            }

            //STEP 2: Post Fire Delay
            float delayPost = postFireDelays.GetFloat();
            timer = 0f;
            while (timer < delayPost)
            {
                if (!Singleton.Instance.pauseManager.isPaused)
                {
                    timer += Time.deltaTime;
                }
                yield return null;
            }
            
            //STEP 3: Move to New Position (within min and max radius from the center), 
            //        within the move duration, and don't attack during the move
            Vector2 startPos = transform.position;
            Vector2 targetPos = GetRandomPosition();
            // If duration is zero or negative, the loop below never runs and the snap after it
            // moves the object at once.
            float duration = moveDurations.GetFloat();
            float elapsed = 0f;
            while (elapsed < duration)
            {
                if (!Singleton.Instance.pauseManager.isPaused)
                {
                    elapsed += Time.deltaTime;
                    // For example, with duration 2 and elapsed 0.5, t is 0.25, so the object is a
                    // quarter of the way there; the clamp stops the last frame from overshooting
                    // past targetPos.
                    float t = Mathf.Clamp01(elapsed / duration);
                    transform.position = Vector2.Lerp(startPos, targetPos, t);
                }
                yield return null;
            }
            // Snapping makes sure the object ends exactly on targetPos, even when the loop was
            // skipped.
            transform.position = targetPos; //locked into target position.

            //STEP 4: Delay before next attack
            float delayBetween = delaysBetweenAttacks.GetFloat();
            timer = 0f;
            while (timer < delayBetween)
            {
                if (!Singleton.Instance.pauseManager.isPaused)
                {
                    timer += Time.deltaTime;
                }
                yield return null;
            }
        }
    }

    private Vector2 GetRandomPosition()
    {
        // The angle is in degrees and is converted to radians for Cos and Sin; for example, angle
        // 90, radius 2 and center (1,0) give (1,2).
        float angle = UnityEngine.Random.Range(0f, 360f);
        Vector2 direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
        // The float Range can return either bound, so the distance from the center lies between
        // minRadius and maxRadius.
        float radius = UnityEngine.Random.Range(minRadius, maxRadius);
        Vector2 center = centerPoint ? (Vector2)centerPoint.position : Vector2.zero;
        return center + (direction * radius);
    }
}
