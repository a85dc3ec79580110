// Stand-in for Unity's UnityEngine.SceneManagement: named scenes built by registered builders, loaded on the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        internal SceneManager.Data Data => SceneManager.Find(handle);

        public string name => SceneManager.NameOf(handle);
        public bool isLoaded => Data?.loaded ?? false;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects() => IsValid() ? SceneManager.RootsOf(handle).ToArray() : Array.Empty<GameObject>();

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        internal sealed class Data { public int handle; public string name; public bool loaded, unloading; }

        const int KeptHandle = -1;
        static readonly Data kept = new Data { handle = KeptHandle, name = "DontDestroyOnLoad", loaded = true };
        static readonly List<Data> scenes = new List<Data>();
        static readonly Dictionary<int, string> names = new Dictionary<int, string> { [KeptHandle] = kept.name };
        static int nextHandle, activeHandle, creatingHandle;

        /// <summary>Stand-in hook (not Unity API): builds the objects of a scene when that name loads; objects made
        /// while a builder runs belong to that scene. Names without a builder load empty.</summary>
        public static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        static SceneManager() => ResetScenes();

        /// <summary>Back to one empty loaded scene (Player.Reset calls this after destroying everything).</summary>
        internal static void ResetScenes()
        {
            scenes.Clear();
            var first = new Data { handle = ++nextHandle, name = "", loaded = true };
            scenes.Add(first);
            names[first.handle] = first.name;
            activeHandle = first.handle;
            creatingHandle = 0;
        }

        internal static string NameOf(int handle) => names.TryGetValue(handle, out var n) ? n : null;
        internal static Data Find(int handle) => handle == KeptHandle ? kept : scenes.FirstOrDefault(s => s.handle == handle);
        /// <summary>The scene a newly made object goes to: the one being built, else the active one.</summary>
        internal static int CreationHandle => creatingHandle != 0 ? creatingHandle : activeHandle;
        internal static Scene SceneOf(GameObject go)
        {
            var root = go.transform.root.gameObject;
            return new Scene(root.dontDestroyOnLoad ? KeptHandle : root.sceneHandle);
        }
        internal static IEnumerable<GameObject> RootsOf(int handle)
            => Player.LiveObjects(true).Where(g => g.transform.parent == null && !g.IsAsset && SceneOf(g).handle == handle);

        public static int sceneCount => scenes.Count;
        public static Scene GetSceneAt(int index) => new Scene(scenes[index].handle);
        public static Scene GetActiveScene() => new Scene(activeHandle);
        public static Scene GetSceneByName(string name)
            => new Scene(scenes.FirstOrDefault(s => s.name == name)?.handle ?? 0);

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            if (scene.handle == activeHandle) return true;
            var old = new Scene(activeHandle);
            activeHandle = scene.handle;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);
        /// <summary>The scene is listed at once (not loaded yet); on the next frame the others are unloaded unless
        /// additive, the scene's builder runs, it is loaded, made active if single, and sceneLoaded fires.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var data = new Data { handle = ++nextHandle, name = sceneName };
            scenes.Add(data);
            names[data.handle] = sceneName;
            var op = new AsyncOperation();
            Services.Pending(op, () =>
            {
                if (!op.allowSceneActivation) { op.progress = 0.9f; return false; }
                if (mode == LoadSceneMode.Single)
                    foreach (var other in scenes.ToList()) if (other != data && other.loaded) Unload(other);
                creatingHandle = data.handle;
                try { if (Builders.TryGetValue(sceneName, out var build)) build?.Invoke(); }
                finally { creatingHandle = 0; }
                data.loaded = true;
                if (mode == LoadSceneMode.Single || Find(activeHandle) == null) SetActiveScene(new Scene(data.handle));
                sceneLoaded?.Invoke(new Scene(data.handle), mode);
                return true;
            });
            return op;
        }
        /// <summary>Null for a scene that isn't loaded or is the only loaded one; otherwise its root objects are
        /// destroyed on the next frame and it leaves the list.</summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var data = scene.Data;
            if (data == null || data == kept || !data.loaded || data.unloading || scenes.Count(s => s.loaded && !s.unloading) < 2)
                return null;
            data.unloading = true;
            var op = new AsyncOperation();
            Services.Pending(op, () => { if (scenes.Contains(data)) Unload(data); return true; });
            return op;
        }

        static void Unload(Data data)
        {
            foreach (var root in RootsOf(data.handle).ToList()) Object.DestroyImmediate(root);
            scenes.Remove(data);
            data.loaded = false;
            if (activeHandle == data.handle && scenes.Count > 0)
                SetActiveScene(new Scene((scenes.FirstOrDefault(s => s.loaded) ?? scenes[0]).handle));
            sceneUnloaded?.Invoke(new Scene(data.handle));
        }
    }
}

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        internal int sceneHandle;
        partial void OnCreated() => sceneHandle = SceneManagement.SceneManager.CreationHandle;
        /// <summary>The scene of this object's root (where it was made, or DontDestroyOnLoad).</summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.SceneOf(this);
    }
}
