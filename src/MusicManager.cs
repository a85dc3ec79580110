using System;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

/// <summary>
/// Plays the background music: one FMOD event instance at a time (musicInstance; OverworldFmodParameterFader reads
/// that field by name). Each frame the instance's timeline position is turned into beats from the song's tempo
/// (MusicBeatEvent once per new beat) and into the song's named timeline markers passed (OnTimelineMarker).
/// Dance mode is a flag the dancing props follow (OnDanceModeStarted / OnDanceModeStopped).
/// </summary>
public class MusicManager : MonoBehaviour
{
    /// <summary>A named point on a song's timeline (e.g. "IntroHit").</summary>
    [Serializable]
    public class TimelineMarker
    {
        public string name;
        public float seconds;
    }

    /// <summary>The tempo and markers of one music event.</summary>
    [Serializable]
    public class SongInfo
    {
        public EventReference music;
        public float bpm = 120f;
        public List<TimelineMarker> markers = new List<TimelineMarker>();
    }

    [Tooltip("Tempo and markers of each song; a song not listed beats at defaultBPM and has no markers.")]
    public List<SongInfo> songs = new List<SongInfo>();
    public float defaultBPM = 120f;

    public event Action MusicBeatEvent;
    public event Action OnDanceModeStarted;
    public event Action OnDanceModeStopped;
    /// <summary>The event now playing (a null reference once the music stops).</summary>
    public event Action<EventReference> OnMusicChanged;
    public event Action<string> OnTimelineMarker;

    private EventInstance musicInstance;
    private EventReference currentEvent;
    private SongInfo currentSong;
    private bool danceMode;
    private float songStartTime;
    private float lastTimeline;
    private long lastBeat;

    public bool IsInDanceMode => danceMode;

    public EventReference GetCurrentEvent() => currentEvent;

    /// <summary>
    /// Plays music. The same event already playing goes on unless restartIfSame. The old instance is stopped
    /// (fading out) when stopOldEvent, otherwise left to play out on its own.
    /// </summary>
    public void ChangeMusic(EventReference music, bool stopOldEvent = true, bool restartIfSame = false)
    {
        if (!restartIfSame && IsPlaying() && music.Guid == currentEvent.Guid) return;

        if (musicInstance.isValid())
        {
            if (stopOldEvent) musicInstance.stop(STOP_MODE.ALLOWFADEOUT);
            musicInstance.release();
        }

        currentEvent = music;
        currentSong = songs.Find(s => s.music.Guid == music.Guid);
        musicInstance = music.IsNull ? default : RuntimeManager.CreateInstance(music);
        if (musicInstance.isValid()) musicInstance.start();
        ResetClock();
        OnMusicChanged?.Invoke(music);
    }

    public void StopMusic(bool allowFadeOut)
    {
        if (musicInstance.isValid())
        {
            musicInstance.stop(allowFadeOut ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);
            musicInstance.release();
        }
        musicInstance = default;
        bool hadMusic = !currentEvent.IsNull;
        currentEvent = default;
        currentSong = null;
        ResetClock();
        if (hadMusic) OnMusicChanged?.Invoke(currentEvent);
    }

    public void StartDanceMode()
    {
        if (danceMode) return;
        danceMode = true;
        OnDanceModeStarted?.Invoke();
    }

    public void StopDanceMode()
    {
        if (!danceMode) return;
        danceMode = false;
        OnDanceModeStopped?.Invoke();
    }

    /// <summary>Seconds a beat lasts in the song playing; 0 while no music plays.</summary>
    public float GetBeatPeriodSeconds()
    {
        if (!IsPlaying()) return 0f;
        float bpm = currentSong != null ? currentSong.bpm : defaultBPM;
        return bpm > 0f ? 60f / bpm : 0f;
    }

    /// <summary>The instance's timeline position in seconds (goes back when the song loops or is paused/seeked).</summary>
    public float GetTimelineSeconds()
    {
        if (!musicInstance.isValid()) return 0f;
        musicInstance.getTimelinePosition(out int ms);
        return ms / 1000f;
    }

    /// <summary>Seconds on the audio clock since the current song started (never goes back).</summary>
    public float GetSongDSPSeconds() => musicInstance.isValid() ? Time.unscaledTime - songStartTime : 0f;

    private bool IsPlaying()
    {
        if (!musicInstance.isValid()) return false;
        musicInstance.getPlaybackState(out PLAYBACK_STATE state);
        return state == PLAYBACK_STATE.PLAYING;
    }

    private void ResetClock()
    {
        songStartTime = Time.unscaledTime;
        lastTimeline = -1f;
        lastBeat = -1;
    }

    private void Update()
    {
        if (!IsPlaying()) return;
        musicInstance.getPaused(out bool paused);
        if (paused) return;

        float timeline = GetTimelineSeconds();
        bool wrapped = timeline < lastTimeline;
        if (wrapped) lastBeat = -1;

        // Markers passed since last frame: (last, now], or from the start after a loop.
        if (currentSong != null)
        {
            float from = wrapped ? -1f : lastTimeline;
            foreach (TimelineMarker m in currentSong.markers)
                if (m.seconds > from && m.seconds <= timeline) OnTimelineMarker?.Invoke(m.name);
        }
        lastTimeline = timeline;

        float period = GetBeatPeriodSeconds();
        if (period <= 0f) return;
        long beat = (long)Math.Floor(timeline / period);
        if (beat == lastBeat) return;
        lastBeat = beat;
        MusicBeatEvent?.Invoke();
    }
}
