/*
 * Spawns timed hit targets on cabbages from a MIDI chart matched to the current music event,
 * judges buffered clicks against them, and moves a guide trail that lands on each target at its
 * hit time. HandleMusicChanged looks up the song and BuildNotesFromActiveInfo turns its chart into
 * a sorted Note list. While the game is in its bounce state, Update walks a spawn cursor through
 * that list and spawns each note spawnLeadTime seconds ahead. Chart times are on the music
 * timeline (TL), while targets, clicks, debug sounds and the trail are compared on the song DSP
 * clock, and SpawnTargetTimelineMapped converts between the two by their current difference. Hits
 * and misses come back through OnHitJudged and OnMissed to play effects and bonk the cabbage.
 * Initialize must supply the database and EnableConductor(true) must be called before anything
 * spawns, and with manageAllowFiring set, firing is blocked while bouncing and for a short time
 * after.
 */
using FMODUnity;
using UnityEngine;
using System.Collections.Generic;

public class RhythmConductor : MonoBehaviour
{
    /// <summary>
    /// Signature of the static judgment broadcast: the judgment tier, the world position of the hit
    /// and the cabbage the target sat on.
    /// </summary>
    public delegate void JudgmentDelegate(JudgmentSettings.JudgmentEnum judgment, Vector2 pos, Cabbage c);
    
    /// <summary>
    /// Raised by OnHitJudged after its effects and bonk; OnMissed does not raise it.
    /// </summary>
    public static JudgmentDelegate JudgmentHitEvent;
    
    public bool drawDynamicMaxGizmo = false;
    
    [Header("Global Sync")]
    [Tooltip("Applied to ALL parsed note times. + makes targets later; - makes them earlier.")]
    public float globalChartOffsetSeconds = 0.1f;

    [Header("First Spawn (near mouse)")]
    public float firstSpawnMaxDistance = 4f;
    
    public float firstSpawnMinDistance = 0.0f;
    
    [Tooltip("If true, also applies dynamic max distance to the very first spawn (near mouse).")]
    public bool dynamicAffectsFirstSpawn = false;
    public bool firstSpawnUseMouse = true;

    /// <summary>
    /// Distance window from the previous target used by PickCabbageNearLast; the minimum also
    /// floors the dynamic maximum, and maxDistanceFromLast is used when dynamic distance is off.
    /// </summary>
    public float minDistanceFromLast = 0.25f;
    public float maxDistanceFromLast = 4f;
    
    /// <summary>
    /// Scales bonk power on judged hits; grown by IncreaseMultiplier and reset to 1 when a run
    /// starts.
    /// </summary>
    private double globalPointMultiplier = 1;

    [Header("Dynamic Spawn Distance")]
    [Tooltip("If enabled, the max spawn distance scales with the tStart gap between notes.")]
    public bool useDynamicSpawnDistance = true;

    /// <summary>
    /// With the defaults a 1.0 s gap maps to 4.5 units, gaps below 0.25 s give 2 and gaps above
    /// 1.75 s give 7; see ComputeDynamicMaxDistance.
    /// </summary>
    [Tooltip("Min/Max time gap (seconds) that will map to min/max distance.")]
    public Vector2 dynamicTimeRangeSeconds = new Vector2(0.25f, 1.75f);

    [Tooltip("Min/Max max-distance (world units) used when remapping time gap.")]
    public Vector2 dynamicDistanceRange = new Vector2(2f, 7f);
    
    
    /// <summary>
    /// When set, PickCabbageNearLast never reuses the previous target's cabbage unless it is the
    /// only cabbage present.
    /// </summary>
    public bool avoidImmediateRepeat = true;
    [Header("Recent-Use Avoidance")]
    [Min(0)] public int avoidRecentCount = 3;      // how many recent picks to avoid (size of recency queue)
    public bool preferNonRecent = true;            // if ALL candidates are recent, we still allow fallback

    /// <summary>
    /// World position of the last spawned target; the anchor for the next pick while _hasLastSpawn
    /// is true.
    /// </summary>
    private Vector3 _lastSpawnPos;
    private bool _hasLastSpawn = false;
    
    private Cabbage _lastCabbage;
    /// <summary>
    /// Chart (timeline) start of the last spawned note, used to measure the gap that drives dynamic
    /// spawn distance.
    /// </summary>
    private float _lastNoteStartTime = 0f;
    private bool _hasLastNoteStart = false;

    // keep a tiny history for "avoid same cabbage entirely"
    private readonly List<Cabbage> _recent = new List<Cabbage>();

    // computing
    float RemapClamped(float value, float inMin, float inMax, float outMin, float outMax)
    {
        // An empty or inverted input range returns the low output instead of interpolating.
        if (inMax <= inMin) return outMin;
        // InverseLerp clamps to 0..1, so values outside the input range pin to the output ends.
        float t = Mathf.InverseLerp(inMin, inMax, value);
        return Mathf.Lerp(outMin, outMax, t);
    }

    /// <summary>
    /// Maps the time gap between consecutive note starts to a maximum spawn distance, so notes
    /// farther apart in time may land farther apart in space. Example with defaults: a 1.0 s gap
    /// gives t = (1.0 - 0.25) / 1.5 = 0.5 and a distance of 2 + 0.5 * 5 = 4.5.
    /// </summary>
    float ComputeDynamicMaxDistance(float gapSeconds)
    {
        float d = RemapClamped(
            gapSeconds,
            dynamicTimeRangeSeconds.x, dynamicTimeRangeSeconds.y,
            dynamicDistanceRange.x, dynamicDistanceRange.y
        );

        // Keeps the maximum at or above minDistanceFromLast so the min/max window used in
        // PickCabbageNearLast is not inverted.
        return Mathf.Max(d, minDistanceFromLast);
    }

    [Header("Timing / Spawning")]
    [Tooltip("How early targets should appear before their hit time.")]
    public float spawnLeadTime = 1.25f;

    [Header("Judgments")]
    [Tooltip("Tightest window tier.")]
    public JudgmentSettings perfect = new JudgmentSettings
    {
        judgment = JudgmentSettings.JudgmentEnum.perfect,
        window = 0.090f,
        floaterColor = new Color(1f, 0.95f, 0.30f),
        bonkPower = 3.0f
    };

    public JudgmentSettings great = new JudgmentSettings
    {
        judgment = JudgmentSettings.JudgmentEnum.great,
        window = 0.140f,
        floaterColor = new Color(0.5f, 1f, 0.5f),
        bonkPower = 2.0f
    };

    /// <summary>
    /// The good window also sets the timeout: a target left unhit more than 1.5 times this past its
    /// deadline (0.285 s by default) is resolved as a miss.
    /// </summary>
    public JudgmentSettings good = new JudgmentSettings
    {
        judgment = JudgmentSettings.JudgmentEnum.good,
        window = 0.190f,
        floaterColor = new Color(0.6f, 0.8f, 1f),
        bonkPower = 1.0f
    };

    /// <summary>
    /// A bonkPower of 0 makes OnMissed skip the bonk entirely.
    /// </summary>
    [Tooltip("Used for misses; window is ignored.")]
    public JudgmentSettings miss = new JudgmentSettings
    {
        judgment = JudgmentSettings.JudgmentEnum.miss,
        window = 0f,
        floaterColor = new Color(1f, 0.3f, 0.3f),
        bonkPower = 0
    };
    
    [Header("Debug")]
    public bool logJudgments = false;

    // --- runtime ---
    private RhythmDatabase _db;
    private RhythmInfo _activeInfo;

    /// <summary>
    /// Chart notes sorted by tStart; the binary search in FastForwardSpawnCursorToTimelineNow
    /// relies on that order.
    /// </summary>
    private List<Note> _notes = new List<Note>();
    /// <summary>
    /// Index of the next note to spawn; every note before it has been spawned or deliberately
    /// skipped.
    /// </summary>
    private int _spawnCursor;
    
    /// <summary>
    /// Upper limit on simultaneously live targets; Initialize raises any value below 8 to 8.
    /// </summary>
    private int _maxActive = 64;
    private PooledObjectData _hitPrefab;

    /// <summary>
    /// Spawned targets not yet judged, removed when hit, timed out, finished, deactivated or
    /// cleared.
    /// </summary>
    private readonly List<RhythmHitTarget> _live = new List<RhythmHitTarget>();
    /// <summary>
    /// Presses captured by OnFireDown between frames and drained in arrival order by ProcessClicks.
    /// </summary>
    private readonly Queue<QueuedClick> _clicks = new Queue<QueuedClick>();

    private bool _enabled = false;
    private MusicManager _music;
    
    // --- Guide Trail ---
    [Header("Guide Trail")]
    [Tooltip("A Transform that has a TrailRenderer component; the Conductor will move this object.")]
    public Transform guideTrailPoint;
    
    [Tooltip("Enable/disable the visual trail that lands on targets at hit time.")]
    public bool guideTrailEnabled = true;
    
    [Tooltip("Optional easing for the hop movement (0 = linear, 1 = strong ease-in/out).")]
    [Range(0f, 1f)] public float guideTrailEase = 0.2f;

    [Tooltip("If true, dwells on a hold target until its end time.")]
    public bool guideTrailDwellOnHolds = true;

    // Runtime trail state
    private TrailRenderer _guideTrail;
    /// <summary>
    /// Pending trail segments in time order; the head is the one being animated.
    /// </summary>
    private readonly List<TrailSeg> _trail = new List<TrailSeg>();
    /// <summary>
    /// End point and time of the last scheduled segment, which become the start of the next hop.
    /// </summary>
    private Vector3 _trailLastPos;
    private float   _trailLastTime;
    private bool    _trailInitialized;
    
    // --- Debug Clicks ---
    [Header("Debug Clicks")]
    [Tooltip("Play a short SFX exactly when a note should be hit, for alignment debugging.")]
    public bool debugClicks = false;
    [Range(0f, 2f)] public float debugClickVolume = 1f;
    
    public FMODUnity.EventReference debugClickSFX;
    
    [Tooltip("Also play a click at the end of hold notes.")]
    public bool debugClickForHoldEnd = true;

    // runtime queue (resets on enable / music change / bounce transitions)
    private readonly List<ScheduledClick> _scheduledClicks = new List<ScheduledClick>();
    
    [Header("Firing Guard")]
    [Tooltip("If true, Conductor will disable ball firing while active, and for a short window after bounce ends.")]
    public bool manageAllowFiring = true;

    [Tooltip("How long to keep firing disabled after bounce state is exited.")]
    public float postBounceExitBlockSeconds = 1f;

    /// <summary>
    /// Bounce state seen on the previous Update, used to detect entering and leaving bounce.
    /// </summary>
    private bool _wasBouncing;
    /// <summary>
    /// Time.time value, not song time, before which firing stays blocked after a bounce ends.
    /// </summary>
    private float _fireBlockUntilTime;
    
    /// <summary>Difficulty value (0 = easiest). Editable in the Inspector, clamped to chart count.</summary>
    [Header("Chart Difficulty")]
    [Tooltip("0 = easiest chart. Will clamp to available charts in RhythmInfo.")]
    [SerializeField] private int rhythmDifficulty = 0;
    
    /// <summary>
    /// Timeline time from the previous bouncing frame; -1 means no sample yet, which skips the jump
    /// check.
    /// </summary>
    private float _lastTL = -1f;
    
    // --- helpers ---
    private float DSP() => _music != null ? _music.GetSongDSPSeconds() : 0f;
    /// <summary>
    /// TL is the music timeline that chart note times are on; DSP and SongTime read the song DSP
    /// clock that targets, clicks and the trail use. Both read 0 with no music manager.
    /// </summary>
    private float TL()  => _music != null ? _music.GetTimelineSeconds() : 0f;
    
    /// <summary>
    /// True only after EnableConductor(true) and while a song with rhythm data is matched.
    /// </summary>
    private bool IsConductorActive() => _enabled && _activeInfo != null;

    /// <summary>
    /// Public accessor/mutator for rhythmDifficulty that validates/clamps and rebuilds notes if needed.
    /// </summary>
    public int RhythmDifficulty
    {
        get => rhythmDifficulty;
        set
        {
            // Clamps against the current song's chart count when one is loaded, otherwise only to
            // zero or above; with no song, -2 becomes 0.
            int clamped = (_activeInfo != null) ? _activeInfo.ClampDifficulty(value) : Mathf.Max(0, value);
            // Setting the same level does nothing, so no rebuild or visual reset happens.
            if (rhythmDifficulty == clamped) return;

            rhythmDifficulty = clamped;

            // If currently playing, rebuild notes around current timeline so everything stays in sync.
            if (_enabled && _activeInfo != null)
                RebuildNotesForActiveInfo();
        }
    }
    
    /// <summary>
    /// Method forms of the property; both go through the same clamping and rebuild.
    /// </summary>
    public void SetDifficulty(int value) => RhythmDifficulty = value;
    public int GetDifficulty() => RhythmDifficulty;
    
    /// <summary>
    /// Subscribes to music, input, bounce-exit and run-start events and tries to load rhythm data
    /// for music already playing. That load only takes effect once Initialize has supplied the
    /// database and the conductor is enabled; otherwise HandleMusicChanged just clears the notes.
    /// </summary>
    private void OnEnable()
    {
        _music = Singleton.Instance.musicManager;

        if (_music != null)
        {
            _music.OnMusicChanged += HandleMusicChanged;
            var currentEvent = _music.GetCurrentEvent();  // Get the current EventReference
            if ((System.Guid)currentEvent.Guid != System.Guid.Empty)  // Check if there's a valid event
            {
                HandleMusicChanged(currentEvent);
            }
        }
        
        // --- Setup guide trail (optional) ---
        if (guideTrailPoint != null)
        {
            _guideTrail = guideTrailPoint.GetComponent<TrailRenderer>();
            if (_guideTrail == null)
                Debug.LogWarning("[Rhythm] guideTrailPoint has no TrailRenderer; the trail won't render.");
        }
        
        // Matched by the unsubscriptions in OnDisable.
        PlayerInputManager.anyFireDownAction += OnFireDown;
        GameStateMachine.ExitingBounceStateAction += OnBounceExited;
        RunManager.RunStartEvent += OnRunStarted;
    }

    private void OnDisable()
    {
        if (_music != null) _music.OnMusicChanged -= HandleMusicChanged;
        PlayerInputManager.anyFireDownAction -= OnFireDown;
        GameStateMachine.ExitingBounceStateAction -= OnBounceExited;
        RunManager.RunStartEvent -= OnRunStarted;
        // Leaves firing allowed so a disabled conductor cannot keep the player blocked.
        SetAllowFiring(true);
    }
    
    /// <summary>
    /// A new run starts back at the easiest chart and a multiplier of 1.
    /// </summary>
    private void OnRunStarted(RunManager.RunStartParams rsp)
    {
        SetDifficulty(0);
        globalPointMultiplier = 1;
    }
    
    /// <summary>
    /// Supplies the song database and pooled target prefab, then loads data for the current music;
    /// notes cannot load or spawn before this runs. A maxActive of 4 becomes 8.
    /// </summary>
    public void Initialize(RhythmDatabase db,
        PooledObjectData hitTargetPrefab,
        int maxActive)
    {
        _db = db;
        _hitPrefab = hitTargetPrefab;
        _maxActive = Mathf.Max(8, maxActive);
        _music = Singleton.Instance.musicManager;

        if (_music != null)
        {
            var currentEvent = _music.GetCurrentEvent();  // Get the current EventReference
            if ((System.Guid)currentEvent.Guid != System.Guid.Empty)  // Check if there's a valid event
            {
                HandleMusicChanged(currentEvent);
            }
        } 
    }
    
    /// <summary>
    /// Adds to the hit bonk multiplier; from 1 with an increase of 0.5, a perfect hit bonks with
    /// 3.0 * 1.5 = 4.5.
    /// </summary>
    public void IncreaseMultiplier(double multIncrease)
    {
        globalPointMultiplier += multIncrease;
    }
    
    /// <summary>
    /// Turns spawning on or off and, in both cases, drops the live list, spawn history, recency
    /// list and trail so the next target is picked as a first spawn.
    /// </summary>
    public void EnableConductor(bool on)
    {
        _enabled = on;

        _live.Clear();
        _hasLastSpawn = false;
        _hasLastNoteStart = false; _lastNoteStartTime = 0f;
        _lastCabbage = null;
        _recent.Clear();
        ResetGuideTrail();

        // Turning off returns firing control to the game right away.
        if (!_enabled)
        {
            SetAllowFiring(true);
            return;
        }

        // Music that started while disabled was not loaded, because HandleMusicChanged ignores
        // changes then, so it is loaded here.
        if (_activeInfo == null && _music != null)
        {
            var currentEvent = _music.GetCurrentEvent();
            if ((System.Guid)currentEvent.Guid != System.Guid.Empty)
            {
                HandleMusicChanged(currentEvent);
            }
        }
        
        // Skips notes already inside the lead window so enabling mid-song does not spawn a burst
        // of overdue targets.
        FastForwardSpawnCursorToTimelineNow();
    }
    
    /// <summary>
    /// Looks up rhythm data for the new music event and rebuilds the note list; while disabled or
    /// before Initialize it only clears the song so nothing spawns.
    /// </summary>
    private void HandleMusicChanged(EventReference ev)
    {
        if (!_enabled || _db == null)
        {
            _activeInfo = null;
            _notes.Clear();
            _spawnCursor = 0;
            return;
        }

        _hasLastSpawn = false;
        _lastCabbage = null;
        _recent.Clear();

        // Null when the event has no rhythm entry; Update then does nothing.
        _activeInfo = _db.FindByEvent(ev);
        _notes.Clear();
        _spawnCursor = 0;

        if (_activeInfo != null && _activeInfo.HasAnyChart)
        {
            // Ensure rhythmDifficulty is valid for this song
            rhythmDifficulty = _activeInfo.ClampDifficulty(rhythmDifficulty);

            // Parse the chart, then move the cursor past notes due within the lead window of the
            // current timeline.
            BuildNotesFromActiveInfo();
            FastForwardSpawnCursorToTimelineNow();
        }
    }

    // --- songTime is the same axis you DSP-schedule (Conductor.songStartTime/GetSongDSPSeconds) ---
    private float SongTime()
    {
        if (_music == null) return 0f;
        // If your target's audio was scheduled starting at Conductor.songStartTime,
        // this value should already be on that axis.
        return _music.GetSongDSPSeconds();
    }
    /// <summary>
    /// Reads the pause flag defensively; a missing manager or an exception counts as not paused.
    /// </summary>
    private static bool IsPaused()
    {
        try
        {
            if (Singleton.Instance?.pauseManager?.isPaused == true) return true;
        }
        catch { /* ignore if not present */ }

        try
        {
            if (Singleton.Instance?.pauseManager?.isPaused == true) return true;
        }
        catch { /* ignore if not present */ }

        return false;
    }

    /// <summary>
    /// Runs a fixed order each frame: drop dead targets, handle bounce enter and exit, detect
    /// timeline jumps, judge queued clicks, block firing, play due debug clicks, move the trail,
    /// spawn notes within the lead window, then time out late targets. Outside bounce only the
    /// transition handling and firing guard run.
    /// </summary>
    private void Update()
    {
        if (!_enabled || _activeInfo == null) return;
        
        // Runs before the pause check so destroyed or finished targets are dropped even while
        // paused.
        CleanupLiveTargets();
        
        if (IsPaused()) return; 

        bool bouncingNow = IsBouncing();

        // Handle bounce transitions to keep trail/time axes coherent
        if (!bouncingNow)
        {
            // Leaving bounce: reset state cleanly
            if (_wasBouncing)
                ClearRhythmVisualsImmediate();
            _wasBouncing = false;
            
            // Firing returns only once the post-bounce block set by OnBounceExited has passed.
            if (manageAllowFiring)
                SetAllowFiring(Time.time >= _fireBlockUntilTime);
            return;
        }

        // First bouncing frame: start the trail from the player's anchor so the first hop flies
        // from there.
        if (!_wasBouncing)
        {
            // Entering bounce: prime spawn cursor and trail start at mouse
            FastForwardSpawnCursorToTimelineNow();
            _wasBouncing = true;

            if (guideTrailPoint != null)
            {
                Vector3 anchor = GetMouseOrCameraAnchor(firstSpawnUseMouse);
                guideTrailPoint.position = anchor;
                _trailLastPos  = anchor;
                // _trailLastTime is on the DSP axis, the same one hop times use.
                _trailLastTime = SongTime();
            }
            if (_guideTrail != null)
            {
                _guideTrail.Clear();
                _guideTrail.emitting = true;
            }
        }

        var tl = TL();
        var dsp = DSP();
        
        if (_lastTL >= 0f)
        {
            // A backward timeline step of more than 2 ms is taken as a pause or rewind, and a
            // forward jump over 1.25 lead times (1.5625 s by default) as a seek; either one
            // re-aims the cursor at the new position.
            bool pauseDetected = tl < (_lastTL - 0.002f);
            bool seekDetected  = (tl - _lastTL) > (spawnLeadTime * 1.25f);
            if (pauseDetected || seekDetected)
                FastForwardSpawnCursorToTimelineNow();
        }
        _lastTL = tl;
        
        ProcessClicks();
        // Held false on every bouncing frame; the non-bouncing branch lifts it after bounce ends.
        SetAllowFiring(false);
        PumpDebugClicks(dsp); // plays clicks exactly in time

        // IMPORTANT: move trail FIRST so we see the angle/tangent from "now"
        UpdateGuideTrail(dsp);
        
        // Spawn upcoming notes (compare chart time to TL)
        if (IsBouncing())
        {
            // Spawns while the next note starts within spawnLeadTime of the timeline and there is
            // room; with lead 1.25 and TL 10.0, a note at 11.2 spawns and one at 11.3 waits. At
            // _maxActive the note stays at the cursor until a slot frees. The cursor advances even
            // when no cabbage was found, so that note is dropped.
            while (_spawnCursor < _notes.Count &&
                   (_notes[_spawnCursor].tStart - tl) <= spawnLeadTime &&
                   _live.Count < _maxActive)
            {
                SpawnTargetTimelineMapped(_notes[_spawnCursor], tl, dsp);
                _spawnCursor++;
            }
        }

        // Timeout unhit notes
        var song = SongTime();
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            var t = _live[i];
            if (t == null || t.IsFinished) continue;

            // Holds time out from their end, taps from their start; with the default good window a
            // tap expires 0.285 s after its hit time.
            float deadline = t.IsHold ? t.HitEnd : t.HitStart;
            if (song - deadline > (good.window * 1.5f))
            {
                t.ResolveMiss();
                _live.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Spawns a target for one note with chart times used directly as song DSP times, whereas
    /// SpawnTargetTimelineMapped shifts them by the current timeline-to-DSP difference.
    /// </summary>
    private void SpawnTarget(Note n, float songNow)
    {
        if (IsPaused()) return;
        if (!IsBouncing()) return;
        
        float gapToLastNoteStart;
        if (_hasLastNoteStart) gapToLastNoteStart = Mathf.Max(0f, n.tStart - _lastNoteStartTime);
        else gapToLastNoteStart = Mathf.Max(0f, n.tStart - songNow);

        float dynMax = useDynamicSpawnDistance
            ? ComputeDynamicMaxDistance(gapToLastNoteStart)
            : maxDistanceFromLast;

        Vector3 pos;
        Cabbage cab;

        if (!_hasLastSpawn)
        {
            cab = PickFirstCabbage(out pos,
                dynamicAffectsFirstSpawn ? new float?(dynMax) : null);
        }
        else
        {
            cab = PickCabbageNearLast(out pos, dynMax);
        }
        
        if (cab == null) return;

        var go = _hitPrefab.Spawn(pos, Quaternion.identity);
        var target = go.GetComponent<RhythmHitTarget>();
        if (target == null)
        {
            Debug.LogWarning("Hit prefab missing RhythmHitTarget.");
            return;
        }

        System.Func<float> nowFn = () => SongTime();

        target.Configure(
            kind: n.kind,
            tStart: n.tStart,
            tEnd: n.tEnd,
            currentSongTime: songNow,
            perfectWin: perfect.window,
            greatWin: great.window,
            goodWin: good.window,
            onHit: OnHitJudged,
            onMiss: OnMissed,
            cab: cab,
            songTimeProvider: nowFn,
            isPausedProvider: IsPaused
        );

        _live.Add(target);
        _lastSpawnPos = pos;
        _lastCabbage = cab;
        _hasLastSpawn = true;
        _lastNoteStartTime = n.tStart; _hasLastNoteStart = true;
        AddToRecent(cab);

        // Advance the invisible trail (arrives exactly at tStart with correct tangent)
        ScheduleTrailHop(pos, n.tStart, isHold: (n.kind == Note.Kind.Hold), holdEndTime: n.tEnd);
        
        ScheduleDebugClick(n.tStart, pos);
        if (n.kind == Note.Kind.Hold && debugClickForHoldEnd)
            ScheduleDebugClick(n.tEnd, pos);
    }

    // Called by targets OR when close to end
    private void OnHitJudged(RhythmHitTarget.Judgment j, Cabbage cab, Vector2 worldPos)
    {
        // Any judgment other than the three hit tiers uses the miss settings.
        JudgmentSettings judgmentSettings = j switch
        {
            RhythmHitTarget.Judgment.Perfect => perfect,
            RhythmHitTarget.Judgment.Great => great,
            RhythmHitTarget.Judgment.Good => good,
            _ => miss,
        };
        {
            // SFX
            if (judgmentSettings.sfx != null)
                judgmentSettings.sfx.Play(worldPos);

            // VFX
            if (judgmentSettings.vfx != null)
                judgmentSettings.vfx.Spawn(worldPos, Quaternion.identity);

            // Floater Text
            if (!string.IsNullOrEmpty(judgmentSettings.judgmentNameSingular.GetLocalizedString()))
                TryShowFloater(worldPos, judgmentSettings.judgmentNameSingular.GetLocalizedString(), judgmentSettings.floaterColor);

            // (Optional) Ball reactions
            if (cab != null && j != RhythmHitTarget.Judgment.Miss)
            {
                // points are per point cabbage value
                if (judgmentSettings.bonkPower > 0f)
                {
                    // Bonk strength is the tier's power times the run multiplier; a great with
                    // multiplier 2 gives 2.0 * 2 = 4.
                    BonkParams bonkParams = new BonkParams()
                    {
                        bonkerPower = judgmentSettings.bonkPower * globalPointMultiplier,
                        collisionPos = worldPos,
                        bonkedCabbage = cab,
                        bonkable = cab
                    };
                    cab.Bonk(bonkParams);
                }
            }
            
            // Raised for every judgment passed in, including a Miss routed through this method.
            JudgmentHitEvent?.Invoke(judgmentSettings.judgment, worldPos, cab);
        }
    }

    /// <summary>
    /// Effects for a target resolved as a miss; the bonk power is not scaled by the multiplier, the
    /// default power of 0 skips the bonk, and no JudgmentHitEvent is raised.
    /// </summary>
    private void OnMissed(Cabbage cab, Vector2 worldPos)
    {
        {
            // SFX
            if (miss.sfx != null)
                miss.sfx.Play(worldPos);

            // VFX
            if (miss.vfx != null)
                miss.vfx.Spawn(worldPos, Quaternion.identity);

            // Floater Text
            if (!string.IsNullOrEmpty(miss.judgmentNameSingular.GetLocalizedString()))
                TryShowFloater(worldPos, miss.judgmentNameSingular.GetLocalizedString(), miss.floaterColor);
            
            // (Optional) Ball reactions
            if (cab != null && !(miss.bonkPower == 0.0f))
            {
                // points are per point cabbage value
                BonkParams bonkParams = new BonkParams()
                {
                    bonkerPower = miss.bonkPower,
                    collisionPos = worldPos,
                    bonkedCabbage = cab,
                    bonkable = cab
                };
                cab.Bonk(bonkParams);
            }
        }
    }

    /// <summary>
    /// Pops the localized judgment text at the target position in the tier's color.
    /// </summary>
    private void TryShowFloater(Vector2 pos, string text, Color color)
    {
        Singleton.Instance.floaterManager.SpawnPopFloater(text, pos, color);
    }
    
    /// <summary>
    /// Keeps the last avoidRecentCount cabbages, oldest first; with 3 and picks A, B, C, D the list
    /// ends as B, C, D. Duplicates are allowed, and a count of 0 disables tracking.
    /// </summary>
    private void AddToRecent(Cabbage cab)
    {
        if (cab == null || avoidRecentCount <= 0) return;
        _recent.Add(cab);
        int max = Mathf.Max(0, avoidRecentCount);
        if (_recent.Count > max) _recent.RemoveAt(0);
    }

    /// <summary>
    /// Linear scan of at most avoidRecentCount entries; always false when avoidance is off.
    /// </summary>
    private bool IsRecent(Cabbage cab)
    {
        if (cab == null || avoidRecentCount <= 0) return false;
        for (int i = 0; i < _recent.Count; i++)
            if (_recent[i] == cab) return true;
        return false;
    }
    
    /// <summary>
    /// Moves the cursor, by binary search over the sorted notes, to the first note starting after
    /// timeline now plus the lead time; notes at or before that bound are skipped, not spawned.
    /// Example: notes at 1, 2 and 3 s with TL 0.5 and lead 1.25 give a bound of 1.75 and a cursor
    /// of 1, so the note at 2 s spawns next.
    /// </summary>
    private void FastForwardSpawnCursorToTimelineNow()
    {
        if (_activeInfo == null || _notes.Count == 0 || _music == null)
        {
            _spawnCursor = 0; return;
        }

        float tlNow    = TL() + spawnLeadTime;
        int lo = 0, hi = _notes.Count;

        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            // Upper-bound search: notes whose start equals the bound are also passed over.
            if (_notes[mid].tStart <= tlNow) lo = mid + 1; else hi = mid;
        }
        _spawnCursor = Mathf.Clamp(lo, 0, _notes.Count);
    }

    // Visual anchor: where the ball would start from
    private Vector3 GetMouseOrCameraAnchor(bool preferMouse)
    {
        // Mouse world position from the input manager, else the main camera's position, else the
        // origin.
        if (preferMouse)
            return Singleton.Instance.playerInputManager.mousePosWorldSpace;
        
        if (Camera.main != null) return Camera.main.transform.position;
        return Vector3.zero;
    }

    // Closest cabbage to anchor with distance window, excluding recent unless forced
    private Cabbage PickFirstCabbage(out Vector3 pos, float? maxOverride = null)
    {
        // pos stays zero when null is returned.
        pos = Vector3.zero;

        var all = GameSingleton.Instance?.gameStateMachine?.activeCabbages;
        if (all == null || all.Count == 0) return null;

        var anchor = GetMouseOrCameraAnchor(firstSpawnUseMouse);
        // An override comes from dynamic distance when dynamicAffectsFirstSpawn is set; zero or
        // less removes the upper bound.
        float maxDistSq = (maxOverride.HasValue ? maxOverride.Value : firstSpawnMaxDistance);
        maxDistSq = (maxDistSq > 0f) ? maxDistSq * maxDistSq : float.PositiveInfinity;
        // Distances are compared squared, so both limits are squared once here; 0.5 becomes 0.25.
        float minDistSq = Mathf.Max(0f, firstSpawnMinDistance);
        minDistSq *= minDistSq;

        Cabbage bestFree = null, bestRec = null, closestOverall = null;
        float fDist = float.MaxValue, fRecDist = float.MaxValue, fAll = float.MaxValue;

        foreach (var c in all)
        {
            var p = c.transform.position;
            var d = (p - anchor).sqrMagnitude;

            // Tracked before the window checks so there is a last-resort pick whenever cabbages
            // exist.
            if (d < fAll) { fAll = d; closestOverall = c; }
            if (d > maxDistSq) continue;
            if (d < minDistSq) continue;

            // With preferNonRecent off, every in-window cabbage lands in the second bucket, so
            // recency is ignored.
            if (preferNonRecent && !IsRecent(c))
            {
                if (d < fDist) { fDist = d; bestFree = c; }
            }
            else
            {
                if (d < fRecDist) { fRecDist = d; bestRec = c; }
            }
        }

        // Preference order: nearest non-recent in the window, then nearest recent in the window,
        // then nearest anywhere.
        var chosen = bestFree ?? bestRec ?? closestOverall;

        if (chosen == null) return null;
        pos = chosen.transform.position;
        return chosen;
    }

    // Closest cabbage to last position with distance window, excluding lastCabbage & recent if possible
    private Cabbage PickCabbageNearLast(out Vector3 pos, float maxDistOverride)
    {
        pos = Vector3.zero;

        var all = GameSingleton.Instance?.gameStateMachine?.activeCabbages;
        if (all == null || all.Count == 0) return null;

        var anchor = _lastSpawnPos;

        // maxDistOverride already equals maxDistanceFromLast when dynamic distance is off, so both
        // branches agree in that case.
        float maxDistToUse = useDynamicSpawnDistance ? maxDistOverride : maxDistanceFromLast;
        float maxDistSq = (maxDistToUse > 0f) ? maxDistToUse * maxDistToUse : float.PositiveInfinity;

        float minDistSq = Mathf.Max(0f, minDistanceFromLast);
        minDistSq *= minDistSq;

        Cabbage bestFree = null, bestRec = null, closestOverall = null;
        float fDist = float.MaxValue, fRecDist = float.MaxValue, fAll = float.MaxValue;

        foreach (var c in all)
        {
            var p = c.transform.position;
            var d = (p - anchor).sqrMagnitude;

            // track closest overall (even if outside window or repeated) for absolute fallback
            if (d < fAll) { fAll = d; closestOverall = c; }

            if (d > maxDistSq) continue;
            if (d < minDistSq) continue;

            // hard exclude last cabbage if requested
            if (avoidImmediateRepeat && _lastCabbage != null && c == _lastCabbage) continue;

            if (preferNonRecent && !IsRecent(c))
            {
                if (d < fDist) { fDist = d; bestFree = c; }
            }
            else
            {
                if (d < fRecDist) { fRecDist = d; bestRec = c; }
            }
        }

        // The overall-closest fallback is handled separately here so it can still avoid the
        // previous cabbage.
        var chosen = bestFree ?? bestRec;

        if (chosen == null)
        {
            // absolute fallback: closest while still avoiding last (if enabled)
            if (avoidImmediateRepeat && _lastCabbage != null && closestOverall == _lastCabbage)
            {
                // Second pass finds the nearest cabbage other than the previous one; it is null
                // only when the previous cabbage is the only one present.
                Cabbage altClosest = null;
                float altClosestDist = float.MaxValue;
                foreach (var c in all)
                {
                    if (c == _lastCabbage) continue;
                    var d = ((c.transform.position) - anchor).sqrMagnitude;
                    if (d < altClosestDist) { altClosestDist = d; altClosest = c; }
                }
                chosen = altClosest ?? closestOverall;
            }
            else
            {
                chosen = closestOverall;
            }
        }

        pos = chosen.transform.position;
        return chosen;
    }
    
    /// <summary>
    /// Inserts after any entry at the same or earlier time, keeping the list sorted and equal times
    /// in schedule order; does nothing unless debug clicks are on and a sound is set.
    /// </summary>
    private void ScheduleDebugClick(float atSongTime, Vector3 pos)
    {
        if (!debugClicks || debugClickSFX.IsNull) return;
        var item = new ScheduledClick { songTime = atSongTime, worldPos = pos };
        int i = 0;
        for (; i < _scheduledClicks.Count; i++)
            if (_scheduledClicks[i].songTime > atSongTime) break;
        _scheduledClicks.Insert(i, item);
    }
    
    /// <summary>
    /// Plays every click whose time has arrived, from the front, then removes them in one call; a
    /// frame that skips past several plays them together.
    /// </summary>
    private void PumpDebugClicks(float songNow)
    {
        int played = 0;
        for (int i = 0; i < _scheduledClicks.Count; i++)
        {
            if (_scheduledClicks[i].songTime > songNow) break;
            FMOD.Studio.EventInstance instance = FMODUnity.RuntimeManager.CreateInstance(debugClickSFX);
            instance.setVolume(debugClickVolume);
            instance.start();
            // Releasing right after start lets FMOD free the one-shot instance once it finishes
            // playing.
            instance.release();
            played++;
        }
        if (played > 0) _scheduledClicks.RemoveRange(0, played);
    }

    // ---- Input buffering: capture clicks ----
    private void OnFireDown()
    {
        if (!_enabled) return;
        if (!IsBouncing()) return;
        
        var input = Singleton.Instance?.playerInputManager;
        if (input == null) return;
        // The DSP time at the press is stored, so judging in the next Update uses when the player
        // clicked, not when the frame ran.
        float t = SongTime();
        Vector2 mouse = input.mousePosWorldSpace;

        _clicks.Enqueue(new QueuedClick
        {
            songTime = t,
            worldPos = mouse
        });
    }

    /// <summary>
    /// Judges each queued click against live targets whose hit radius contains it and resolves at
    /// most one target per click. A higher tier wins (Perfect over all, Great over Good), and
    /// within a tier the smaller time error wins.
    /// </summary>
    private void ProcessClicks()
    {
        while (_clicks.Count > 0)
        {
            var click = _clicks.Dequeue();

            // find nearest live, unfinished target
            RhythmHitTarget best = null;
            RhythmHitTarget.Judgment bestJ = RhythmHitTarget.Judgment.Miss;
            float bestDt = float.MaxValue;
            Vector2 bestPos = click.worldPos;

            for (int i = 0; i < _live.Count; i++)
            {
                var inst = _live[i];
                if (inst == null || inst.IsFinished) continue;

                // distance gate (optional)
                var dX = click.worldPos - (Vector2)inst.transform.position;
                // Squared comparison; a radius of 0.5 admits clicks within 0.25 squared units.
                if (dX.sqrMagnitude > (inst.hitRadius * inst.hitRadius))
                    continue;
                
                var j = inst.JudgeAt(click.songTime, click.worldPos, out var pos);
                if (j == RhythmHitTarget.Judgment.Miss)
                    continue;

                // compute time offset for sorting (use same ideal time judged)
                float ideal = inst.IsHold
                    ? Mathf.Abs(click.songTime - Mathf.Clamp(click.songTime, inst.HitStart, inst.HitEnd))
                    : Mathf.Abs(click.songTime - inst.HitStart);

                // better = higher judgment class, else closer in time
                bool better =
                    (j == RhythmHitTarget.Judgment.Perfect && bestJ != RhythmHitTarget.Judgment.Perfect) ||
                    (j == RhythmHitTarget.Judgment.Great   && bestJ == RhythmHitTarget.Judgment.Good)   ||
                    (j == bestJ && ideal < bestDt);

                // The first non-miss candidate is taken regardless of tier and later ones replace
                // it only if better; a Good 20 ms off followed by a Great 60 ms off picks the
                // Great.
                if (best == null || better)
                {
                    best = inst; bestJ = j; bestDt = ideal; bestPos = pos;
                }
            }

            if (best != null)
            {
                if (logJudgments)
                    Debug.Log($"[Rhythm] {bestJ}  dt={bestDt*1000f:0.#}ms  t={click.songTime:0.000}");

                // ResolveHit passes the judgment to OnHitJudged (effects and score), once, and starts the
                // target's fade; it leaves the live list now, so the timeout can't also count it a miss.
                best.ResolveHit(bestJ, bestPos);
                _live.Remove(best);
            }
            else
            {
                if (logJudgments)
                    Debug.Log($"[Rhythm] Miss (no target in radius)  t={click.songTime:0.000}");
            }
        }
    }
    
    // Try StateMachine.InBounceState first; fallback to a simple heuristic if missing.
    private static bool IsBouncing()
    {
        try
        {
            return GameStateMachine.IsInBounceState();
        }
        catch
        {
            // fallback heuristic (rarely needed if StateMachine exists)
            return true; // be permissive rather than breaking sync
        }
    }
    
    /// <summary>
    /// Drops pending segments, restarts trail timing from the guide point's current position at
    /// song now, and stops the renderer emitting until the next hop.
    /// </summary>
    private void ResetGuideTrail()
    {
        _trail.Clear();
        _trailInitialized = false;
        if (guideTrailPoint != null)
        {
            _trailLastPos = guideTrailPoint.position;
        }
        _trailLastTime = SongTime();

        if (_guideTrail != null)
        {
            _guideTrail.emitting = false;
            _guideTrail.Clear();
        }
    }

    // Schedule a hop segment that lands exactly at tStart.
    private void ScheduleTrailHop(Vector3 nextPos, float nextTime, bool isHold, float holdEndTime)
    {
        if (!guideTrailEnabled || guideTrailPoint == null) return;

        // start/restart the trail renderer so it doesn't "draw" a long straight chord across pauses
        if (_guideTrail != null && !_guideTrail.emitting)
        {
            _guideTrail.Clear();
            _guideTrail.emitting = true;
        }

        // now is on the DSP clock, matching the hop times passed in by SpawnTargetTimelineMapped.
        var now = SongTime();
        // The first hop after a reset starts from the guide point at the current time, so it spans
        // the whole lead time.
        if (!_trailInitialized)
        {
            _trailLastPos = guideTrailPoint.position;
            if (_trailLastPos == Vector3.zero) _trailLastPos = nextPos; // snap to first target on first hop
            _trailLastTime = now;
            _trailInitialized = true;
        }

        // Segment 1: move to the new note
        _trail.Add(new TrailSeg
        {
            fromPos = _trailLastPos,
            fromTime = _trailLastTime,
            toPos = nextPos,
            toTime = nextTime,
        });

        // Optional Segment 2: dwell on hold until the end
        if (isHold && guideTrailDwellOnHolds && holdEndTime > nextTime)
        {
            // A zero-length move that holds the point on the target until the hold ends.
            _trail.Add(new TrailSeg
            {
                fromPos = nextPos,
                fromTime = nextTime,
                toPos = nextPos,
                toTime = holdEndTime
            });

            // The next hop then starts only after the hold ends.
            _trailLastPos = nextPos;
            _trailLastTime = holdEndTime;
        }
        else
        {
            _trailLastPos = nextPos;
            _trailLastTime = nextTime;
        }
    }

    /// <summary>
    /// Blends linear and S-shaped timing: k 0 is linear, k 1 is SmoothStep, and values between use
    /// u^a / (u^a + (1-u)^a) with a from 1 to 2. Example: k 0.5 gives a = 1.5, and u 0.25 maps to
    /// 0.125 / (0.125 + 0.65), about 0.16.
    /// </summary>
    private static float EaseInOut(float t, float k)
    {
        if (k <= 0f) return Mathf.Clamp01(t);
        if (k >= 1f) return Mathf.SmoothStep(0f, 1f, t);
        float u = Mathf.Clamp01(t);
        float a = Mathf.Lerp(1f, 2f, k);
        return Mathf.Pow(u, a) / (Mathf.Pow(u, a) + Mathf.Pow(1f - u, a));
    }

    // Drive the guide point along the queued segments.
    private void UpdateGuideTrail(float songNow)
    {
        // Segments whose end time has passed snap the point to their end and are dropped, so a
        // long frame never leaves it behind; the remaining head is then interpolated by eased
        // progress.
        if (!guideTrailEnabled || guideTrailPoint == null) return;

        while (_trail.Count > 0 && songNow >= _trail[0].toTime)
        {
            guideTrailPoint.position = _trail[0].toPos;
            _trail.RemoveAt(0);
        }

        if (_trail.Count == 0) return;
        var seg = _trail[0];
        // The floor on duration avoids dividing by zero for a hop scheduled at the current
        // instant.
        float dur = Mathf.Max(0.0001f, seg.toTime - seg.fromTime);
        float t = (songNow - seg.fromTime) / dur;
        t = EaseInOut(t, guideTrailEase);
        guideTrailPoint.position = Vector3.Lerp(seg.fromPos, seg.toPos, Mathf.Clamp01(t));
    }
    
    // --- Pause/Stop handling ---
    private void OnBounceExited()
    {
        // Ignored unless enabled with a song loaded; otherwise clears targets and blocks firing
        // for postBounceExitBlockSeconds (1 s by default), which Update lifts once Time.time
        // passes it.
        if (!IsConductorActive()) return;
        ClearRhythmVisualsImmediate();
        _fireBlockUntilTime = Time.time + postBounceExitBlockSeconds;
        SetAllowFiring(false);
    }

    /// <summary>
    /// Deactivates every live target without judging it, so no hit or miss callbacks fire, and
    /// resets scheduled clicks, the trail and all spawn history so the next spawn starts as a first
    /// spawn.
    /// </summary>
    private void ClearRhythmVisualsImmediate()
    {
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            var t = _live[i];
            if (t != null) t.gameObject.SetActive(false);
        }
        _live.Clear();
        _scheduledClicks?.Clear();
        _trail.Clear();
        _trailInitialized = false;
        if (_guideTrail != null)
        {
            _guideTrail.emitting = false;
            _guideTrail.Clear();
        }
        _hasLastSpawn = false;
        _lastCabbage = null;
        _recent.Clear();
        _hasLastNoteStart = false;
        _lastNoteStartTime = 0f;
        _lastSpawnPos = Vector3.zero;
    }

    /// <summary>
    /// No-op when manageAllowFiring is off; a missing or throwing state machine is ignored.
    /// </summary>
    private void SetAllowFiring(bool allowed)
    {
        if (!manageAllowFiring) return;
        try
        {
            var gsm = GameSingleton.Instance?.gameStateMachine;
            if (gsm != null) gsm.AllowFiring(allowed);
        }
        catch { /* ignore if not available */ }
    }
    
    /// <summary>
    /// Shifts a chart time onto the DSP clock by its distance from the current timeline time; with
    /// TL 10.0 and DSP 10.05, a note at 11.0 maps to 11.05.
    /// </summary>
    private float ChartTimeToDSPNow(float chartTime, float tlNow, float dspNow)
    {
        // target is `chartTime - tlNow` seconds away in timeline; map to DSP by the same delta
        return dspNow + (chartTime - tlNow);
    }

    /// <summary>
    /// The spawn path Update uses: picks a cabbage, converts the note's chart times to DSP,
    /// configures the pooled target, and records the spawn for distance, recency and trail
    /// tracking. Returns without changes when paused, not bouncing or when no cabbage is found.
    /// </summary>
    private void SpawnTargetTimelineMapped(Note n, float tlNow, float dspNow)
    {
        if (IsPaused()) return;
        if (!IsBouncing()) return;

        // Distance based on gap from the last note START to this note START (timeline seconds)
        float gapToLastNoteStart;
        // Gap to the previous note start, or to timeline now for the first note; negative gaps
        // count as 0, which gives the smallest dynamic distance.
        if (_hasLastNoteStart) gapToLastNoteStart = Mathf.Max(0f, n.tStart - _lastNoteStartTime);
        else gapToLastNoteStart = Mathf.Max(0f, n.tStart - tlNow);

        float dynMax = useDynamicSpawnDistance
            ? ComputeDynamicMaxDistance(gapToLastNoteStart)
            : maxDistanceFromLast;

        Vector3 pos; Cabbage cab;
        if (!_hasLastSpawn)
        {
            cab = PickFirstCabbage(out pos, dynamicAffectsFirstSpawn ? new float?(dynMax) : null);
        }
        else
        {
            cab = PickCabbageNearLast(out pos, dynMax);
        }
        if (cab == null) return;

        // Map chart time -> DSP axis for targets + clicks
        float startDSP = ChartTimeToDSPNow(n.tStart, tlNow, dspNow);
        // Taps get an end equal to their start.
        float endDSP   = (n.kind == Note.Kind.Hold) ? ChartTimeToDSPNow(n.tEnd, tlNow, dspNow) : startDSP;

        var go = _hitPrefab.Spawn(pos, Quaternion.identity);
        var target = go.GetComponent<RhythmHitTarget>();
        if (target == null) { Debug.LogWarning("Hit prefab missing RhythmHitTarget."); return; }

        // Compare judgments on DSP timeline
        target.Configure(
            kind: n.kind,
            tStart: startDSP,
            tEnd:   endDSP,
            currentSongTime: dspNow,
            perfectWin: perfect.window,
            greatWin: great.window,
            goodWin: good.window,
            onHit: OnHitJudged,
            onMiss: OnMissed,
            cab: cab,
            songTimeProvider: () => DSP(),
            isPausedProvider: IsPaused
        );

        _live.Add(target);
        _lastSpawnPos = pos;
        _lastCabbage = cab;
        _hasLastSpawn = true;
        // Stored in chart time, not DSP, because it is only compared with later chart start times.
        _lastNoteStartTime = n.tStart; _hasLastNoteStart = true;
        AddToRecent(cab);

        // Trail uses given times (they already match whatever axis you pass)
        ScheduleTrailHop(pos, startDSP, isHold: (n.kind == Note.Kind.Hold), holdEndTime: endDSP);

        // Debug click exactly at startDSP and optionally endDSP
        ScheduleDebugClick(startDSP, pos);
        if (n.kind == Note.Kind.Hold && debugClickForHoldEnd)
            ScheduleDebugClick(endDSP, pos);
    }
    
    /// <summary>
    /// Drops targets that were destroyed, deactivated or finished, and resolves as a miss those
    /// more than 1.5 good windows past their deadline.
    /// </summary>
    private void CleanupLiveTargets(bool forceMissOnTimeout = true)
    {
        if (_live.Count == 0) return;

        // Use the SAME axis as spawnTime (DSP) to avoid premature deletion
        float now = SongTime();

        for (int i = _live.Count - 1; i >= 0; i--)
        {
            var inst = _live[i];

            // If the target was destroyed (e.g., lost node), remove from list
            if (inst == null || !inst.gameObject.activeInHierarchy)
            {
                _live.RemoveAt(i);
                continue;
            }

            // If it already finished, make sure we drop it
            if (inst.IsFinished)
            {
                _live.RemoveAt(i);
                continue;
            }

            // Failsafe: if it somehow lingers far past its deadline, resolve as a miss and clean it up
            float holdEnd   = inst.IsHold ? inst.HitEnd : inst.HitStart;
            if (now - holdEnd > good.window * 1.5f)
            {
                if (forceMissOnTimeout)
                {
                    inst.ResolveMiss();
                }
                _live.RemoveAt(i);
                continue;
            }
        }
    }

    /// <summary>
    /// Returns null for an enum value with no matching tier.
    /// </summary>
    public JudgmentSettings GetJudgmentSettings(JudgmentSettings.JudgmentEnum judgment)
    {
        switch (judgment)
        {
            case JudgmentSettings.JudgmentEnum.perfect:
                return perfect;
            case JudgmentSettings.JudgmentEnum.great:
                return great;                    
            case JudgmentSettings.JudgmentEnum.good:
                return good;                      
            case JudgmentSettings.JudgmentEnum.miss:
                return miss;
        }
        
        return null;
    }
    
    /// <summary>
    /// Parses the MIDI chart for the current difficulty into notes: key 60 becomes a tap, 62 a
    /// hold, and other keys are ignored. Each time gets the song offset plus
    /// globalChartOffsetSeconds, so with offsets 0.05 and 0.1 a note at 2.0 s starts at 2.15.
    /// </summary>
    private void BuildNotesFromActiveInfo()
    {
        _notes.Clear();

        byte[] bytes = _activeInfo.GetMidiBytes(rhythmDifficulty);
        if (bytes == null || bytes.Length == 0) return;

        // Tell the parser the file BPM so it can convert ticks -> seconds correctly.
        var parsed = MinimalMidiParser.Parse(bytes, _activeInfo.bpm); // pass bpm
        float globalOffsetSec = _activeInfo != null ? _activeInfo.offsetSeconds : 0f;
        globalOffsetSec += globalChartOffsetSeconds;
        foreach (var mn in parsed)
        {
            if (mn.noteNumber == 60) // note 60 -> Tap
            {
                _notes.Add(new Note {
                    kind = Note.Kind.Tap,
                    tStart = mn.startSec + globalOffsetSec,
                    tEnd   = mn.startSec + globalOffsetSec
                });
            }
            else if (mn.noteNumber == 62) // note 62 -> Hold
            {
                _notes.Add(new Note {
                    kind = Note.Kind.Hold,
                    tStart = mn.startSec + globalOffsetSec,
                    tEnd   = mn.endSec   + globalOffsetSec
                });
            }
        }

        // Sorted because the spawn cursor and its binary search assume ascending start times.
        _notes.Sort((a, b) => a.tStart.CompareTo(b.tStart));
    }
    
    //To be able to safely incorporate changing mid-song
    private void RebuildNotesForActiveInfo()
    {
        // Snap spawn cursor to "now" so we don't accidentally resurrect old notes
        FastForwardSpawnCursorToTimelineNow();

        // Clear visuals/state, then rebuild + re-prime
        ClearRhythmVisualsImmediate();
        // The cursor is set again against the new list, since the earlier index pointed into the
        // old one.
        BuildNotesFromActiveInfo();
        FastForwardSpawnCursorToTimelineNow();
    }

    /// <summary>
    /// One chart note in timeline seconds; for taps tEnd equals tStart.
    /// </summary>
    public struct Note
    {
        public Kind kind;
        public float tStart;
        public float tEnd;

        public enum Kind
        {
            Tap = 0,
            Hold = 1,
        }
    }

    /// <summary>
    /// A buffered press: DSP song time and mouse world position.
    /// </summary>
    private struct QueuedClick
    {
        public float songTime;
        public Vector2 worldPos;
    }

    /// <summary>
    /// A pending debug click on the DSP axis; only songTime is read when playing.
    /// </summary>
    private struct ScheduledClick
    {
        public float songTime;
        public Vector3 worldPos;
    }

    /// <summary>
    /// One trail move: the point goes from fromPos to toPos between the two DSP times.
    /// </summary>
    private struct TrailSeg
    {
        public Vector3 fromPos;
        public float fromTime;
        public Vector3 toPos;
        public float toTime;
    }
}
