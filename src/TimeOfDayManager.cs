/*
 * Drives a 2D sun by holding a sun angle plus shadow and rim-light settings, and publishes them to
 * listeners through a static event and to a list of materials as shader properties. The angle
 * comes either from a fixed-rate spin or, in time-of-day mode, from curves and gradients sampled
 * at an hour that can advance on its own and counts whole days. Update advances time only in play
 * mode, and re-evaluates, broadcasts and pushes to materials only while in the overworld.
 * Broadcast skips the event when no tracked value has changed. The hour and day count are read
 * from the save manager on enable and on load events, and written back on disable and quit.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[ExecuteAlways]
[AddComponentMenu("Welvezo/Lighting/Time Of Day Manager")]
public class TimeOfDayManager : MonoBehaviour
{
    // Shader ID cache (avoid string lookups every frame)
    private static readonly int _SunAngleID = Shader.PropertyToID("_SunAngle");
    /// <summary>
    /// UpdateSunlitMaterials writes rimColor into this property.
    /// </summary>
    private static readonly int _SunColorID = Shader.PropertyToID("_SunColor");
    [Header("Driver (Angle Spin)")]
    [Tooltip("If useTimeOfDay is false, this will spin the sun by degrees per second.")]
    public bool autoCycle = false;
    /// <summary>
    /// Used only when useTimeOfDay is off and autoCycle is on; 10 degrees per second gives a full
    /// turn in 36 seconds.
    /// </summary>
    public float cycleDegreesPerSecond = 10f;
    [Header("Angles")]
    public float startAngleDeg = 45f;     // starting angle
    /// <summary>
    /// Kept in [0,360) by Normalize360; overwritten from the curve each evaluation while
    /// useTimeOfDay is on.
    /// </summary>
    public float currentAngleDeg = 45f;   // live angle (0..360)

    [Header("Time Of Day")]
    [Tooltip("If true, currentAngleDeg and shadowLengthMultiplier (and optionally meshShadowColor) are driven by timeOfDayHour via the curves/gradient below.")]
    public bool useTimeOfDay = false;

    [Tooltip("Current time of day in hours [0,24). 0 = midnight, 6 = sunrise, 12 = noon, 18 = sunset.")]
    [Range(0f, 24f)]
    public float timeOfDayHour = 12f;

    [Tooltip("Real-time seconds for a full 24-hour cycle when autoAdvanceTimeOfDay is enabled.")]
    public float secondsPerDay = 120f;

    /// <summary>
    /// Increases by one for each time the hour wraps past 24 during auto-advance; loaded from the
    /// save clamped to at least 0.
    /// </summary>
    public int dayNumber;

    [Tooltip("If true and useTimeOfDay is enabled, timeOfDayHour will advance automatically.")]
    public bool autoAdvanceTimeOfDay = false;

    [Tooltip("Sun angle (degrees) as a function of time of day. X = hour [0,24], Y = angle in degrees.")]
    public AnimationCurve sunAngleByTimeOfDay = AnimationCurve.Linear(0f, 0f, 24f, 360f);

    [Tooltip("Shadow length multiplier as a function of time of day. X = hour [0,24], Y = multiplier value.")]
    public AnimationCurve shadowLengthByTimeOfDay = AnimationCurve.Linear(0f, 1f, 24f, 1f);

    [Header("Global Shadow Controls")]
    [Tooltip("Opposite-the-sun positional offset used by some paths (world units).")]
    public float shadowOffsetMagnitudeWorld = 0.04f; // ~4 cm
    [Range(0f, 1f)] public float shadowOpacity = 0.7f;

    [Header("Sprite Path (legacy)")]
    public float shadowLengthPixels = 32f;
    [Min(1)] public int shadowSoftnessSamples = 8;

    [Header("Mesh Path")]
    [Tooltip("Scales physical shadow length (long near horizon, short near overhead).")]
    public float shadowLengthMultiplier = 1f;

    [Header("Mesh Shadow Color by Time of Day")]
    [Tooltip("If assigned and useTimeOfDay is true, meshShadowColor will be taken from this gradient based on timeOfDayHour (0–24h).")]
    [GradientUsage(true)]
    public Gradient meshShadowColorByTimeOfDay;

    [Tooltip("Maximum world-space length (0 = no clamp).")]
    public float maxShadowLengthWorld = 0f;

    [Header("Mesh Shadow Color / Stacking")]
    [Tooltip("Base color used by mesh-based shadows (RGB). Alpha will be multiplied by shadowOpacity.")]
    public Color meshShadowColor = new Color(0f, 0f, 0f, 1f);

    [Tooltip("Brightness floor (0=can go fully black, 1=no darkening). Shadows will not darken below this.")]
    [Range(0f, 1f)]
    public float minShadowBrightness = 0.25f;

    [Header("Rim Lighting")]
    [Tooltip("HDR color for rim lighting effect.")]
    public Color rimColor = new Color(1f, 0.95f, 0.8f, 1f);

    [Header("Rim Lighting by Time of Day")]
    [Tooltip("If assigned and useTimeOfDay is true, rim lighting color will be taken from this gradient based on timeOfDayHour (0–24h).")]
    [GradientUsage(true)]
    public Gradient rimColorByTimeOfDay;

    [Header("Material Updates")]
    [Tooltip("List of materials to update with sun angle and rim color. Must use the Custom/URP/SunlitSprite shader.")]
    public List<Material> sunlitMaterials = new List<Material>();

    // packaged state consumers use to read the current sun frame
    public struct TimeOfDayParams
    {
        public float sunAngleWorldDeg;
        public Vector2 sunDirWorldXY;
        public float shadowOpacity;
        public float shadowLengthMultiplier;
        public float maxShadowLengthWorld;

        public Color meshShadowColor;
        public float minShadowBrightness;

        public float dayHour;

        public Color rimColor;

        /// <summary>
        /// Normalizes and clamps every input, and derives the direction from the normalized angle:
        /// for -90, the angle becomes 270 and the direction roughly (0,-1).
        /// </summary>
        public TimeOfDayParams(float angleDeg,
                               float opacity,
                               float lengthMul,
                               float maxLenWorld,
                               Color meshShadowColor,
                               float minShadowBrightness,
                               float dayHour,
                               Color rimColor)
        {
            sunAngleWorldDeg = Normalize360(angleDeg);
            sunDirWorldXY = AngleToDir(sunAngleWorldDeg);
            shadowOpacity = Mathf.Clamp01(opacity);
            shadowLengthMultiplier = Mathf.Max(0f, lengthMul);
            maxShadowLengthWorld = Mathf.Max(0f, maxLenWorld);
            this.meshShadowColor = meshShadowColor;
            this.minShadowBrightness = Mathf.Clamp01(minShadowBrightness);
            this.dayHour = Mathf.Clamp(dayHour, 0f, 24f);
            this.rimColor = rimColor;
        }
    }

    // notifies everyone when things change
    public static event Action<TimeOfDayParams> TimeOfDayChanged;

    // change detection cache
    private float _a, _off, _lenPx, _op, _lenMul, _maxLen, _minBright, _dayHour;
    private int _soft;
    private Color _meshCol;
    private Color _rimCol;

    private void OnEnable()
    {
        // normalize + clamp inputs
        currentAngleDeg = Normalize360(currentAngleDeg);
        startAngleDeg = Normalize360(startAngleDeg);

        shadowOpacity = Mathf.Clamp01(shadowOpacity);
        shadowLengthPixels = Mathf.Max(0f, shadowLengthPixels);
        shadowSoftnessSamples = Mathf.Max(1, shadowSoftnessSamples);

        shadowOffsetMagnitudeWorld = Mathf.Max(0f, shadowOffsetMagnitudeWorld);
        shadowLengthMultiplier = Mathf.Max(0f, shadowLengthMultiplier);
        maxShadowLengthWorld = Mathf.Max(0f, maxShadowLengthWorld);
        minShadowBrightness = Mathf.Clamp01(minShadowBrightness);
        timeOfDayHour = Mathf.Repeat(timeOfDayHour, 24f);

        // Guards the 24/secondsPerDay division in Update against a zero or negative day length.
        if (secondsPerDay < 0.01f)
        {
            secondsPerDay = 120f;
        }

        // When a save manager exists, the saved hour and day replace the inspector values; this
        // already evaluates and force-broadcasts, and the steps below repeat it.
        TrySyncTimeOfDayFromSave();

        if (useTimeOfDay)
        {
            EvaluateTimeOfDayCurves();
        }

        Broadcast(true);
        UpdateSunlitMaterials();
        // Subscribed after the first sync so later save loads re-sync the clock.
        SaveManager.DataLoadedEvent += OnSaveDataLoaded;
    }

    private void OnDisable()
    {
        SaveManager.DataLoadedEvent -= OnSaveDataLoaded;

        // Edit-mode disables do not write into save data.
        if (!Application.isPlaying)
        {
            return;
        }

        SaveTimeOfDayToSaveManager();
    }

    private void Update()
    {
        if (!Application.isPlaying)
            return;

        if (useTimeOfDay)
        {
            if (autoAdvanceTimeOfDay && secondsPerDay > 0.01f)
            {
                // With secondsPerDay 120 this is 0.2 hours per real second, about 0.0033 hours per
                // frame at 60 fps.
                float deltaHours = (24f / secondsPerDay) * Time.deltaTime;
                float accumulated = timeOfDayHour + deltaHours;

                // Example: 23.9 + 0.2 = 24.1 gives one wrap, an hour of 0.1 and dayNumber
                // incremented by 1.
                int wraps = Mathf.FloorToInt(accumulated / 24f);
                timeOfDayHour = Mathf.Repeat(accumulated, 24f);

                if (wraps > 0)
                {
                    dayNumber += wraps;
                    SaveManager sm = Singleton.Instance?.saveManager;
                    if (sm != null)
                    {
                        sm.SetDayNumber(dayNumber);
                    }
                }
            }
        }
        else if (autoCycle)
        {
            currentAngleDeg = Normalize360(currentAngleDeg + cycleDegreesPerSecond * Time.deltaTime);
        }

        // Outside the overworld, time keeps advancing but nothing is evaluated, broadcast or
        // pushed to materials.
        if (!Singleton.Instance.overworldManager.IsInOverworld()) return;

        if (useTimeOfDay)
        {
            EvaluateTimeOfDayCurves();
        }
        Broadcast(false);
        UpdateSunlitMaterials();
    }

    // public API ------------------------------------------------------------

    // allow scripts (and editor tools) to drive time-of-day directly
    public void SetTimeOfDayHour(float hour, bool forceBroadcast = true)
    {
        // Wraps instead of clamping, so 25 becomes 1 and -1 becomes 23; dayNumber is not changed
        // here.
        timeOfDayHour = Mathf.Repeat(hour, 24f);

        if (useTimeOfDay)
        {
            EvaluateTimeOfDayCurves();
        }

        // With forceBroadcast false, only fields change; the next overworld Update picks them up
        // through change detection.
        if (forceBroadcast)
        {
            Broadcast(true);
            UpdateSunlitMaterials();
        }
    }

    // internal helpers -------------------------------------------------------

    // evaluates sunAngleByTimeOfDay, shadowLengthByTimeOfDay, and meshShadowColorByTimeOfDay curves at the current timeOfDayHour.
    private void EvaluateTimeOfDayCurves()
    {
        // Hour is already in [0,24) on the usual paths; the clamp keeps curve and gradient
        // sampling inside their domain.
        float hour = Mathf.Clamp(timeOfDayHour, 0f, 24f);
        if (sunAngleByTimeOfDay != null && sunAngleByTimeOfDay.keys != null && sunAngleByTimeOfDay.keys.Length > 0)
        {
            float angle = sunAngleByTimeOfDay.Evaluate(hour);
            currentAngleDeg = Normalize360(angle);
        }
        else
        {
            // Fallback when the curve has no keys: 15 degrees per hour, so 18h gives 270.
            float angle = (hour / 24f) * 360f;
            currentAngleDeg = Normalize360(angle);
        }

        // A curve with no keys leaves shadowLengthMultiplier at its previous value.
        if (shadowLengthByTimeOfDay != null && shadowLengthByTimeOfDay.keys != null && shadowLengthByTimeOfDay.keys.Length > 0)
        {
            float mult = shadowLengthByTimeOfDay.Evaluate(hour);
            shadowLengthMultiplier = Mathf.Max(0f, mult);
        }

        if (meshShadowColorByTimeOfDay != null)
        {
            var keys = meshShadowColorByTimeOfDay.colorKeys;
            if (keys != null && keys.Length > 0)
            {
                // Gradients are sampled over 0..1, so 18h becomes 0.75.
                float t = hour / 24f;
                meshShadowColor = meshShadowColorByTimeOfDay.Evaluate(t);
            }
        }

        if (rimColorByTimeOfDay != null)
        {
            var keys = rimColorByTimeOfDay.colorKeys;
            if (keys != null && keys.Length > 0)
            {
                float t = hour / 24f;
                rimColor = rimColorByTimeOfDay.Evaluate(t);
            }
        }
    }

    // push sun angle and rim color to all registered sunlit materials
    private void UpdateSunlitMaterials()
    {
        // Runs on every overworld frame with no change check, so material values always match the
        // current angle and rim color.
        if (sunlitMaterials == null || sunlitMaterials.Count == 0)
            return;

        foreach (var mat in sunlitMaterials)
        {
            if (mat == null) continue;
            
            mat.SetFloat(_SunAngleID, currentAngleDeg);
            mat.SetColor(_SunColorID, rimColor);
        }
    }

    // build params and fire event (with change detection)
    private void Broadcast(bool force)
    {
        // Floats are compared with Approximately and colors exactly; offset, pixel length and
        // softness are tracked too, so changing them fires the event even though the payload does
        // not carry them.
        if (!force &&
            Mathf.Approximately(currentAngleDeg, _a) &&
            Mathf.Approximately(shadowOffsetMagnitudeWorld, _off) &&
            Mathf.Approximately(shadowLengthPixels, _lenPx) &&
            shadowSoftnessSamples == _soft &&
            Mathf.Approximately(shadowOpacity, _op) &&
            Mathf.Approximately(shadowLengthMultiplier, _lenMul) &&
            Mathf.Approximately(maxShadowLengthWorld, _maxLen) &&
            meshShadowColor == _meshCol &&
            Mathf.Approximately(minShadowBrightness, _minBright) &&
            Mathf.Approximately(timeOfDayHour, _dayHour) &&
            rimColor == _rimCol)
        {
            return;
        }

        _a = currentAngleDeg;
        _off = shadowOffsetMagnitudeWorld;
        _lenPx = shadowLengthPixels;
        _soft = shadowSoftnessSamples;
        _op = shadowOpacity;
        _lenMul = shadowLengthMultiplier;
        _maxLen = maxShadowLengthWorld;

        _meshCol = meshShadowColor;
        _minBright = minShadowBrightness;
        _dayHour = timeOfDayHour;
        _rimCol = rimColor;

        // Payload is built fresh, so consumers get the clamped and normalized values from the
        // params constructor.
        TimeOfDayChanged?.Invoke(GetCurrentParams());
    }

    // helpers ---------------------------------------------------------------

    public static float Normalize360(float a)
    {
        // C# % keeps the sign of the dividend, hence the add-and-repeat: -30 becomes 330, and 725
        // becomes 5.
        return ((a % 360f) + 360f) % 360f;
    }

    public static Vector2 AngleToDir(float deg)
    {
        float rad = deg * Mathf.Deg2Rad;
        // 0 degrees points along +X and 90 along +Y, so angles increase counterclockwise.
        return new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
    }

    private void TrySyncTimeOfDayFromSave()
    {
        // Does nothing when the singleton or its save manager is absent, leaving inspector values
        // in place.
        SaveManager sm = Singleton.Instance?.saveManager;
        if (sm == null)
        {
            return;
        }

        float loaded = sm.GetTimeOfDayHour();
        timeOfDayHour = Mathf.Repeat(loaded, 24f);
        dayNumber = Mathf.Max(0, sm.GetDayNumber());

        if (useTimeOfDay)
        {
            EvaluateTimeOfDayCurves();
        }

        Broadcast(true);
        UpdateSunlitMaterials();
    }

    private void OnSaveDataLoaded()
    {
        TrySyncTimeOfDayFromSave();
    }

    private void SaveTimeOfDayToSaveManager()
    {
        SaveManager sm = Singleton.Instance?.saveManager;
        if (sm == null)
        {
            return;
        }

        // Called on both disable and quit in play mode, so the latest hour and day reach the save
        // manager either way.
        sm.SetTimeOfDayHour(timeOfDayHour);
        sm.SetDayNumber(dayNumber);
    }

    private void OnApplicationQuit()
    {
        SaveTimeOfDayToSaveManager();
    }

    // expose params on demand
    public TimeOfDayParams GetCurrentParams()
    {
        // Built from the live fields each call, so it reflects changes not yet broadcast.
        return new TimeOfDayParams(
            currentAngleDeg,
            shadowOpacity,
            shadowLengthMultiplier,
            maxShadowLengthWorld,
            meshShadowColor,
            minShadowBrightness,
            timeOfDayHour,
            rimColor
        );
    }
}
