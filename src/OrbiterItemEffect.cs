using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Localization;


/// <summary>
/// Item effect that, while a bounce phase is active, adds one orbiter per tracked ball each time it
/// triggers; orbiters follow their ball and are all deactivated when the bounce ends.
/// </summary>
[CreateAssetMenu(menuName = "Scriptables/ItemEffect/OrbiterItemEffect")]
public class OrbiterItemEffect : ItemEffect
{
    [Header("Orbiter Settings")]
    [Tooltip("Prefab to spawn each interval")]
    public PooledObjectData orbiterPrefab;
    /// <summary>
    /// Plain-text fallback name, used only when orbiterNameLoc is empty.
    /// </summary>
    public string orbiterName;

    [Tooltip("Base distance from ball center")]
    public float orbitRadius = 1f;

    [Tooltip("Degrees per second to spin each orbiter")]
    public float orbitSpeed  = 180f;
    
    [Tooltip("Enable a sinusoidal radius offset over time.")]
    public bool useRadiusSine = false;

    [Tooltip("Peak +/- distance added to orbitRadius.")]
    public float radiusWaveAmplitude = 0.25f;

    [Tooltip("Oscillation frequency in cycles per second.")]
    public float radiusWaveFrequency = 1f;

    [Tooltip("Global phase offset in degrees applied to all orbiters.")]
    public float radiusWavePhaseOffsetDegrees = 0f;

    [Tooltip("Additional phase offset (in degrees) per orbiter index around the same center. Creates a 'wavy ring' look.")]
    public float radiusWavePhaseOffsetPerOrbiterDegrees = 0f;
    
    [Header("Bonker Settings")]
    [Tooltip("Value to assign to Bonker.bonkValue on spawn")]
    public float bonkerValue = 1f;
    [Tooltip("Whether to call SetBonkerRainbow on the Bonker")]
    public bool makeBonkerRainbow = false;
    
    /// <summary>
    /// SerializeReference lets this list hold polymorphic modifier subclasses; null entries are
    /// skipped when applied.
    /// </summary>
    [SerializeReference] 
    public List<SpawnedObjectModifier> spawnedObjectModifiers = new List<SpawnedObjectModifier>();

    // ─── Spawn Feedback ────────────────────────────────────────────────
    public PooledObjectData spawnVFX;    // VFX spawned when the orbiter is created
    public SFXInfo          spawnSFX;    // Sound played when the orbiter is created
    
    // Localization
    private readonly LocalizedString _templateLoc =
        new LocalizedString("Effects", "orbiterItemEffect.template");

    /// <summary>
    /// Takes precedence over orbiterName in GetDescription whenever it is not empty.
    /// </summary>
    public LocalizedString orbiterNameLoc =
        new LocalizedString("Effects", "orbiter");
    
    // ─── Internal State ────────────────────────────────────────────────

    // Balls spawned during the current bounce
    private readonly List<Transform> _trackedBalls = new List<Transform>();

    // One entry per orbiter: which ball it's on, the orb, angle, index, coroutine
    private class OrbiterInfo
    {
        public Transform   center;
        public GameObject  orb;
        public float       angleDeg;
        public int         indexAroundCenter;
        public Coroutine   coroutine;

        public OrbiterInfo(
            Transform   c,
            GameObject  o,
            float       aDeg,
            int         idx,
            Coroutine   co)
        {
            center            = c;
            orb               = o;
            angleDeg          = aDeg;
            indexAroundCenter = idx;
            coroutine         = co;
        }
    }
    /// <summary>
    /// Every live orbiter across all balls; entries are removed when their ball is disabled or the
    /// bounce ends.
    /// </summary>
    private readonly List<OrbiterInfo> _orbiters = new List<OrbiterInfo>();
    private bool                       _inBounce;
 
    public override void InitializeItemEffect()
    {
        base.InitializeItemEffect();
        // Only bounce state changes are hooked here; ball events are hooked per bounce in
        // OnBounceEnter so spawns outside a bounce are never tracked.
        GameStateMachine.EnteringBounceStateAction += OnBounceEnter;
        GameStateMachine.ExitingBounceStateAction  += OnBounceExit;
    }
 
    public override void DestroyItemEffect()
    {
        base.DestroyItemEffect();
        GameStateMachine.EnteringBounceStateAction -= OnBounceEnter;
        GameStateMachine.ExitingBounceStateAction  -= OnBounceExit;
        // Unsubscribing alone would leave orbs active and coroutines running on the state machine,
        // so state is torn down here too.
        CleanupAll();
    }
 
    private void OnBounceEnter()
    {
        _inBounce = true;
        // Clears balls left from an earlier bounce before re-seeding from the currently active
        // set.
        _trackedBalls.Clear();
 
        // Track all balls already alive at Bounce start
        foreach (Ball b in GameSingleton.Instance.gameStateMachine.activeBalls)
            _trackedBalls.Add(b.transform);
 
        // Subscribed per bounce and removed in OnBounceExit; entering twice without an exit would
        // subscribe the handlers twice.
        Ball.BallSpawnedEvent  += OnBallSpawned;
        Ball.BallDisabledEvent += OnBallDisabled;
    }
 
    private void OnBounceExit()
    {
        _inBounce = false;
        Ball.BallSpawnedEvent  -= OnBallSpawned;
        Ball.BallDisabledEvent -= OnBallDisabled;
        CleanupAll();
    }
 
    // New balls spawned that mid-Bounce
    private void OnBallSpawned(Ball ball)
    {
        // Contains guards against a ball that was already seeded at bounce start being added
        // again.
        if (_inBounce && !_trackedBalls.Contains(ball.transform))
            _trackedBalls.Add(ball.transform);
    }
 
    // Balls disabled or retired; stop & remove matching orbiters
    private void OnBallDisabled(Ball ball)
    {
        // Iterates backwards so RemoveAt does not skip the element that shifts into the removed
        // slot.
        for (int i = _orbiters.Count - 1; i >= 0; i--)
        {
            var info = _orbiters[i];
            if (info.center == ball.transform)
            {
                // stop its movement coroutine
                if (info.coroutine != null)
                    GameSingleton.Instance
                       .gameStateMachine
                       .StopCoroutine(info.coroutine);
 
                // deactivate the orb
                if (info.orb != null)
                    info.orb.SetActive(false);
 
                _orbiters.RemoveAt(i);
            }
        }
        // Removed after its orbiters so later triggers stop spawning on this ball.
        _trackedBalls.Remove(ball.transform);
    }
 
    // Stops all orbiters, clears all state.
    private void CleanupAll()
    {
        // Null-conditional because cleanup can run from DestroyItemEffect after the singleton is
        // gone; orbs are still deactivated in that case.
        var gsm = GameSingleton.Instance?.gameStateMachine;
        if (gsm != null)
        {
            foreach (var info in _orbiters)
                if (info.coroutine != null)
                    gsm.StopCoroutine(info.coroutine);
        }
 
        foreach (var info in _orbiters)
            if (info.orb != null)
                info.orb.SetActive(false);
 
        // Lists are cleared only after every coroutine is stopped and every orb disabled, so no
        // orbiter keeps running untracked.
        _orbiters.Clear();
        _trackedBalls.Clear();
    }
 
    public override void TriggerItemEffect(TriggerContext tc)
    {
       
        // Triggers outside a bounce do nothing, since no ball list is maintained then.
        if (!_inBounce)
            return;
        
        var gsm = GameSingleton.Instance.gameStateMachine;
        
        foreach (var center in _trackedBalls)
        {
            // Counts orbiters already on this ball; the new orbiter's index feeds the per-orbiter
            // wave phase, e.g. the third orbiter gets index 2.
            int indexAroundCenter = 0;
            for (int i = 0; i < _orbiters.Count; i++)
                if (_orbiters[i].center == center)
                    indexAroundCenter++;

            // Compute open slot
            float spawnAngle = ComputeSpawnAngle(center);

            // Spawn orb
            GameObject orb = orbiterPrefab.Spawn(center.position, Quaternion.identity);
            // A failed pool spawn skips this ball without recording anything.
            if (orb == null) continue;

            // Parented with worldPositionStays false so the local offset below is relative to the
            // ball.
            orb.transform.SetParent(center, false);
            Vector3 offset = AngleToOffset(spawnAngle, orbitRadius);
            orb.transform.localPosition = offset;

            // Configure the orb's Bonker
            var bonker = orb.GetComponent<Bonker>();
            if (bonker != null)
            {
                bonker.bonkValue = bonkerValue;
                if (makeBonkerRainbow)
                {
                    // Applied only when makeBonkerRainbow is set.
                    bonker.SetBonkerRainbow(0.05f);
                }
            }
            if (spawnedObjectModifiers != null)
            {
                foreach (var modifier in spawnedObjectModifiers)
                {
                    modifier?.ApplyModifier(orb);
                }
            }

            // Start movement
            Coroutine coro = gsm.StartCoroutine(
                OrbiterMovementRoutine(orb, center, spawnAngle, indexAroundCenter)
            );
            // Recorded with its spawn angle so ComputeSpawnAngle can place later orbiters into the
            // gaps.
            _orbiters.Add(new OrbiterInfo(center, orb, spawnAngle, indexAroundCenter, coro));
            
            // Compute the world position of the spawned orbiter
            Vector2 spawnPos = center.transform.position + offset;

            // Play spawn VFX
            if (spawnVFX != null)
            {
                // Defaults to an all-zero quaternion rather than Quaternion.identity.
                spawnVFX.Spawn(spawnPos, default(Quaternion));
            }

            // Play spawn SFX
            spawnSFX.Play(spawnPos);
        }
    }

    // Convert a 2D angle (in degrees) and radius into a local‐space offset.
    private static Vector3 AngleToOffset(float angleDeg, float radius)
    {
        // 0° points along +X, and positive angles rotate counter-clockwise in the XY plane.
        float rad = angleDeg * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0f) * radius;
    }

    // Compute the maximum open gap around ball center, split in half.
    private float ComputeSpawnAngle(Transform center)
    {
        // Uses each orbiter's current angle around the ball, read from its position, since
        // orbiters spawned at different times have drifted from their spawn angles.
        var occupied = new List<float>();
        foreach (var info in _orbiters)
            if (info.center == center)
                occupied.Add(info.orb != null
                    ? (Mathf.Atan2(info.orb.transform.position.y - center.position.y,
                                   info.orb.transform.position.x - center.position.x) * Mathf.Rad2Deg + 360f) % 360f
                    : info.angleDeg % 360f);

        // The first orbiter on a ball always starts at 0°.
        if (occupied.Count == 0)
            return 0f;

        occupied.Sort();
        float bestStart = 0f, bestGap = -1f;
        for (int i = 0; i < occupied.Count; i++)
        {
            float a0  = occupied[i];
            // The last gap wraps to the first angle plus 360°. For example, with 0 and 90 the gaps
            // are 90 and 270, so the new orbiter goes at 90 + 135 = 225.
            float a1  = (i + 1 < occupied.Count ? occupied[i + 1] : occupied[0] + 360f);
            float gap = a1 - a0;
            // Strict greater-than keeps the earliest gap when several are equally large.
            if (gap > bestGap)
            {
                bestGap   = gap;
                bestStart = a0 + gap / 2f;
            }
        }
        return bestStart % 360f;
    }

    // Moves the orb around the ball center until the Bounce ends, the orb dies, or the center is disabled.
    private IEnumerator OrbiterMovementRoutine(
        GameObject orb,
        Transform center,
        float      startAngleDeg,
        int        indexAroundCenter)
    {
        float angle = startAngleDeg;

        // Pre-convert offsets to radians 
        float globalPhase    = radiusWavePhaseOffsetDegrees         * Mathf.Deg2Rad;
        // Fixed for the lifetime of this orbiter, because the index is captured at spawn.
        float perIndexPhase  = radiusWavePhaseOffsetPerOrbiterDegrees * Mathf.Deg2Rad * indexAroundCenter;

        // Loop until something signals we should stop
        while (_inBounce
               && orb != null
               && orb.activeInHierarchy
               && center != null)
        {
            // Advance angle around the ring 
            angle += orbitSpeed * Time.deltaTime;

            // Compute sinusoidal radius offset every frame
            float currentRadius = orbitRadius;
            if (useRadiusSine)
            {
                // TWO_PI * freq * t + phase
                float twoPi = Mathf.PI * 2f;
                // A negative frequency is clamped to 0, which freezes the wave at sin(phase).
                float wFreq = Mathf.Max(0f, radiusWaveFrequency);
                // Uses global time, so orbiters with the same phase pulse in sync no matter when
                // they were spawned.
                float t     = Time.time;
                float phase = globalPhase + perIndexPhase;

                // With radius 1, amplitude 0.25 and frequency 1, the radius moves between 0.75 and
                // 1.25 once per second.
                currentRadius = orbitRadius + radiusWaveAmplitude * Mathf.Sin(twoPi * wFreq * t + phase);
                // Clamped so a large amplitude collapses the orb onto the ball instead of flipping
                // it to the opposite side.
                if (currentRadius < 0f)
                    currentRadius = 0f;
            }

            // Position around the ball's transform
            orb.transform.position = center.position
                                   + AngleToOffset(angle, currentRadius);

            yield return null;
        }
        
    }

    // Returns the localized item‐effect template filled with the orbiter name, ball name, bonk verb and bonk value.
    public override string GetDescription()
    {
        // Each localized string falls back to plain English when its localization entry is empty.
        string ballName = !LanguageManager.ballSingular.IsEmpty
            ? LanguageManager.ballSingular.GetLocalizedString()
            : "ball";
        string bonkName = !LanguageManager.bonkVerb.IsEmpty
            ? LanguageManager.bonkVerb.GetLocalizedString()
            : "bonk";

        // Determine orbiter name: use localized if provided, otherwise fallback to the plain string
        string orbitName;
        if (!orbiterNameLoc.IsEmpty)
        {
            orbitName = orbiterNameLoc.GetLocalizedString();
        }
        else if (!string.IsNullOrWhiteSpace(orbiterName))
        {
            orbitName = orbiterName;
        }
        else
        {
            orbitName = "orbiter";
        }

        // If the template is present, use that; otherwise fallback.
        if (!_templateLoc.IsEmpty)
        {
            // Smart-string arguments are passed as an anonymous object; the template refers to
            // them by these property names.
            return _templateLoc.GetLocalizedString(new
            {
                orbiter = orbitName,
                ball    = ballName,
                bonk    = bonkName,
                value   = bonkerValue
            });
        }

        // Fallback formatting
        return $"Spawn {orbitName} that orbits each {ballName} and {bonkName} for {bonkerValue:F1}";
    }

}
