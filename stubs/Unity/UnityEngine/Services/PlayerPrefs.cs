// Stand-in for Unity's UnityEngine.PlayerPrefs: typed keys kept in PlayerPrefs.json in Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        static Store store;
        static string loadedFrom;

        /// <summary>
        /// Unity keeps prefs outside this folder, in the registry on Windows and a plist on macOS.
        /// Here they go to this JSON file, and only Save writes it.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        /// <summary>The keys, read from the file on first use and again whenever the data folder changed.</summary>
        static Store Data
        {
            get
            {
                string path = FilePath;
                if (store == null || loadedFrom != path)
                {
                    loadedFrom = path;
                    store = null;
                    if (File.Exists(path))
                        try { store = JsonSerializer.Deserialize<Store>(File.ReadAllText(path)); } catch (JsonException) { }
                    store ??= new Store();
                }
                return store;
            }
        }

        /// <summary>Drops unsaved keys; the next use reads the file again (a new session).</summary>
        internal static void Forget() => store = null;

        static void Remove(string key) { var d = Data; d.ints.Remove(key); d.floats.Remove(key); d.strings.Remove(key); }

        public static void SetInt(string key, int value) { Remove(key); Data.ints[key] = value; }
        public static void SetString(string key, string value) { Remove(key); Data.strings[key] = value ?? ""; }

        public static int GetInt(string key, int defaultValue) => Data.ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue) => Data.strings.TryGetValue(key, out var v) ? v : defaultValue;

        public static bool HasKey(string key) { var d = Data; return d.ints.ContainsKey(key) || d.floats.ContainsKey(key) || d.strings.ContainsKey(key); }
        public static void DeleteKey(string key) => Remove(key);

        /// <summary>Writes every key to the file.</summary>
        public static void Save()
        {
            var d = Data;
            File.WriteAllText(loadedFrom, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
