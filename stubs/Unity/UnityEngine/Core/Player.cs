// Part of the Unity stand-in (no Unity API): the frame loop that the host and the tests drive, in Unity's order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    public static class Player
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly List<(Object obj, float due)> pendingDestroy = new List<(Object, float)>();

        /// <summary>Length of one rendered frame, in unscaled seconds.</summary>
        public static float DeltaTime = 1f / 60f;
        /// <summary>Exceptions thrown by game code inside messages and coroutines (Unity logs them and goes on).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();
        /// <summary>Raised at the end of every frame (input stand-ins clear their per-frame state here).</summary>
        public static event Action FrameEnded;
        /// <summary>Raised by Reset so that stand-ins holding static state can clear it.</summary>
        public static event Action Resetting;
        /// <summary>Every line that Debug logs: type and message.</summary>
        public static event Action<LogType, string> LogReceived;

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Track(MonoBehaviour mb) => behaviours.Add(mb);
        internal static void PendingStart(MonoBehaviour mb) => pendingStart.Add(mb);
        internal static void ReportException(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogException(e);
        }
        internal static void Logged(LogType type, string message) => LogReceived?.Invoke(type, message);

        /// <summary>A GameObject outside the scene, as a prefab asset is: it gets no messages and Find skips it.</summary>
        public static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name) { isAsset = true };
            foreach (var t in components) go.AddComponent(t);
            return go;
        }

        internal static IEnumerable<GameObject> LiveObjects(bool includeInactive)
            => objects.Where(g => !g.destroyed && !g.IsAsset && (includeInactive || g.activeInHierarchy)).ToArray();

        /// <summary>Live objects of a type: GameObjects, or components on scene objects.</summary>
        public static IEnumerable<T> Live<T>(bool includeInactive = false)
        {
            if (typeof(T) == typeof(GameObject)) return LiveObjects(includeInactive).Cast<T>();
            return LiveObjects(includeInactive).SelectMany(g => g.Own<T>()).ToArray();
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }
        public static void Seconds(float seconds) { for (float t = 0; t < seconds - 1e-5f; t += DeltaTime) Frame(); }

        /// <summary>Runs frames until the condition holds or the limit of frames is reached; true when it held.</summary>
        public static bool Until(Func<bool> condition, int maxFrames = 6000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Frame();
            }
            return condition();
        }

        /// <summary>One frame: Start, FixedUpdate with physics, mouse events, Update, coroutines, LateUpdate, end of frame, Destroy.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = DeltaTime;
            Time.unscaledTime += DeltaTime;
            Time.realtimeSinceStartup += DeltaTime;
            float newTime = Time.time + DeltaTime * Time.timeScale;
            RunStarts();
            while (Time.timeScale > 0f && Time.fixedTime + Time.fixedDeltaTime <= newTime + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                Each("FixedUpdate");
                Physics2D.Simulate(Time.fixedDeltaTime);
                ResumeCoroutines(Coroutine.Phase.FixedUpdate);
                Time.inFixedTimeStep = false;
                RunStarts();
            }
            Time.time = newTime;
            Time.deltaTime = DeltaTime * Time.timeScale;
            RunStarts();
            Input.SendPointerEvents();
            Each("Update");
            ResumeCoroutines(Coroutine.Phase.Frame);
            Each("LateUpdate");
            ResumeCoroutines(Coroutine.Phase.EndOfFrame);
            foreach (var d in pendingDestroy.Where(d => d.due <= Time.time).ToArray())
            {
                pendingDestroy.Remove(d);
                if (d.obj) DestroyNow(d.obj);
            }
            FrameEnded?.Invoke();
        }

        static void RunStarts()
        {
            while (true)
            {
                var ready = pendingStart.Where(mb => mb.destroyed || mb.isActiveAndEnabled).ToArray();
                if (ready.Length == 0) return;
                foreach (var mb in ready)
                {
                    pendingStart.Remove(mb);
                    if (mb.destroyed || mb.startCalled) continue;
                    mb.startCalled = true;
                    Lifecycle.Call(mb, "Start");
                }
            }
        }

        static void Each(string message)
        {
            foreach (var mb in behaviours.ToArray())
                if (mb.startCalled && !mb.destroyed && mb.isActiveAndEnabled && Messages.Find(mb.GetType(), message).Length > 0)
                    Lifecycle.Call(mb, message);
        }

        /// <summary>Sends a message to every awake behaviour on an active object, enabled or not (OnApplicationQuit).</summary>
        internal static void SendToAll(string message)
        {
            foreach (var mb in behaviours.ToArray())
                if (!mb.destroyed && mb.gameObject.activeInHierarchy) Lifecycle.Call(mb, message);
        }

        static void ResumeCoroutines(Coroutine.Phase phase)
        {
            foreach (var mb in behaviours.ToArray())
                foreach (var c in mb.coroutines.ToArray())
                    if (!c.done && !mb.destroyed && c.Ready(phase)) c.Step();
        }

        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroy.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    var all = go.SelfAndDescendants(true).ToArray();
                    foreach (var g in all)
                        foreach (var c in g.components.ToArray()) DestroyComponent(c);
                    go.transform.parent?.children.Remove(go.transform);
                    foreach (var g in all) g.destroyed = true;
                    objects.RemoveAll(g => g.destroyed);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Lifecycle.Deactivate(mb, true);
                if (mb.awakeCalled) Lifecycle.Call(mb, "OnDestroy");
                behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        /// <summary>Destroys every object, clears Time and what the stand-ins keep (tests call this first).</summary>
        public static void Reset()
        {
            foreach (var go in objects.Where(g => g.transform.parent == null).ToArray())
                if (!go.destroyed) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            pendingStart.Clear();
            pendingDestroy.Clear();
            Exceptions.Clear();
            Time.Reset();
            Resetting?.Invoke();
        }
    }
}
