using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Febucci.UI;
using MoreMountains.Feedbacks;
using TMPro;
using TwitchSDK.Interop;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Twitch mode against the stand-in Twitch server (stubs/TwitchServer), started by each test on a free loopback port:
/// the device-code login, the mode toggle, chat over EventSub, the chatter roster and avatars, AI chatters, chat
/// commands, chat floats and the categories trigger, over/under predictions and the settings panel.
/// </summary>
public class TwitchTests : IDisposable
{
    TwitchStandIn twitch;

    public void Dispose() => twitch?.Dispose();

    static Button NewButton(string name) => new GameObject(name).AddComponent<Button>();

    /// <summary>A settings panel wired as the scene holds it, shown; its texts come from the "Twitch" table.</summary>
    static TwitchSettingsPanel SettingsPanel(out TextAnimator_TMP status)
    {
        foreach (var (key, text) in new[] { ("checking", "Checking..."), ("loggedOut", "Not linked"), ("waiting", "Enter your code"),
                     ("loggedIn", "Linked as {0}"), ("authorizing", "Authorizing...") })
            LocalizationSettings.StringDatabase.AddEntry("Twitch", "en", key, text);
        var go = new GameObject("TwitchSettings");
        go.SetActive(false);
        var panel = go.AddComponent<TwitchSettingsPanel>();
        var label = new GameObject("Status", typeof(TextMeshProUGUI));
        status = label.AddComponent<TextAnimator_TMP>();
        MotionTests.Set(panel, "statusLabel", status);
        MotionTests.Set(panel, "linkButton", NewButton("Link"));
        MotionTests.Set(panel, "logoutButton", NewButton("Logout"));
        foreach (var (field, key) in new[] { ("keyCheckingLoc", "checking"), ("keyLoggedOutLoc", "loggedOut"), ("keyWaitingForCodeLoc", "waiting"),
                     ("keyLoggedInLoc", "loggedIn"), ("keyAuthorizingLoc", "authorizing") })
            MotionTests.Set(panel, field, new LocalizedString("Twitch", key));
        go.SetActive(true);
        return panel;
    }

    static Button Get(TwitchSettingsPanel panel, string field)
        => (Button)typeof(TwitchSettingsPanel).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(panel);

    /// <summary>
    /// The avatars feature as the scene holds it: a chatter avatar pooled by the Singleton's pool manager (sprite,
    /// animator, bonk collider, crown, speech bubble with its text), spawned on a narrow strip under the launcher.
    /// </summary>
    static GameModeAvatarsFeature Avatars(Singleton s)
    {
        var prefab = Player.Prefab("ChatterAvatar", typeof(SpriteRenderer), typeof(Animator), typeof(CircleCollider2D), typeof(MMF_Player), typeof(ChatterAvatar));
        var avatar = prefab.GetComponent<ChatterAvatar>();
        var bubble = new GameObject("Bubble", typeof(CanvasGroup));
        bubble.transform.SetParent(prefab.transform, false);
        var text = new GameObject("Text", typeof(TextMeshProUGUI));
        text.transform.SetParent(bubble.transform, false);
        avatar.crown = new GameObject("Crown");
        avatar.crown.transform.SetParent(prefab.transform, false);
        avatar.bonkCollider = prefab.GetComponent<CircleCollider2D>();
        avatar.bonkCollider.radius = 0.5f;
        var feel = avatar.bonkFeel = prefab.GetComponent<MMF_Player>();
        foreach (var (field, value) in new (string, object)[] { ("spriteRenderer", prefab.GetComponent<SpriteRenderer>()), ("animator", prefab.GetComponent<Animator>()),
                     ("spawnFeel", feel), ("hideFeel", feel), ("bubbleFeel", feel), ("speechBubble", bubble.GetComponent<CanvasGroup>()),
                     ("chatText", text.GetComponent<TMP_Text>()), ("bubbleAndTextParent", bubble), ("bubble", bubble),
                     ("leftBubbleTransform", bubble.transform), ("rightBubbleTransform", bubble.transform) })
            MotionTests.Set(avatar, field, value);
        var data = ScriptableObject.CreateInstance<PooledObjectData>();
        data.prefab = prefab;
        s.objectPoolManager.pooledObjectsList.Add(new PooledObject { objectData = data });
        var feature = s.gameModeAvatarsFeature;
        feature.avatarPooledObject = data;
        feature.spawnOnChatMessage = true;
        feature.gameXRange = new Vector2(-0.3f, 0.3f);
        feature.gameYRange = new Vector2(-1.3f, -0.7f);
        return feature;
    }

    [Fact]
    public void AChatLineTypedAtTheServerReachesOnChatMessageAndTheChattersSpeechBubble()
    {
        twitch = new TwitchStandIn();
        GameModeAvatarsFeature avatars = null;
        new ItemBoard(b =>
        {
            avatars = Avatars(b.singleton);
            twitch.GoLive(b.singleton);
        });
        var heard = new List<string>();
        Action<string, string> listen = (login, text) => heard.Add(login + ": " + text);
        TwitchChatMessageListener.OnChatMessage += listen;
        try
        {
            twitch.Chat("Viewer1", "hello there");
            Assert.True(TwitchStandIn.Until(() => heard.Count > 0));
        }
        finally { TwitchChatMessageListener.OnChatMessage -= listen; }
        Assert.Equal(new[] { "viewer1: hello there" }, heard);

        var avatar = avatars.spawnedAvatars["viewer1"];
        Assert.Equal("viewer1", avatar._userName);
        var bubble = avatar.GetComponentInChildren<CanvasGroup>(true);
        Assert.Equal("hello there", bubble.GetComponentInChildren<TMP_Text>().text);
        Player.Seconds(1f);
        Assert.Equal(1f, bubble.alpha);
        Player.Seconds(4f);
        Assert.False(bubble.gameObject.activeSelf);
    }

    [Fact]
    public void TheRosterFollowsTheChattersEndpointAndEachChatterGetsAnAvatarThatMoseysAndCanBeBonked()
    {
        twitch = new TwitchStandIn();
        UnityEngine.Random.InitState(7);
        twitch.Chat("alice", "hi");
        twitch.Chat("bob", "yo");
        GameModeAvatarsFeature avatars = null;
        var joined = new List<string>();
        var board = new ItemBoard(b =>
        {
            avatars = Avatars(b.singleton);
            b.singleton.chatterManager.OnChatterJoined += c => joined.Add(c.username);
            twitch.GoLive(b.singleton);
            Assert.True(TwitchStandIn.Until(() => joined.Count == 3));
            b.Give(ItemBoard.ItemPrefab("Fan mail", new AvatarBonkedTrigger { onlyByBall = true }), 0);
        });
        Assert.Equal(new[] { "alice", "bob", "streamer" }, board.singleton.chatterManager.chatters.Select(c => c.username));
        Assert.Equal(3, avatars.LiveAvatars().Count());

        var alice = avatars.spawnedAvatars["alice"];
        var positions = new HashSet<Vector3>();
        var walking = new HashSet<bool>();
        for (int i = 0; i < 30; i++, Player.Seconds(0.1f))
        {
            positions.Add(alice.transform.position);
            walking.Add(alice.GetComponent<Animator>().GetBool("isWalking"));
        }
        Assert.True(positions.Count > 1 && walking.Count == 2); // it walks and stops
        Assert.All(positions, p => Assert.True(Mathf.Abs(p.x) <= 0.3f && Mathf.Abs(p.y + 1f) <= 0.3f));

        board.Fire();
        Player.Until(() => board.Coins > 0 || !(board.gsm.currentState is GameStateMachine.BouncingState));
        Assert.Equal(5, board.Coins);
    }

    [Fact]
    public void TheLinkButtonLogsInByDeviceCodeAndLaterLaunchesValidateThenRefreshTheSavedTokenUntilLogOut()
    {
        twitch = new TwitchStandIn(tokenSeconds: 6);
        var auth = twitch.Scene().twitchAuthorizationManager;
        var panel = SettingsPanel(out var status);
        Assert.Equal("Not linked", status.textFull);

        Get(panel, "linkButton").onClick.Invoke();
        Assert.Equal("Authorizing...", status.textFull);
        var issued = twitch.EnterCode();
        Assert.True(TwitchStandIn.Until(() => status.textFull == "Linked as " + TwitchStandIn.DisplayName));
        Assert.Equal(TwitchStandIn.UserId, auth.UserId);
        Assert.True(auth.IsLinked);
        string firstToken = PlayerPrefs.GetString("Twitch.Auth.AccessToken");

        // The next launch validates the saved token: its scopes come back from the server.
        auth = twitch.Scene().twitchAuthorizationManager;
        Assert.Equal(AuthStatus.LoggedIn, auth.CurrentStatus);
        Assert.True(TwitchStandIn.Until(() => auth.HasScopes("moderator:read:chatters", "channel:manage:predictions")
                                              && auth.CurrentDisplayName == TwitchStandIn.DisplayName));

        // Once it has expired, a launch gets a new one with the saved refresh token.
        Thread.Sleep(Math.Max(0, 6500 - (int)issued.ElapsedMilliseconds));
        auth = twitch.Scene().twitchAuthorizationManager;
        Assert.True(TwitchStandIn.Until(() => auth.CurrentDisplayName == TwitchStandIn.DisplayName));
        Assert.Equal(AuthStatus.LoggedIn, auth.CurrentStatus);
        Assert.NotEqual(firstToken, auth.AccessToken);
        Assert.Equal(auth.AccessToken, PlayerPrefs.GetString("Twitch.Auth.AccessToken"));
        Assert.True(twitch.Printed("(refresh_token)"));

        panel = SettingsPanel(out status);
        Assert.True(Get(panel, "logoutButton").interactable);
        Get(panel, "logoutButton").onClick.Invoke();
        Assert.Equal("Not linked", status.textFull);
        Assert.Null(auth.AccessToken);
        Assert.Equal("", PlayerPrefs.GetString("Twitch.Auth.AccessToken"));
        Assert.False(Get(panel, "logoutButton").interactable);
    }

    [Fact]
    public void TheModeToggleTurnsTwitchModeOnOnceLoggedInAndTheNextLaunchTurnsItBackOn()
    {
        twitch = new TwitchStandIn();
        Toggle ModeToggle()
        {
            var go = new GameObject("TwitchMode");
            go.SetActive(false);
            var t = go.AddComponent<Toggle>();
            go.AddComponent<TwitchModeToggle>();
            go.SetActive(true);
            return t;
        }
        var s = twitch.Scene();
        var toggle = ModeToggle();
        Assert.False(toggle.interactable);
        toggle.isOn = true; // not logged in yet: the toggle goes back off
        Assert.False(toggle.isOn);
        Assert.False(s.twitchModeManager.IsEnabled);

        twitch.LogIn(s);
        Assert.True(toggle.interactable);
        toggle.isOn = true;
        Assert.True(s.twitchModeManager.IsEnabled);
        Assert.True(TwitchStandIn.Until(() => twitch.Printed("subscribed channel.chat.message")));

        s = twitch.Scene();
        Assert.False(s.twitchModeManager.IsEnabled); // the mode starts off at every launch
        toggle = ModeToggle();
        Assert.True(TwitchStandIn.Until(() => s.twitchModeManager.IsEnabled && toggle.isOn));

        toggle.isOn = false;
        Assert.False(s.twitchModeManager.IsEnabled);
        Assert.Equal(0, PlayerPrefs.GetInt("TwitchMode.Wanted"));
    }
}

/// <summary>
/// The stand-in Twitch server started for one test on a free loopback port, with the game's Twitch addresses
/// (UNITY_STANDIN_HOSTS, TWITCH_EVENTSUB_WS) and its saved data pointed at this test's own; it knows one streamer.
/// </summary>
internal sealed class TwitchStandIn : IDisposable
{
    public const string UserId = "4242", Login = "streamer", DisplayName = "StreamerJo", ClientId = "bonk-client";
    static readonly string[] Settings = { "UNITY_STANDIN_HOSTS", "TWITCH_EVENTSUB_WS", "UNITY_STANDIN_DATA" };

    readonly Process server;
    readonly List<string> printed = new List<string>();
    readonly string[] saved = Settings.Select(Environment.GetEnvironmentVariable).ToArray();
    readonly string data = Path.Combine(Path.GetTempPath(), "twitch-tests-" + Guid.NewGuid().ToString("N"));

    public TwitchStandIn(int tokenSeconds = 14400)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "TwitchServer.dll"), port.ToString(), UserId, Login, DisplayName, tokenSeconds.ToString() })
            start.ArgumentList.Add(arg);
        server = Process.Start(start);
        server.OutputDataReceived += (_, e) => { lock (printed) if (e.Data != null) printed.Add(e.Data); };
        server.BeginOutputReadLine();
        string url = "http://127.0.0.1:" + port;
        foreach (var (name, value) in Settings.Zip(new[] { $"id.twitch.tv={url};api.twitch.tv={url}", $"ws://127.0.0.1:{port}/ws", data }))
            Environment.SetEnvironmentVariable(name, value);
        Assert.True(Until(() => Printed("listening")));
    }

    public void Dispose()
    {
        Player.Reset();
        server.StandardInput.Close();
        if (!server.WaitForExit(5000)) server.Kill();
        server.Dispose();
        foreach (var (name, value) in Settings.Zip(saved)) Environment.SetEnvironmentVariable(name, value);
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    /// <summary>Runs frames a millisecond apart, since the server answers in real time, until the condition holds (at most 20 s).</summary>
    public static bool Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > 20) return false;
            Player.Frame();
            Thread.Sleep(1);
        }
        return true;
    }

    public bool Printed(string text)
    {
        lock (printed) return printed.Exists(line => line.Contains(text));
    }

    /// <summary>A viewer types a chat line in the streamer's chat.</summary>
    public void Chat(string login, string text) => server.StandardInput.WriteLine(login + " " + text);

    /// <summary>A new launch: the first scene's managers with the game's client id and the scopes it asks for.</summary>
    public Singleton Scene()
    {
        Player.Reset();
        return FirstScene.Build(Configure);
    }

    static void Configure(Singleton s)
    {
        MotionTests.Set(s.twitchAuthorizationManager, "clientId", ClientId);
        MotionTests.Set(s.twitchAuthorizationManager, "requiredScopes", new[] { "moderator:read:chatters", "channel:manage:predictions" });
    }

    /// <summary>The streamer opens the address the game showed and enters the code; the watch runs from the token's issue.</summary>
    public Stopwatch EnterCode()
    {
        Assert.True(Until(() => Services.OpenedUrls.Count > 0));
        using var browser = new HttpClient();
        browser.GetStringAsync(Services.OpenedUrls[^1]).Wait();
        Assert.True(Until(() => Printed("access token issued")));
        return Stopwatch.StartNew();
    }

    /// <summary>Links the streamer's account as the settings panel's link button does.</summary>
    public void LogIn(Singleton s)
    {
        Configure(s);
        s.twitchAuthorizationManager.LinkOrReauthorize();
        EnterCode();
        Assert.True(Until(() => s.twitchAuthorizationManager.CurrentDisplayName == DisplayName));
    }

    /// <summary>Logs in and turns Twitch mode on; returns once the chat listener has subscribed to chat.</summary>
    public void GoLive(Singleton s)
    {
        LogIn(s);
        s.twitchModeManager.EnableTwitchMode();
        Assert.True(Until(() => Printed("subscribed channel.chat.message")));
    }
}
