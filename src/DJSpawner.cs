/*
 * Runs a nightly DJ set at one location. It listens for scene-ready and time-of-day events and
 * picks one DJ per in-game day by rotating through a list, saving the choice in two persisted
 * integers. It spawns that DJ and a shuffled group of dancers from one pooled prefab. On a time
 * event the DJ appears at the entrance and walks to the booth, where Update detects arrival and
 * starts its music and dance mode; the first scene-ready event instead places everyone in position
 * at once if the clock is already inside the set. When the end hour is reached the music is
 * restored, everyone walks back, and the spawned objects are destroyed two seconds later. The
 * flags isDJActive, isDJAtPlayPosition, musicWasChanged and danceModeActiveFromThis gate these
 * steps so repeated events do not spawn twice or stop music this spawner never started.
 */
using System.Collections.Generic;
using Febucci.UI;
using FMODUnity;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Controls DJ spawning, movement, music playback, and dancer spawning at a club.
/// Spawns a DJ when the overworld scene is ready if current time is in DJ period, otherwise waits for time change.
/// </summary>
public class DJSpawner : MonoBehaviour
{
    [Tooltip("List of potential DJs to spawn. One will be chosen per night based on rotation.")]
    public List<DJInfo> availableDJs = new List<DJInfo>();

    [Header("DJ Configuration")]
    [Tooltip("Prefab used for all DJs (should have OverworldNPC + NPCDialogueTrigger somewhere in children).")]
    public PooledObjectData npcPooledObject;

    [Header("Transforms")]
    [Tooltip("Where the DJ spawns initially.")]
    public Transform djSpawnTransform;

    [Tooltip("Where the DJ walks to and plays music.")]
    public Transform djPlayTransform;

    [Header("Dancers")]
    [Tooltip("Where dancers spawn initially.")]
    public Transform dancerSpawnTransform;

    [Tooltip("Center of the area dancers will spread out into.")]
    public Transform dancerTargetCenter;

    [Tooltip("Width/height of the rectangle dancers will occupy, centered on dancerTargetCenter.")]
    public Vector2 dancerTargetAreaSize = new Vector2(4f, 2f);

    [Tooltip("Minimum distance between dancers in the target area.")]
    public float dancerMinSpacing = 0.75f;

    [Tooltip("Maximum number of dancers to spawn on the floor at once.")]
    public int maxDancers = 6;

    [Tooltip("List of dancers to choose from when the DJ starts.")]
    public List<DancerInfo> availableDancers = new List<DancerInfo>();

    [Header("DJ Name Display")]
    [Tooltip("List of Febucci TextAnimator objects to update with the current DJ name.")]
    public List<TextAnimator_TMP> djNameDisplays = new List<TextAnimator_TMP>();
    [Tooltip("Text to prepend to the DJ name (e.g., '<color=#FF00FF>' for tags).")]
    [TextArea(1, 3)]
    public string djNamePrefix = "";

    [Header("Music")]
    [Tooltip("Default music to play when no DJ is performing.")]
    public EventReference defaultMusic;

    [Header("Timing")]
    [Tooltip("Hour of day when the DJ starts (0-24, e.g., 20 = 8 PM).")]
    [Range(0f, 24f)]
    public float djStartTime = 20f;

    [Tooltip("Hour of day when the DJ ends (0-24, e.g., 2 = 2 AM).")]
    [Range(0f, 24f)]
    public float djEndTime = 2f;

    [Header("Persistence")]
    [SerializeField] private SavedIntVariable lastDJSeenThisClub;
    /// <summary>
    /// In-game day number on which lastDJSeenThisClub was written; a match with today's day keeps
    /// the same DJ instead of advancing the rotation.
    /// </summary>
    [SerializeField] private SavedIntVariable lastDJSeenDayThisClub;

    [Header("Movement")]
    [Tooltip("How close the DJ needs to be to the play transform to start music (in world units).")]
    public float arrivalThreshold = 0.5f;

    // Internal state
    private OverworldNPC currentDJ;
    /// <summary>
    /// Entry chosen for the current set; StartDJMusic reads it, SpawnDancers uses it to skip
    /// dancers that share the DJ's character, and DespawnDJ nulls it.
    /// </summary>
    private DJInfo currentDJInfo;
    /// <summary>
    /// Every dancer spawned for the current set, kept so they can be walked back and destroyed
    /// together; DespawnDancers is the only place it is emptied.
    /// </summary>
    private List<OverworldNPC> activeDancers = new List<OverworldNPC>();
    /// <summary>
    /// Floor spots already handed out this set; GetRandomDancerTargetPosition spaces new spots away
    /// from these.
    /// </summary>
    private List<Vector2> dancerTargetPositions = new List<Vector2>();
    /// <summary>
    /// True from spawn until DespawnDJ, including the two-second wind-down after the end hour, so
    /// no second DJ can spawn during that window.
    /// </summary>
    private bool isDJActive;
    /// <summary>
    /// Once true, Update no longer runs the arrival check, so the music starts only once.
    /// </summary>
    private bool isDJAtPlayPosition;
    /// <summary>
    /// Only the first OverworldSceneReady after Start runs the instant-spawn check; after that,
    /// spawning relies on time changes.
    /// </summary>
    private bool hasCheckedInitialSpawn = false;

    // Managers
    private TimeOfDayManager timeOfDayManager;
    private MusicManager musicManager;

    // Store original music to restore later
    private EventReference previousMusic;
    /// <summary>
    /// Set only when DJ music actually replaced the track, so previousMusic is restored only if it
    /// was captured.
    /// </summary>
    private bool musicWasChanged = false;
    /// <summary>
    /// Records that this spawner turned dance mode on, so the several teardown paths that call
    /// StopDJDanceMode reach StopDanceMode at most once per start.
    /// </summary>
    private bool danceModeActiveFromThis = false;

    /// <summary>
    /// Both handlers are static events, so subscribing here and unsubscribing in OnDisable keeps
    /// callbacks from reaching a disabled spawner.
    /// </summary>
    private void OnEnable()
    {
        TimeOfDayManager.TimeOfDayChanged += OnTimeOfDayChanged;
        OverworldManager.OverworldSceneReady += OnOverworldSceneReady;
    }

    /// <summary>
    /// Tears down at once rather than through the delayed coroutine, so a disabled spawner leaves
    /// no DJ, dancers or dance mode behind.
    /// </summary>
    private void OnDisable()
    {
        TimeOfDayManager.TimeOfDayChanged -= OnTimeOfDayChanged;
        OverworldManager.OverworldSceneReady -= OnOverworldSceneReady;
        if (currentDJ != null)
        {
            DespawnDJ();
        }
        DespawnDancers();
        StopDJDanceMode();
    }

    /// <summary>
    /// Managers are cached once. If Singleton.Instance is missing, both stay null, which turns off
    /// time-based spawning, the load-time check, music and dance mode. Missing transforms or DJs
    /// are only logged here; the spawn methods check the DJ list again.
    /// </summary>
    private void Awake()
    {
        if (Singleton.Instance != null)
        {
            timeOfDayManager = Singleton.Instance.timeOfDayManager;
            musicManager = Singleton.Instance.musicManager;
        }

        if (djSpawnTransform == null)
        {
            Debug.LogError($"DJSpawner on {gameObject.name}: djSpawnTransform is not assigned!");
        }
        if (djPlayTransform == null)
        {
            Debug.LogError($"DJSpawner on {gameObject.name}: djPlayTransform is not assigned!");
        }
        if (availableDJs == null || availableDJs.Count == 0)
        {
            Debug.LogError($"DJSpawner on {gameObject.name}: No DJs configured in availableDJs list!");
        }
    }

    private void Start()
    {
        // Reset check flag - actual check happens when OverworldScene is ready
        hasCheckedInitialSpawn = false;
    }

    private void Update()
    {
        // Check if DJ has arrived at play position
        if (isDJActive && currentDJ != null && !isDJAtPlayPosition)
        {
            // Vector2.Distance drops the z component, so only the 2D gap counts; with
            // arrivalThreshold 0.5 the DJ has arrived once within half a unit of the booth.
            float distance = Vector2.Distance(currentDJ.transform.position, djPlayTransform.position);
            if (distance <= arrivalThreshold)
            {
                OnDJArrivedAtPlayPosition();
            }
        }
    }

    /// <summary>
    /// Handles a load straight into the DJ window: instead of making the DJ and dancers walk in, it
    /// places them in their final positions with the music already running.
    /// </summary>
    private void OnOverworldSceneReady(OverworldScene scene, OverworldCharacter player, Vector2 playerPos, Vector2? targetDelta)
    {
        if (hasCheckedInitialSpawn)
        {
            return;
        }

        hasCheckedInitialSpawn = true;

        // Check immediately in case we're loading and the time is already in DJ period
        if (timeOfDayManager != null)
        {
            float currentTime = timeOfDayManager.timeOfDayHour;
            if (IsTimeInDJPeriod(currentTime))
            {
                // Instantly spawn at play position on first load
                SpawnDJAtPlayPositionAndFloorDancers();
            }
        }
    }

    /// <summary>
    /// A spawn needs the hour to be inside the window and within HasJustCrossedTime's tolerance of
    /// djStartTime, so loading mid-set is left to OnOverworldSceneReady. Likewise, the end branch
    /// runs only when the new hour is within tolerance of djEndTime.
    /// </summary>
    private void OnTimeOfDayChanged(TimeOfDayManager.TimeOfDayParams timeParams)
    {
        float currentTime = timeParams.dayHour;
        bool isInDJPeriod = IsTimeInDJPeriod(currentTime);

        // Check if we just entered DJ period
        if (isInDJPeriod && !isDJActive)
        {
            // Check if we just crossed the start time (or wrapped around past it)
            if (HasJustCrossedTime(djStartTime, currentTime))
            {
                SpawnDJ();
            }
        }
        // Check if we just left DJ period
        else if (!isInDJPeriod && isDJActive)
        {
            // Check if we just crossed the end time
            if (HasJustCrossedTime(djEndTime, currentTime))
            {
                EndDJSet();
            }
        }
    }

    /// <summary>
    /// Walk-in spawn: the DJ appears at djSpawnTransform and heads for djPlayTransform, and the
    /// music waits until Update sees the arrival. Choosing the index also saves today's rotation,
    /// so the same DJ returns if a spawn happens again that day.
    /// </summary>
    private void SpawnDJ()
    {
        if (currentDJ != null)
        {
            Debug.LogWarning($"DJSpawner on {gameObject.name}: Attempting to spawn DJ when one already exists!");
            return;
        }

        if (availableDJs == null || availableDJs.Count == 0)
        {
            Debug.LogError($"DJSpawner on {gameObject.name}: No DJs available to spawn!");
            return;
        }

        int djIndex = GetDJIndexForToday();
        if (djIndex < 0)
        {
            return;
        }

        currentDJInfo = availableDJs[djIndex];

        // Spawn DJ at spawn position
        GameObject djObj = npcPooledObject.Spawn(djSpawnTransform.position, default(Quaternion));
        if (djObj == null)
        {
            return;
        }

        currentDJ = djObj.GetComponent<OverworldNPC>();

        if (currentDJ == null)
        {
            Debug.LogError($"DJSpawner on {gameObject.name}: djPrefab doesn't have OverworldNPC component!");
            Destroy(djObj);
            return;
        }

        // Assign character from DJInfo
        if (currentDJInfo.character != null)
        {
            currentDJ.InitializeFromDialogueCharacter(currentDJInfo.character);
        }

        // Assign dialogue to NPCDialogueTrigger using public method
        NPCDialogueTrigger trigger = djObj.GetComponentInChildren<NPCDialogueTrigger>();
        if (trigger != null && currentDJInfo.djDialogue != null)
        {
            trigger.SetDialogue(currentDJInfo.djDialogue);
        }

        // Active but not yet at the booth, which arms the arrival check in Update.
        isDJActive = true;
        isDJAtPlayPosition = false;

        // Set target to play position
        currentDJ.SetTargetPosition(djPlayTransform.position);

        UpdateDJNameDisplays(currentDJInfo.djName);
        // false: dancers start near dancerSpawnTransform and walk to their floor spots.
        SpawnDancers(false);

        Debug.Log($"DJSpawner: Spawned {currentDJInfo.djName ?? "DJ"} at {djSpawnTransform.position}, moving to {djPlayTransform.position}");
    }

    /// <summary>
    /// Instant variant used on load. It does the same selection and setup as SpawnDJ, but places
    /// the DJ on djPlayTransform, sets isDJAtPlayPosition up front so Update never runs the arrival
    /// path, and starts the music directly.
    /// </summary>
    private void SpawnDJAtPlayPositionAndFloorDancers()
    {
        if (currentDJ != null)
        {
            Debug.LogWarning($"DJSpawner on {gameObject.name}: Attempting to spawn DJ when one already exists!");
            return;
        }

        if (availableDJs == null || availableDJs.Count == 0)
        {
            Debug.LogError($"DJSpawner on {gameObject.name}: No DJs available to spawn!");
            return;
        }

        int djIndex = GetDJIndexForToday();
        if (djIndex < 0)
        {
            return;
        }

        currentDJInfo = availableDJs[djIndex];

        // Spawn DJ instantly at play position
        GameObject djObj = npcPooledObject.Spawn(djPlayTransform.position, default(Quaternion));
        currentDJ = djObj.GetComponent<OverworldNPC>();

        if (currentDJ == null)
        {
            Debug.LogError($"DJSpawner on {gameObject.name}: djPrefab doesn't have OverworldNPC component!");
            Destroy(djObj);
            return;
        }

        // Assign character from DJInfo
        if (currentDJInfo.character != null)
        {
            currentDJ.InitializeFromDialogueCharacter(currentDJInfo.character);
        }

        // Assign dialogue to NPCDialogueTrigger using public method
        NPCDialogueTrigger trigger = djObj.GetComponentInChildren<NPCDialogueTrigger>();
        if (trigger != null && currentDJInfo.djDialogue != null)
        {
            trigger.SetDialogue(currentDJInfo.djDialogue);
        }

        isDJActive = true;
        isDJAtPlayPosition = true;

        UpdateDJNameDisplays(currentDJInfo.djName);
        // true: dancers are placed straight onto their floor spots with no walk target.
        SpawnDancers(true);
        StartDJMusic();
    }

    private void OnDJArrivedAtPlayPosition()
    {
        // Setting the flag first means the next Update will not call this again.
        isDJAtPlayPosition = true;

        // Stop DJ movement (already at target, but ensure it stops)
        if (currentDJ != null)
        {
            // Retargeting to its own position halts whatever short walk remains inside the
            // threshold.
            currentDJ.SetTargetPosition(currentDJ.transform.position);
        }

        StartDJMusic();
    }

    /// <summary>
    /// Captures the track playing now before switching, so RestoreDefaultMusic has a fallback. If
    /// the DJ has no music event, neither the track nor dance mode changes.
    /// </summary>
    private void StartDJMusic()
    {
        if (musicManager == null || currentDJInfo == null)
        {
            return;
        }

        // Check if DJ has music event
        if (currentDJInfo.musicEvent.IsNull)
        {
            Debug.LogWarning($"DJSpawner on {gameObject.name}: DJ {currentDJInfo.djName ?? "Unknown"} has no music event assigned!");
            return;
        }

        // Store current music to restore later
        previousMusic = musicManager.GetCurrentEvent();
        musicWasChanged = true;

        // Change music to DJ's music
        musicManager.ChangeMusic(currentDJInfo.musicEvent, stopOldEvent: true, restartIfSame: false);

        StartDJDanceMode();
    }

    /// <summary>
    /// Ends the set in stages: music and dance mode stop now, the DJ and dancers walk back to their
    /// spawn points, and the objects are destroyed after two seconds whether or not they have
    /// arrived.
    /// </summary>
    private void EndDJSet()
    {
        if (currentDJ == null)
        {
            return;
        }

        // Restore default music
        RestoreDefaultMusic();

        // Send DJ back to spawn, then dancers
        currentDJ.SetTargetPosition(djSpawnTransform.position);
        SendDancersToSpawn();

        // Delay DJ despawn for a moment to let dancers leave
        StartCoroutine(DespawnAfterDelay(2f));
    }

    /// <summary>
    /// defaultMusic wins when it is set; previousMusic is used only when DJ music actually replaced
    /// it. In either case the change flag is reset and dance mode is stopped.
    /// </summary>
    private void RestoreDefaultMusic()
    {
        if (musicManager == null)
        {
            return;
        }

        if (!defaultMusic.IsNull)
        {
            musicManager.ChangeMusic(defaultMusic, stopOldEvent: true, restartIfSame: false);
        }
        else if (musicWasChanged && !previousMusic.IsNull)
        {
            // If no default music set, restore previous music
            musicManager.ChangeMusic(previousMusic, stopOldEvent: true, restartIfSame: false);
        }
        musicWasChanged = false;
        StopDJDanceMode();
    }

    private System.Collections.IEnumerator DespawnAfterDelay(float delay)
    {
        // WaitForSeconds uses scaled game time, so Time.timeScale stretches or pauses this delay.
        yield return new WaitForSeconds(delay);
        DespawnDJ();
        DespawnDancers();
    }

    /// <summary>
    /// Resets every DJ flag even when no DJ object exists, then clears the name displays and dance
    /// mode; the reset of isDJActive is what lets OnTimeOfDayChanged spawn a new DJ later.
    /// </summary>
    private void DespawnDJ()
    {
        if (currentDJ != null)
        {
            Destroy(currentDJ.gameObject);
            currentDJ = null;
        }
        currentDJInfo = null;
        isDJActive = false;
        isDJAtPlayPosition = false;

        ClearDJNameDisplays();
        StopDJDanceMode();
    }

    /// <summary>
    /// Picks a random subset of availableDancers without repeats. spawnCount caps successful
    /// spawns; null entries, dancers sharing the DJ's character and failed spawns are skipped
    /// without using a slot, so the next shuffled entry takes their place. Example: with 8 dancers,
    /// maxDancers 6 and one dancer matching the DJ, 6 spawn. A maxDancers of 0 or less removes the
    /// cap.
    /// </summary>
    private void SpawnDancers(bool alreadyOnFloor)
    {
        if (availableDancers == null || availableDancers.Count == 0)
        {
            return;
        }

        if (dancerSpawnTransform == null || dancerTargetCenter == null)
        {
            Debug.LogWarning($"DJSpawner on {gameObject.name}: Dancer spawn/target transforms are not assigned.");
            return;
        }

        // Floor spots are recomputed for each call, so spacing is checked only among dancers
        // placed by this call.
        dancerTargetPositions.Clear();

        int spawnCount = availableDancers.Count;
        if (maxDancers > 0)
        {
            spawnCount = Mathf.Min(spawnCount, maxDancers);
        }

        // Shuffle available dancer indices to prevent duplicates
        List<int> shuffledIndices = new List<int>();
        for (int i = 0; i < availableDancers.Count; i++)
        {
            shuffledIndices.Add(i);
        }
        // Fisher–Yates shuffle: each position swaps with a random one at or after it (Random.Range
        // with ints excludes its max), giving every ordering the same chance.
        for (int i = 0; i < shuffledIndices.Count; i++)
        {
            int swapIndex = Random.Range(i, shuffledIndices.Count);
            int temp = shuffledIndices[i];
            shuffledIndices[i] = shuffledIndices[swapIndex];
            shuffledIndices[swapIndex] = temp;
        }

        int spawnAttempts = 0;
        for (int i = 0; i < shuffledIndices.Count && spawnAttempts < spawnCount; i++)
        {
            DancerInfo dancerInfo = availableDancers[shuffledIndices[i]];
            if (dancerInfo == null)
            {
                continue;
            }

            // Check if dancer uses the same character as the DJ (would cause duplicate)
            if (currentDJInfo != null && currentDJInfo.character != null && dancerInfo.character != null)
            {
                if (dancerInfo.character == currentDJInfo.character)
                {
                    continue;
                }
            }

            Vector2 target = GetRandomDancerTargetPosition();
            // Walking dancers appear within ±1 unit on x and y around dancerSpawnTransform so they
            // do not stack; a floor spot is still reserved for them.
            Vector3 spawnPos = alreadyOnFloor ? target : (dancerSpawnTransform.position + new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f));
            GameObject dancerObj = npcPooledObject.Spawn(spawnPos, default(Quaternion));
            
            if (dancerObj == null)
            {
                continue;
            }

            OverworldNPC dancerNPC = dancerObj.GetComponent<OverworldNPC>();
            if (dancerNPC == null)
            {
                Debug.LogError($"DJSpawner on {gameObject.name}: dancerPrefab doesn't have OverworldNPC component!");
                Destroy(dancerObj);
                continue;
            }

            // Assign character from DancerInfo
            if (dancerInfo.character != null)
            {
                dancerNPC.InitializeFromDialogueCharacter(dancerInfo.character);
            }

            // Set stopped facing mode to random for dancers
            dancerNPC.stoppedFacingMode = OverworldNPC.StoppedFacingMode.RotateRandom;

            // Assign dialogue to NPCDialogueTrigger using public method
            NPCDialogueTrigger trigger = dancerObj.GetComponentInChildren<NPCDialogueTrigger>();
            if (trigger != null && dancerInfo.dialogue != null)
            {
                trigger.SetDialogue(dancerInfo.dialogue);
            }

            // Set target position to target center area (unless already on floor)
            if (!alreadyOnFloor)
            {
                dancerNPC.SetTargetPosition(target);
            }

            activeDancers.Add(dancerNPC);
            spawnAttempts++;
        }
    }

    /// <summary>
    /// Only retargets the dancers; they stay in activeDancers until DespawnDancers destroys them.
    /// </summary>
    private void SendDancersToSpawn()
    {
        if (activeDancers.Count == 0)
        {
            return;
        }

        if (dancerSpawnTransform == null)
        {
            return;
        }

        for (int i = 0; i < activeDancers.Count; i++)
        {
            if (activeDancers[i] != null)
            {
                activeDancers[i].SetTargetPosition(dancerSpawnTransform.position);
            }
        }
    }

    /// <summary>
    /// Destroys each dancer that is still alive (null entries are skipped) and clears both lists so
    /// the next set starts empty.
    /// </summary>
    private void DespawnDancers()
    {
        if (activeDancers.Count == 0)
        {
            return;
        }

        for (int i = 0; i < activeDancers.Count; i++)
        {
            if (activeDancers[i] != null)
            {
                Destroy(activeDancers[i].gameObject);
            }
        }
        activeDancers.Clear();
        dancerTargetPositions.Clear();
    }

    /// <summary>
    /// Samples up to 12 random points in the rectangle around dancerTargetCenter and takes the
    /// first one at least dancerMinSpacing from every reserved spot. If all 12 fail, the last
    /// sample is used anyway, so a crowded floor gives overlaps rather than a hang. Example: size
    /// (4, 2) gives x within center ±2 and y within center ±1.
    /// </summary>
    private Vector2 GetRandomDancerTargetPosition()
    {
        if (dancerTargetCenter == null)
        {
            // Without a center every dancer targets the booth, or this object if the booth is
            // unset; these points are not reserved.
            return djPlayTransform != null ? (Vector2)djPlayTransform.position : (Vector2)transform.position;
        }

        Vector2 center = dancerTargetCenter.position;
        Vector2 halfSize = dancerTargetAreaSize * 0.5f;

        Vector2 candidate = center;
        for (int attempts = 0; attempts < 12; attempts++)
        {
            candidate = center + new Vector2(
                Random.Range(-halfSize.x, halfSize.x),
                Random.Range(-halfSize.y, halfSize.y));

            bool tooClose = false;
            for (int i = 0; i < dancerTargetPositions.Count; i++)
            {
                if (Vector2.Distance(candidate, dancerTargetPositions[i]) < dancerMinSpacing)
                {
                    tooClose = true;
                    break;
                }
            }

            if (!tooClose)
            {
                break;
            }
        }

        dancerTargetPositions.Add(candidate);
        return candidate;
    }

    private void StartDJDanceMode()
    {
        if (musicManager == null)
        {
            return;
        }

        musicManager.StartDanceMode();
        danceModeActiveFromThis = true;
    }

    /// <summary>
    /// Guarded so that OnDisable, RestoreDefaultMusic and DespawnDJ can all call it without
    /// stopping a dance mode this spawner did not start.
    /// </summary>
    private void StopDJDanceMode()
    {
        if (musicManager == null)
        {
            return;
        }

        if (!danceModeActiveFromThis)
        {
            return;
        }

        musicManager.StopDanceMode();
        danceModeActiveFromThis = false;
    }

    private void UpdateDJNameDisplays(string djName)
    {
        if (djNameDisplays == null || djNameDisplays.Count == 0)
        {
            return;
        }

        // A null or empty name gives blank text with no prefix, which is how ClearDJNameDisplays
        // blanks the displays.
        string displayText = string.IsNullOrEmpty(djName) ? "" : djNamePrefix + djName;
        foreach (var display in djNameDisplays)
        {
            if (display != null)
            {
                display.SetText(displayText);
            }
        }
    }

    private void ClearDJNameDisplays()
    {
        UpdateDJNameDisplays("");
    }

    /// <summary>
    /// The end hour is exclusive. Example for 20 to 2: 23 and 1.5 are inside, 2 and 12 are not.
    /// When start equals end, the first branch is taken and no hour matches.
    /// </summary>
    private bool IsTimeInDJPeriod(float currentTime)
    {
        // Handle wrap-around (e.g., 20 to 2 means 20-24 and 0-2)
        if (djStartTime <= djEndTime)
        {
            // Normal case: start < end (e.g., 8 to 20)
            return currentTime >= djStartTime && currentTime < djEndTime;
        }
        else
        {
            // Wrap-around case: start > end (e.g., 20 to 2)
            return currentTime >= djStartTime || currentTime < djEndTime;
        }
    }

    /// <summary>
    /// Checks if the time has just crossed the target time, accounting for day transitions.
    /// </summary>
    private bool HasJustCrossedTime(float targetTime, float currentTime)
    {
        // Without a manager, no time ever counts as crossed, so time events never spawn or end a
        // set.
        if (timeOfDayManager == null)
        {
            return false;
        }

        // Estimate how many hours pass per frame from the day length
        float deltaTime = 0f;
        // Example: secondsPerDay 1200 at 60 fps gives 24/1200 × 0.0167 × 2 ≈ 0.00067 hours, so the
        // hour must land almost exactly on the target.
        if (timeOfDayManager.autoAdvanceTimeOfDay && timeOfDayManager.secondsPerDay > 0.01f)
        {
            // Hours per second is 24 / secondsPerDay, scaled by the frame's deltaTime
            deltaTime = (24f / timeOfDayManager.secondsPerDay) * Time.deltaTime * 2f; // *2 for slight tolerance
        }
        else
        {
            // If auto-advance is off, use a small tolerance so we still catch the change
            deltaTime = 0.1f;
        }

        // Wrapped distance: target 0.1 and current 23.9 differ by 23.8, folded to 0.2, which still
        // fails the fixed 0.1 tolerance used when auto-advance is off.
        float timeDiff = Mathf.Abs(currentTime - targetTime);
        
        // Handle wrap-around (e.g., current is 23.9, target is 0.1, should be close)
        if (timeDiff > 12f)
        {
            timeDiff = 24f - timeDiff;
        }

        // If we're within deltaTime of the target, we've likely just crossed it
        return timeDiff <= deltaTime;
    }

    /// <summary>
    /// On a new day, or with nothing saved, this advances one place past the saved index and
    /// persists the index and day; on the same day it reuses the saved DJ. Example with 3 DJs:
    /// saved index 2, day 4 and today 5 gives (2+1+3)%3 = 0 and saves 0 and 5. A missing or
    /// out-of-range index gives 0. Without the saved variables every call returns 0.
    /// </summary>
    private int GetDJIndexForToday()
    {
        if (availableDJs == null || availableDJs.Count == 0)
        {
            return -1;
        }

        int dayNumber = 0;
        if (timeOfDayManager != null)
        {
            dayNumber = Mathf.Max(0, timeOfDayManager.dayNumber);
        }

        int lastIndex = -1;
        int lastDay = -1;

        if (lastDJSeenThisClub != null)
        {
            lastIndex = lastDJSeenThisClub.GetValue();
        }
        if (lastDJSeenDayThisClub != null)
        {
            lastDay = lastDJSeenDayThisClub.GetValue();
        }

        if (lastIndex < 0 || lastIndex >= availableDJs.Count)
        {
            lastIndex = -1;
        }

        int djIndex;
        if (lastDay == dayNumber && lastIndex >= 0)
        {
            djIndex = lastIndex;
        }
        else
        {
            djIndex = (lastIndex + 1 + availableDJs.Count) % availableDJs.Count;
            if (lastDJSeenThisClub != null)
            {
                lastDJSeenThisClub.SetValue(djIndex);
            }
            if (lastDJSeenDayThisClub != null)
            {
                lastDJSeenDayThisClub.SetValue(dayNumber);
            }
        }
        return djIndex;
    }

    /// <summary>
    /// Holds DJ information including character, music, dialogue, and name.
    /// </summary>
    [System.Serializable]
    public class DJInfo
    {
        [Tooltip("The character asset to use for this DJ's sprites.")]
        public DialogueCharacter character;
        /// <summary>
        /// An unset event (IsNull) makes StartDJMusic log a warning and leave the music and dance
        /// mode unchanged.
        /// </summary>
        [Tooltip("The FMOD event reference for this DJ's music.")]
        public EventReference musicEvent;
        [Tooltip("Dialogue to use when interacting with this DJ.")]
        public Dialogue djDialogue;
        [Tooltip("DJ's name for display (supports multi-line).")]
        [TextArea(2, 4)]
        public string djName;
    }

    /// <summary>
    /// Holds dancer information including character and dialogue.
    /// </summary>
    [System.Serializable]
    public class DancerInfo
    {
        /// <summary>
        /// Compared with the DJ's character in SpawnDancers; on a match, this dancer is skipped for
        /// that set.
        /// </summary>
        [Tooltip("Character asset to use for this dancer's sprites.")]
        public DialogueCharacter character;
        [Tooltip("Dialogue to use when interacting with this dancer.")]
        public Dialogue dialogue;
        [Tooltip("Dancer's name for display (supports multi-line).")]
        [TextArea(2, 4)]
        public string dancerName;
    }
}
