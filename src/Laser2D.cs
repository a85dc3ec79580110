/*
 * Grows a 2D beam from a start point along a direction, optionally stopped at the first hit on
 * blockMask. In Temporary mode the tail then slides off; in Indefinite mode the beam stays on,
 * with optional on/off flicker and periodic direction flips. ActivateLaser sets the world start,
 * direction and target length, then starts RunLaser, which advances _currentLength and
 * _startOffset on unpaused frames. SetVisual turns those two distances into line, outline and
 * collider geometry along local x, while PositionEndVfx and PositionLights place world-space
 * extras at the same distances. CleanupAndHide is the shared teardown.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.Universal;

[RequireComponent(typeof(LineRenderer))]
[RequireComponent(typeof(BoxCollider2D))]
public class Laser2D : MonoBehaviour, ISpawnBehavior
{
    [Header("Beam Settings")]
    [Min(0.01f)] public float beamWidth = 0.15f;
    /// <summary>
    /// Height of the box collider across the beam; its length follows the visible segment.
    /// </summary>
    [Min(0.01f)] public float colliderThickness = 0.2f;
    /// <summary>
    /// Beam length when blocking is off or the raycast hits nothing.
    /// </summary>
    [Min(0.1f)] public float maxDistance = 12f;
    /// <summary>
    /// Units per second the head grows; e.g. 40 at 60 fps adds about 0.67 per frame, so a 12-unit
    /// beam is full after 18 frames.
    /// </summary>
    [Min(0.1f)] public float extendSpeed = 40f;

    [Header("Timing / Motion")]
    [Tooltip("Temporary = extend,(hold),slide-off. Indefinite = extend then stay on / flicker.")]
    public TimingMode timingMode = TimingMode.Temporary;
    /// <summary>
    /// Seconds the full beam holds in Temporary mode before the tail slides; only unpaused time
    /// counts.
    /// </summary>
    [Min(0f)] public float holdDuration = 0.25f;
    /// <summary>
    /// Units per second the tail (_startOffset) moves toward the head during slide-off.
    /// </summary>
    [Min(0.1f)] public float fireSlideSpeed = 40f;

    [Header("Blocking (optional)")]
    public bool blockLaser = true;
    /// <summary>
    /// Layers the block raycast can hit; read only when blockLaser is true.
    /// </summary>
    public LayerMask blockMask;
    [Tooltip("Continuously re-raycast while the beam is active to adjust target length live.")]
    public bool recheckBlockingEachFrame = false;
    [Tooltip("0 = check every frame. >0 = throttle rechecks (seconds).")]
    [Min(0)] public float recheckInterval = 0f;

    [Header("Intermittent (Indefinite only)")]
    [Tooltip("If true (Indefinite only), laser flickers on/off after extending.")]
    public bool intermittent = false;
    /// <summary>
    /// Flicker phase lengths; a phase ends on the first frame its accumulated time reaches its
    /// value.
    /// </summary>
    [Min(0.01f)] public float onDuration = 0.25f;
    [Min(0.01f)] public float offDuration = 0.25f;

    [Header("Direction Flip (Indefinite only)")]
    [Tooltip("If true (Indefinite only), the beam will flip its direction every 'flipInterval' seconds.")]
    public bool flipDirection = false;
    /// <summary>
    /// Seconds of unpaused Indefinite time between direction flips; overshoot carries into the next
    /// interval.
    /// </summary>
    [Min(0.01f)] public float flipInterval = 1f;

    [Header("Flip Indicators (optional)")]
    [Tooltip("Indicator that warns the beam is about to flip to FORWARD direction.")]
    public GameObject forwardFlipIndicator;
    [Tooltip("Indicator that warns the beam is about to flip to BACKWARD direction.")]
    public GameObject backwardFlipIndicator;

    [Tooltip("How long before the flip the indicators begin flashing.")]
    [Min(0.01f)] public float indicatorLeadTime = 0.5f;
    [Tooltip("Minimum flash frequency (Hz) at the start of the warning.")]
    [Min(0.01f)] public float minFlashFrequency = 2f;
    [Tooltip("Maximum flash frequency (Hz) right before the flip.")]
    [Min(0.01f)] public float maxFlashFrequency = 10f;

    [Header("Flip Indicator SFX (optional)")]
    public SFXInfo indicatorBlinkSfx;

    [Header("End VFX (pooled)")]
    public PooledObjectData loopingEndVFX;

    [Header("Lights (optional)")]
    public Light2D startLight;
    public Light2D endLight;

    [Header("SFX (optional)")]
    [Tooltip("Attach your SFXLooper here (it starts on Enable, stops on Disable).")]
    public SFXLooper loopingSfx;

    [Header("Spawn")]
    [Tooltip("If true, fires the laser immediately on pooled spawn using the object's current position & rotation.")]
    public bool startLaserOnSpawn;

    [Header("Outline Beams (optional)")]
    [Tooltip("Optional extra line renderers that outline the main beam. If assigned, they will be positioned parallel to the main beam, offset by half the beam width.")]
    public LineRenderer outlineBeamA;
    public LineRenderer outlineBeamB;

    public enum TimingMode { Temporary, Indefinite }

    // Internals
    private LineRenderer _lr;
    private BoxCollider2D _col2D;
    private GameObject _endVfxInstance;

    /// <summary>
    /// Length the head is heading toward: maxDistance or the raycast hit distance.
    /// </summary>
    private float _targetLength;
    /// <summary>
    /// Head distance from _startWorld along _dirWorld.
    /// </summary>
    private float _currentLength;
    /// <summary>
    /// Tail distance from the start; the visible segment runs from here to _currentLength.
    /// </summary>
    private float _startOffset;
    private Vector2 _startWorld;
    /// <summary>
    /// Unit world direction; negated on each flip.
    /// </summary>
    private Vector2 _dirWorld;
    /// <summary>
    /// True from ActivateLaser until CleanupAndHide; the Indefinite loops run while it stays true.
    /// </summary>
    private bool _active;

    /// <summary>
    /// Tracks whether the flicker is in its shown state so SetBeamVisible can skip repeats.
    /// </summary>
    private bool _beamVisible;

    /// <summary>
    /// Kept so a new activation or Deactivate can stop the running RunLaser first.
    /// </summary>
    private Coroutine _runCoro;
    /// <summary>
    /// Time.time before which a throttled MaybeRecheckBlock skips the raycast.
    /// </summary>
    private float _nextRecheckAt;

    /// <summary>
    /// Unpaused seconds since the last flip.
    /// </summary>
    private float _flipTimer;
    /// <summary>
    /// False after an odd number of flips; decides which indicator warns of the next flip.
    /// </summary>
    private bool _isForward = true;

    /// <summary>
    /// Warning flash state; StopIndicators resets all four.
    /// </summary>
    private bool _indicatorFlashing;
    private float _indicatorFlashTimer;
    private bool _indicatorOn;
    private GameObject _activeIndicator;

    private void Awake()
    {
        _lr = GetComponent<LineRenderer>();
        _col2D = GetComponent<BoxCollider2D>();

        // Local space makes x coordinates distances along the object's facing, which ActivateLaser
        // sets to the beam angle.
        _lr.useWorldSpace = false;
        _lr.positionCount = 2;
        _lr.startWidth = _lr.endWidth = beamWidth;

        if (outlineBeamA != null)
        {
            outlineBeamA.useWorldSpace = false;
            outlineBeamA.positionCount = 2;
            outlineBeamA.enabled = false;
        }
        if (outlineBeamB != null)
        {
            outlineBeamB.useWorldSpace = false;
            outlineBeamB.positionCount = 2;
            outlineBeamB.enabled = false;
        }

        // Start collapsed, with collider, lights and sound off, so nothing shows until
        // ActivateLaser.
        SetVisual(0f, 0f);
        _col2D.enabled = false;
        _active = false;
        _beamVisible = false;
        SetLightsActive(false);

        StopLoopSfx();
        StopIndicators();
    }

    private void OnEnable()
    {
        StopIndicators();
    }

    public void OnSpawn()
    {
        if (startLaserOnSpawn)
        {
            // Converts the object's right vector back to an angle so ActivateLaser can rebuild the
            // same direction.
            Vector2 origin = transform.position;
            Vector2 dir = transform.right;
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            ActivateLaser(origin, angle);
        }
    }

    public void ActivateLaser(Vector2 startingPoint, float angleDeg)
    {
        // Stopping the old coroutine first keeps two RunLaser loops from writing the same fields.
        if (_runCoro != null) StopCoroutine(_runCoro);

        _startWorld = startingPoint;
        // Rotates the unit x vector by angleDeg; e.g. 90 gives (0, 1).
        _dirWorld = (Quaternion.Euler(0f, 0f, angleDeg) * Vector2.right).normalized;

        // Aligning the object's local x with _dirWorld is what lets SetVisual work in plain
        // distances.
        transform.position = _startWorld;
        transform.rotation = Quaternion.Euler(0f, 0f, angleDeg);

        // Fixed here; later only a flip or MaybeRecheckBlock changes it.
        _targetLength = blockLaser ? CastForBlock(_startWorld, _dirWorld, maxDistance) : maxDistance;

        _currentLength = 0f;
        _startOffset = 0f;

        _flipTimer = 0f;
        _isForward = true;

        StopIndicators();

        SetVisual(_startOffset, _currentLength);
        _col2D.enabled = true;
        _active = true;

        // The head starts at length 0, so the end effect appears at the start point.
        EnsureEndVfx();
        PositionEndVfx(_startWorld + _dirWorld * _currentLength);

        SetLightsActive(true);
        PositionLights();

        _beamVisible = true;
        StartLoopSfx();

        // RunLaser owns the rest of the lifetime and ends in CleanupAndHide unless stopped from
        // outside.
        _runCoro = StartCoroutine(RunLaser());
    }

    public void Deactivate()
    {
        // Stopping the coroutine before teardown keeps it from moving the beam after it is hidden.
        if (_runCoro != null)
        {
            StopCoroutine(_runCoro);
            _runCoro = null;
        }
        CleanupAndHide();
    }

    private IEnumerator RunLaser()
    {
        // Extend to target
        while (_currentLength < _targetLength)
        {
            // Paused frames yield without growing the beam, so extension resumes where it stopped.
            if (PauseManager.IsPaused()) { yield return null; continue; }

            // With rechecking on, this sets _currentLength to the target, so the beam reaches full
            // length at once instead of growing.
            MaybeRecheckBlock();

            // Clamped so the loop ends exactly at the target; a target of 0 skips the loop.
            _currentLength = Mathf.Min(_targetLength, _currentLength + extendSpeed * Time.deltaTime);

            SetVisual(_startOffset, _currentLength);

            PositionEndVfx(_startWorld + _dirWorld * _currentLength);
            PositionLights();

            yield return null;
        }

        if (timingMode == TimingMode.Indefinite)
        {
            // Indefinite keeps the tail at the origin so the whole beam from start to head stays
            // lit.
            _startOffset = 0f;
            SetVisual(_startOffset, _currentLength);
            PositionLights();

            if (!intermittent)
            {
                while (_active)
                {
                    if (PauseManager.IsPaused()) { yield return null; continue; }

                    float dt = Time.deltaTime;
                    // Flip timing sees only unpaused frame time, since paused frames continue
                    // before this line.
                    HandleFlipAndIndicators(dt);

                    MaybeRecheckBlock();

                    // Only shortening is handled: a flip can lower _targetLength below the current
                    // head.
                    if (_currentLength > _targetLength)
                    {
                        _currentLength = _targetLength;
                        SetVisual(_startOffset, _currentLength);
                    }

                    PositionEndVfx(_startWorld + _dirWorld * _currentLength);
                    PositionLights();

                    yield return null;
                }
                CleanupAndHide();
            }
            else
            {
                float timer = 0f;
                bool onPhase = true;

                SetBeamVisible(true);

                while (_active)
                {
                    if (PauseManager.IsPaused()) { yield return null; continue; }

                    float dt = Time.deltaTime;
                    HandleFlipAndIndicators(dt);

                    // During the off phase the beam is hidden, so no geometry is updated.
                    if (onPhase)
                    {
                        MaybeRecheckBlock();

                        if (_currentLength > _targetLength)
                        {
                            _currentLength = _targetLength;
                            SetVisual(_startOffset, _currentLength);
                        }

                        PositionEndVfx(_startWorld + _dirWorld * _currentLength);
                        PositionLights();
                    }

                    timer += dt;
                    // E.g. onDuration 0.25 and offDuration 0.5 give a 0.75 s cycle; the timer
                    // resets to 0, dropping overshoot.
                    float phaseDur = onPhase ? onDuration : offDuration;
                    if (timer >= phaseDur)
                    {
                        timer = 0f;
                        onPhase = !onPhase;
                        SetBeamVisible(onPhase);
                    }

                    yield return null;
                }

                CleanupAndHide();
            }

            yield break;
        }

        // Temporary mode:
        float t = 0f;
        while (t < holdDuration)
        {
            // Pause freezes the hold timer but, unlike the other phases, rechecks and repositions
            // still run.
            if (!PauseManager.IsPaused()) t += Time.deltaTime;

            MaybeRecheckBlock();

            if (_currentLength > _targetLength)
            {
                _currentLength = _targetLength;
                SetVisual(_startOffset, _currentLength);
            }
            PositionEndVfx(_startWorld + _dirWorld * _currentLength);
            PositionLights();

            yield return null;
        }

        // The tail chases the head until they meet, then the beam is torn down.
        while (_startOffset < _currentLength)
        {
            if (PauseManager.IsPaused()) { yield return null; continue; }

            MaybeRecheckBlock();

            if (_currentLength > _targetLength)
                _currentLength = _targetLength;

            // Capped at the head; e.g. a 12-unit beam at speed 40 finishes sliding in 18 frames at
            // 60 fps.
            _startOffset = Mathf.Min(_currentLength, _startOffset + fireSlideSpeed * Time.deltaTime);

            SetVisual(_startOffset, _currentLength);

            PositionEndVfx(_startWorld + _dirWorld * _currentLength);
            PositionLights();

            yield return null;
        }

        CleanupAndHide();
    }

    private void SetBeamVisible(bool visible)
    {
        // Same-state calls return early, so lights, effect and sound toggle only on a phase
        // change.
        if (_beamVisible == visible) return;
        _beamVisible = visible;

        if (visible)
        {
            SetVisual(_startOffset, _currentLength);
            // Same near-zero threshold as SetVisual, so an empty segment has no collider.
            _col2D.enabled = (_currentLength - _startOffset) > 0.0001f;

            SetLightsActive(true);
            if (_endVfxInstance != null) _endVfxInstance.SetActive(true);

            PositionEndVfx(_startWorld + _dirWorld * _currentLength);
            PositionLights();

            StartLoopSfx();
        }
        else
        {
            SetVisual(0f, 0f);
            _col2D.enabled = false;

            SetLightsActive(false);
            if (_endVfxInstance != null) _endVfxInstance.SetActive(false);

            StopLoopSfx();
        }
    }

    private void SetVisual(float startOffset, float endPos)
    {
        // Both arguments are distances along local x; e.g. startOffset 2 and endPos 5 give len 3,
        // collider size (3, thickness) centred at 3.5.
        float len = Mathf.Max(0f, endPos - startOffset);
        // Keeps collider, outlines and lights off for a zero or tiny segment.
        bool showBeam = len > 0.0001f;

        _lr.SetPosition(0, new Vector3(startOffset, 0f, 0f));
        _lr.SetPosition(1, new Vector3(endPos, 0f, 0f));
        _lr.startWidth = _lr.endWidth = beamWidth;

        if (_col2D != null)
        {
            _col2D.size = new Vector2(len, colliderThickness);
            _col2D.offset = new Vector2(startOffset + len * 0.5f, 0f);
            _col2D.enabled = showBeam;
        }

        // Outlines run parallel to the main line at plus and minus half the width in local y.
        float halfW = beamWidth * 0.5f;

        if (outlineBeamA != null)
        {
            outlineBeamA.enabled = showBeam;
            if (showBeam)
            {
                outlineBeamA.SetPosition(0, new Vector3(startOffset, halfW, 0f));
                outlineBeamA.SetPosition(1, new Vector3(endPos, halfW, 0f));
            }
        }
        if (outlineBeamB != null)
        {
            outlineBeamB.enabled = showBeam;
            if (showBeam)
            {
                outlineBeamB.SetPosition(0, new Vector3(startOffset, -halfW, 0f));
                outlineBeamB.SetPosition(1, new Vector3(endPos, -halfW, 0f));
            }
        }

        // Lights follow visibility here too, so any SetVisual call can switch them.
        SetLightsActive(showBeam);
    }

    private void EnsureEndVfx()
    {
        if (loopingEndVFX == null) return;

        // Reuses a live instance; spawns a new one if there is none or the old one is inactive.
        if (_endVfxInstance == null || !_endVfxInstance.activeSelf)
        {
            _endVfxInstance = loopingEndVFX.Spawn(_startWorld, Quaternion.identity);
        }
    }

    private void PositionEndVfx(Vector2 worldPos)
    {
        if (_endVfxInstance == null) return;
        _endVfxInstance.transform.position = worldPos;
    }

    private void PositionLights()
    {
        // Lights go to the world positions of the tail and head.
        Vector2 startPos = _startWorld + _dirWorld * _startOffset;
        Vector2 endPos = _startWorld + _dirWorld * _currentLength;

        if (startLight != null)
            startLight.transform.position = startPos;
        if (endLight != null)
            endLight.transform.position = endPos;
    }

    private void SetLightsActive(bool on)
    {
        if (startLight != null) startLight.enabled = on;
        if (endLight != null) endLight.enabled = on;
    }

    private void CleanupAndHide()
    {
        _active = false;

        // Lengths reset to 0 so the next activation or redraw starts from an empty beam.
        _currentLength = 0f;
        _startOffset = 0f;

        SetVisual(0f, 0f);
        _col2D.enabled = false;

        SetLightsActive(false);
        StopLoopSfx();
        StopIndicators();

        if (_endVfxInstance != null && loopingEndVFX != null)
        {
            // Returns the head effect through whichever pool manager instance exists, else only
            // deactivates it; the reference is cleared either way so EnsureEndVfx spawns a fresh
            // one.
            if (Singleton.Instance != null)
                Singleton.Instance.objectPoolManager.ReturnToPool(loopingEndVFX, _endVfxInstance);
            else if (GameSingleton.Instance != null)
                GameSingleton.Instance.objectPoolManager.ReturnToPool(loopingEndVFX, _endVfxInstance);
            else
                _endVfxInstance.SetActive(false);

            _endVfxInstance = null;
        }
    }

    private void OnDisable()
    {
        // An active beam needs full teardown, including the end effect; an idle one only needs
        // lights, sound and indicators off.
        if (_active)
        {
            CleanupAndHide();
            return;
        }

        SetLightsActive(false);
        StopLoopSfx();
        StopIndicators();
    }

    private void StartLoopSfx()
    {
        // Changes the component only when its enabled state differs.
        if (loopingSfx != null && !loopingSfx.enabled)
            loopingSfx.enabled = true;
    }

    private void StopLoopSfx()
    {
        if (loopingSfx != null && loopingSfx.enabled)
            loopingSfx.enabled = false;
    }

    private void HandleFlipAndIndicators(float dt)
    {
        // With flips off, indicators stay hidden and the flip timer does not advance.
        if (!flipDirection || flipInterval <= 0f)
        {
            StopIndicators();
            return;
        }

        _flipTimer += dt;

        // E.g. interval 1 and lead 0.5: flashing starts once _flipTimer passes 0.5 and stops as
        // the remaining time reaches 0.
        float timeRemaining = flipInterval - _flipTimer;

        if (indicatorLeadTime > 0f && timeRemaining <= indicatorLeadTime && timeRemaining > 0f)
        {
            if (!_indicatorFlashing)
                StartIndicatorFlash();

            UpdateIndicatorFlash(dt, timeRemaining);
        }
        else
        {
            StopIndicators();
        }

        if (_flipTimer >= flipInterval)
        {
            // Subtracting keeps overshoot; e.g. _flipTimer 1.02 leaves 0.02 toward the next flip.
            _flipTimer -= flipInterval;
            FlipDirectionAndRecomputeLength();
            StopIndicators();
        }
    }

    private void FlipDirectionAndRecomputeLength()
    {
        // Reverses about the fixed start point, so the beam swings to the opposite side.
        _dirWorld = -_dirWorld;
        _isForward = !_isForward;

        if (loopingSfx != null)
            loopingSfx.RestartLoop();

        float angleDeg = Mathf.Atan2(_dirWorld.y, _dirWorld.x) * Mathf.Rad2Deg;
        // Keeps local x aligned with the new direction for SetVisual.
        transform.rotation = Quaternion.Euler(0f, 0f, angleDeg);

        _targetLength = blockLaser ? CastForBlock(_startWorld, _dirWorld, maxDistance) : maxDistance;

        if (_currentLength > _targetLength)
            _currentLength = _targetLength;

        // Skipped in a flicker off phase so the hidden beam stays hidden; SetBeamVisible redraws
        // it when the on phase returns.
        if (_beamVisible)
            SetVisual(_startOffset, _currentLength);
        PositionEndVfx(_startWorld + _dirWorld * _currentLength);
        PositionLights();
    }

    private void StartIndicatorFlash()
    {
        _indicatorFlashing = true;
        _indicatorFlashTimer = 0f;
        _indicatorOn = false;

        // The indicator warns of the direction after the flip, the opposite of the current one.
        bool targetForward = !_isForward;

        _activeIndicator = null;
        if (targetForward && forwardFlipIndicator != null)
        {
            _activeIndicator = forwardFlipIndicator;
            // Starts dark; the first toggle in UpdateIndicatorFlash turns it on.
            forwardFlipIndicator.SetActive(false);
        }
        else if (!targetForward && backwardFlipIndicator != null)
        {
            _activeIndicator = backwardFlipIndicator;
            backwardFlipIndicator.SetActive(false);
        }

        if (!targetForward && forwardFlipIndicator != null)
            forwardFlipIndicator.SetActive(false);
        if (targetForward && backwardFlipIndicator != null)
            backwardFlipIndicator.SetActive(false);
    }

    private void UpdateIndicatorFlash(float dt, float timeRemaining)
    {
        if (!_indicatorFlashing || _activeIndicator == null)
            return;

        // Frequency ramps linearly over the window; e.g. lead 0.5 with 0.25 s left gives t 0.5, 6
        // Hz between 2 and 10, and a half period of about 0.083 s.
        float t = Mathf.Clamp01(1f - (timeRemaining / indicatorLeadTime));
        float currentFlashHz = Mathf.Lerp(minFlashFrequency, maxFlashFrequency, t);
        float halfPeriod = 0.5f / Mathf.Max(currentFlashHz, 0.0001f);

        _indicatorFlashTimer += dt;
        // One toggle per half period makes a full on/off cycle one flash; the timer keeps its
        // overshoot.
        if (_indicatorFlashTimer >= halfPeriod)
        {
            _indicatorFlashTimer -= halfPeriod;

            _indicatorOn = !_indicatorOn;
            _activeIndicator.SetActive(_indicatorOn);

            // Sound plays only on the on toggle, once per flash.
            if (_indicatorOn)
                PlayIndicatorBlinkSfx();
        }
    }

    private void StopIndicators()
    {
        _indicatorFlashing = false;
        _indicatorFlashTimer = 0f;
        _indicatorOn = false;

        _activeIndicator = null;

        if (forwardFlipIndicator != null) forwardFlipIndicator.SetActive(false);
        if (backwardFlipIndicator != null) backwardFlipIndicator.SetActive(false);
    }

    private void PlayIndicatorBlinkSfx()
    {
        if (indicatorBlinkSfx == null) return;
        indicatorBlinkSfx.Play(transform.position);
    }

    private void MaybeRecheckBlock()
    {
        // Needs both flags; otherwise the target from activation or the last flip stays.
        if (!blockLaser || !recheckBlockingEachFrame)
            return;

        // An interval of 0 or less casts on every call; otherwise at most once per interval.
        if (recheckInterval <= 0f || Time.time >= _nextRecheckAt)
        {
            float newTarget = CastForBlock(_startWorld, _dirWorld, maxDistance);

            _targetLength = newTarget;
            // The head snaps to the new target instead of animating, whether it grows or shrinks.
            _currentLength = _targetLength;

            SetVisual(_startOffset, _currentLength);

            if (recheckInterval > 0f)
                _nextRecheckAt = Time.time + recheckInterval;
        }
    }

    private float CastForBlock(Vector2 origin, Vector2 dir, float maxDist)
    {
        // Cast from the start point; a hit at the origin gives a zero-length beam.
        RaycastHit2D hit = Physics2D.Raycast(origin, dir, maxDist, blockMask);
        if (!hit.collider)
            return maxDist;
        return Mathf.Max(0f, hit.distance);
    }
}
