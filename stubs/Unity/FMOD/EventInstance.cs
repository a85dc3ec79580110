// Stand-in for the FMOD for Unity plugin's FMOD.Studio.EventInstance: a handle to a playing event's state
// (no sound is made). The timeline advances with Unity's unscaled time times the pitch while playing unpaused.
using System.Collections.Generic;
using UnityEngine;

namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }
    public enum PLAYBACK_STATE { PLAYING, SUSTAINING, STOPPED, STARTING, STOPPING }

    public struct EventInstance
    {
        internal sealed class State
        {
            public FMODUnity.EventReference ev;
            public PLAYBACK_STATE playback = PLAYBACK_STATE.STOPPED;
            public bool paused, released;
            public float volume = 1f, pitch = 1f;
            public readonly Dictionary<string, float> parameters = new();
            public ATTRIBUTES_3D attributes;
            public Transform attachedTo;
            public Rigidbody2D attachedBody;
            public double timeline, since; // seconds played before 'since', and when the running span began

            public bool Running => playback == PLAYBACK_STATE.PLAYING && !paused;
            public double Timeline => timeline + (Running ? (Time.unscaledTime - since) * pitch : 0);
            public void Fold() { timeline = Timeline; since = Time.unscaledTime; }
        }

        internal State state;
        internal EventInstance(State s) { state = s; }

        // A released instance lives until it stops, then its handle is gone.
        public bool isValid() => state != null && !(state.released && state.playback == PLAYBACK_STATE.STOPPED);

        RESULT Do(System.Action<State> act)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            act(state);
            return RESULT.OK;
        }

        public RESULT start() => Do(s => { s.playback = PLAYBACK_STATE.PLAYING; s.timeline = 0; s.since = Time.unscaledTime; });
        /// <summary>
        /// The mode is ignored here, so both modes go straight to STOPPED; in FMOD, ALLOWFADEOUT
        /// lets the event fade out and reports STOPPING until it ends.
        /// </summary>
        public RESULT stop(STOP_MODE mode) => Do(s => { s.Fold(); s.playback = PLAYBACK_STATE.STOPPED; });
        public RESULT release() => Do(s => s.released = true);

        public RESULT setPaused(bool paused) => Do(s => { s.Fold(); s.paused = paused; });
        public RESULT getPaused(out bool paused) { paused = isValid() && state.paused; return Result; }
        public RESULT setVolume(float volume) => Do(s => s.volume = volume);
        public RESULT getVolume(out float volume) { volume = isValid() ? state.volume : 0f; return Result; }
        public RESULT setPitch(float pitch) => Do(s => { s.Fold(); s.pitch = pitch; });

        /// <summary>
        /// Any non-empty name is stored here and ignoreseekspeed is ignored, whereas FMOD rejects a
        /// name the event does not define with ERR_EVENT_NOTFOUND.
        /// </summary>
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            if (string.IsNullOrEmpty(name)) return RESULT.ERR_INVALID_PARAM;
            state.parameters[name] = value;
            return RESULT.OK;
        }
        public RESULT getParameterByName(string name, out float value)
        {
            value = 0f;
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            return name != null && state.parameters.TryGetValue(name, out value) ? RESULT.OK : RESULT.ERR_EVENT_NOTFOUND;
        }

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) => Do(s => s.attributes = attributes);
        // While attached to a transform, the position (and the body's velocity) follow it.
        public RESULT get3DAttributes(out ATTRIBUTES_3D attributes)
        {
            attributes = default;
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            attributes = state.attachedTo != null
                ? FMODUnity.RuntimeUtils.To3DAttributes(state.attachedTo, state.attachedBody) : state.attributes;
            return RESULT.OK;
        }

        public RESULT getTimelinePosition(out int position) { position = isValid() ? (int)System.Math.Round(state.Timeline * 1000.0) : 0; return Result; }
        public RESULT getPlaybackState(out PLAYBACK_STATE playbackState)
        {
            playbackState = isValid() ? state.playback : PLAYBACK_STATE.STOPPED;
            return Result;
        }

        RESULT Result => isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
    }
}
