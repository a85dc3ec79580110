/*
 * Each frame this projects the overworld player's position onto the segment from startPoint to
 * endPoint, turns that fraction into a value between startValue and endValue, eases toward it, and
 * writes it as a named parameter on the music event held by MusicManager. Start gathers references
 * through Singleton and disables the component if any are missing. Update does nothing until Start
 * has set isInitialized. The event instance is read from MusicManager's non-public musicInstance
 * field on every write. OnDisable writes startValue back so the parameter does not stay at its
 * last faded value.
 */
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

/// <summary>
/// Fades an FMOD event parameter based on the overworld player's position between start and end points.
/// </summary>
public class OverworldFmodParameterFader : MonoBehaviour
{
    [Header("Position References")]
    [Tooltip("The starting position. When the character is here, parameter = startValue.")]
    public Transform startPoint;

    [Tooltip("The ending position. When the character is here, parameter = endValue.")]
    public Transform endPoint;

    [Header("Parameter Settings")]
    [Tooltip("Name of the FMOD event parameter to control (e.g., 'FilterAmount').")]
    public string parameterName = "FilterAmount";

    [Tooltip("Parameter value when at startPoint (0 = no filter).")]
    public float startValue = 0f;
    
    [Tooltip("Parameter value when at endPoint (1 = full filter).")]
    public float endValue = 1f;

    [Header("Options")]
    [Tooltip("If true, clamp the parameter between start and end values.")]
    public bool clampValue = true;
    
    [Tooltip("Smooth the parameter changes over time (0 = instant, higher = smoother).")]
    [Range(0f, 10f)]
    public float smoothSpeed = 5f;

    [Header("Debug")]
    [Tooltip("Show debug logs.")]
    public bool debugMode = false;

    /// <summary>
    /// Both come from Singleton in Start; if either is null, the component disables itself before
    /// isInitialized is set.
    /// </summary>
    private MusicManager musicManager;
    private OverworldCharacter overworldCharacter;

    /// <summary>
    /// This is the eased value actually sent to FMOD. Start seeds it with startValue, so the first
    /// frames ease away from the start end.
    /// </summary>
    private float currentParameterValue;
    /// <summary>
    /// Set only after every check in Start passes. It gates Update, and it keeps OnDisable (also
    /// triggered by `enabled = false` inside Start) from writing a parameter when Start bailed out.
    /// </summary>
    private bool isInitialized = false;

    void Start()
    {
        // Get references
        if (Singleton.Instance != null)
        {
            musicManager = Singleton.Instance.musicManager;
            overworldCharacter = Singleton.Instance.overworldManager.player;
        }

        // Validate references
        if (musicManager == null)
        {
            Debug.LogError($"OverworldFmodParameterFader on {gameObject.name}: Could not find MusicManager!");
            enabled = false;
            return;
        }

        if (overworldCharacter == null)
        {
            Debug.LogError($"OverworldFmodParameterFader on {gameObject.name}: Could not find player OverworldCharacter!");
            enabled = false;
            return;
        }

        if (startPoint == null)
        {
            Debug.LogError($"OverworldFmodParameterFader on {gameObject.name}: startPoint is not assigned!");
            enabled = false;
            return;
        }

        if (endPoint == null)
        {
            Debug.LogError($"OverworldFmodParameterFader on {gameObject.name}: endPoint is not assigned!");
            enabled = false;
            return;
        }

        if (string.IsNullOrEmpty(parameterName))
        {
            Debug.LogError($"OverworldFmodParameterFader on {gameObject.name}: parameterName is empty!");
            enabled = false;
            return;
        }

        currentParameterValue = startValue;
        isInitialized = true;

        if (debugMode)
        {
            Debug.Log($"OverworldFmodParameterFader initialized for parameter '{parameterName}'");
        }
    }

    private void OnDisable()
    {
        // Reset to start value when disabled
        if (isInitialized)
        {
            SetEventParameter(startValue);
            
            if (debugMode)
            {
                Debug.Log($"OverworldFmodParameterFader disabled, reset to {startValue}");
            }
        }
    }

    void Update()
    {
        if (!isInitialized || overworldCharacter == null || startPoint == null || endPoint == null)
        {
            return;
        }

        // Get positions
        Vector2 playerPos = overworldCharacter.transform.position;
        Vector2 startPos = startPoint.position;
        Vector2 endPos = endPoint.position;

        // Calculate normalized position t (0 = at startPoint, 1 = at endPoint)
        Vector2 toEnd = endPos - startPos;
        float distanceToEnd = toEnd.magnitude;
        
        // Guards the division below against a near-zero length; while the two points coincide, the
        // parameter keeps whatever value it last had.
        if (distanceToEnd < 0.001f)
        {
            // Start and end are at the same position
            return;
        }

        // Project player position onto the line between start and end
        Vector2 toPlayer = playerPos - startPos;
        // The dot product divided by the squared length gives the fraction along start→end. With
        // start (0,0), end (10,0) and player (4,3), the dot is 40 and 40 / 100 = 0.4. A player
        // past the end at (12,0) gives 1.2, and a player behind start gives a negative t.
        float t = Vector2.Dot(toPlayer, toEnd) / (distanceToEnd * distanceToEnd);

        // Clamp t to 0-1 if option is enabled
        if (clampValue)
        {
            t = Mathf.Clamp01(t);
        }

        // Calculate target parameter value
        float targetValue = Mathf.Lerp(startValue, endValue, t);

        // Smooth the parameter change
        if (smoothSpeed > 0f)
        {
            // A frame-rate-dependent exponential ease. With deltaTime 0.02 and smoothSpeed 5, the
            // value covers 10% of the remaining gap each frame, so 0 heading to 0.4 becomes 0.04.
            // Mathf.Lerp clamps its third argument, so a long frame where deltaTime*smoothSpeed ≥
            // 1 jumps straight to the target.
            currentParameterValue = Mathf.Lerp(currentParameterValue, targetValue, Time.deltaTime * smoothSpeed);
        }
        else
        {
            currentParameterValue = targetValue;
        }

        // Apply to FMOD
        SetEventParameter(currentParameterValue);
    }

    private void SetEventParameter(float value)
    {
        if (musicManager == null)
        {
            return;
        }

        // Get the music instance from MusicManager
        EventInstance musicInstance = GetMusicInstance();
        
        if (!musicInstance.isValid())
        {
            // Because this runs every Update, warnings only appear on frames where frameCount is a
            // multiple of 120.
            if (debugMode && Time.frameCount % 120 == 0)
            {
                Debug.LogWarning("Music instance is not valid");
            }
            return;
        }

        // Set the parameter
        var result = musicInstance.setParameterByName(parameterName, value);
        
        if (result != FMOD.RESULT.OK)
        {
            if (debugMode)
            {
                Debug.LogWarning($"Could not set parameter '{parameterName}' to {value}: {result}");
            }
        }
        else if (debugMode && Time.frameCount % 120 == 0)
        {
            Debug.Log($"Set parameter '{parameterName}' to {value:F3}");
        }
    }

    /// <summary>
    /// Gets the music event instance from MusicManager via reflection (since it's private).
    /// </summary>
    private EventInstance GetMusicInstance()
    {
        // The field is looked up by name on each call. If no such field exists, the method falls
        // through to a default EventInstance, which SetEventParameter rejects through isValid
        // without touching FMOD.
        System.Reflection.FieldInfo musicInstanceField = typeof(MusicManager).GetField("musicInstance", 
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        
        if (musicInstanceField != null)
        {
            return (EventInstance)musicInstanceField.GetValue(musicManager);
        }

        // Return an invalid instance if we couldn't get it
        return new EventInstance();
    }
}
