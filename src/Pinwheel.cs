/*
 * Spins a pinwheel from the motion of bodies entering its trigger and throws pooled objects off
 * its rim while it spins fast enough. Update caps the spin. Above a speed threshold, it enables an
 * effect object, throws on a cooldown and plays a spin sound, and both intervals shorten as the
 * spin gets faster. Game-state events make the body dynamic on entering the bounce state and
 * stopped and kinematic on leaving it. Throw points sit around the centre of mass and advance by
 * cycleAngleStep after each throw.
 */
using UnityEngine;

public class Pinwheel : MonoBehaviour
{
    [Header("Spin Physics")]
    public Rigidbody2D rb;
    public GameObject activateOnSpin;
    public float torqueMultiplier = 1f;

    [Header("Throw Settings")]
    public PooledObjectData objectToThrow;
    public float throwRadius = 1f;
    public float minAngularVelocityToSpawn = 100f;
    public float maxAngularVelocity = 1000f;
    public float spawnCooldownMin = 0.5f;
    public float spawnCooldownMax = 0.05f;
    public float maxThrowSpeed = 20f;
    public float cycleAngleStep = 45f;

    /// <summary>
    /// Counts down to the next throw; it is reset to zero below the threshold so the first throw
    /// happens on the first fast-enough frame.
    /// </summary>
    private float cooldownTimer = 0f;
    /// <summary>
    /// Local angle in degrees of the next throw point; with a step of 45 it cycles through eight
    /// points.
    /// </summary>
    private float currentCycleAngle = 0f;

    [Header("Spin Audio")]
    public SFXInfo spinSFX;
    public float minSpinInterval = 0.1f;
    public float maxSpinInterval = 1f;
    private float sfxTimer = 0f;

    private void OnEnable()
    {
        GameStateMachine.ExitingBounceStateAction += StopSpin;
        GameStateMachine.EnteringBounceStateAction += StartSpin;
    }

    private void OnDisable()
    {
        GameStateMachine.ExitingBounceStateAction -= StopSpin;
        GameStateMachine.EnteringBounceStateAction -= StartSpin;
    }

    private void Update()
    {
        // Outside the bounce state the wheel is stopped and made kinematic every frame, which also
        // keeps it below the spawn threshold; the check is skipped while no GameSingleton instance
        // exists.
        if(GameSingleton.Instance != null && !GameStateMachine.IsInBounceState())
        {
            StopSpin();
        }

        // This is read before the clamp below, so it can exceed maxAngularVelocity; InverseLerp
        // clamps the ratio to 1 anyway.
        float currentAngularVel = Mathf.Abs(rb.angularVelocity);

        if (currentAngularVel < minAngularVelocityToSpawn)
        {
            if (activateOnSpin != null) activateOnSpin.SetActive(false);
            cooldownTimer = 0f;
            sfxTimer = 0f;
            return;
        }

        if (rb.angularVelocity > maxAngularVelocity)
        {
            rb.angularVelocity = maxAngularVelocity;
        }
        if (rb.angularVelocity < -maxAngularVelocity)
        {
            rb.angularVelocity = -maxAngularVelocity;
        }

        if (activateOnSpin != null) activateOnSpin.SetActive(true);
        cooldownTimer -= Time.deltaTime;

        if (cooldownTimer <= 0f)
        {
            SpawnAndThrow();
            // Example with thresholds 100 and 1000 and speed 550: the ratio is 0.5 and the
            // cooldown is Lerp(0.5, 0.05, 0.5) = 0.275 s. The sound interval below becomes Lerp(1,
            // 0.1, 0.5) = 0.55 s.
            cooldownTimer = Mathf.Lerp(
                spawnCooldownMin,
                spawnCooldownMax,
                Mathf.InverseLerp(minAngularVelocityToSpawn, maxAngularVelocity, currentAngularVel)
            );
        }

        sfxTimer -= Time.deltaTime;
        if (sfxTimer <= 0f && spinSFX != null)
        {
            spinSFX.Play(transform.position);

            sfxTimer = Mathf.Lerp(
                maxSpinInterval,
                minSpinInterval,
                Mathf.InverseLerp(minAngularVelocityToSpawn, maxAngularVelocity, currentAngularVel)
            );
        }
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        Rigidbody2D otherRb = col.attachedRigidbody;
        if (otherRb == null) return;

        Vector2 centerOfMass = rb.worldCenterOfMass;
        Vector2 arm = otherRb.worldCenterOfMass - centerOfMass;
        Vector2 otherVel = otherRb.linearVelocity;
        // This is the z component of arm × velocity: arm (1, 0) with velocity (0, -5) gives -5, a
        // clockwise push. The other body's mass is not used.
        float torque = (arm.x * otherVel.y - arm.y * otherVel.x) * torqueMultiplier;
        rb.AddTorque(torque);
    }

    private void SpawnAndThrow()
    {
        if (objectToThrow == null) return;

        float angleRad = currentCycleAngle * Mathf.Deg2Rad;

        Vector2 localOffset = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad)) * throwRadius;
        // TransformDirection applies the wheel's rotation, so the throw points turn with the
        // wheel.
        Vector2 spawnPos = rb.worldCenterOfMass + (Vector2)transform.TransformDirection(localOffset);

        // The offset rotated by +90° is the counter-clockwise tangent; a throwRadius of 0 gives a
        // zero tangent and so no throw velocity.
        Vector2 localTangent = new Vector2(-localOffset.y, localOffset.x).normalized;
        Vector2 worldTangent = transform.TransformDirection(localTangent);

        // Rim speed comes from the signed angular velocity in degrees per second: 360 with radius
        // 1 gives about 6.28. A clockwise spin gives a negative speed, which reverses the tangent.
        float linearSpeed = Mathf.Clamp(
            (Mathf.Deg2Rad * rb.angularVelocity) * throwRadius,
            -maxThrowSpeed,
            maxThrowSpeed
        );

        GameObject spawnedObj = objectToThrow.Spawn(spawnPos, Quaternion.identity);

        if (spawnedObj.TryGetComponent<Rigidbody2D>(out Rigidbody2D spawnedRb))
        {
            spawnedRb.linearVelocity = worldTangent * linearSpeed;
        }

        currentCycleAngle += cycleAngleStep;
        currentCycleAngle %= 360f;
    }

    private void StopSpin()
    {
        rb.angularVelocity = 0f;
        if (activateOnSpin != null) activateOnSpin.SetActive(false);
        rb.bodyType = RigidbodyType2D.Kinematic;

    }

    private void StartSpin()
    {
        rb.bodyType = RigidbodyType2D.Dynamic;
    }

    /// <summary>
    /// Lets other scripts spin the wheel; the torque has an effect only while the body is dynamic.
    /// </summary>
    public void ApplyTorque(float torque)
    {
        rb.AddTorque(torque);
    }
}
