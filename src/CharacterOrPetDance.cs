using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Generic "dance": rotates a body through four directions on beats.
/// - Prefers CurrentSkinSpriteRenderer for the body sprites when provided.
/// - Falls back to CurrentPetSpriteRenderer for pets if no skin is assigned.
/// - Beats are driven off a BPM you supply (1 beat = quarter note).
/// - Assign a sequence of beat indices that change facing; repeats every loopBeats.
/// This only *faces* directions; it does not assume your render path flips X for Left.
/// </summary>
[DisallowMultipleComponent]
public class CharacterOrPetDance : MonoBehaviour
{
    [Header("Beat / Timing")]
    [Tooltip("Song tempo in Beats Per Minute. Quarter-note beat length is 60 / BPM seconds.")]
    [Min(1f)]
    public float bpm = 120f;
    [Tooltip("Start the dance automatically on enable.")]
    public bool playOnEnable = true;
    [Tooltip("If true, animation and beat triggers pause when the game is paused.")]
    public bool respectPause = true;

    [Header("Targets")]
    [Tooltip("Optional. If provided, skin will be used in preference to pet.")]
    public CurrentSkinSpriteRenderer skinRenderer;

    [Tooltip("Optional fallback if no skin is set.")]
    public CurrentPetSpriteRenderer petRenderer;

    [System.Serializable]
    public enum Direction { Left, Down, Up, Right }

    [System.Serializable]
    public struct TurnBeat
    {
        [Tooltip("Beat index within the loop (0..loopBeats-1).")]
        [Min(0)]
        public int beatIndex;

        [Tooltip("Direction to face on that beat.")]
        public Direction direction;
    }

    [Header("Turn Sequence (loops)")]
    [Tooltip("Number of beats in the repeating phrase loop.")]
    [Min(1)]
    public int loopBeats = 8;

    [Tooltip("On the specified beat indices (within the loop), face the given direction.")]
    public List<TurnBeat> turnSequence = new List<TurnBeat>
    {
        // Defaults: Down, Left, Up, Right on the even beats of an 8-beat loop.
        new TurnBeat{ beatIndex = 0, direction = Direction.Down },
        new TurnBeat{ beatIndex = 2, direction = Direction.Left },
        new TurnBeat{ beatIndex = 4, direction = Direction.Up },
        new TurnBeat{ beatIndex = 6, direction = Direction.Right },
    };

    // Internal playhead
    float _secPerBeat;
    float _accum;
    int _beatCount;
    Vector3 _baseLocalPos;
    bool _playing;

    void OnEnable()
    {
        // Re-enabling restarts the phrase at beat 0, and the first beat fires only after one full
        // beat length, e.g. 0.5 s at 120 BPM.
        RecomputeBeatLength();
        _accum = 0f;
        _beatCount = 0;
        // With playOnEnable off, OnDisable has already cleared _playing, so nothing moves until
        // Play is called.
        if (playOnEnable) _playing = true;
    }

    void OnDisable()
    {
        _playing = false;
    }

    void Update()
    {
        if (!_playing) return;

        // Returning before accumulating means paused time never counts toward the next beat.
        if (respectPause && PauseManager.IsPaused()) return;

        _accum += Time.deltaTime;

        // Process zero or more beat ticks this frame
        while (_accum >= _secPerBeat)
        {
            // Subtracting instead of zeroing keeps the remainder, so timing does not drift: a 1.2
            // s frame at 0.5 s per beat fires two beats and carries 0.2 s.
            _accum -= _secPerBeat;
            OnBeat();
        }
    }

    void OnBeat()
    {
        // Find the first turn at this beat (if any) and apply
        int phaseBeat = _beatCount % Mathf.Max(1, loopBeats);
        // The first entry matching the phase wins. Later duplicates for the same index are
        // ignored, indices at or above loopBeats never match, and beats with no entry keep the
        // current facing.
        for (int i = 0; i < turnSequence.Count; i++)
        {
            if (turnSequence[i].beatIndex == phaseBeat)
            {
                ApplyDirection(turnSequence[i].direction);
                break; // only change to one direction per beat
            }
        }

        _beatCount++;
    }

    bool HasSprite()
    {
        if (petRenderer != null && !petRenderer.HasSprite()) return false;
        return true;
    }

    /// <summary>
    /// The pet renderer is ignored whenever a skin is assigned, and with neither assigned nothing
    /// changes.
    /// </summary>
    void ApplyDirection(Direction dir)
    {
        // Prefer skin renderer when assigned
        if (skinRenderer != null)
        {
            switch (dir)
            {
                case Direction.Left: skinRenderer.SetLeft(); break;
                case Direction.Down: skinRenderer.SetDown(); break;
                case Direction.Up: skinRenderer.SetUp(); break;
                case Direction.Right: skinRenderer.SetRight(); break;
            }
        }
        else if (petRenderer != null)
        {
            switch (dir)
            {
                case Direction.Left: petRenderer.SetLeft(); break;
                case Direction.Down: petRenderer.SetDown(); break;
                case Direction.Up: petRenderer.SetUp(); break;
                case Direction.Right: petRenderer.SetRight(); break;
            }
        }
    }

    // --- Utilities / public API ---

    void RecomputeBeatLength()
    {
        // Clamping to 1 avoids dividing by zero and caps a beat at 60 s; 120 BPM gives 0.5 s.
        // Setting bpm directly at runtime has no effect until this runs again.
        _secPerBeat = 60f / Mathf.Max(1f, bpm);
    }

    /// <summary>Start/Resume dancing manually.</summary>
    public void Play() => _playing = true;

    /// <summary>Pause dancing manually.</summary>
    public void Stop() => _playing = false;

    /// <summary>Set a new BPM (keeps your current beat sequence).</summary>
    public void SetBPM(float newBpm)
    {
        bpm = Mathf.Max(1f, newBpm);
        // _accum is kept, so if it already exceeds the new beat length the next frame fires a beat
        // at once.
        RecomputeBeatLength();
    }

    /// <summary>Force an immediate facing change (doesn't affect beat timing).</summary>
    public void Face(Direction dir) => ApplyDirection(dir);
}
