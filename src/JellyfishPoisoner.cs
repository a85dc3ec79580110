/*
 * Drives a set of tentacle tips that bob on a sine wave while idle and, on a repeating timer, send
 * one free tip to a randomly chosen cabbage to poison it. OnEnable records each tip's resting
 * local position and a random phase, and Update writes the idle wobble and then counts the timer
 * down, calling TryStartPoisonRoutine when it expires. The chosen tentacle is flagged busy for the
 * whole PoisonSequence coroutine, which keeps Update's wobble off it and stops it being picked
 * again. The coroutine lerps the tip out to the cabbage, fires the effects and the poison, lerps
 * back and clears the flag. OnSpawn makes one attempt at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


public class JellyfishPoisoner : MonoBehaviour, ISpawnBehavior
{
    [System.Serializable]
    public class Tentacle
    {
        [Tooltip("The tip (end) of the tentacle. This is what moves/lerps.")]
        public Transform tip;

        [HideInInspector]
        public Vector3 neutralLocalPos;

        [HideInInspector]
        public float phaseOffset;

        [HideInInspector]
        public bool busy;

        [Tooltip("Optional: Override idle sine amplitude for this tentacle.")]
        public float idleAmplitude = -1f; // <= 0 = use global

        [Tooltip("Optional: Override idle sine frequency for this tentacle.")]
        public float idleFrequency = -1f; // <= 0 = use global
    }

    [Header("Tentacles")]
    [Tooltip("All tentacle tips that this jellyfish controls.")]
    public List<Tentacle> tentacles = new List<Tentacle>();

    [Tooltip("Base transform to use as the 'root' for tentacle start points (usually the jellyfish body).")]
    public Transform tentacleBase;

    [Header("Idle Motion")]
    public float globalIdleAmplitude = 0.25f;
    public float globalIdleFrequency = 1f;

    [Header("Poisoning")]
    [Tooltip("Seconds between poisoning attempts.")]
    public float poisonInterval = 3.5f;
    [Tooltip("How long the tentacle takes to travel to the cabbage.")]
    public float travelDuration = 0.6f;
    [Tooltip("How long the tentacle takes to return to neutral.")]
    public float returnDuration = 0.5f;
    public float searchRadius = 50f;

    [Header("Timing Control")]
    [Tooltip("If true, the poison interval timer only counts down while the game is in Bounce state.")]
    public bool onlyCountdownWhileInBounceState = true;

    [Tooltip("Optional visual spawned at the tip when poisoning occurs.")]
    public PooledObjectData poisonVFX;

    [Tooltip("Optional sound played at the tip when poisoning occurs.")]
    public SFXInfo poisonSFX;

    [Tooltip("Bounds within which we search for cabbages (leave null to search all active).")]
    public Transform searchCenter;

    /// <summary>
    /// Seconds left until the next poisoning attempt; refilled to poisonInterval on enable and on
    /// each expiry.
    /// </summary>
    float _timer;

    void OnEnable()
    {
        // Initialize per-tentacle caches
        foreach (var t in tentacles)
        {
            if (t.tip == null) continue;
            // Captured on every enable, so whatever local position the tip has at that moment
            // becomes its rest pose for both the wobble and the return.
            t.neutralLocalPos = t.tip.localPosition;
            // A random phase in [0, 2π) keeps tentacles that share amplitude and frequency from
            // moving in lockstep.
            t.phaseOffset = Random.value * Mathf.PI * 2f;
            // A sequence stopped part-way, for example by deactivating the object, never reaches
            // the line that clears busy, so it is cleared here.
            t.busy = false;
        }
        // The first timed attempt comes a full interval after enabling; only OnSpawn can start one
        // sooner.
        _timer = poisonInterval;
    }

    private void Update() 
    {
        // The wobble is a pure function of absolute time plus phase, not an accumulated offset, so
        // it never drifts.
        float time = Time.time;

        // Idle sine wobble for all tentacles (unless busy)
        for (int i = 0; i < tentacles.Count; i++)
        {
            var tt = tentacles[i];
            // Busy tips belong to PoisonSequence; writing their position here would fight its
            // lerp.
            if (tt.tip == null || tt.busy) continue;

            float amp = (tt.idleAmplitude > 0f) ? tt.idleAmplitude : globalIdleAmplitude;
            float freq = (tt.idleFrequency > 0f) ? tt.idleFrequency : globalIdleFrequency;

            // Example: amplitude 0.25, frequency 1, phase 0 puts the tip 0.25 above rest at 0.25
            // s; the period is 1 / frequency seconds, and only local Y moves.
            float y = amp * Mathf.Sin(tt.phaseOffset + time * freq * Mathf.PI * 2f);
            Vector3 pos = tt.neutralLocalPos;
            pos.y += y;
            tt.tip.localPosition = pos;
        }

        // Pause check
        if (Singleton.Instance != null && Singleton.Instance.pauseManager.isPaused)
        {
            // This return comes after the wobble, so tentacles keep bobbing while paused and only
            // the countdown freezes.
            return;
        }

        // Optional: Only count down during Bounce state
        bool shouldCountdown = true;
        if (onlyCountdownWhileInBounceState)
        {
            // With the option on, a missing game state machine means the timer never advances.
            shouldCountdown = GameSingleton.Instance?.gameStateMachine != null
                && GameStateMachine.IsInBounceState();
        }

        if (shouldCountdown)
        {
            _timer -= Time.deltaTime;
            if (_timer <= 0f)
            {
                // Refilled before the attempt, so an attempt that finds no free tentacle or no
                // cabbage still waits a full interval, and any overshoot below zero is dropped.
                _timer = poisonInterval;
                TryStartPoisonRoutine();
            }
        }
    }

    /// <summary>
    /// Picks uniformly among tentacles that have a tip and are not busy, and gives up quietly if
    /// there are none or there is no cabbage.
    /// </summary>
    void TryStartPoisonRoutine()
    {
        // Get free tentacles
        List<Tentacle> free = tentacles.FindAll(tt => tt.tip != null && !tt.busy);
        if (free.Count == 0) return;

        // Choose a random free tentacle
        Tentacle tent = free[Random.Range(0, free.Count)];

        // Pick random cabbage target via GameSingleton
        Cabbage target = PickRandomCabbage();
        if (target == null) return;

        // StartCoroutine runs the sequence up to its first yield immediately, so busy is already
        // set when this returns and a second call in the same frame cannot pick the same tentacle.
        StartCoroutine(PoisonSequence(tent, target));
    }

    IEnumerator PoisonSequence(Tentacle tent, Cabbage target)
    {
        tent.busy = true;

        // Both ends are world positions sampled once, so the tip heads to where the cabbage was
        // when the attack began.
        Vector3 startPos = tent.tip.position;
        Vector3 endPos = target.transform.position;

        // Travel (pause-aware)
        float t = 0f;
        while (t < travelDuration)
        {
            // Elapsed time advances only while unpaused, so a pause holds the tip in place and the
            // lerp continues on resume.
            if (Singleton.Instance == null || !Singleton.Instance.pauseManager.isPaused)
            {
                t += Time.deltaTime;
                // Example: with travelDuration 0.6, after 0.3 s of unpaused time a is 0.5 and the
                // tip is halfway.
                float a = Mathf.Clamp01(t / travelDuration);
                tent.tip.position = Vector3.Lerp(startPos, endPos, a);
            }
            yield return null;
        }
        // Guarantees the exact end point, including when travelDuration is zero or less and the
        // loop never runs.
        tent.tip.position = endPos; // snap

        // Impact FX / SFX
        if (poisonVFX != null)
        {
            poisonVFX.Spawn(tent.tip.position, Quaternion.identity);
        }
        if (poisonSFX != null)
        {
            poisonSFX.Play(tent.tip.position);
        }

        // Apply poison at cabbage
        PoisonBehavior.AddPoisonToCabbage(target);

        // Compute where the tip should end up for "neutral" after wobble
        Vector3 neutralWorld = tentacleBase != null
            ? tentacleBase.TransformPoint(tent.neutralLocalPos)
            : transform.TransformPoint(tent.neutralLocalPos);

        // Return (pause-aware)
        t = 0f;
        // The return starts from the impact point and ends at the rest pose converted to world
        // space, relative to tentacleBase if set, otherwise to this object.
        Vector3 returnStart = tent.tip.position;
        while (t < returnDuration)
        {
            if (Singleton.Instance == null || !Singleton.Instance.pauseManager.isPaused)
            {
                t += Time.deltaTime;
                float a = Mathf.Clamp01(t / returnDuration);
                tent.tip.position = Vector3.Lerp(returnStart, neutralWorld, a);
            }
            yield return null;
        }

        // Restore neutralized under the same parent as original, preserving local numbers.
        // We wrote neutralLocalPos relative to either tentacleBase or this transform.
        if (tent.tip.parent == transform || (tentacleBase != null && tent.tip.parent == tentacleBase))
        {
            // When the parent matches, writing the stored local value exactly removes any lerp
            // rounding.
            tent.tip.localPosition = tent.neutralLocalPos;
        }
        else
        {
            // Fallback: if someone changed parents at runtime, just use world
            tent.tip.position = neutralWorld;
        }

        // From the next frame the wobble resumes from the rest pose, and the tentacle can be
        // chosen again.
        tent.busy = false;
    }

    Cabbage PickRandomCabbage()
    {
        // A null result makes TryStartPoisonRoutine skip the attempt.
        if (GameSingleton.Instance == null) return null;

        return GameSingleton.Instance.gameStateMachine.GetRandomActiveCabbage();
    }
    
    /// <summary>
    /// Makes one attempt straight away on spawn; the countdown is left as it is.
    /// </summary>
    public void OnSpawn()
    {
        TryStartPoisonRoutine();
    }
}
