// Stand-in for the Facepunch.Steamworks package (namespaces Steamworks, Steamworks.Data): a Steam client kept in
// memory. Init makes it valid, achievements unlock in a local cache that StoreStats commits and
// RequestCurrentStats reloads from; overlay calls are logged.
using System.Collections.Generic;

namespace Steamworks
{
    public struct AppId
    {
        public uint Value;
        public static implicit operator AppId(uint value) => new AppId { Value = value };
        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static AppId AppId { get; private set; }

        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            AppId = appid;
            IsValid = true;
            SteamUserStats.RequestCurrentStats();
        }

        // This stand-in completes every request at once, so no callback is ever left to deliver.
        public static void RunCallbacks() { }

        public static void Shutdown() => IsValid = false;
    }

    public static class SteamUserStats
    {
        // The local cache the game edits, and what was last stored (the account's copy, kept for the run).
        internal static readonly HashSet<string> Unlocked = new(), Stored = new();
        // Display strings Steam would download with the app's achievement list (id -> name, description);
        // outside Steam's API: the host or a test fills it.
        public static readonly Dictionary<string, (string name, string description)> Definitions = new();

        public static bool StoreStats()
        {
            if (!SteamClient.IsValid) return false;
            Stored.Clear();
            Stored.UnionWith(Unlocked);
            return true;
        }

        public static bool RequestCurrentStats()
        {
            if (!SteamClient.IsValid) return false;
            Unlocked.Clear();
            Unlocked.UnionWith(Stored);
            return true;
        }
    }

    public static class SteamUtils
    {
        // The overlay runs whenever the client does.
        public static bool IsOverlayEnabled => SteamClient.IsValid;
    }

    public static class SteamFriends
    {
        public static void OpenStoreOverlay(AppId id)
            => UnityEngine.Debug.Log($"[Steam] Store overlay opened for app {id.Value}: https://store.steampowered.com/app/{id.Value}/");
    }
}

namespace Steamworks.Data
{
    public struct Achievement
    {
        public string Identifier { get; }
        public Achievement(string name) { Identifier = name; }

        public bool State => SteamClient.IsValid && SteamUserStats.Unlocked.Contains(Identifier);
        public string Name => SteamUserStats.Definitions.TryGetValue(Identifier, out var d) ? d.name : "";
        public string Description => SteamUserStats.Definitions.TryGetValue(Identifier, out var d) ? d.description : "";

        public bool Trigger(bool apply = true)
        {
            if (!SteamClient.IsValid) return false;
            SteamUserStats.Unlocked.Add(Identifier);
            return !apply || SteamUserStats.StoreStats();
        }

        public bool Clear()
        {
            if (!SteamClient.IsValid) return false;
            SteamUserStats.Unlocked.Remove(Identifier);
            return true;
        }

        public override string ToString() => Identifier;
    }
}
