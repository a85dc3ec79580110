// Stand-in for Unity's UnityEngine.Resources and TextAsset: text files under a Resources folder shipped beside the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(string name, byte[] bytes) { this.name = name; data = bytes; }

        public byte[] bytes => (byte[])data.Clone();
        /// <summary>The bytes as UTF-8 text, without a byte order mark.</summary>
        public string text => new UTF8Encoding(false).GetString(data).TrimStart('\uFEFF');
        public override string ToString() => text;
    }

    public static class Resources
    {
        /// <summary>The Resources folders searched, in order: UNITY_STANDIN_RESOURCES if set, then Resources beside the program.</summary>
        static IEnumerable<string> Roots()
        {
            string env = Environment.GetEnvironmentVariable("UNITY_STANDIN_RESOURCES");
            if (!string.IsNullOrEmpty(env)) yield return env;
            yield return Path.Combine(AppContext.BaseDirectory, "Resources");
        }

        static IEnumerable<string> Files(string dir)
            => Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal)
                : Enumerable.Empty<string>();

        static TextAsset Read(string file) => new TextAsset(Path.GetFileNameWithoutExtension(file), File.ReadAllBytes(file));

        static bool Serves(Type type) => type.IsAssignableFrom(typeof(TextAsset));

        /// <summary>The file at path (relative to a Resources folder, without its extension), as a TextAsset.</summary>
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (!Serves(systemTypeInstance)) return null;
            foreach (var root in Roots())
            {
                string full = Path.Combine(root, path.TrimStart('/'));
                string dir = Path.GetDirectoryName(full);
                if (!Directory.Exists(dir)) continue;
                string file = Directory.EnumerateFiles(dir, Path.GetFileName(full) + ".*").Where(f => !f.EndsWith(".meta"))
                    .OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                if (file != null) return Read(file);
            }
            return null;
        }

        /// <summary>Every file in the folder at path and its subfolders, from each Resources folder.</summary>
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            if (!Serves(systemTypeInstance)) return Array.Empty<Object>();
            return Roots().SelectMany(root => Files(Path.Combine(root, path.Trim('/')))).Select(Read).ToArray<Object>();
        }
    }
}
