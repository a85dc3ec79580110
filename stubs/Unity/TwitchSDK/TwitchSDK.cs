// Stand-in for the Twitch SDK for Unity (namespaces TwitchSDK, TwitchSDK.Interop): an SDK session that has no
// link to Twitch, so it reports logged out; its tasks complete at once.
using TwitchSDK.Interop;

namespace TwitchSDK
{
    // A request's task: MaybeResult is its result once it has one (null while pending or when it failed).
    public class GameTask<T> where T : class
    {
        public T MaybeResult { get; }
        public GameTask(T result) { MaybeResult = result; }
    }

    public class TwitchOAuthScope
    {
        public string Scope { get; }
        public TwitchOAuthScope(string scope) { Scope = scope ?? ""; }

        public static class Channel
        {
            public static readonly TwitchOAuthScope ManagePredictions = new TwitchOAuthScope("channel:manage:predictions");
        }
    }

    public class TwitchSession
    {
        AuthStatus status = AuthStatus.LoggedOut;
        string[] scopes = System.Array.Empty<string>();

        public GameTask<AuthState> GetAuthState() => new GameTask<AuthState>(new AuthState { Status = status, Scopes = scopes });

        // The user's info exists only while logged in; the task fails (no result) otherwise.
        public GameTask<UserInfo> GetMyUserInfo() => new GameTask<UserInfo>(status == AuthStatus.LoggedIn ? new UserInfo() : null);

        public void LogOut()
        {
            status = AuthStatus.LoggedOut;
            scopes = System.Array.Empty<string>();
        }
    }

    public static class Twitch
    {
        public static readonly TwitchSession API = new TwitchSession();
    }
}

// The game also reaches the session as a global Twitch.API (without importing TwitchSDK); it is the same session.
public static class Twitch
{
    public static TwitchSDK.TwitchSession API => TwitchSDK.Twitch.API;
}

namespace TwitchSDK.Interop
{
    // Active names the same state as LoggedIn (a session that is signed in); the game checks both names.
    public enum AuthStatus { LoggedOut, LoggedIn, WaitingForCode, Active = LoggedIn }

    public class AuthState
    {
        public AuthStatus Status;
        public string[] Scopes;
    }

    public class AuthenticationInfo
    {
        public string Uri;
        public string UserCode;
    }

    public class UserInfo
    {
        public string DisplayName;
        public string ChannelId;
    }
}
