using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine.Localization;

using UnityEngine;

/// <summary>
/// Animates the RunCompletedPanel sliders when a run finishes, using per-slider beat durations (with 0.5 support).
/// Also subscribes to VO music timeline markers and can trigger feedback players on marker events.
/// Adds per-decade VFX popups at the center of each completed slider section.
/// </summary>
public class RunCompletedPanel : MenuPanel
{
    [Header("Music Timing")]
    [Tooltip("Song tempo in Beats Per Minute. Quarter-note beat length is 60 / BPM seconds.")]
    [Min(1f)] public float bpm = 120f;

    [Tooltip("If true, subscribe to FMOD timeline markers (mirrors IntroAnimationController).")]
    public bool useMusicMarkers = true;

    public string triggerMarkerName = "IntroHit";

    [Header("Sliders & Grades")]
    // Sliders
    public WelvezoSlider runTimeSlider;

    public TMP_Text runTimeGradeLabel;

    public WelvezoSlider highestRoundSlider;

    public TMP_Text highestRoundGradeLabel;

    public WelvezoSlider totalBonkSlider;

    public TMP_Text totalBonkGradeLabel;

    [Header("Per-Stat Beat Durations (supports 0.5)")]
    [Min(0.5f)] public float beatsToFinish_RunTime = 8;
    [Min(0.5f)] public float beatsToFinish_Highest = 8;
    [Min(0.5f)] public float beatsToFinish_Total = 8;
    public bool snapBeatInputsToHalf = true;

    [Tooltip(
        "How many beats from the start of this panel's animation until the graph finishes drawing.")]
    [Min(0.5f)]
    public float beatsToFinish_Graph = 16f;


    [Header("VFX & SFX")]
    public PooledObjectData decadePopPooledObject;

    public PooledObjectData markerPopPooledObject;
    public List<MMF_Player> markerPlayers;

    [Header("Feature Toggles")] [Tooltip("If false, all sliders/grades are disabled and no slider animations will play.")]
    public bool enableSliders = true;

    [Tooltip("If false, boss chibi icons will not be spawned or shown.")]
    public bool enableBossChibis = true;

    [Header("Final Sweep Display")]
    [Tooltip(
        "Use logarithmic progress for the FINAL sweep (0 → value, max display = grade best) for non-time stats.")]
    public bool useLogScaleForFinalSweep = true;

    [Tooltip("Fallback minimum value for log scale (must be > 0). Prevents log(0).")]
    public double logScaleFloor = 1.0;

    [Tooltip("For Run Time only: invert the final sweep's bar so lower time is higher on the bar.")]
    public bool invertRunTimeFinalSweep = true;

    [Header("Run Statistics Graph")]
    [Tooltip("Optional reference; if set, the graph will animate when this panel starts its sequence.")]
    public RunStatisticsGraph runStatisticsGraph;

    private float SecondsPerBeat => 60f / Mathf.Max(1f, bpm);

    [Header("Grades")] public StatGradeInfo runTimeGrades;

    public StatGradeInfo highestRoundGrades;
    public StatGradeInfo totalBonkGrades;

    [Tooltip(
        "If true, the log scale’s minimum reference is gradeInfo.worstValue (if > 0). Otherwise, uses logScaleFloor.")]
    public bool useWorstValueAsLogFloor = false;

    [Header("Bosses Beaten")] [Tooltip("Prefab with an Image component to display a boss sprite.")]
    public BossBeatChibi bossBeatChibiPrefab;

    [Tooltip("Parent with a GridLayoutGroup; children will be cleared and re-instantiated.")]
    public ArrangeChildrenInGrid bossBeatSpriteParent;

    [Tooltip(
        "Optional bosses used only when build mode is NOT Release. Lets you test the panel without beating real bosses.")]
    public List<Boss> testBosses = new List<Boss>();

    [Tooltip("Delay between each boss icon spawn, in seconds.")]
    public float bossBeatSpawnDelay = 0.1f;

    public bool resetSlidersOnShow = true;

    [Header("Misc")] public RectTransform vfxCanvasSpace;

    // Targets to reveal in the slider order you listed
    private double _targetRunTime;
    private double _targetHighestRound;
    private double _targetTotalBonk;

    private bool _subscribedMarker = false;

    private void OnEnable()
    {
        // Subscribe to events
        RunManager.RunFinishedEvent += RunFinishedListener;

        // Music marker subscription
        if (useMusicMarkers && !_subscribedMarker && Singleton.Instance != null &&
            Singleton.Instance.musicManager != null)
        {
            Singleton.Instance.musicManager.OnTimelineMarker += HandleMarker;
            _subscribedMarker = true;
        }

        if (runTimeSlider)
        {
            runTimeSlider.gameObject.SetActive(enableSliders);
        }

        if (highestRoundSlider)
        {
            highestRoundSlider.gameObject.SetActive(enableSliders);
        }

        if (totalBonkSlider)
        {
            totalBonkSlider.gameObject.SetActive(enableSliders);
        }

        // Optional: clear sliders on Show so we can animate from 0
        if (resetSlidersOnShow && enableSliders)
        {
            runTimeSlider?.SetValueSilently(0f);
            highestRoundSlider?.SetValueSilently(0f);
            totalBonkSlider?.SetValueSilently(0f);
        }

        // Hide grades on Show so they can be revealed after each slider
        if (runTimeGradeLabel)
        {
            runTimeGradeLabel.gameObject.SetActive(false);
        }

        if (highestRoundGradeLabel)
        {
            highestRoundGradeLabel.gameObject.SetActive(false);
        }

        if (totalBonkGradeLabel)
        {
            totalBonkGradeLabel.gameObject.SetActive(false);
        }

        // Optional: clear boss icons on Show (only needed if the prefab itself does not clean/hides up itself on enable)
        if (bossBeatSpriteParent != null)
        {
            bossBeatSpriteParent.gameObject.SetActive(enableBossChibis);
            for (int i = bossBeatSpriteParent.transform.childCount - 1; i >= 0; i--)
            {
                var child = bossBeatSpriteParent.transform.GetChild(i);
                if (child != null)
                {
                    Destroy(child.gameObject);
                }
            }
        }
    }

    private void OnDisable()
    {
        RunManager.RunFinishedEvent -= RunFinishedListener;

        if (_subscribedMarker && Singleton.Instance != null && Singleton.Instance.musicManager != null)
        {
            Singleton.Instance.musicManager.OnTimelineMarker -= HandleMarker;
            _subscribedMarker = false;
        }

        StopAllCoroutines();
    }

    /// <summary>Leaving the panel takes the player back to where the run was started.</summary>
    public override void OnHide()
    {
        base.OnHide();
        if (Singleton.Instance != null && Singleton.Instance.overworldManager != null)
            Singleton.Instance.overworldManager.GoToLastRunReturn();
    }

    private void RunFinishedListener(RunManager.RunCompleteParams rep)
    {
        if (!rep.success)
        {
            return;
        }

        BeginAnimationFromRunComplete(rep);
    }

    public void BeginAnimationFromRunComplete(RunManager.RunCompleteParams rep)
    {
        if (rep == null)
        {
            Debug.LogWarning("[RunCompletedPanel] RunCompleteParams was null.");
            return;
        }

        _targetRunTime = rep.runTime;
        _targetHighestRound = rep.highestRoundScore;
        _targetTotalBonk = rep.totalBonkValue;

        StopAllCoroutines();
        StartCoroutine(SequenceRoutine(rep));
    }

    private void HandleMarker(string markerName)
    {
        if (!useMusicMarkers)
        {
            return;
        }

        if (!string.Equals(markerName, triggerMarkerName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Trigger all feedback players
        if (markerPlayers != null)
        {
            foreach (var player in markerPlayers)
            {
                player?.PlayFeedbacks();
            }
        }

        if (enableSliders)
        {
            TrySpawnMarkerPop(runTimeSlider);
            TrySpawnMarkerPop(highestRoundSlider);
            TrySpawnMarkerPop(totalBonkSlider);
        }
    }

    private void TrySpawnMarkerPop(WelvezoSlider slider)
    {
        if (markerPopPooledObject == null || slider == null)
        {
            return;
        }

        Vector3 center = GetSliderWorldCenter(slider);
        markerPopPooledObject.Spawn(center, Quaternion.identity);
    }

    private IEnumerator SequenceRoutine(RunManager.RunCompleteParams rep)
    {
        // Kick off graph animation (runs concurrently with sliders)
        StartGraphAnimationIfPossible();

        if (enableSliders)
        {
            // 1) runTimeSlider
            yield return StartCoroutine(AnimateOneSlider(runTimeSlider, _targetRunTime, beatsToFinish_RunTime,
                runTimeGrades, runTimeGradeLabel, SliderFormat.Time));

            // 2) highestRoundSlider
            yield return StartCoroutine(AnimateOneSlider(highestRoundSlider, _targetHighestRound,
                beatsToFinish_Highest, highestRoundGrades, highestRoundGradeLabel, SliderFormat.CompactNumber));

            // 3) totalBonkSlider
            yield return StartCoroutine(AnimateOneSlider(totalBonkSlider, _targetTotalBonk, beatsToFinish_Total,
                totalBonkGrades, totalBonkGradeLabel, SliderFormat.CompactNumber));
        }

        if (enableBossChibis)
        {
            // 4) Bosses beaten icons
            yield return StartCoroutine(PopulateBossBeatSprites(rep));
        }
    }

    // Snap inputs to 0.5 if you still want that behavior. If you want exact per-slider timing with full-beat resolution,
    // set snapBeatInputsToHalf = false in the inspector.
    private float SnapHalf(float beats) => Mathf.Round(beats * 2f) * 0.5f;

    /// <summary>
    /// Core routine: multi-level log-style "sweeps" that occupy the beat budget and
    /// end at the value's position on the slider. Each completed slice spawns a pop VFX.
    /// </summary>
    private IEnumerator AnimateOneSlider(WelvezoSlider slider, double finalValue, float beatsToFinish,
        StatGradeInfo gradeInfo, TMP_Text gradeLabel, SliderFormat format)
    {
        if (!enableSliders)
        {
            yield break;
        }

        if (slider == null || beatsToFinish <= 0f)
        {
            yield break;
        }

        // A negative stat is treated as 0, so it always gets exactly one sweep and an empty bar
        // end.
        finalValue = Math.Max(0.0, finalValue);

        // Beats become seconds here; at 120 BPM a beat is 0.5 s, so 8 beats gives 4 s in total for
        // this slider.
        float duration = (snapBeatInputsToHalf ? SnapHalf(beatsToFinish) : beatsToFinish) *
                         Mathf.Max(0.0001f, SecondsPerBeat);

        // The whole budget is split evenly across sweeps: 458 needs 3 sweeps (to 10, to 100, then
        // final), so 4 s gives about 1.33 s each.
        int totalSweeps = RequiredSweeps(finalValue);
        totalSweeps = Mathf.Max(totalSweeps, 1);
        float sweepDuration = duration / totalSweeps;

        // Start at 0
        slider.SetValueSilently(0f);

        // Perform N-1 "log" sweeps: e.g., finalValue=458 -> sweepMax=10, then 100, before the final sweep.
        for (int decade = 1, step = 0; step < totalSweeps - 1; decade++, step++)
        {
            double sweepMax = Math.Pow(10.0, decade);
            slider.SetNormalizedDisplayRange(0.0, sweepMax);
            slider.customDoubleFormatter = (d) => FormatValue(d, format);

            float segT = 0f;
            while (segT < sweepDuration)
            {
                segT += Time.deltaTime;
                float u = Mathf.Clamp01(segT / sweepDuration);
                slider.UpdateValue(u);
                yield return null;
            }

            // Spawn pop immediately when the bar completes this log section
            slider.SetValueSilently(1f);
            SpawnDecadePop(slider);

            // Reset before the next decade's range is applied, so the bar restarts empty at the
            // new scale.
            slider.SetValueSilently(0f);
        }

        bool invertedTimeSweep = false;

        // Final sweep: end at the value's position on the slider.
        if (format == SliderFormat.Time && invertRunTimeFinalSweep)
        {
            // INVERTED final sweep for Run Time:
            // The bar starts full and shrinks toward the value's inverse location,
            // so a lower time leaves a fuller bar.

            // Determine the display cap: the larger of the grade's worst and best values
            double displayCap = 0.0;
            if (gradeInfo != null)
            {
                displayCap = Math.Max(gradeInfo.worstValue, gradeInfo.bestValue);
            }

            // Both grade bounds at or below 0 would give a zero cap and a division by zero below,
            // so the value itself (at least 1) is used instead.
            if (displayCap <= 0.0)
            {
                // Fallback to the value itself (at least 1)
                displayCap = Math.Max(finalValue, 1.0);
            }

            // Times beyond the cap are clamped so the bar can never end past empty.
            double mappedVisible = Math.Min(finalValue, displayCap);

            // Inverted display mapping: value subtracted from cap
            // When u (visual) = 0, display = displayCap; when u = 1, display = 0
            slider.SetNormalizedDisplayCustom(u =>
            {
                u = Mathf.Clamp01(u);
                return (1.0 - u) * displayCap; // ignores min/max args intentionally for inverted display
            });
            slider.customDoubleFormatter = (d) => FormatValue(d, format);

            // In inverted space, the value is reached at visual u = 1 - (mappedVisible / displayCap)
            float inverseEnd = 1f - Mathf.Clamp01((float)(mappedVisible / displayCap));

            // Start from 1 visually (display 0) and move toward inverseEnd
            slider.SetValueSilently(1f);

            float tFinal = 0f;
            while (tFinal < sweepDuration)
            {
                tFinal += Time.deltaTime;
                float t01 = Mathf.Clamp01(tFinal / sweepDuration);
                float uVis = Mathf.Lerp(1f, inverseEnd, t01);
                slider.UpdateValue(uVis);
                yield return null;
            }

            slider.SetValueSilently(inverseEnd);
            invertedTimeSweep = true;
        }
        else
        {
            // NORMAL final sweep (log or linear) — ends so that the bar visually completes at last == finalValue
            double finalMax =
                (gradeInfo != null && gradeInfo.bestValue > 0.0) ? gradeInfo.bestValue : Math.Max(finalValue, 1.0);
            double mappedVisible = Math.Min(finalValue, finalMax);

            if (useLogScaleForFinalSweep && format != SliderFormat.Time)
            {
                // Resolve log floor: grade.worstValue (if configured) else global floor
                double floor = logScaleFloor;
                if (useWorstValueAsLogFloor && gradeInfo != null && gradeInfo.worstValue > 0.0)
                {
                    floor = gradeInfo.worstValue;
                }

                // Keeps the log floor strictly positive so Log10 stays finite if the inspector
                // floor is 0 or negative.
                floor = Math.Max(floor, 1e-12);

                // Ensure the top of the log domain is at least the floor
                finalMax = Math.Max(finalMax, floor);

                // Build a log-mapped display from floor → finalMax
                double logMin = Log10Safe(floor);
                double logMax = Log10Safe(finalMax);

                // Convert the actual accumulated total (mappedVisible, at least the floor) into the same log domain,
                // and compute the normalized end `vEnd` in [0..1]
                double logX = Log10Safe(Math.Max(mappedVisible, floor));
                // A floor equal to the top would divide by zero; the minimum span sends vEnd to 0
                // or is clamped to 1.
                double span = Math.Max(logMax - logMin, 1e-12);
                float vEnd = (float)((logX - logMin) / span);
                vEnd = Mathf.Clamp01(vEnd);

                // Map normalized u to actual value via log: 10^(logMin + (logMax - logMin) * u)
                slider.SetNormalizedDisplayCustom(u =>
                {
                    u = Mathf.Clamp01(u);
                    return Pow10Safe(logMin + (logMax - logMin) * u);
                });
                slider.customDoubleFormatter = (d) => FormatValue(d, format);

                // Animate visual u from 0 → vEnd across the final sweep window
                float tLog = 0f;
                while (tLog < sweepDuration)
                {
                    tLog += Time.deltaTime;
                    float t01 = Mathf.Clamp01(tLog / sweepDuration);
                    float uVis = Mathf.Lerp(0f, vEnd, t01);
                    slider.UpdateValue(uVis);
                    yield return null;
                }

                // Settle exactly at the log-mapped end
                slider.SetValueSilently(vEnd);
            }
            else
            {
                // Linear final sweep display: 0 → finalMax, and end at normalized end = mappedVisible / finalMax
                slider.SetNormalizedDisplayRange(0.0, finalMax);
                slider.customDoubleFormatter = (d) => FormatValue(d, format);

                // finalMax is at least 1 or a positive best value, so this division never divides
                // by zero.
                float vEndLinear = Mathf.Clamp01((float)(mappedVisible / finalMax));

                float tLinear = 0f;
                while (tLinear < sweepDuration)
                {
                    tLinear += Time.deltaTime;
                    float t01 = Mathf.Clamp01(tLinear / sweepDuration);
                    float uVis = Mathf.Lerp(0f, vEndLinear, t01);
                    slider.UpdateValue(uVis);
                    yield return null;
                }

                slider.SetValueSilently(vEndLinear);
            }
        }

        if (gradeLabel != null && gradeInfo != null)
        {
            gradeLabel.gameObject.SetActive(true);

            // Inverted Run Time should be graded by BEST time (smaller time is better),
            // so pass the value through untouched in that case.
            double valueForGrade = finalValue;
            gradeLabel.text = gradeInfo.PickGrade(valueForGrade);
        }
    }

    // -------------------------- helpers --------------------------

    private static double Log10Safe(double x)
    {
        // Clamps to the smallest normal double so 0 or negative input gives about −300 instead of
        // −Infinity or NaN.
        return Math.Log10(Math.Max(x, 1e-300));
    }

    private static double Pow10Safe(double x)
    {
        return Math.Pow(10.0, x);
    }

    // number of sweeps = ceil(log10(x)), minimum 1
    private int RequiredSweeps(double value)
    {
        // 10 or less needs a single sweep
        if (value <= 10.0)
        {
            return 1;
        }

        int sweeps = 1; // corresponds to tens (10^1)
        double decadeCap = 10.0;
        while (value > decadeCap)
        {
            sweeps++;
            decadeCap *= 10.0;
        }

        return sweeps;
    }

    private void SpawnDecadePop(WelvezoSlider slider)
    {
        // Spawn once per decade sweep at the slider's center (world space)
        if (decadePopPooledObject == null || slider == null)
        {
            return;
        }

        Vector3 center = GetSliderWorldCenter(slider);
        decadePopPooledObject.Spawn(center, Quaternion.identity);
    }

    private Vector3 GetSliderWorldCenter(WelvezoSlider slider)
    {
        // Try to use the slider's RectTransform; fallback to its world position
        var rt = slider.GetComponent<RectTransform>();
        if (rt == null)
        {
            return slider.transform.position;
        }

        // rect.center is local to the rect; transform to world using its TRS
        Vector3 localCenter = rt.rect.center;
        return rt.TransformPoint(localCenter);
    }

    private string FormatValue(double v, SliderFormat format)
    {
        switch (format)
        {
            case SliderFormat.Time:
            {
                // v is seconds
                int totalSeconds = Mathf.FloorToInt((float)v);
                int mins = totalSeconds / 60;
                int secs = totalSeconds % 60;
                return $"{mins:00}:{secs:00}";
            }
            case SliderFormat.CompactNumber:
            {
                return Helpers.FormatWithSuffix(v);
            }
            case SliderFormat.Number:
            default:
            {
                // Fallback: whole numbers
                return Math.Floor(v).ToString("N0");
            }
        }
    }

    private IEnumerator PopulateBossBeatSprites(RunManager.RunCompleteParams rep)
    {
        if (!enableBossChibis)
        {
            yield break;
        }

        if (bossBeatSpriteParent == null || bossBeatChibiPrefab == null)
        {
            yield break;
        }

        // Destroy all existing children under bossBeatSpriteParent
        for (int i = bossBeatSpriteParent.transform.childCount - 1; i >= 0; i--)
        {
            var child = bossBeatSpriteParent.transform.GetChild(i);
            if (child != null)
            {
                Destroy(child.gameObject);
            }
        }

        var bosses = new List<Boss>();
        bool useTestBosses = false;

        // If we have test bosses set in the inspector, and we are not in a release build, use those instead
        if (testBosses != null && testBosses.Count > 0 &&
            Singleton.Instance != null && Singleton.Instance.buildManager != null)
        {
            try
            {
                if (Singleton.Instance.buildManager.buildMode != BuildManager.BuildMode.Release)
                {
                    useTestBosses = true;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(
                    $"[RunCompletedPanel] Failed to check buildMode, falling back to blueprint bosses. Exception: {e}");
            }
        }

        if (useTestBosses)
        {
            // Build a small list of distinct, non-null bosses with downSprite, up to 3
            foreach (var boss in testBosses)
            {
                // downSprite is read without a null check on bossCharacter; a boss missing it
                // throws and ends this coroutine.
                if (boss == null || boss.bossCharacter.downSprite == null)
                {
                    continue;
                }

                if (bosses.Contains(boss))
                {
                    continue;
                }

                bosses.Add(boss);
                // The icon count is capped at 3 on both paths.
                if (bosses.Count >= 3)
                {
                    break;
                }
            }
        }
        else
        {
            // Normal behavior: use the run blueprint
            if (rep == null || rep.runData == null)
            {
                yield break;
            }

            MapBlueprint mapBlueprint = null;
            var runData = rep.runData;

            // Prefer demo blueprint if we are in demo mode and one is configured
            if (rep.demoMode && runData.demoBlueprint != null)
            {
                mapBlueprint = runData.demoBlueprint;
            }
            else
            {
                mapBlueprint = runData.mapBlueprint;
            }

            if (mapBlueprint == null || mapBlueprint.mapLayers == null || mapBlueprint.mapLayers.Count == 0)
            {
                yield break;
            }

            // The final layer is the last one, iterate backwards to find bosses
            var finalLayers = mapBlueprint.mapLayers;

            // Iterate from the final/deepest layer backwards and collect bosses,
            // skipping duplicates (same boss on multiple encounters).
            for (int layerIndex = finalLayers.Count - 1; layerIndex >= 0 && bosses.Count < 3; layerIndex--)
            {
                var layer = finalLayers[layerIndex];
                if (layer == null || layer.possiblePointInfos == null)
                {
                    continue;
                }

                for (int j = 0; j < layer.possiblePointInfos.Count; j++)
                {
                    var info = layer.possiblePointInfos[j];
                    if (info == null || info.mapPoint == null)
                    {
                        continue;
                    }

                    var boss = info.mapPoint.boss;
                    if (boss == null || boss.bossCharacter.downSprite == null)
                    {
                        continue;
                    }

                    if (bosses.Contains(boss))
                    {
                        continue;
                    }

                    bosses.Add(boss);
                    break;
                }
            }
        }

        if (bosses.Count == 0)
        {
            yield break;
        }

        // Display order per requirement
        bosses.Reverse();


        // Instantiate chibis with a delay between each one
        for (int i = 0; i < bosses.Count; i++)
        {
            var boss = bosses[i];

            var chibi = Instantiate(bossBeatChibiPrefab, bossBeatSpriteParent.transform);
            if (chibi != null)
            {
                chibi.SetBoss(boss);
            }

            if (bossBeatSpriteParent != null)
            {
                bossBeatSpriteParent.ArrangeNow();
            }

            // Delay between spawning each boss (not after the last one)
            if (bossBeatSpawnDelay > 0f && i < bosses.Count - 1)
            {
                yield return new WaitForSeconds(bossBeatSpawnDelay);
            }
        }
    }

    private void StartGraphAnimationIfPossible()
    {
        if (runStatisticsGraph == null)
        {
            return;
        }

        var snapped = snapBeatInputsToHalf ? SnapHalf(beatsToFinish_Graph) : beatsToFinish_Graph;
        float durationSeconds = snapped * Mathf.Max(0.0001f, SecondsPerBeat);

        // Kick off an intro animation from the starting layer to the player's current layer/completed state.
        runStatisticsGraph.PlayAnimatedFromStartToCurrentLayer(durationSeconds);
    }

    // --------------------------------------------------------------
    // Nested types
    // --------------------------------------------------------------
    [Serializable]
    public class StatGradeInfo
    {
        public double worstValue = 0.0;
        public double bestValue = 100.0;
        public List<LocalizedString> gradeDescriptions = new List<LocalizedString>();

        [Tooltip("Use logarithmic normalization when mapping value -> grade bucket.")]
        public bool useLogScaleForGrades = false;

        [Tooltip(
            "If true (and worstValue > 0), uses worstValue as the log floor; else uses logFloor.")]
        public bool useWorstValueAsLogFloor = true;

        [Tooltip("Fallback floor for log scale (must be > 0). Prevents log(0).")]
        public double logFloor = 1.0;

        public string PickGrade(double value)
        {
            if (gradeDescriptions == null || gradeDescriptions.Count == 0)
            {
                return "";
            }

            double norm = useLogScaleForGrades ? LogNormalized(value) : LinearNormalized(value);

            int N = gradeDescriptions.Count;
            // Example: 5 grades and norm 0.6 gives 2.4, which rounds to index 2; exact halves
            // round up, as 0.625 × 4 = 2.5 → 3.
            int idx = (int)Math.Round(norm * (N - 1), MidpointRounding.AwayFromZero);
            idx = Mathf.Clamp(idx, 0, N - 1);

            var s = gradeDescriptions[idx];
            if (s == null || s.IsEmpty)
            {
                return "";
            }

            return s.GetLocalizedString();
        }

        private double LinearNormalized(double v)
        {
            // When worst is greater than best the denominator is negative, so a lower value rates
            // higher, as wanted for times.
            double denom = (bestValue - worstValue);
            // Equal bounds always give the lowest grade instead of dividing by zero.
            if (Math.Abs(denom) < double.Epsilon)
            {
                return 0.0;
            }

            double t = (v - worstValue) / denom;
            if (t < 0.0)
            {
                t = 0.0;
            }
            else if (t > 1.0)
            {
                t = 1.0;
            }

            return t;
        }

        private double LogNormalized(double v)
        {
            // Resolve floor
            double floor = (useWorstValueAsLogFloor && worstValue > 0.0) ? worstValue : logFloor;
            floor = Math.Max(floor, 1e-300);

            // The value is clamped into [floor, top] before the logs are taken, so t stays in
            // [0,1] unless best is below the floor.
            double top = Math.Max(bestValue, floor);
            v = Math.Max(v, floor);
            v = Math.Min(v, top);

            double lo = Math.Log10(floor);
            double hi = Math.Log10(top);
            double cur = Math.Log10(v);
            double den = Math.Max(hi - lo, 1e-12);

            double t = (cur - lo) / den;
            if (t < 0.0)
            {
                t = 0.0;
            }
            else if (t > 1.0)
            {
                t = 1.0;
            }

            return t;
        }
    }

    private enum SliderFormat
    {
        Number,
        CompactNumber,
        Time
    }
}
