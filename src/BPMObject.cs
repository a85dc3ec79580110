using UnityEngine;

/// <summary>
/// Base class for anything that reacts to the music's BPM/beat events.
/// Handles hooking into MusicManager and provides offset helpers.
/// </summary>
public abstract class BPMObject : MonoBehaviour, IBPM
{
    public enum OffsetMode
    {
        BeatSync,              // react on the beat exactly
        RandomHalfBeatOffset,  // either beat (0) or half-beat
        RandomOffsync          // small random phase offset
    }

    [Header("BPM Object Settings")]
    [Tooltip("If true, this object only reacts to beats while MusicManager is in dance mode.")]
    public bool requireDanceMode = true;
    [Tooltip("If true, this object only reacts when overlapping a DanceZone trigger.")]
    public bool requireDanceZone = false;
    public OffsetMode offsetMode = OffsetMode.BeatSync;
    /// <summary>
    /// Added to the beat phase, so it is a fraction of a beat. The default of 0.2 gives up to ±0.2
    /// beat.
    /// </summary>
    public float randomOffsetAmount = 0.2f;

    protected MusicManager musicManager;

    protected bool isDancing;

    // Offsets
    protected bool useHalfBeatOffset;
    protected float randomPhaseOffset;
    // A share of a beat handed out by a BPMOffsetter; kept across enables, unlike the rolled offsets above.
    protected float beatOffset;
    
    // Zone occupancy
    protected bool isInDanceZone = false;

    protected virtual void OnEnable()
    {
        // Without a MusicManager, nothing is subscribed and no offsets are rolled. OnDisable then
        // skips unsubscribing.
        musicManager = Singleton.Instance?.musicManager;
        if (musicManager == null)
        {
            return;
        }


        // Offsets are re-rolled on every enable.
        switch (offsetMode)
        {
            case OffsetMode.BeatSync:
                useHalfBeatOffset = false;
                randomPhaseOffset = 0f;
                break;

            case OffsetMode.RandomHalfBeatOffset:
                useHalfBeatOffset = Random.value < 0.5f;
                randomPhaseOffset = 0f;
                break;

            case OffsetMode.RandomOffsync:
                useHalfBeatOffset = false;
                randomPhaseOffset = Random.Range(-randomOffsetAmount, randomOffsetAmount);
                break;
        }

        musicManager.MusicBeatEvent += HandleMusicBeat;
        musicManager.OnDanceModeStarted += HandleDanceModeStarted;
        musicManager.OnDanceModeStopped += HandleDanceModeStopped;

        // Fires the matching handler now, so subclasses get OnDanceModeChanged with the current
        // state on enable.
        if (musicManager.IsInDanceMode)
        {
            HandleDanceModeStarted();
        }
        else
        {
            HandleDanceModeStopped();
        }
    }

    /// <summary>
    /// Subclasses that override this must call base, or the MusicManager events stay subscribed.
    /// </summary>
    protected virtual void OnDisable()
    {
        if (musicManager == null) return;

        musicManager.MusicBeatEvent -= HandleMusicBeat;
        musicManager.OnDanceModeStarted -= HandleDanceModeStarted;
        musicManager.OnDanceModeStopped -= HandleDanceModeStopped;
    }

    /// <summary>
    /// Beats pass only when the component is enabled and the dance-mode and dance-zone requirements
    /// are met.
    /// </summary>
    private void HandleMusicBeat()
    {
        if (!enabled) return;
        if (requireDanceMode && !isDancing) return;
        if (requireDanceZone && !isInDanceZone) return;
        OnBeat();
    }

    private void HandleDanceModeStarted()
    {
        isDancing = true;
        OnDanceModeChanged(true);
    }

    private void HandleDanceModeStopped()
    {
        isDancing = false;
        OnDanceModeChanged(false);
    }

    /// <summary>
    /// Change offset mode at runtime and apply new offsets for this object.
    /// </summary>
    public void SetOffsetMode(OffsetMode mode, float randomAmount = 0.2f)
    {
        offsetMode = mode;
        randomOffsetAmount = randomAmount;

        // Same rules as the switch in OnEnable, so the two must change together.
        switch (mode)
        {
            case OffsetMode.BeatSync:
                useHalfBeatOffset = false;
                randomPhaseOffset = 0f;
                break;

            case OffsetMode.RandomHalfBeatOffset:
                useHalfBeatOffset = Random.value < 0.5f;
                randomPhaseOffset = 0f;
                break;

            case OffsetMode.RandomOffsync:
                useHalfBeatOffset = false;
                randomPhaseOffset = Random.Range(-randomAmount, randomAmount);
                break;
        }
    }

    /// <summary>
    /// Explicitly control half-beat offset (true) or beat sync (false).
    /// </summary>
    public void SetToHalfBeatOffset(bool enabled)
    {
        if (enabled)
        {
            // Reports RandomHalfBeatOffset but forces the half-beat offset on instead of rolling
            // it.
            offsetMode = OffsetMode.RandomHalfBeatOffset;
            useHalfBeatOffset = true;
            randomPhaseOffset = 0f;
        }
        else
        {
            offsetMode = OffsetMode.BeatSync;
            useHalfBeatOffset = false;
            randomPhaseOffset = 0f;
        }
    }

    /// <summary>Shifts this object's phase by offset beats (a BPMOffsetter staggers its children this way).</summary>
    public void OffsetBeat(float offset) => beatOffset = offset;

    /// <summary>
    /// Called once per beat, if conditions are satisfied.
    /// Implement your logic here (grow/shrink, show/hide, bounce, etc.)
    /// </summary>
    protected abstract void OnBeat();

    /// <summary>
    /// Optional hook for subclasses that care about dance mode changes.
    /// </summary>
    protected virtual void OnDanceModeChanged(bool danceOn)
    {
    }

    /// <summary>
    /// Occupancy is a single flag, not a count: leaving any DanceZone clears it. Unity only sends
    /// trigger messages when one side has a Rigidbody2D.
    /// </summary>
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!requireDanceZone) return;

        if (other.GetComponent<DanceZone>() != null)
        {
            isInDanceZone = true;
        }
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (!requireDanceZone) return;

        if (other.GetComponent<DanceZone>() != null)
        {
            isInDanceZone = false;
        }
    }
}
