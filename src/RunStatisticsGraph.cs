/*
 * Draws a run's per-layer round scores against per-layer round goals inside a UI rect, using two
 * LineRenderers, pooled clickable score markers, optional boss markers and a floating value label.
 * Every draw takes the same path. BuildGraphLayerInfos gathers one entry per map layer from run
 * statistics, a difficulty or generated test curves. BuildGraphDataForRange turns a slice of those
 * entries into parallel point lists, with gaps carried forward and the live round score merged in.
 * The zoom helpers then pick raw x/y ranges, and GetGraphLocalFromRaw maps each raw value into the
 * rect. Drawing happens either instantly (full run with real statistics) or as a coroutine that
 * reveals the lines in one sweep or segment by segment. Run events and the two toggles call
 * RedrawGraph, which stops this component's coroutines and clears lines and markers before
 * starting a new draw; tracked markers are returned to their pool or destroyed on every clear.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// While enabled it redraws on RunManager's static run-start and map-point events; public methods
/// allow external redraws, zoom overrides, ranged draws and timed playback.
/// </summary>
public class RunStatisticsGraph : MonoBehaviour
{
    #region Types

    /// <summary>
    /// Chooses which layers feed the graph. With real statistics, FullRun builds one entry per
    /// layer of the whole map and draws instantly. CurrentMapLayer builds entries only from
    /// recorded layer statistics plus the layer the player is on.
    /// </summary>
    public enum DrawMode
    {
        CurrentMapLayer,
        FullRun
    }

    /// <summary>
    /// Where score values come from; useTestData forces TestData whatever value is chosen here (see
    /// EffectiveScoreSource).
    /// </summary>
    public enum ScoreLineSource
    {
        TestData,
        CurrentRunStatistics
    }

    /// <summary>
    /// Where goal values come from. GenerateFromDifficulty asks the current Difficulty for each
    /// layer's round goal, and useTestData forces TestData.
    /// </summary>
    public enum GoalLineSource
    {
        TestData,
        GenerateFromDifficulty
    }

    /// <summary>
    /// Decides how the raw axis range is chosen for a draw.
    /// </summary>
    public enum ZoomMode
    {
        /// <summary>
        /// Uses the staticXMin/Max or staticYMin/Max fields as they stand.
        /// </summary>
        Static,
        /// <summary>
        /// Fits the range to all points once, before any animation starts.
        /// </summary>
        ZoomFullOnDrawStart,
        /// <summary>
        /// Only the y axis honours this: its range is refit to the points revealed so far on every
        /// animation frame, while the x range treats it like ZoomFullOnDrawStart.
        /// </summary>
        ZoomDuringDraw
    }

    /// <summary>
    /// Per-point data for one draw. The four lists are parallel and filled together in
    /// BuildGraphDataForRange, so index i in each describes the same point.
    /// </summary>
    private struct GraphData
    {
        /// <summary>
        /// The point's mapLayerIndex stored as a float; code that needs the layer back rounds it
        /// with Mathf.RoundToInt.
        /// </summary>
        public List<float> xValues;
        /// <summary>
        /// Score to plot, which may be a carried-forward earlier score or the live round score
        /// rather than a stored final score.
        /// </summary>
        public List<float> scoreRaw;
        public List<float> goalRaw;
        /// <summary>
        /// True only when the score came from the layer's own stored or test value; markers are
        /// spawned only for points where this is true.
        /// </summary>
        public List<bool> hasRealScore;
        /// <summary>
        /// True when at least one point had a stored, test or live score; when false, the draw
        /// methods give the score line no points.
        /// </summary>
        public bool anyScore;
    }

    /// <summary>
    /// One map layer's values before gaps are filled. The has* flags tell BuildGraphDataForRange
    /// whether each raw value is meaningful or must be carried forward.
    /// </summary>
    private struct GraphLayerInfo
    {
        /// <summary>
        /// The map layer this entry describes; it becomes the point's x value and is the key
        /// TryGetListIndexForLayer searches for.
        /// </summary>
        public int mapLayerIndex;
        public bool hasScore;
        public float scoreRaw;
        public bool hasGoal;
        public float goalRaw;
    }

    #endregion

    #region Inspector

    /// <summary>
    /// statisticsManager is filled from Singleton in Awake when left empty in the inspector.
    /// </summary>
    [Header("References")]
    public RunStatisticsManager statisticsManager;
    public LineRenderer roundScoreLine;
    public LineRenderer roundGoalLine;
    /// <summary>
    /// Its rect, in local space, is the plotting area. Every plotted position is first computed in
    /// this transform's local space, then converted through world space for the other transforms.
    /// </summary>
    [Tooltip("Bounds of the graph in UI space. Data-space x/y map into this rect (local coordinates).")]
    public RectTransform graphBounds;

    /// <summary>
    /// yScale multiplies a value and both range ends before mapping; in log mode the scaled values
    /// are then compared against logYMinValue.
    /// </summary>
    [Header("Layout / Scaling")]
    [Tooltip("Multiplier applied to score/goal values before mapping to graph Y.")]
    public float yScale = 1f;
    /// <summary>
    /// Also used when the data's maximum is zero or negative, so an all-zero graph still gets a
    /// non-empty range and a label.
    /// </summary>
    [Tooltip("Fallback Y max (raw units) if all values are zero.")]
    public float fallbackYMaxIfZero = 1f;
    /// <summary>
    /// Lower bound handed to Log10 in log mode, so keep it above zero. Any value below it is drawn
    /// on the bottom edge.
    /// </summary>
    [Tooltip("Minimum raw value used for log mapping.")]
    public float logYMinValue = 1f;
    [Header("Y Axis Options")]
    [Tooltip("If true, map Y values using a log10 scale instead of linear.")]
    public bool useLogScaleY = false;
    /// <summary>
    /// Both label offsets are added in graphBounds local space before conversion to world space, so
    /// they scale with that transform.
    /// </summary>
    [Tooltip("Pixel offset downward from the end of the X axis for its label.")]
    public float xAxisLabelOffset = 10f;
    [Tooltip("Pixel offset leftward from the end of the Y axis for its label.")]
    public float yAxisLabelOffset = 10f;

    [Header("Axis Renderers")]
    public LineRenderer xAxisLine;
    public LineRenderer yAxisLine;

    [Header("Axis Labels")]
    public TMP_Text xMaxText;
    public TMP_Text yMaxText;

    [Header("Tracking")]
    [Tooltip("Displays the value of the point currently being drawn or hovered.")]
    public TMP_Text trackingNumberText;
    /// <summary>
    /// Added to the tracked point in graphBounds local space by UpdateTrackingNumber.
    /// </summary>
    [Tooltip("Y offset (graphBounds local) from the tracked point for the trackingNumberText.")]
    public float trackingLabelOffsetY = 10f;
    [Tooltip("X offset (graphBounds local) from the tracked point for the trackingNumberText.")]
    public float trackingLabelOffsetX = 0f;

    /// <summary>
    /// Evaluated on normalised time 0..1 to get reveal progress; a null curve falls back to plain
    /// linear time.
    /// </summary>
    [Header("Animation")]
    [Tooltip("Curve controlling how the line reveal progresses over time.")]
    public AnimationCurve tweenCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    /// <summary>
    /// PlayAnimatedFromStartToCurrentLayer overwrites this field when it runs a single sweep, so
    /// later single-sweep draws reuse that duration.
    /// </summary>
    [Tooltip("Total duration for drawing a whole range in a single sweep.")]
    public float fullSweepDuration = 1f;
    /// <summary>
    /// PlayAnimatedFromStartToCurrentLayer overwrites this in sequential mode with its total
    /// duration divided by the segment count, and later sequential draws keep that value.
    /// </summary>
    [Tooltip("Duration per segment in sequential segment mode.")]
    public float perSegmentDuration = 0.25f;
    /// <summary>
    /// Both auto-draw flags are read on each OnEnable. The sequential flag also picks the mode used
    /// by RedrawGraph and PlayAnimatedFromStartToCurrentLayer.
    /// </summary>
    [Header("Auto Draw")]
    [Tooltip("If true, draw the graph automatically on OnEnable().")]
    public bool drawOnEnable = false;
    [Tooltip("If auto-drawing, use sequential (segment-by-segment) instead of single sweep.")]
    public bool drawOnEnableSequentialSegments = false;

    /// <summary>
    /// Read only while drawing; changing a mode does not redraw by itself.
    /// </summary>
    [Header("Zoom Modes")]
    public ZoomMode xZoomMode = ZoomMode.ZoomFullOnDrawStart;
    public ZoomMode yZoomMode = ZoomMode.ZoomFullOnDrawStart;
    /// <summary>
    /// Used only when the matching axis is in Static mode; SetZoomArea writes all four.
    /// </summary>
    public float staticXMin = 0f;
    public float staticXMax = 15f;
    public float staticYMin = 0f;
    public float staticYMax = 100f;
    /// <summary>
    /// Replaced by TestData whenever useTestData is on.
    /// </summary>
    public ScoreLineSource scoreLineSource = ScoreLineSource.CurrentRunStatistics;

    [Header("Data Sources")]
    public GoalLineSource goalLineSource;
    public DrawMode drawMode;
    /// <summary>
    /// Overrides both the score and goal sources with generated curves. It also turns off the
    /// live-score, visited-count and boss features, which require real statistics.
    /// </summary>
    [Header("Test Data")]
    public bool useTestData = false;
    /// <summary>
    /// Test curves run linearly from the first value to the last across the layers, plus a sine
    /// wobble on scores and a cosine wobble on goals. testNumberMapLayers is raised to at least 2
    /// wherever it is read.
    /// </summary>
    public float testFirstLayerScore = 0f;
    public int testNumberMapLayers = 8;
    public float testLastLayerScore = 1000000f;
    public float testFirstLayerGoal = 100000f;
    public float testLastLayerGoal = 900000f;

    [Header("Score Point Markers")]
    [Tooltip("Pooled prefab used for clickable/hoverable score points along the score line.")]
    public PooledObjectData scorePointPooledObject;
    [Tooltip("Parent transform for score point markers (should live on the same UI canvas as this graph).")]
    public Transform graphPointParent;
    /// <summary>
    /// Every score marker spawned since the last clear; ClearScorePoints returns each one to the
    /// pool or destroys it.
    /// </summary>
    private readonly List<GameObject> _activeScorePoints = new List<GameObject>();

    [Header("Boss Chibi (optional)")]
    [Tooltip("If true, spawn a BossBeatChibi above each boss layer as the graph is drawn.")]
    public bool spawnBossChibis = false;
    [Tooltip("Pooled object used to spawn BossBeatChibi instances on the graph.")]
    public PooledObjectData bossBeatChibiPooledObject;
    [Tooltip("Vertical offset (in graph-local units) to place the chibi above the score point.")]
    public float bossChibiYOffset = 0.5f;
    /// <summary>
    /// Final parent for spawned boss chibis; graphPointParent is used when this is unset.
    /// </summary>
    public Transform bossChibiTransform;
    /// <summary>
    /// Boss chibis spawned since the last clear, released by ClearBossChibis.
    /// </summary>
    private readonly List<GameObject> _activeBossChibis = new List<GameObject>();

    [Header("UI Toggles")]
    [Tooltip("Toggle for enabling/disabling log-scale Y.")]
    public Toggle logModeToggle;
    [Tooltip("Toggle for switching between FullRun and CurrentMapLayer modes.")]
    public Toggle fullRunToggle;

    /// <summary>
    /// Test data wins over the inspector choice, so with useTestData on the score source is
    /// TestData.
    /// </summary>
    private ScoreLineSource EffectiveScoreSource =>
        useTestData ? ScoreLineSource.TestData : scoreLineSource;

    private GoalLineSource EffectiveGoalSource =>
        useTestData ? GoalLineSource.TestData : goalLineSource;

    /// <summary>
    /// Short aliases used throughout the drawing code.
    /// </summary>
    private ScoreLineSource ScoreSrc => EffectiveScoreSource;

    private GoalLineSource GoalSrc => EffectiveGoalSource;

    #endregion

    #region Unity lifecycle

    /// <summary>
    /// Prepares renderers and toggles once, before any draw.
    /// </summary>
    private void Awake()
    {
        if (statisticsManager == null)
            statisticsManager = Singleton.Instance.runStatisticsManager;

        // The lines store positions in their own local space and MapToLocalForLine converts into
        // that space, so switching them to world space would misplace every point.
        if (roundScoreLine != null)
            roundScoreLine.useWorldSpace = false;
        if (roundGoalLine != null)
            roundGoalLine.useWorldSpace = false;
        if (xAxisLine != null)
            xAxisLine.useWorldSpace = false;
        if (yAxisLine != null)
            yAxisLine.useWorldSpace = false;

        if (logModeToggle != null)
        {
            // The toggle is set before its listener is attached, so this initial sync does not
            // trigger a redraw.
            logModeToggle.isOn = useLogScaleY;
            logModeToggle.onValueChanged.AddListener(OnLogModeToggleChanged);
        }

        if (fullRunToggle != null)
        {
            fullRunToggle.isOn = (drawMode == DrawMode.FullRun);
            fullRunToggle.onValueChanged.AddListener(OnFullRunToggleChanged);
        }
    }

    /// <summary>
    /// Subscribes to RunManager's static events so that run start and every map point entered or
    /// exited redraw the graph; OnDisable removes the same handlers.
    /// </summary>
    private void OnEnable()
    {
        RunManager.RunStartEvent += OnRunStarted;
        RunManager.MapPointEnteredEvent += OnMapPointEntered;
        RunManager.MapPointExitedEvent += OnMapPointExited;

        // Starts a draw immediately, without clearing the graph first.
        if (drawOnEnable)
            StartCoroutine(DrawGraphFromStartToCurrentLayer(drawOnEnableSequentialSegments));
    }

    /// <summary>
    /// Stopping coroutines ends any animation midway, and the lines keep whatever positions they
    /// held at that moment.
    /// </summary>
    private void OnDisable()
    {
        RunManager.RunStartEvent -= OnRunStarted;
        RunManager.MapPointEnteredEvent -= OnMapPointEntered;
        RunManager.MapPointExitedEvent -= OnMapPointExited;
        StopAllCoroutines();
    }

    /// <summary>
    /// Toggle listeners are added in Awake and removed here, so they follow the object's whole
    /// lifetime rather than its enabled state.
    /// </summary>
    private void OnDestroy()
    {
        if (logModeToggle != null)
            logModeToggle.onValueChanged.RemoveListener(OnLogModeToggleChanged);
        if (fullRunToggle != null)
            fullRunToggle.onValueChanged.RemoveListener(OnFullRunToggleChanged);
    }

    #endregion

    #region Public API

    /// <summary>
    /// Setting positionCount to 0 empties each renderer; markers and boss chibis are released
    /// through ClearScorePoints.
    /// </summary>
    public void ClearGraph()
    {
        if (roundScoreLine != null)
            roundScoreLine.positionCount = 0;
        if (roundGoalLine != null)
            roundGoalLine.positionCount = 0;
        if (xAxisLine != null)
            xAxisLine.positionCount = 0;
        if (yAxisLine != null)
            yAxisLine.positionCount = 0;
        ClearScorePoints();
        if (trackingNumberText != null)
            trackingNumberText.text = string.Empty;
    }

    /// <summary>
    /// Only stores the range; it takes effect on the next draw, and only for axes whose zoom mode
    /// is Static.
    /// </summary>
    public void SetZoomArea(float xMin, float xMax, float yMin, float yMax)
    {
        staticXMin = xMin;
        staticXMax = xMax;
        staticYMin = yMin;
        staticYMax = yMax;
    }

    /// <summary>
    /// Clear and redraw the whole graph from start to the current layer (external trigger).
    /// </summary>
    public void RedrawGraph()
    {
        // Redraw requests made while the component is inactive or disabled are dropped; a later
        // OnEnable with drawOnEnable set draws again.
        if (!isActiveAndEnabled)
            return;

        // Stopping the previous animation first keeps it from writing line positions after the
        // clear.
        StopAllCoroutines();
        ClearGraph();
        StartCoroutine(DrawGraphFromStartToCurrentLayer(drawOnEnableSequentialSegments));
    }

    /// <summary>
    /// Takes map layer indices, not list positions; they are translated through the layer list,
    /// swapped if given in reverse, and drawn as a single sweep. It logs a warning and draws
    /// nothing when either layer is absent.
    /// </summary>
    public IEnumerator DrawGraphBetweenLayers(int layerA, int layerB)
    {
        var layerInfos = BuildGraphLayerInfos();
        if (layerInfos == null || layerInfos.Count == 0)
            yield break;

        int startIndex, endIndex;
        if (!TryGetListIndexForLayer(layerA, layerInfos, out startIndex) ||
            !TryGetListIndexForLayer(layerB, layerInfos, out endIndex))
        {
            Debug.LogWarning($"RunStatisticsGraph: Could not find layer indices {layerA} or {layerB}.");
            yield break;
        }

        if (endIndex < startIndex)
        {
            var tmp = startIndex;
            startIndex = endIndex;
            endIndex = tmp;
        }

        yield return DrawRangeAsSingleSweep(layerInfos, startIndex, endIndex);
    }

    /// <summary>
    /// Draws every entry from BuildGraphLayerInfos, so the range is the full run or the recorded
    /// layers plus the current one, depending on drawMode.
    /// </summary>
    public IEnumerator DrawGraphFromStartToCurrentLayer(bool sequentialSegments)
    {
        var layerInfos = BuildGraphLayerInfos();
        if (layerInfos == null || layerInfos.Count == 0)
            yield break;

        // Special case: FullRun + CurrentRunStatistics + real data (no test data).
        if (drawMode == DrawMode.FullRun &&
            ScoreSrc == ScoreLineSource.CurrentRunStatistics &&
            !useTestData)
        {
            // A full run with real statistics skips animation: the whole goal line and the visited
            // part of the score line appear in the same frame.
            DrawFullRunInstant(layerInfos);
            yield break;
        }

        int startIndex = 0;
        int endIndex = layerInfos.Count - 1;

        // With sequential segments each segment takes perSegmentDuration; otherwise the whole
        // range shares fullSweepDuration.
        if (sequentialSegments)
            yield return DrawRangeSequentialSegments(layerInfos, startIndex, endIndex);
        else
            yield return DrawRangeAsSingleSweep(layerInfos, startIndex, endIndex);
    }

    /// <summary>
    /// Replays the current-range draw so that it lasts about totalDurationSeconds, with zero or
    /// negative durations raised to 0.01 s. Unlike DrawGraphFromStartToCurrentLayer, it does not
    /// take the instant full-run path.
    /// </summary>
    public void PlayAnimatedFromStartToCurrentLayer(float totalDurationSeconds)
    {
        if (!isActiveAndEnabled)
            return;

        if (totalDurationSeconds <= 0f)
            totalDurationSeconds = 0.01f;

        StopAllCoroutines();
        ClearGraph();
        StartCoroutine(PlayAnimatedFromStartToCurrentLayerRoutine(totalDurationSeconds));
    }

    /// <summary>
    /// Converts the requested total duration into the timing field of the chosen mode, then reuses
    /// the normal drawing coroutines.
    /// </summary>
    private IEnumerator PlayAnimatedFromStartToCurrentLayerRoutine(float totalDurationSeconds)
    {
        var layerInfos = BuildGraphLayerInfos();
        if (layerInfos == null || layerInfos.Count == 0)
            yield break;

        int startIndex = 0;
        int endIndex = layerInfos.Count - 1;
        if (endIndex < startIndex)
            yield break;

        if (drawOnEnableSequentialSegments)
        {
            // The data is built here only to count points; the drawing coroutine builds it again.
            var data = BuildGraphDataForRange(layerInfos, startIndex, endIndex);
            if (data.xValues == null || data.xValues.Count == 0)
                yield break;

            if (data.xValues.Count == 1)
            {
                DrawSinglePointGraph(layerInfos, startIndex, endIndex);
                yield break;
            }

            // Example: 5 points give 4 segments, so a 2 s request sets perSegmentDuration to 0.5
            // s; the 0.01 s floor keeps each segment above zero duration.
            var segmentsCount = data.xValues.Count - 1;
            segmentsCount = Mathf.Max(1, segmentsCount);

            perSegmentDuration = Mathf.Max(0.01f, totalDurationSeconds / segmentsCount);
            yield return DrawRangeSequentialSegments(layerInfos, startIndex, endIndex);
        }
        else
        {
            // The whole sweep gets the requested duration, floored at 0.01 s.
            fullSweepDuration = Mathf.Max(0.01f, totalDurationSeconds);
            yield return DrawRangeAsSingleSweep(layerInfos, startIndex, endIndex);
        }
    }

    #endregion

    #region RunManager event handlers

    /// <summary>
    /// Every run and map-point event triggers a full redraw; the event arguments are not read.
    /// </summary>
    private void OnRunStarted(RunManager.RunStartParams rsp)
    {
        RedrawGraph();
    }

    private void OnMapPointEntered(MapPoint mapPoint)
    {
        RedrawGraph();
    }

    private void OnMapPointExited(MapPoint mapPoint)
    {
        RedrawGraph();
    }

    /// <summary>
    /// Ignores callbacks that leave the value unchanged, so setting the toggle to its current state
    /// does not redraw.
    /// </summary>
    private void OnLogModeToggleChanged(bool isOn)
    {
        if (useLogScaleY == isOn)
            return;

        useLogScaleY = isOn;
        RedrawGraph();
    }

    /// <summary>
    /// On maps to FullRun and off to CurrentMapLayer; the redraw rebuilds the layer entries under
    /// the new mode.
    /// </summary>
    private void OnFullRunToggleChanged(bool isOn)
    {
        var newMode = isOn ? DrawMode.FullRun : DrawMode.CurrentMapLayer;
        if (drawMode == newMode)
            return;

        drawMode = newMode;
        RedrawGraph();
    }

    #endregion

    #region Data gathering (ScoreLineSource / GoalLineSource logic)

    /// <summary>
    /// Converts a world position into graphBounds local space so that UpdateTrackingNumber, which
    /// works in that space, can place the label with its offset. Does nothing without graphBounds
    /// or a label.
    /// </summary>
    public void OnScorePointHovered(float rawScore, Vector3 worldPosition)
    {
        if (graphBounds == null || trackingNumberText == null)
            return;

        Vector3 graphLocalPos = graphBounds.InverseTransformPoint(worldPosition);
        UpdateTrackingNumber(rawScore, graphLocalPos);
    }

    /// <summary>
    /// Picks the layer builder. Real statistics are used only when the score source is
    /// CurrentRunStatistics and statistics exist; every other case, including missing statistics,
    /// goes to the generated test domain.
    /// </summary>
    private List<GraphLayerInfo> BuildGraphLayerInfos()
    {
        bool isFullRun = (drawMode == DrawMode.FullRun);

        if (ScoreSrc == ScoreLineSource.CurrentRunStatistics &&
            statisticsManager != null &&
            statisticsManager.MapLayers != null)
        {
            if (isFullRun)
                return BuildGraphLayerInfosFromRunStatistics_FullRun();
            else
                return BuildGraphLayerInfosFromRunStatistics_Current();
        }

        // Reached with test scores, or with real scores but no statistics; in that second case the
        // test domain carries no scores, only goals.
        return BuildGraphLayerInfosForTestDomain(isFullRun);
    }

    /// <summary>
    /// Builds entries for the layers recorded in statistics plus the current layer, each with its
    /// stored final score if present and its goal from the difficulty when requested, then sorts
    /// them by layer index.
    /// </summary>
    private List<GraphLayerInfo> BuildGraphLayerInfosFromRunStatistics_Current()
    {
        var layersStats = statisticsManager.MapLayers;
        var result = new List<GraphLayerInfo>(layersStats != null ? layersStats.Count : 0);

        // The difficulty is looked up once. If it is missing, goals stay unset and
        // BuildGraphDataForRange carries them forward or uses 0.
        Difficulty difficulty = null;
        if (GoalSrc == GoalLineSource.GenerateFromDifficulty)
        {
            if (Singleton.Instance != null && Singleton.Instance.playerStats != null)
                difficulty = Singleton.Instance.playerStats.currentDifficulty;

            if (difficulty == null)
                Debug.LogWarning("RunStatisticsGraph: GoalLineSource.GenerateFromDifficulty but no Difficulty found.");
        }

        // 1) Base entries from statistics.
        int count = layersStats != null ? layersStats.Count : 0;
        for (int i = 0; i < count; i++)
        {
            var stats = layersStats[i];
            var info = new GraphLayerInfo();
            info.mapLayerIndex = stats.mapLayerIndex;

            // Score from statistics if available.
            if (ScoreSrc == ScoreLineSource.CurrentRunStatistics && stats.finalRoundScore.HasValue)
            {
                info.hasScore = true;
                info.scoreRaw = (float)stats.finalRoundScore.Value;
            }
            else
            {
                info.hasScore = false;
                info.scoreRaw = 0f;
            }

            // Goal from difficulty if requested.
            if (GoalSrc == GoalLineSource.GenerateFromDifficulty && difficulty != null)
            {
                double goalValue = difficulty.GetRoundGoal(stats.mapLayerIndex);
                info.hasGoal = true;
                info.goalRaw = (float)goalValue;
            }
            else
            {
                info.hasGoal = false;
                info.goalRaw = 0f;
            }

            result.Add(info);
        }

        // 2) Ensure the current layer appears, even if statistics do not have an entry for it yet.
        int currentLayerIndex = 0;
        // Falls back to layer 0 when player stats are unavailable.
        if (Singleton.Instance != null && Singleton.Instance.playerStats != null)
            currentLayerIndex = Singleton.Instance.playerStats.currentMapLayer;

        bool hasCurrentLayerEntry = false;
        for (int i = 0; i < result.Count; i++)
        {
            if (result[i].mapLayerIndex == currentLayerIndex)
            {
                hasCurrentLayerEntry = true;
                break;
            }
        }

        // The current layer is added without a score; its live round score, if any, is merged
        // later in BuildGraphDataForRange.
        if (!hasCurrentLayerEntry)
        {
            var info = new GraphLayerInfo();
            info.mapLayerIndex = currentLayerIndex;
            info.hasScore = false;
            info.scoreRaw = 0f;

            // Goal for current layer from difficulty if available.
            if (GoalSrc == GoalLineSource.GenerateFromDifficulty && difficulty != null)
            {
                double goalValue = difficulty.GetRoundGoal(currentLayerIndex);
                info.hasGoal = true;
                info.goalRaw = (float)goalValue;
            }
            else
            {
                info.hasGoal = false;
                info.goalRaw = 0f;
            }

            result.Add(info);
        }

        // 3) Apply test data to whichever line uses it.
        if (ScoreSrc == ScoreLineSource.TestData || GoalSrc == GoalLineSource.TestData)
        {
            // t spreads entries evenly from 0 to 1 in their list order before the sort below, with
            // total at least 2 so that a single entry gets t = 0. Example with 3 entries: t = 0,
            // 0.5 and 1.
            int total = Mathf.Max(2, result.Count);
            float scoreRange = testLastLayerScore - testFirstLayerScore;
            float goalRange = testLastLayerGoal - testFirstLayerGoal;

            for (int i = 0; i < result.Count; i++)
            {
                float t = (total <= 1) ? 0f : (float)i / (total - 1);
                float baseScore = Mathf.Lerp(testFirstLayerScore, testLastLayerScore, t);
                float baseGoal = Mathf.Lerp(testFirstLayerGoal, testLastLayerGoal, t);

                // Two full sine cycles across the range. Example with first goal 100000 and last
                // goal 900000 at t = 0: base 100000, cosine wobble 1 × 0.25 × 800000 = 200000,
                // goal 300000.
                float wobbleT = t * Mathf.PI * 4f;
                float scoreWobble = Mathf.Sin(wobbleT) * 0.35f * Mathf.Abs(scoreRange);
                float goalWobble = Mathf.Cos(wobbleT * 0.8f) * 0.25f * Mathf.Abs(goalRange);

                // Any negative result after the wobble is clamped to zero.
                float scoreValue = Mathf.Max(0f, baseScore + scoreWobble);
                float goalValue = Mathf.Max(0f, baseGoal + goalWobble);

                var info = result[i];

                if (ScoreSrc == ScoreLineSource.TestData)
                {
                    info.hasScore = true;
                    info.scoreRaw = scoreValue;
                }

                if (GoalSrc == GoalLineSource.TestData)
                {
                    info.hasGoal = true;
                    info.goalRaw = goalValue;
                }

                result[i] = info;
            }
        }

        // Always sort by mapLayerIndex so sequence is correct.
        result.Sort((a, b) => a.mapLayerIndex.CompareTo(b.mapLayerIndex));
        return result;
    }

    // Helper for FullRun + CurrentRunStatistics.
    private List<GraphLayerInfo> BuildGraphLayerInfosFromRunStatistics_FullRun()
    {
        // Builds exactly one entry per layer index, from 0 up to the whole map's layer count,
        // filling scores from matching statistics and goals from the difficulty. Entries are
        // created in layer order, so no sort is needed.
        var layersStats = statisticsManager.MapLayers;
        int fullRunLayerCount = GetFullRunLayerCount();
        var result = new List<GraphLayerInfo>(fullRunLayerCount);

        Difficulty difficulty = null;
        if (GoalSrc == GoalLineSource.GenerateFromDifficulty)
        {
            if (Singleton.Instance != null && Singleton.Instance.playerStats != null)
                difficulty = Singleton.Instance.playerStats.currentDifficulty;

            if (difficulty == null)
                Debug.LogWarning("RunStatisticsGraph: FullRun goal line using GenerateFromDifficulty but no Difficulty found.");
        }

        // Create exactly one entry per layer in the whole run.
        for (int i = 0; i < fullRunLayerCount; i++)
        {
            var info = new GraphLayerInfo();
            info.mapLayerIndex = i;
            info.hasScore = false;
            info.scoreRaw = 0f;
            info.hasGoal = false;
            info.goalRaw = 0f;

            // Linear search per layer. Only a statistics entry with a final score counts, so a
            // recorded layer without one stays unscored.
            if (ScoreSrc == ScoreLineSource.CurrentRunStatistics && layersStats != null)
            {
                // Try to find matching stats entry for this layer index.
                for (int j = 0; j < layersStats.Count; j++)
                {
                    var stats = layersStats[j];
                    if (stats.mapLayerIndex == i && stats.finalRoundScore.HasValue)
                    {
                        info.hasScore = true;
                        info.scoreRaw = (float)stats.finalRoundScore.Value;
                        break;
                    }
                }
            }

            if (GoalSrc == GoalLineSource.GenerateFromDifficulty && difficulty != null)
            {
                double goalValue = difficulty.GetRoundGoal(i);
                info.hasGoal = true;
                info.goalRaw = (float)goalValue;
            }

            result.Add(info);
        }

        // Optional test fallback per point, using the same pattern as test-driven graph.
        if (ScoreSrc == ScoreLineSource.TestData || GoalSrc == GoalLineSource.TestData)
        {
            int total = Mathf.Max(2, fullRunLayerCount);
            float scoreRange = testLastLayerScore - testFirstLayerScore;
            float goalRange = testLastLayerGoal - testFirstLayerGoal;

            for (int i = 0; i < fullRunLayerCount; i++)
            {
                float t = (total <= 1) ? 0f : (float)i / (total - 1);
                float baseScore = Mathf.Lerp(testFirstLayerScore, testLastLayerScore, t);
                float baseGoal = Mathf.Lerp(testFirstLayerGoal, testLastLayerGoal, t);

                float wobbleT = t * Mathf.PI * 4f;
                float scoreWobble = Mathf.Sin(wobbleT) * 0.35f * Mathf.Abs(scoreRange);
                float goalWobble = Mathf.Cos(wobbleT * 0.8f) * 0.25f * Mathf.Abs(goalRange);

                float scoreValue = Mathf.Max(0f, baseScore + scoreWobble);
                float goalValue = Mathf.Max(0f, baseGoal + goalWobble);

                var info = result[i];

                if (ScoreSrc == ScoreLineSource.TestData)
                {
                    info.hasScore = true;
                    info.scoreRaw = scoreValue;
                }

                // Goals are replaced whenever the goal source is TestData, and also filled for any
                // entry still without one.
                if (GoalSrc == GoalLineSource.TestData || !info.hasGoal)
                {
                    info.hasGoal = true;
                    info.goalRaw = goalValue;
                }

                result[i] = info;
            }
        }

        return result;
    }

    /// <summary>
    /// Generates testNumberMapLayers entries (at least 2) with layer indices 0..n-1. Goals come
    /// from the test curve unless a difficulty is requested and found.
    /// </summary>
    private List<GraphLayerInfo> BuildGraphLayerInfosForTestDomain(bool fullRun)
    {
        int layerCount = Mathf.Max(2, testNumberMapLayers);

        var layerInfos = new List<GraphLayerInfo>(layerCount);

        Difficulty difficulty = null;
        if (GoalSrc == GoalLineSource.GenerateFromDifficulty)
        {
            if (Singleton.Instance != null && Singleton.Instance.playerStats != null)
                difficulty = Singleton.Instance.playerStats.currentDifficulty;

            if (difficulty == null)
                Debug.LogWarning("RunStatisticsGraph: GoalLineSource.GenerateFromDifficulty but no Difficulty found; falling back to test data.");
        }

        float scoreRange = testLastLayerScore - testFirstLayerScore;
        float goalRange = testLastLayerGoal - testFirstLayerGoal;

        for (int i = 0; i < layerCount; i++)
        {
            float t = (layerCount <= 1) ? 0f : (float)i / (layerCount - 1);
            float baseScore = Mathf.Lerp(testFirstLayerScore, testLastLayerScore, t);
            float baseGoal = Mathf.Lerp(testFirstLayerGoal, testLastLayerGoal, t);

            float wobbleT = t * Mathf.PI * 4f;
            float scoreWobble = Mathf.Sin(wobbleT) * 0.35f * Mathf.Abs(scoreRange);
            float goalWobble = Mathf.Cos(wobbleT * 0.8f) * 0.25f * Mathf.Abs(goalRange);

            float scoreValue = Mathf.Max(0f, baseScore + scoreWobble);
            float goalValue = Mathf.Max(0f, baseGoal + goalWobble);

            var info = new GraphLayerInfo();
            info.mapLayerIndex = i;

            if (ScoreSrc == ScoreLineSource.TestData)
            {
                info.hasScore = true;
                info.scoreRaw = scoreValue;
            }
            else
            {
                info.hasScore = false;
                info.scoreRaw = 0f;
            }

            // A missing difficulty falls back to the test goal, so every generated entry has a
            // goal.
            if (GoalSrc == GoalLineSource.TestData || difficulty == null)
            {
                info.hasGoal = true;
                info.goalRaw = goalValue;
            }
            else
            {
                double goalFromDifficulty = difficulty.GetRoundGoal(i);
                info.hasGoal = true;
                info.goalRaw = (float)goalFromDifficulty;
            }

            layerInfos.Add(info);
        }

        return layerInfos;
    }

    /// <summary>
    /// Prefers the map manager's blueprint, then the run data's blueprint, then the number of
    /// statistics entries, and finally the test layer count. Each source counts only if it has at
    /// least one layer.
    /// </summary>
    private int GetFullRunLayerCount()
    {
        if (MapSingleton.Instance != null &&
            MapSingleton.Instance.mapManager != null &&
            MapSingleton.Instance.mapManager.currentMapBlueprint != null &&
            MapSingleton.Instance.mapManager.currentMapBlueprint.mapLayers != null &&
            MapSingleton.Instance.mapManager.currentMapBlueprint.mapLayers.Count > 0)
        {
            return MapSingleton.Instance.mapManager.currentMapBlueprint.mapLayers.Count;
        }

        if (Singleton.Instance != null &&
            Singleton.Instance.runManager != null &&
            Singleton.Instance.runManager.currentRunData != null &&
            Singleton.Instance.runManager.currentRunData.mapBlueprint != null &&
            Singleton.Instance.runManager.currentRunData.mapBlueprint.mapLayers != null &&
            Singleton.Instance.runManager.currentRunData.mapBlueprint.mapLayers.Count > 0)
        {
            return Singleton.Instance.runManager.currentRunData.mapBlueprint.mapLayers.Count;
        }

        if (statisticsManager != null &&
            statisticsManager.MapLayers != null &&
            statisticsManager.MapLayers.Count > 0)
        {
            return statisticsManager.MapLayers.Count;
        }

        return Mathf.Max(2, testNumberMapLayers);
    }

    /// <summary>
    /// Returns the first list position whose mapLayerIndex matches, or -1 and false.
    /// </summary>
    private bool TryGetListIndexForLayer(int mapLayerIndex, List<GraphLayerInfo> layers, out int listIndex)
    {
        listIndex = -1;
        if (layers == null)
            return false;

        for (int i = 0; i < layers.Count; i++)
        {
            if (layers[i].mapLayerIndex == mapLayerIndex)
            {
                listIndex = i;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Turns layerInfos[startIndex..endIndex] into plottable points, carrying the last known score
    /// and goal forward over gaps so the lines stay continuous. Example: stored scores 100, none,
    /// 300 on layers 0..2, none of them current, give scoreRaw 100, 100, 300 with hasRealScore
    /// true, false, true.
    /// </summary>
    private GraphData BuildGraphDataForRange(List<GraphLayerInfo> layerInfos, int startIndex, int endIndex)
    {
        var data = new GraphData
        {
            xValues = new List<float>(),
            scoreRaw = new List<float>(),
            goalRaw = new List<float>(),
            hasRealScore = new List<bool>(),
            anyScore = false
        };

        if (layerInfos == null || layerInfos.Count == 0)
            return data;

        // Indices are clamped into the list, so out-of-range requests shrink to the nearest valid
        // range instead of throwing.
        startIndex = Mathf.Clamp(startIndex, 0, layerInfos.Count - 1);
        endIndex = Mathf.Clamp(endIndex, 0, layerInfos.Count - 1);
        if (endIndex < startIndex)
            return data;

        bool lastScoreHasValue = false;
        float lastScoreValue = 0f;
        bool lastGoalHasValue = false;
        float lastGoalValue = 0f;

        // -1 matches no layer, so without player stats no point is treated as the current layer.
        int currentLayerIndex = -1;
        if (Singleton.Instance != null && Singleton.Instance.playerStats != null)
            currentLayerIndex = Singleton.Instance.playerStats.currentMapLayer;

        // The live round score from the game state machine is used only with real statistics.
        bool useCurrentRoundScoreForLive =
            ScoreSrc == ScoreLineSource.CurrentRunStatistics &&
            !useTestData &&
            GameSingleton.Instance != null &&
            GameSingleton.Instance.gameStateMachine != null;

        for (int i = startIndex; i <= endIndex; i++)
        {
            var info = layerInfos[i];

            float finalScoreForLayer;
            bool scoreIsReal = false;
            bool isCurrentLayer = useCurrentRoundScoreForLive && info.mapLayerIndex == currentLayerIndex;
            float liveRoundScore = 0f;

            if (isCurrentLayer)
                liveRoundScore = (float)GameSingleton.Instance.gameStateMachine.currentRoundScore;

            // The current layer is skipped entirely while its round has no score yet, so xValues
            // can jump over that layer and hold fewer points than there are entries.
            if (isCurrentLayer && liveRoundScore <= 0f && !info.hasScore)
            {
                continue;
            }

            // A stored or test score wins over the live score and is the only kind marked real.
            if (info.hasScore)
            {
                finalScoreForLayer = info.scoreRaw;
                lastScoreHasValue = true;
                lastScoreValue = finalScoreForLayer;
                scoreIsReal = true;
                data.anyScore = true;
            }
            else if (isCurrentLayer && liveRoundScore > 0f)
            {
                // A live score is plotted and carried forward but not marked real, so no regular
                // marker is spawned for it; SpawnCurrentRoundPointIfAvailable draws that marker
                // instead.
                finalScoreForLayer = liveRoundScore;
                lastScoreHasValue = true;
                lastScoreValue = finalScoreForLayer;
                scoreIsReal = false;
                data.anyScore = true;
            }
            else if (lastScoreHasValue)
            {
                // Layers after a gap repeat the previous score; before any score is seen, the
                // value is 0.
                finalScoreForLayer = lastScoreValue;
                scoreIsReal = false;
            }
            else
            {
                finalScoreForLayer = 0f;
                scoreIsReal = false;
            }

            float finalGoalForLayer;
            // Goals follow the same carry-forward rule.
            if (info.hasGoal)
            {
                finalGoalForLayer = info.goalRaw;
                lastGoalHasValue = true;
                lastGoalValue = finalGoalForLayer;
            }
            else if (lastGoalHasValue)
            {
                finalGoalForLayer = lastGoalValue;
            }
            else
            {
                finalGoalForLayer = 0f;
            }

            float x = info.mapLayerIndex;
            data.xValues.Add(x);
            data.scoreRaw.Add(finalScoreForLayer);
            data.goalRaw.Add(finalGoalForLayer);
            data.hasRealScore.Add(scoreIsReal);
        }

        return data;
    }

    /// <summary>
    /// Returns how many points of <paramref name="data"/> have run stats and should be visible.
    /// Uses run stats + current layer.
    /// </summary>
    private int ComputeScoreVisitedCount(GraphData data)
    {
        if (data.xValues == null || data.xValues.Count == 0)
            return 0;

        // Test data or a non-statistics source treats every point as visited.
        if (ScoreSrc != ScoreLineSource.CurrentRunStatistics || useTestData)
            return data.xValues.Count;

        int maxVisitedLayer = -1;
        if (statisticsManager != null && statisticsManager.MapLayers != null)
        {
            var stats = statisticsManager.MapLayers;
            for (int j = 0; j < stats.Count; j++)
            {
                var mapLayerStats = stats[j];
                // Tracks the highest layer that has been left, judged by a positive runTimeAtExit.
                if (mapLayerStats.runTimeAtExit > 0f && mapLayerStats.mapLayerIndex > maxVisitedLayer)
                    maxVisitedLayer = mapLayerStats.mapLayerIndex;
            }
        }

        // Tracks the highest layer whose point carries a stored score.
        int maxLayerWithScore = -1;
        if (data.hasRealScore != null)
        {
            for (int i = 0; i < data.hasRealScore.Count && i < data.xValues.Count; i++)
            {
                if (data.hasRealScore[i])
                {
                    int layerIdx = Mathf.RoundToInt(data.xValues[i]);
                    if (layerIdx > maxLayerWithScore)
                        maxLayerWithScore = layerIdx;
                }
            }
        }

        // The current layer counts as visited once its live round score is above zero.
        int currentLayerWithScore = -1;
        if (!useTestData &&
            ScoreSrc == ScoreLineSource.CurrentRunStatistics &&
            Singleton.Instance != null &&
            Singleton.Instance.playerStats != null &&
            GameSingleton.Instance != null &&
            GameSingleton.Instance.gameStateMachine != null)
        {
            var playerStats = Singleton.Instance.playerStats;
            var stateMachine = GameSingleton.Instance.gameStateMachine;
            double currentRoundScore = stateMachine.currentRoundScore;
            if (currentRoundScore > 0)
                currentLayerWithScore = playerStats.currentMapLayer;
        }

        // Example: layers left up to 3, stored scores up to 3 and a live score on layer 4 give 4;
        // with xValues 0..9 the loop below then returns 5.
        int scoreVisitedLayer = Mathf.Max(new[] { maxVisitedLayer, maxLayerWithScore, currentLayerWithScore });
        if (scoreVisitedLayer < 0)
            return 0;

        int scoreVisitedCount = 0;
        // Yields one past the last position whose layer is at or below the visited layer; with
        // ascending xValues, that is the length of the visited prefix.
        for (int i = 0; i < data.xValues.Count; i++)
        {
            if (Mathf.RoundToInt(data.xValues[i]) <= scoreVisitedLayer)
                scoreVisitedCount = i + 1;
        }
        return scoreVisitedCount;
    }

    #endregion

    #region Layout helpers (mapping to UI)

    /// <summary>
    /// Static uses the inspector range; other modes span from the first x to the last, which relies
    /// on xValues being ascending. A zero-width range is widened by 1, so a single point at layer 3
    /// gives 3..4 and sits on the left edge.
    /// </summary>
    private void ComputeXZoomRange(GraphData data, out float xMinRaw, out float xMaxRaw)
    {
        if (data.xValues == null || data.xValues.Count == 0)
        {
            xMinRaw = 0f;
            xMaxRaw = 1f;
            return;
        }

        if (xZoomMode == ZoomMode.Static)
        {
            xMinRaw = staticXMin;
            xMaxRaw = staticXMax;
        }
        else
        {
            xMinRaw = data.xValues[0];
            xMaxRaw = data.xValues[data.xValues.Count - 1];
        }

        if (Mathf.Approximately(xMaxRaw, xMinRaw))
            xMaxRaw = xMinRaw + 1f;
    }

    /// <summary>
    /// Covers every point of both lines, starting at 0, and returns 0..fallback for empty data. The
    /// label keeps the unadjusted maximum. Example: a static range of 100..100 becomes 100..101
    /// while the label still reads 100.
    /// </summary>
    private void ComputeYZoomFull(GraphData data, out float yMinRaw, out float yMaxRaw, out float yMaxRawLabel)
    {
        if (data.scoreRaw == null || data.scoreRaw.Count == 0)
        {
            yMinRaw = 0f;
            yMaxRawLabel = fallbackYMaxIfZero;
            yMaxRaw = yMaxRawLabel;
            return;
        }

        if (yZoomMode == ZoomMode.Static)
        {
            yMinRaw = staticYMin;
            yMaxRaw = staticYMax;
            yMaxRawLabel = staticYMax;
        }
        else
        {
            // Scans score and goal together; the lists are parallel, so one index covers both.
            float maxVal = 0f;
            for (int i = 0; i < data.scoreRaw.Count; i++)
            {
                if (data.scoreRaw[i] > maxVal) maxVal = data.scoreRaw[i];
                if (data.goalRaw[i] > maxVal) maxVal = data.goalRaw[i];
            }

            if (maxVal <= 0f)
                maxVal = fallbackYMaxIfZero;

            yMinRaw = 0f;
            yMaxRaw = maxVal;
            yMaxRawLabel = maxVal;
        }

        if (Mathf.Approximately(yMaxRaw, yMinRaw))
            yMaxRaw = yMinRaw + 1f;
    }

    /// <summary>
    /// Like ComputeYZoomFull, but in ZoomDuringDraw only the first visiblePoints points count,
    /// while ZoomFullOnDrawStart defers to the full range. visiblePoints is clamped to 1..count, so
    /// 0 still uses the first point.
    /// </summary>
    private void ComputeYZoomForVisible(GraphData data, int visiblePoints, out float yMinRaw, out float yMaxRaw, out float yMaxRawLabel)
    {
        if (data.scoreRaw == null || data.scoreRaw.Count == 0)
        {
            yMinRaw = 0f;
            yMaxRawLabel = fallbackYMaxIfZero;
            yMaxRaw = yMaxRawLabel;
            return;
        }

        visiblePoints = Mathf.Clamp(visiblePoints, 1, data.scoreRaw.Count);

        if (yZoomMode == ZoomMode.Static)
        {
            yMinRaw = staticYMin;
            yMaxRaw = staticYMax;
            yMaxRawLabel = staticYMax;
        }
        else if (yZoomMode == ZoomMode.ZoomDuringDraw)
        {
            float maxVal = 0f;
            for (int i = 0; i < visiblePoints; i++)
            {
                if (data.scoreRaw[i] > maxVal) maxVal = data.scoreRaw[i];
                if (data.goalRaw[i] > maxVal) maxVal = data.goalRaw[i];
            }

            if (maxVal <= 0f)
                maxVal = fallbackYMaxIfZero;

            yMinRaw = 0f;
            yMaxRaw = maxVal;
            yMaxRawLabel = maxVal;
        }
        else
        {
            ComputeYZoomFull(data, out yMinRaw, out yMaxRaw, out yMaxRawLabel);
        }

        if (Mathf.Approximately(yMaxRaw, yMinRaw))
            yMaxRaw = yMinRaw + 1f;
    }

    /// <summary>
    /// Maps a raw data point into graphBounds local space: x linearly within the x range, y
    /// linearly or by log10, then both scaled into the rect. Values outside the range are clamped
    /// to the rect edges by InverseLerp. Returns zero without graphBounds.
    /// </summary>
    private Vector3 GetGraphLocalFromRaw(
        float xRaw,
        float yRaw,
        float xMinRaw,
        float xMaxRaw,
        float yMinRaw,
        float yMaxRaw)
    {
        if (graphBounds == null)
            return Vector3.zero;

        var rect = graphBounds.rect;

        float tX = Mathf.InverseLerp(xMinRaw, xMaxRaw, xRaw);

        float tY;
        if (!useLogScaleY)
        {
            float yScaledValue = yRaw * yScale;
            float yMinScaled = yMinRaw * yScale;
            float yMaxScaled = yMaxRaw * yScale;
            tY = Mathf.InverseLerp(yMinScaled, yMaxScaled, yScaledValue);
        }
        else
        {
            // Example with logYMinValue 1, yScale 1 and range 0..1000: logMin is 1 and logMax
            // 1000, so a value of 10 maps to 1 on a 0..3 log scale (one third of the height), and
            // 0 is raised to 1 and drawn at the bottom. logMax stays at least 1% above logMin, so
            // the log range is never zero wide.
            float logMin = Mathf.Max(logYMinValue, yMinRaw * yScale);
            float logMax = Mathf.Max(logMin * 1.01f, yMaxRaw * yScale);
            float logVal = Mathf.Max(logMin, yRaw * yScale);

            float logMinLog10 = Mathf.Log10(logMin);
            float logMaxLog10 = Mathf.Log10(logMax);
            float logValLog10 = Mathf.Log10(logVal);

            tY = Mathf.InverseLerp(logMinLog10, logMaxLog10, logValLog10);
        }

        // Example: a rect starting at x -100 with width 200 and tX 0.25 gives localX -50.
        float localX = rect.xMin + tX * rect.width;
        float localY = rect.yMin + tY * rect.height;

        return new Vector3(localX, localY, 0f);
    }

    /// <summary>
    /// Converts graph-local to world through graphBounds, then world to the renderer's own space,
    /// because each line renderer uses local positions and may sit under a different transform.
    /// Returns zero when either is missing.
    /// </summary>
    private Vector3 MapToLocalForLine(
        LineRenderer lr,
        float xRaw,
        float yRaw,
        float xMinRaw,
        float xMaxRaw,
        float yMinRaw,
        float yMaxRaw)
    {
        if (lr == null || graphBounds == null)
            return Vector3.zero;

        Vector3 graphLocal = GetGraphLocalFromRaw(xRaw, yRaw, xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
        Vector3 world = graphBounds.TransformPoint(graphLocal);
        return lr.transform.InverseTransformPoint(world);
    }

    /// <summary>
    /// Redraws both axes along the bottom and left edges of graphBounds and places the max labels
    /// at their ends. Callers pass the x range's maximum as xMaxRawLabel, so the x label shows the
    /// last layer index. Without graphBounds only the label text is updated.
    /// </summary>
    private void UpdateAxesAndLabels(float xMaxRawLabel, float yMaxRawLabel)
    {
        if (graphBounds != null)
        {
            var rect = graphBounds.rect;

            var bottomLeft = new Vector3(rect.xMin, rect.yMin, 0f);
            var bottomRight = new Vector3(rect.xMax, rect.yMin, 0f);
            var topLeft = new Vector3(rect.xMin, rect.yMax, 0f);

            // X axis
            if (xAxisLine != null)
            {
                xAxisLine.positionCount = 2;

                var blWorld = graphBounds.TransformPoint(bottomLeft);
                var brWorld = graphBounds.TransformPoint(bottomRight);

                var blLocal = xAxisLine.transform.InverseTransformPoint(blWorld);
                var brLocal = xAxisLine.transform.InverseTransformPoint(brWorld);

                xAxisLine.SetPosition(0, blLocal);
                xAxisLine.SetPosition(1, brLocal);
            }

            // Y axis
            if (yAxisLine != null)
            {
                yAxisLine.positionCount = 2;

                var blWorld = graphBounds.TransformPoint(bottomLeft);
                var tlWorld = graphBounds.TransformPoint(topLeft);

                var blLocal = yAxisLine.transform.InverseTransformPoint(blWorld);
                var tlLocal = yAxisLine.transform.InverseTransformPoint(tlWorld);

                yAxisLine.SetPosition(0, blLocal);
                yAxisLine.SetPosition(1, tlLocal);
            }

            // X max label: just under end of X axis
            if (xMaxText != null)
            {
                // Number formatting is delegated to Helpers.FormatWithSuffix for both axis labels
                // and the tracking number.
                xMaxText.text = Helpers.FormatWithSuffix(xMaxRawLabel);

                var xMaxRt = (RectTransform)xMaxText.transform;

                // The offset is subtracted on y, moving the label below the end of the x axis in
                // graphBounds local units.
                Vector3 labelLocalGraph = bottomRight + new Vector3(0f, -xAxisLabelOffset, 0f);
                Vector3 labelWorld = graphBounds.TransformPoint(labelLocalGraph);

                xMaxRt.position = labelWorld;
            }

            // Y max label: left of end of Y axis
            if (yMaxText != null)
            {
                yMaxText.text = Helpers.FormatWithSuffix(yMaxRawLabel);

                var yMaxRt = (RectTransform)yMaxText.transform;

                Vector3 labelLocalGraph = topLeft + new Vector3(-yAxisLabelOffset, 0f, 0f);
                Vector3 labelWorld = graphBounds.TransformPoint(labelLocalGraph);

                yMaxRt.position = labelWorld;
            }
        }
        else
        {
            if (xMaxText != null)
                xMaxText.text = Helpers.FormatWithSuffix(xMaxRawLabel);
            if (yMaxText != null)
                yMaxText.text = Helpers.FormatWithSuffix(yMaxRawLabel);
        }
    }

    /// <summary>
    /// Sets the label to the value and moves it to the point plus the configured offset; the point
    /// must already be in graphBounds local space.
    /// </summary>
    private void UpdateTrackingNumber(float rawValue, Vector3 graphLocalPos)
    {
        if (trackingNumberText == null || graphBounds == null)
            return;

        trackingNumberText.text = Helpers.FormatWithSuffix(rawValue);

        var rt = (RectTransform)trackingNumberText.transform;
        var offsetLocal = new Vector3(trackingLabelOffsetX, trackingLabelOffsetY, 0f);
        var worldPos = graphBounds.TransformPoint(graphLocalPos + offsetLocal);
        rt.position = worldPos;
    }

    #endregion

    #region Boss chibi helpers

    /// <summary>
    /// Returns the boss of the first statistics entry for that layer, or null when none matches or
    /// statistics are missing.
    /// </summary>
    private Boss GetBossForLayerIndex(int layerIndex)
    {
        if (statisticsManager == null || statisticsManager.MapLayers == null)
            return null;

        var layers = statisticsManager.MapLayers;
        for (int i = 0; i < layers.Count; i++)
        {
            var stats = layers[i];
            if (stats.mapLayerIndex == layerIndex)
                return stats.boss;
        }

        return null;
    }

    /// <summary>
    /// Returns chibis to their pool when both the pooled object and the pool manager are available,
    /// otherwise destroys them; entries already destroyed fail Unity's object check and are
    /// skipped.
    /// </summary>
    private void ClearBossChibis()
    {
        if (_activeBossChibis.Count == 0)
            return;

        for (int i = 0; i < _activeBossChibis.Count; i++)
        {
            var go = _activeBossChibis[i];
            if (!go) continue;

            if (bossBeatChibiPooledObject != null && Singleton.Instance != null && Singleton.Instance.objectPoolManager != null)
                Singleton.Instance.objectPoolManager.ReturnToPool(bossBeatChibiPooledObject, go);
            else
                Destroy(go);
        }

        _activeBossChibis.Clear();
    }

    /// <summary>
    /// Places a boss chibi above a score point when the feature flag, pooled prefab, bounds and
    /// real statistics are all present and that layer's statistics name a boss. It is called from
    /// SpawnScorePointAtIndex, so chibis appear together with markers.
    /// </summary>
    private void TrySpawnBossChibiAtDataIndex(
        GraphData data,
        int index,
        float xMinRaw,
        float xMaxRaw,
        float yMinRaw,
        float yMaxRaw)
{
    // Feature flag
    if (!spawnBossChibis)
        return;

    // Need pooled prefab for chibi and access to UI bounds
    if (bossBeatChibiPooledObject == null || graphBounds == null)
        return;

    // Only meaningful when using real run statistics and not test data
    if (ScoreSrc != ScoreLineSource.CurrentRunStatistics || useTestData)
        return;

    // Needed because the boss lookup reads statistics entries.
    if (statisticsManager == null || statisticsManager.MapLayers == null)
        return;

    if (data.xValues == null || data.scoreRaw == null)
        return;

    if (index < 0 || index >= data.xValues.Count || index >= data.scoreRaw.Count)
        return;

    // xValues are indices; convert to integer layer index
    int mapLayerIndex = Mathf.RoundToInt(data.xValues[index]);

    // Look up the Boss for that layer from run stats
    Boss bossForLayer = GetBossForLayerIndex(mapLayerIndex);
    // Layers without a boss get no chibi.
    if (bossForLayer == null)
        return;

    // Raw score position on graph
    float xRaw = data.xValues[index];
    float yRaw = data.scoreRaw[index];

    // Convert to local position inside the graph UI
    Vector3 graphLocal = GetGraphLocalFromRaw(
        xRaw,
        yRaw,
        xMinRaw,
        xMaxRaw,
        yMinRaw,
        yMaxRaw);

    // Move the chibi up a bit above the score point
    graphLocal.y += bossChibiYOffset;

    // Convert to world space
    Vector3 worldPos = graphBounds.TransformPoint(graphLocal);

    // Spawn from pool directly on graph bounds (no extra parent offset)
    GameObject bossChibiGO =
        bossBeatChibiPooledObject.Spawn(worldPos, Quaternion.identity);
        bossChibiGO.transform.localScale = Vector3.one;

if (bossChibiGO == null)
    return;

// 1) Temporarily parent to scorePoint parent (so we know it's in the same canvas) and world position is correct
if (graphPointParent != null)
{
    // Parenting with worldPositionStays keeps the spawn position computed from graphBounds while
    // moving the object into the graph's hierarchy.
    bossChibiGO.transform.SetParent(graphPointParent, worldPositionStays: true);
}

// 2) Reparent to bossChibiTransform if provided, still preserving world position
Transform targetParent = (bossChibiTransform != null) ? bossChibiTransform : graphPointParent;
// The chibi ends up under bossChibiTransform when set, otherwise under graphPointParent, otherwise
// it stays where the pool placed it.
if (targetParent != null)
{
    bossChibiGO.transform.SetParent(targetParent, worldPositionStays: true);
}

// 3) Force local scale to 1 after reparenting
bossChibiGO.transform.localScale = Vector3.one;

// 4) Track for later cleanup
_activeBossChibis.Add(bossChibiGO);

// 5) Give it the boss data
var chibi = bossChibiGO.GetComponent<BossBeatChibi>();
// SetBoss is called only if the spawned object carries a BossBeatChibi component.
if (chibi != null)
    chibi.SetBoss(bossForLayer);
}

    #endregion

    #region Score point helpers

    /// <summary>
    /// Boss chibis are cleared first, since they are tracked separately from markers. Markers go
    /// back through the Singleton pool manager, then the GameSingleton one, and are destroyed when
    /// neither exists or no pooled object is set.
    /// </summary>
    private void ClearScorePoints()
    {
        ClearBossChibis();

        if (_activeScorePoints.Count == 0)
            return;

        for (int i = 0; i < _activeScorePoints.Count; i++)
        {
            var go = _activeScorePoints[i];
            if (!go) continue;

            if (scorePointPooledObject != null)
            {
                if (Singleton.Instance != null && Singleton.Instance.objectPoolManager != null)
                    Singleton.Instance.objectPoolManager.ReturnToPool(scorePointPooledObject, go);
                else if (GameSingleton.Instance != null && GameSingleton.Instance.objectPoolManager != null)
                    GameSingleton.Instance.objectPoolManager.ReturnToPool(scorePointPooledObject, go);
                else
                    Destroy(go);
            }
            else
            {
                Destroy(go);
            }
        }

        _activeScorePoints.Clear();
    }

    /// <summary>
    /// Spawns one clickable marker for a point with a real score and parents it under
    /// graphPointParent, keeping its world position. The marker receives this graph and the raw
    /// value, then a boss chibi is tried for the same point; points without a real score are
    /// skipped.
    /// </summary>
    private void SpawnScorePointAtIndex(
        GraphData data,
        int index,
        float xMinRaw,
        float xMaxRaw,
        float yMinRaw,
        float yMaxRaw)
    {
        if (!data.anyScore)
            return;

        if (scorePointPooledObject == null || graphBounds == null)
            return;

        if (data.xValues == null || data.scoreRaw == null || data.hasRealScore == null)
            return;

        if (index < 0 || index >= data.xValues.Count)
            return;

        if (!data.hasRealScore[index])
            return;

        float xRaw = data.xValues[index];
        float yRaw = data.scoreRaw[index];

        Vector3 graphLocal = GetGraphLocalFromRaw(
            xRaw,
            yRaw,
            xMinRaw,
            xMaxRaw,
            yMinRaw,
            yMaxRaw);

        Vector3 worldPos = graphBounds.TransformPoint(graphLocal);

        // Spawning at the world position before parenting keeps the marker on the point even if
        // graphPointParent has a different transform.
        var go = scorePointPooledObject.Spawn(worldPos, Quaternion.identity);
        if (!go)
            return;

        if (graphPointParent != null)
            go.transform.SetParent(graphPointParent, worldPositionStays: true);

        _activeScorePoints.Add(go);

        var point = go.GetComponent<RunStatsGraphScorePoint>();
        if (point != null)
        {
            point.Initialize(this, yRaw);
        }

        // Keep boss chibi aligned using data.xValues + data.scoreRaw
        TrySpawnBossChibiAtDataIndex(
            data,
            index,
            xMinRaw,
            xMaxRaw,
            yMinRaw,
            yMaxRaw);
    }

    /// <summary>
    /// Adds a highlighted marker for the current layer's live round score while that layer has no
    /// stored final score. It is called last in the full-run and animated draws, so its
    /// UpdateTrackingNumber call leaves the label on the live score.
    /// </summary>
    private void SpawnCurrentRoundPointIfAvailable(
        GraphData data,
        float xMinRaw,
        float xMaxRaw,
        float yMinRaw,
        float yMaxRaw)
    {
        if (ScoreSrc != ScoreLineSource.CurrentRunStatistics || useTestData)
            return;

        if (scorePointPooledObject == null || graphBounds == null)
            return;

        if (Singleton.Instance == null || Singleton.Instance.playerStats == null ||
            GameSingleton.Instance == null || GameSingleton.Instance.gameStateMachine == null)
            return;

        var playerStats = Singleton.Instance.playerStats;
        var stateMachine = GameSingleton.Instance.gameStateMachine;

        int layerIndex = playerStats.currentMapLayer;
        if (layerIndex < 0)
            return;

        // A stored final score means a regular marker already covers this layer.
        if (statisticsManager != null && statisticsManager.MapLayers != null)
        {
            var stats = statisticsManager.MapLayers;
            for (int j = 0; j < stats.Count; j++)
            {
                var mapLayerStats = stats[j];
                if (mapLayerStats.mapLayerIndex == layerIndex &&
                    mapLayerStats.finalRoundScore.HasValue)
                {
                    return;
                }
            }
        }

        double currentRoundScore = stateMachine.currentRoundScore;
        float yRaw = (float)currentRoundScore;
        // No marker appears before any points are scored in the round.
        if (yRaw <= 0f)
            return;

        // The layer is clamped into the x range, so a current layer outside a Static zoom lands on
        // the edge.
        float xRaw = Mathf.Clamp(layerIndex, xMinRaw, xMaxRaw);

        Vector3 graphLocal = GetGraphLocalFromRaw(
            xRaw,
            yRaw,
            xMinRaw,
            xMaxRaw,
            yMinRaw,
            yMaxRaw);

        Vector3 worldPos = graphBounds.TransformPoint(graphLocal);

        var go = scorePointPooledObject.Spawn(worldPos, Quaternion.identity);
        if (!go)
            return;

        if (graphPointParent != null)
            go.transform.SetParent(graphPointParent, worldPositionStays: true);

        _activeScorePoints.Add(go);

        var point = go.GetComponent<RunStatsGraphScorePoint>();
        if (point != null)
        {
            point.Initialize(this, yRaw);
            point.ShowAsCurrentPoint();
        }

        UpdateTrackingNumber(yRaw, graphLocal);
    }

    /// <summary>
    /// Draws the whole run in one frame: the goal line over every point, the score line and markers
    /// only over the visited prefix from ComputeScoreVisitedCount, and the tracking label on the
    /// last visited point, followed by the live-score marker.
    /// </summary>
    private void DrawFullRunInstant(List<GraphLayerInfo> layerInfos)
    {
        ClearScorePoints();

        if (layerInfos == null || layerInfos.Count == 0)
            return;

        var data = BuildGraphDataForRange(layerInfos, 0, layerInfos.Count - 1);

        if (data.xValues.Count == 0)
            return;

        int totalPoints = data.xValues.Count;
        int scoreVisitedCount = ComputeScoreVisitedCount(data);
        scoreVisitedCount = Mathf.Clamp(scoreVisitedCount, 0, totalPoints);

        float xMinRaw, xMaxRaw;
        ComputeXZoomRange(data, out xMinRaw, out xMaxRaw);

        float yMinRaw, yMaxRaw, yMaxRawLabel;
        ComputeYZoomFull(data, out yMinRaw, out yMaxRaw, out yMaxRawLabel);

        // The x label receives the x range's maximum, not a point value.
        UpdateAxesAndLabels(xMaxRaw, yMaxRawLabel);

        // Goal: full run.
        if (roundGoalLine != null)
        {
            roundGoalLine.positionCount = totalPoints;
            for (int i = 0; i < totalPoints; i++)
            {
                Vector3 lrPos = MapToLocalForLine(
                    roundGoalLine,
                    data.xValues[i],
                    data.goalRaw[i],
                    xMinRaw,
                    xMaxRaw,
                    yMinRaw,
                    yMaxRaw);
                roundGoalLine.SetPosition(i, lrPos);
            }
        }

        // Score: reveal only up to scoreVisitedCount (no line when only 1 point visited).
        if (roundScoreLine != null)
        {
            // A single visited point is not enough for a line, so the score line is emptied; that
            // point's marker is still spawned below.
            if (!data.anyScore || scoreVisitedCount <= 1)
            {
                roundScoreLine.positionCount = 0;
            }
            else
            {
                int scoreLineCount = scoreVisitedCount;
                roundScoreLine.positionCount = scoreLineCount;
                for (int i = 0; i < scoreLineCount; i++)
                {
                    Vector3 lrPos = MapToLocalForLine(
                        roundScoreLine,
                        data.xValues[i],
                        data.scoreRaw[i],
                        xMinRaw,
                        xMaxRaw,
                        yMinRaw,
                        yMaxRaw);
                    roundScoreLine.SetPosition(i, lrPos);
                }
            }
        }

        // Spawn score points only up to the last scored layer.
        if (data.anyScore && scorePointPooledObject != null)
        {
            for (int i = 0; i < scoreVisitedCount && i < data.hasRealScore.Count; i++)
            {
                if (data.hasRealScore[i])
                    SpawnScorePointAtIndex(data, i, xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
            }
        }

        // Tracking number: last scored value (visited layer).
        if (data.anyScore && scoreVisitedCount > 0 && graphBounds != null)
        {
            // Example: 4 visited points put the label on list position 3, which may hold a
            // carried-forward value if that layer had no stored score.
            int lastScoredIndex = scoreVisitedCount - 1;
            float xRaw = data.xValues[lastScoredIndex];
            float yRaw = data.scoreRaw[lastScoredIndex];
            Vector3 graphLocal = GetGraphLocalFromRaw(
                xRaw,
                yRaw,
                xMinRaw,
                xMaxRaw,
                yMinRaw,
                yMaxRaw);
            UpdateTrackingNumber(yRaw, graphLocal);
        }
        else if (trackingNumberText != null)
        {
            trackingNumberText.text = string.Empty;
        }

        SpawnCurrentRoundPointIfAvailable(
            data,
            xMinRaw,
            xMaxRaw,
            yMinRaw,
            yMaxRaw);
    }

    /// <summary>
    /// Handles a range that yields one point: no score line, a one-point goal line, the point's
    /// marker if its score is real, the live-score marker, and the label on that score. Draws
    /// nothing unless the data has exactly one point.
    /// </summary>
    private void DrawSinglePointGraph(List<GraphLayerInfo> layerInfos, int startIndex, int endIndex)
    {
        var data = BuildGraphDataForRange(layerInfos, startIndex, endIndex);
        if (data.xValues.Count != 1)
            return;

        float xMinRaw, xMaxRaw;
        ComputeXZoomRange(data, out xMinRaw, out xMaxRaw);

        float yMinRaw, yMaxRaw, yMaxRawLabel;
        ComputeYZoomFull(data, out yMinRaw, out yMaxRaw, out yMaxRawLabel);

        UpdateAxesAndLabels(xMaxRaw, yMaxRawLabel);

        if (roundScoreLine != null)
            roundScoreLine.positionCount = 0;

        if (roundGoalLine != null)
        {
            roundGoalLine.positionCount = 1;
            Vector3 lrPos = MapToLocalForLine(
                roundGoalLine,
                data.xValues[0],
                data.goalRaw[0],
                xMinRaw,
                xMaxRaw,
                yMinRaw,
                yMaxRaw);
            roundGoalLine.SetPosition(0, lrPos);
        }

        if (data.anyScore && scorePointPooledObject != null && data.hasRealScore[0])
        {
            SpawnScorePointAtIndex(data, 0, xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
        }

        // Also cover current round
        SpawnCurrentRoundPointIfAvailable(
            data,
            xMinRaw,
            xMaxRaw,
            yMinRaw,
            yMaxRaw);

        if (data.anyScore && graphBounds != null && trackingNumberText != null)
        {
            float xRaw = data.xValues[0];
            float yRaw = data.scoreRaw[0];
            Vector3 graphLocal = GetGraphLocalFromRaw(
                xRaw,
                yRaw,
                xMinRaw,
                xMaxRaw,
                yMinRaw,
                yMaxRaw);
            UpdateTrackingNumber(yRaw, graphLocal);
        }
    }

    #endregion

    #region Drawing (animated single sweep)

    /// <summary>
    /// Reveals both lines left to right over fullSweepDuration, spreading the eased progress across
    /// all segments. Passed points are drawn fixed, and one extra point slides along the current
    /// segment. Markers spawn as their points are reached, and after the last frame everything
    /// snaps to the full range.
    /// </summary>
    private IEnumerator DrawRangeAsSingleSweep(List<GraphLayerInfo> layerInfos, int startIndex, int endIndex)
    {
        // Markers are cleared here, while the lines are simply overwritten through their new
        // position counts.
        ClearScorePoints();

        var data = BuildGraphDataForRange(layerInfos, startIndex, endIndex);

        if (data.xValues.Count == 0)
            yield break;

        // Fewer than two points cannot animate, so a single point is drawn statically.
        if (data.xValues.Count == 1)
        {
            DrawSinglePointGraph(layerInfos, startIndex, endIndex);
            yield break;
        }

        int totalPoints = data.xValues.Count;
        int totalSegments = totalPoints - 1;

        float duration = Mathf.Max(0.01f, fullSweepDuration);
        float elapsed = 0f;

        float xMinRaw, xMaxRaw;
        ComputeXZoomRange(data, out xMinRaw, out xMaxRaw);

        float yMinRaw, yMaxRaw, yMaxRawLabel;

        // ZoomDuringDraw starts from the first point only and widens its range as points are
        // revealed.
        if (yZoomMode == ZoomMode.ZoomDuringDraw)
            ComputeYZoomForVisible(data, 1, out yMinRaw, out yMaxRaw, out yMaxRawLabel);
        else
            ComputeYZoomFull(data, out yMinRaw, out yMaxRaw, out yMaxRawLabel);

        UpdateAxesAndLabels(xMaxRaw, yMaxRawLabel);

        if (data.anyScore && roundScoreLine != null)
        {
            roundScoreLine.positionCount = 1;
            var first = MapToLocalForLine(roundScoreLine,
                data.xValues[0], data.scoreRaw[0],
                xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
            roundScoreLine.SetPosition(0, first);
        }
        else if (roundScoreLine != null)
        {
            roundScoreLine.positionCount = 0;
        }

        if (roundGoalLine != null)
        {
            roundGoalLine.positionCount = 1;
            var firstG = MapToLocalForLine(roundGoalLine,
                data.xValues[0], data.goalRaw[0],
                xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
            roundGoalLine.SetPosition(0, firstG);
        }

        if (data.anyScore && data.scoreRaw.Count > 0 && graphBounds != null)
        {
            var gp = GetGraphLocalFromRaw(
                data.xValues[0], data.scoreRaw[0],
                xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
            UpdateTrackingNumber(data.scoreRaw[0], gp);
        }
        else if (trackingNumberText != null)
        {
            trackingNumberText.text = string.Empty;
        }

        // Only the first real-score point gets a marker before the loop; lastSpawnedPointIndex is
        // set to it, so any earlier points without real scores count as passed.
        int lastSpawnedPointIndex = -1;
        if (data.anyScore && scorePointPooledObject != null)
        {
            for (int i = 0; i < totalPoints; i++)
            {
                if (data.hasRealScore[i])
                {
                    SpawnScorePointAtIndex(data, i, xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                    lastSpawnedPointIndex = i;
                    break;
                }
            }
        }

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            float curveT = (tweenCurve != null) ? tweenCurve.Evaluate(t) : t;

            // Example: 5 points give 4 segments, and curveT 0.6 gives progress 2.4, which is
            // segment 2 at 40% with 4 visible points: positions 0..2 are fixed, and position 3
            // sits 40% of the way from point 2 to point 3.
            float globalProgress = curveT * totalSegments;
            int segIndex = Mathf.FloorToInt(globalProgress);
            float segLerp = globalProgress - segIndex;

            // When the curve reaches 1 the index equals the segment count, so the loop ends and
            // the code after it draws every point.
            if (segIndex >= totalSegments)
                break;

            int visiblePoints = segIndex + 2;

            if (yZoomMode == ZoomMode.ZoomDuringDraw)
            {
                ComputeYZoomForVisible(data, visiblePoints, out yMinRaw, out yMaxRaw, out yMaxRawLabel);
                UpdateAxesAndLabels(xMaxRaw, yMaxRawLabel);
            }

            if (data.anyScore)
            {
                // Spawn markers for the real scores reached so far
                if (scorePointPooledObject != null)
                {
                    // Markers are spawned for every point up to segIndex not yet handled, and
                    // lastSpawnedPointIndex also advances past points without real scores.
                    int maxTrueIndex = Mathf.Min(segIndex, totalPoints - 1);
                    while (maxTrueIndex > lastSpawnedPointIndex && lastSpawnedPointIndex < totalPoints - 1)
                    {
                        int nextIndex = lastSpawnedPointIndex + 1;
                        if (data.hasRealScore[nextIndex])
                            SpawnScorePointAtIndex(data, nextIndex, xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                        lastSpawnedPointIndex = nextIndex;
                    }
                }

                // The tracking label follows the moving end of the score line.
                float startVal = data.scoreRaw[segIndex];
                float endVal = data.scoreRaw[segIndex + 1];
                float currentValue = Mathf.Lerp(startVal, endVal, segLerp);

                float startX = data.xValues[segIndex];
                float endX = data.xValues[segIndex + 1];
                float currentX = Mathf.Lerp(startX, endX, segLerp);

                if (graphBounds != null)
                {
                    var graphPos = GetGraphLocalFromRaw(
                        currentX, currentValue,
                        xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                    UpdateTrackingNumber(currentValue, graphPos);
                }

                if (roundScoreLine != null)
                {
                    roundScoreLine.positionCount = visiblePoints;

                    // Fixed points are rewritten every frame because the y range can change under
                    // ZoomDuringDraw.
                    for (int j = 0; j <= segIndex; j++)
                    {
                        var lrPos = MapToLocalForLine(roundScoreLine,
                            data.xValues[j], data.scoreRaw[j],
                            xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                        roundScoreLine.SetPosition(j, lrPos);
                    }

                    float startValSegment = data.scoreRaw[segIndex];
                    float endValSegment = data.scoreRaw[segIndex + 1];
                    float currentValueSegment = Mathf.Lerp(startValSegment, endValSegment, segLerp);

                    float startXSegment = data.xValues[segIndex];
                    float endXSegment = data.xValues[segIndex + 1];
                    float currentXSegment = Mathf.Lerp(startXSegment, endXSegment, segLerp);

                    var interpLr = MapToLocalForLine(roundScoreLine,
                        currentXSegment, currentValueSegment,
                        xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                    roundScoreLine.SetPosition(visiblePoints - 1, interpLr);
                }
            }

            // The goal line is animated even when no score exists.
            if (roundGoalLine != null)
            {
                roundGoalLine.positionCount = visiblePoints;

                for (int j = 0; j <= segIndex; j++)
                {
                    var lrPos = MapToLocalForLine(roundGoalLine,
                        data.xValues[j], data.goalRaw[j],
                        xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                    roundGoalLine.SetPosition(j, lrPos);
                }

                float startValGoal = data.goalRaw[segIndex];
                float endValGoal = data.goalRaw[segIndex + 1];
                float currentValueGoal = Mathf.Lerp(startValGoal, endValGoal, segLerp);

                float startXGoal = data.xValues[segIndex];
                float endXGoal = data.xValues[segIndex + 1];
                float currentXGoal = Mathf.Lerp(startXGoal, endXGoal, segLerp);

                var interpGoalLr = MapToLocalForLine(roundGoalLine,
                    currentXGoal, currentValueGoal,
                    xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                roundGoalLine.SetPosition(visiblePoints - 1, interpGoalLr);
            }

            yield return null;
        }

        // Finalise lines to full visual range.
        if (data.anyScore && roundScoreLine != null)
        {
            int scoreLineCount = data.xValues.Count;
            roundScoreLine.positionCount = scoreLineCount;
            for (int i = 0; i < scoreLineCount; i++)
            {
                var lrPos = MapToLocalForLine(roundScoreLine,
                    data.xValues[i], data.scoreRaw[i],
                    xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                roundScoreLine.SetPosition(i, lrPos);
            }
        }

        if (roundGoalLine != null)
        {
            int goalLineCount = data.xValues.Count;
            roundGoalLine.positionCount = goalLineCount;
            for (int i = 0; i < goalLineCount; i++)
            {
                var lrPos = MapToLocalForLine(roundGoalLine,
                    data.xValues[i], data.goalRaw[i],
                    xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                roundGoalLine.SetPosition(i, lrPos);
            }
        }

        // The label finishes on the last point's score.
        if (data.anyScore && data.scoreRaw.Count > 0 && graphBounds != null)
        {
            int finalIndex = data.scoreRaw.Count - 1;

            Vector3 gp = GetGraphLocalFromRaw(
                data.xValues[finalIndex],
                data.scoreRaw[finalIndex],
                xMinRaw,
                xMaxRaw,
                yMinRaw,
                yMaxRaw);

            UpdateTrackingNumber(data.scoreRaw[finalIndex], gp);
        }

        // The loop only reaches up to the second-to-last point, so the last point's marker is
        // spawned here if its score is real.
        if (data.anyScore && scorePointPooledObject != null && lastSpawnedPointIndex < data.xValues.Count - 1)
        {
            int finalIdx = data.xValues.Count - 1;
            if (data.hasRealScore[finalIdx])
                SpawnScorePointAtIndex(data, finalIdx, xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
        }

        // Runs last, so the live-score marker and its label override the final tracking position.
        SpawnCurrentRoundPointIfAvailable(
            data,
            xMinRaw,
            xMaxRaw,
            yMinRaw,
            yMaxRaw);
    }

    #endregion

    #region Drawing (animated sequential segments)

    /// <summary>
    /// Reveals one segment at a time, each over perSegmentDuration with the tween curve applied
    /// within the segment. After each segment both lines snap to the segment's end and the reached
    /// point's marker is spawned. A range with a single point is drawn statically.
    /// </summary>
    private IEnumerator DrawRangeSequentialSegments(List<GraphLayerInfo> layerInfos, int startIndex, int endIndex)
    {
        ClearScorePoints();

        var data = BuildGraphDataForRange(layerInfos, startIndex, endIndex);

        if (data.xValues.Count == 0)
            yield break;

        if (data.xValues.Count == 1)
        {
            DrawSinglePointGraph(layerInfos, startIndex, endIndex);
            yield break;
        }

        int totalPoints = data.xValues.Count;

        float xMinRaw, xMaxRaw;
        ComputeXZoomRange(data, out xMinRaw, out xMaxRaw);

        float yMinRaw, yMaxRaw, yMaxRawLabel;
        if (yZoomMode == ZoomMode.ZoomDuringDraw)
            ComputeYZoomForVisible(data, 1, out yMinRaw, out yMaxRaw, out yMaxRawLabel);
        else
            ComputeYZoomFull(data, out yMinRaw, out yMaxRaw, out yMaxRawLabel);

        UpdateAxesAndLabels(xMaxRaw, yMaxRawLabel);

        if (data.anyScore && roundScoreLine != null)
        {
            roundScoreLine.positionCount = 1;
            var first = MapToLocalForLine(roundScoreLine,
                data.xValues[0], data.scoreRaw[0],
                xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
            roundScoreLine.SetPosition(0, first);
        }
        else if (roundScoreLine != null)
        {
            roundScoreLine.positionCount = 0;
        }

        if (roundGoalLine != null)
        {
            roundGoalLine.positionCount = 1;
            var firstG = MapToLocalForLine(roundGoalLine,
                data.xValues[0], data.goalRaw[0],
                xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
            roundGoalLine.SetPosition(0, firstG);
        }

        if (data.anyScore && data.scoreRaw.Count > 0 && graphBounds != null)
        {
            var gp = GetGraphLocalFromRaw(
                data.xValues[0], data.scoreRaw[0],
                xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
            UpdateTrackingNumber(data.scoreRaw[0], gp);
        }
        else if (trackingNumberText != null)
        {
            trackingNumberText.text = string.Empty;
        }

        // Only position 0 is checked here; the remaining markers are spawned as each segment ends.
        if (data.anyScore && scorePointPooledObject != null && data.hasRealScore[0])
            SpawnScorePointAtIndex(data, 0, xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);

        // Total time is the segment count times perSegmentDuration; for example, 4 segments at
        // 0.25 s take about 1 s.
        int lastSegment = totalPoints - 1;
        for (int segIndex = 0; segIndex < lastSegment; segIndex++)
        {
            float duration = Mathf.Max(0.01f, perSegmentDuration);
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // curveT restarts from 0 for each segment, so easing applies within every segment
                // rather than across the whole line.
                float curveT = (tweenCurve != null) ? tweenCurve.Evaluate(t) : t;

                int visiblePoints = segIndex + 2;

                if (yZoomMode == ZoomMode.ZoomDuringDraw)
                {
                    ComputeYZoomForVisible(data, visiblePoints, out yMinRaw, out yMaxRaw, out yMaxRawLabel);
                    UpdateAxesAndLabels(xMaxRaw, yMaxRawLabel);
                }

                if (data.anyScore)
                {
                    float startVal = data.scoreRaw[segIndex];
                    float endVal = data.scoreRaw[segIndex + 1];
                    float currentValue = Mathf.Lerp(startVal, endVal, curveT);

                    float startX = data.xValues[segIndex];
                    float endX = data.xValues[segIndex + 1];
                    float currentX = Mathf.Lerp(startX, endX, curveT);

                    if (graphBounds != null)
                    {
                        var graphPos = GetGraphLocalFromRaw(
                            currentX, currentValue,
                            xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                        UpdateTrackingNumber(currentValue, graphPos);
                    }

                    if (roundScoreLine != null)
                    {
                        roundScoreLine.positionCount = visiblePoints;

                        for (int i = 0; i <= segIndex; i++)
                        {
                            var lrPos = MapToLocalForLine(roundScoreLine,
                                data.xValues[i], data.scoreRaw[i],
                                xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                            roundScoreLine.SetPosition(i, lrPos);
                        }

                        float sVal = data.scoreRaw[segIndex];
                        float eVal = data.scoreRaw[segIndex + 1];
                        float cVal = Mathf.Lerp(sVal, eVal, curveT);
                        float sX = data.xValues[segIndex];
                        float eX = data.xValues[segIndex + 1];
                        float cX = Mathf.Lerp(sX, eX, curveT);

                        var interpLr = MapToLocalForLine(roundScoreLine, cX, cVal,
                            xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                        roundScoreLine.SetPosition(visiblePoints - 1, interpLr);
                    }
                }

                if (roundGoalLine != null)
                {
                    roundGoalLine.positionCount = visiblePoints;

                    for (int i = 0; i <= segIndex; i++)
                    {
                        var lrPos = MapToLocalForLine(roundGoalLine,
                            data.xValues[i], data.goalRaw[i],
                            xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                        roundGoalLine.SetPosition(i, lrPos);
                    }

                    float sVal = data.goalRaw[segIndex];
                    float eVal = data.goalRaw[segIndex + 1];
                    float cVal = Mathf.Lerp(sVal, eVal, curveT);
                    float sX = data.xValues[segIndex];
                    float eX = data.xValues[segIndex + 1];
                    float cX = Mathf.Lerp(sX, eX, curveT);

                    var interpLr = MapToLocalForLine(roundGoalLine, cX, cVal,
                        xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                    roundGoalLine.SetPosition(visiblePoints - 1, interpLr);
                }

                yield return null;
            }

            // Snaps to the exact point positions, so the segment end lies on its point whatever
            // the curve returned on the last frame.
            int fullVisible = segIndex + 2;
            if (data.anyScore && roundScoreLine != null)
            {
                roundScoreLine.positionCount = fullVisible;
                for (int i = 0; i < fullVisible; i++)
                {
                    var lrPos = MapToLocalForLine(roundScoreLine,
                        data.xValues[i], data.scoreRaw[i],
                        xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                    roundScoreLine.SetPosition(i, lrPos);
                }
            }

            if (roundGoalLine != null)
            {
                roundGoalLine.positionCount = fullVisible;
                for (int i = 0; i < fullVisible; i++)
                {
                    var lrPos = MapToLocalForLine(roundGoalLine,
                        data.xValues[i], data.goalRaw[i],
                        xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
                    roundGoalLine.SetPosition(i, lrPos);
                }
            }

            // The marker for the point just reached appears only after its segment finishes.
            if (data.anyScore && scorePointPooledObject != null)
            {
                int nextIndex = segIndex + 1;
                if (nextIndex < totalPoints && data.hasRealScore[nextIndex])
                    SpawnScorePointAtIndex(data, nextIndex, xMinRaw, xMaxRaw, yMinRaw, yMaxRaw);
            }
        }

        // The label ends on the last point's score before the live-score marker may move it.
        if (data.anyScore && data.scoreRaw.Count > 0 && graphBounds != null)
        {
            int finalIndex = data.scoreRaw.Count - 1;

            Vector3 gp = GetGraphLocalFromRaw(
                data.xValues[finalIndex],
                data.scoreRaw[finalIndex],
                xMinRaw,
                xMaxRaw,
                yMinRaw,
                yMaxRaw);

            UpdateTrackingNumber(data.scoreRaw[finalIndex], gp);
        }

        // The live round marker and its label placement come last, after every segment.
        SpawnCurrentRoundPointIfAvailable(
            data,
            xMinRaw,
            xMaxRaw,
            yMinRaw,
            yMaxRaw);
     }

    #endregion
}
