/*
 * Moves a target up and down in local Y. Each beat restarts a one-beat animation, and Update plays
 * it out. BPMObject delivers OnBeat and dance-mode changes. OnBeat reads the live beat period and
 * zeroes phaseTime. Update advances that phase, shifts it by the half-beat, random and staggered
 * offsets, and samples bounceCurve for the height above the base position captured on enable.
 * Disabling always restores that base; stopping dance mode or leaving a required zone restores it
 * only when resetOnDanceStop is set.
 */
using UnityEngine;

/// <summary>
/// Bounces a transform up and down in local Y space, synced to the music beat via MusicManager.
/// Attach this to any GameObject that has a MusicManager reference (e.g., stages, props).
/// </summary>
public class BounceToBeat : BPMObject
{
    [Header("Bounce Settings")]
    [Tooltip("Transform to bounce. If null, uses this transform.")]
    public Transform target;

    [Tooltip("Maximum height offset in local Y.")]
    public float amplitude = 0.25f;

    [Tooltip("Curve over one beat (time 0..1, value 0..1).")]
    public AnimationCurve bounceCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Tooltip("If true, reset to base position when dance mode stops.")]
    public bool resetOnDanceStop = true;

    [Header("Spawn Settings")]
    [Tooltip("Optional: Pooled object to spawn when bounce restarts from zero.")]
    public PooledObjectData spawnOnBounce;
    [Tooltip("Where to spawn the object. If null, spawns at the target's position.")]
    public Transform spawnPoint;
    [Tooltip("If true, spawned object will be parented to this transform.")]
    public bool parentSpawnedObject = false;

    private Vector3 baseLocalPosition;
    private bool basePositionInitialized;
    private float phaseTime;
    private bool isAnimatingBeat;
    private float _currentBeatPeriod = 0.5f;

    protected override void OnEnable()
    {
        if (target == null) target = transform;

        // The base must be captured before base.OnEnable, which may call OnDanceModeChanged(false)
        // and so StopBouncing, which writes baseLocalPosition back to the target.
        baseLocalPosition = target.localPosition;
        basePositionInitialized = true;
        isAnimatingBeat = false;
        phaseTime = 0f;

        base.OnEnable();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Unlike StopBouncing, this restores the base position even when resetOnDanceStop is
        // false.
        if (target != null && basePositionInitialized)
        {
            target.localPosition = baseLocalPosition;
        }
        isAnimatingBeat = false;
    }

    private void Update()
    {
        if (!Application.isPlaying) return;
        if (target == null) return;

        // BPMObject only blocks beats outside a zone, so leaving a zone mid-bounce would freeze
        // the target at its current height without this poll.
        if (requireDanceZone && !isInDanceZone)
        {
            if (isAnimatingBeat)
            {
                StopBouncing();
            }
            return;
        }

        if (!isAnimatingBeat) return;

        phaseTime += Time.deltaTime;

        // A zero period would divide by zero below, so it falls back to half a second.
        float beatPeriod = (_currentBeatPeriod > 0.0001f) ? _currentBeatPeriod : 0.5f;

        // Normalized 0..1 over one beat
        float t = phaseTime / beatPeriod;
        if (useHalfBeatOffset) t += 0.5f;
        // Example: period 0.5, phaseTime 0.2 gives 0.4; a half-beat makes it 0.9, and a beatOffset
        // of 0.25 makes it 1.15, which wraps to 0.15.
        t += randomPhaseOffset + beatOffset;
        t %= 1f;
        // C# % keeps the sign, so a negative randomPhaseOffset can give -0.1, which becomes 0.9
        // here.
        if (t < 0f) t++; // just in case interval is weird

        float offsetNormalized = (bounceCurve != null && bounceCurve.length > 0)
            ? bounceCurve.Evaluate(t)
            : t;

        Vector3 pos = baseLocalPosition;
        pos.y += offsetNormalized * amplitude;

        target.localPosition = pos;

        // Keep wrapping phaseTime so it doesn't grow forever
        if (phaseTime >= beatPeriod)
        {
            // If beats stop arriving, this wrap keeps the bounce looping at the last period.
            phaseTime -= beatPeriod;
        }
    }

    protected override void OnBeat()
    {
        if (target == null) return;

        if (!basePositionInitialized)
        {
            baseLocalPosition = target.localPosition;
            basePositionInitialized = true;
        }

        // Sync to live BPM
        if (musicManager != null)
        {
            float beatPeriod = musicManager.GetBeatPeriodSeconds();
            // Periods of 0.01 seconds or less are ignored, keeping the previous value.
            if (beatPeriod > 0.01f)
            {
                _currentBeatPeriod = beatPeriod;
            }
        }

        // Restart the phase for a new beat
        phaseTime = 0f;
        isAnimatingBeat = true;

        // Spawn pooled object if configured
        SpawnObject();
    }

    private void SpawnObject()
    {
        if (spawnOnBounce == null)
        {
            return;
        }

        Transform spawnFrom = spawnPoint != null ? spawnPoint : target;
        if (spawnFrom == null) return;

        GameObject spawnedObject = spawnOnBounce.Spawn(spawnFrom.position);

        if (spawnedObject != null && parentSpawnedObject)
        {
            // The object is parented to this transform even when spawnPoint is set, keeping its
            // world position.
            spawnedObject.transform.SetParent(transform, true);
        }
    }

    protected override void OnDanceModeChanged(bool danceOn)
    {
        if (!danceOn)
        {
            StopBouncing();
        }
    }

    private void StopBouncing()
    {
        if (resetOnDanceStop && target != null && basePositionInitialized)
        {
            target.localPosition = baseLocalPosition;
        }

        isAnimatingBeat = false;
        phaseTime = 0f;
    }
}
