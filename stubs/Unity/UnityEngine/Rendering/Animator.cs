// Stand-in for Unity's UnityEngine.Animator, Animation and AnimationClip (data holders: keep the state and parameters set).
using System.Collections.Generic;

namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new();
        readonly HashSet<int> triggers = new();

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        // Name of the state last played.
        public string currentStateName { get; private set; }

        public static int StringToHash(string name) => (name ?? "").GetHashCode();

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => currentStateName = stateName;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => parameters[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => parameters.TryGetValue(id, out var v) && v is bool b && b;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => parameters[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => parameters.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => parameters[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => parameters.TryGetValue(id, out var v) && v is int i ? i : 0;
        // A trigger stays set until reset (no state machine consumes it here).
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);
        public bool IsTriggerSet(string name) => triggers.Contains(StringToHash(name));
    }

    public class Animation : Behaviour
    {
        readonly List<AnimationClip> clips = new();
        float endTime = float.NegativeInfinity;

        public AnimationClip clip { get; set; }
        // Playing lasts the played clip's length.
        public bool isPlaying => Time.time < endTime;

        public void AddClip(AnimationClip c, string newName) { if (c == null) return; c.name = newName; clips.Add(c); }
        public AnimationClip GetClip(string name) => clips.Find(c => c != null && c.name == name) ?? (clip != null && clip.name == name ? clip : null);
        public bool Play() => Play(clip);
        public bool Play(string animation) => Play(GetClip(animation));
        bool Play(AnimationClip c)
        {
            if (c == null) return false;
            endTime = Time.time + c.length;
            return true;
        }
        public void Stop() => endTime = float.NegativeInfinity;
    }
}
