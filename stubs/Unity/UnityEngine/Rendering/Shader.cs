// Stand-in for Unity's UnityEngine.Shader (a named shader; property names map to stable ids).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly List<string> names = new();
        static readonly Dictionary<string, Shader> shaders = new();

        public Shader() { }
        Shader(string name) { this.name = name; }

        // Same name, same id, for the whole run.
        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) { id = names.Count; ids[name] = id; names.Add(name); }
                return id;
            }
        }

        internal static string IDToName(int id) { lock (ids) return id >= 0 && id < names.Count ? names[id] : null; }

        // One shader object per name, made on first use.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (shaders)
            {
                if (!shaders.TryGetValue(name, out var s) || s == null) shaders[name] = s = new Shader(name);
                return s;
            }
        }
    }
}
