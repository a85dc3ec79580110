// Stand-in for Unity's UnityEngine.Animator, Animation and AnimationClip (data holders: keep the state and parameters set).
using System.Collections.Generic;

namespace UnityEngine
{

    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new();
        readonly HashSet<int> triggers = new();

        public float speed { get; set; } = 1f;
        // Name of the state last played.
        public string currentStateName { get; private set; }

        public static int StringToHash(string name) => (name ?? "").GetHashCode();

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => currentStateName = stateName;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => parameters[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => parameters.TryGetValue(id, out var v) && v is bool b && b;
        // A trigger stays set until reset (no state machine consumes it here).
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
    }

    public class Animation : Behaviour
    {
        public AnimationClip clip { get; set; }
        public AnimationClip GetClip(string name) => clip != null && clip.name == name ? clip : null;
        public bool Play(string animation) => GetClip(animation) != null;
    }
}
