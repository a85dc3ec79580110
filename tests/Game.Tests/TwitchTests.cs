/*
 * Runs Twitch mode end to end against a separate server process on a loopback port. TwitchStandIn
 * starts that process and points the game's host, websocket, data and resources settings at it. It
 * learns what the server received from the lines the server prints, and it feeds chat by writing
 * lines to the server's input. Tests build the first scene, log in by device code and turn the
 * mode on, then watch chat reach listeners, avatars, commands, quizzes, predictions and UI.
 * Because the server answers in real time, waits use TwitchStandIn.Until; Dispose stops the
 * server.
 */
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
    /// <summary>
    /// Set by each test that starts a server, so Dispose can stop it; tests that start none leave
    /// it null.
    /// </summary>
    TwitchStandIn twitch;

    public TwitchTests() => Player.Reset();

    public void Dispose() => twitch?.Dispose();

    /// <summary>A settings panel wired as the scene holds it, shown; its texts come from the "Twitch" table.</summary>
    static TwitchSettingsPanel SettingsPanel(out TextAnimator_TMP status)
    {
        // Registers the English strings that the panel's status keys resolve to.
        TextTests.Text("en", "Twitch", "checking", "Checking...", "loggedOut", "Not linked", "waiting", "Enter your code",
            "loggedIn", "Linked as {0}", "authorizing", "Authorizing...");
        var go = new GameObject("TwitchSettings");
        // The panel is wired while inactive and enabled last, so it starts with every reference in
        // place.
        go.SetActive(false);
        var panel = go.AddComponent<TwitchSettingsPanel>();
        var label = new GameObject("Status", typeof(TextMeshProUGUI));
        status = label.AddComponent<TextAnimator_TMP>();
        FirstScene.Set(panel, "statusLabel", status);
        var canvas = ScreenTests.ScreenCanvas();
        var buttons = new[] { "linkButton", "logoutButton", "intervalLeftButton", "intervalRightButton", "maxAvatarsLeftButton", "maxAvatarsRightButton" };
        for (int i = 0; i < buttons.Length; i++)
            FirstScene.Set(panel, buttons[i], ScreenTests.UIButton(buttons[i], canvas, new Vector2(120f * i, 0f)));
        foreach (var toggle in new[] { "avatarFeatureToggle", "showChatMessagesToggle", "specialMapLayersToggle" })
            FirstScene.Set(panel, toggle, new GameObject(toggle).AddComponent<Toggle>());
        foreach (var name in new[] { "intervalValueLabel", "maxAvatarsValueLabel" })
            FirstScene.Set(panel, name, new GameObject(name).AddComponent<TextMeshProUGUI>());
        // Each status field gets a key whose text the assertions read back; for example,
        // keyLoggedOutLoc resolves to "Not linked".
        foreach (var (field, key) in new[] { ("keyCheckingLoc", "checking"), ("keyLoggedOutLoc", "loggedOut"), ("keyWaitingForCodeLoc", "waiting"),
                     ("keyLoggedInLoc", "loggedIn"), ("keyAuthorizingLoc", "authorizing") })
            FirstScene.Set(panel, field, new LocalizedString("Twitch", key));
        go.SetActive(true);
        return panel;
    }

    /// <summary>
    /// Reads a field by name through FirstScene.Get and casts it; a field of another type throws
    /// InvalidCastException.
    /// </summary>
    static T Get<T>(object target, string field) => (T)FirstScene.Get(target, field);

    static Button Get(TwitchSettingsPanel panel, string field) => Get<Button>(panel, field);

    /// <summary>A feature the scene binds to the Twitch mode manager under its key.</summary>
    static void Bind(Singleton s, TwitchFeatureKey key, MonoBehaviour feature)
        => Get<List<FeatureBinding>>(s.twitchModeManager, "_features").Add(new FeatureBinding { key = key, featureComponent = feature, feature = (ITwitchFeature)feature, enabled = true });

    /// <summary>
    /// The avatars feature as the scene holds it: a chatter avatar pooled by the Singleton's pool manager (sprite,
    /// animator, bonk collider, crown, speech bubble with its text), spawned on a narrow strip under the launcher.
    /// </summary>
    internal static GameModeAvatarsFeature Avatars(Singleton s)
    {
        // Several avatar fields share one MMF_Player and one bubble object, which covers the
        // feelings and bubble that the tests watch.
        var prefab = Player.Prefab("ChatterAvatar", typeof(SpriteRenderer), typeof(Animator), typeof(CircleCollider2D), typeof(MMF_Player), typeof(ChatterAvatar));
        var avatar = prefab.GetComponent<ChatterAvatar>();
        var bubble = new GameObject("Bubble", typeof(CanvasGroup), typeof(Image));
        bubble.transform.SetParent(prefab.transform, false);
        var text = new GameObject("Text", typeof(TextMeshProUGUI));
        text.transform.SetParent(bubble.transform, false);
        avatar.crown = new GameObject("Crown");
        avatar.crown.transform.SetParent(prefab.transform, false);
        avatar.bonkCollider = prefab.GetComponent<CircleCollider2D>();
        avatar.bonkCollider.radius = 0.5f;
        var feel = avatar.bonkFeel = prefab.GetComponent<MMF_Player>();
        foreach (var (field, value) in new (string, object)[] { ("spriteRenderer", prefab.GetComponent<SpriteRenderer>()), ("animator", prefab.GetComponent<Animator>()),
                     ("spawnFeel", feel), ("hideFeel", feel), ("bubbleFeel", feel), ("speechBubble", bubble.GetComponent<CanvasGroup>()), ("speechBubbleImage", bubble.GetComponent<Image>()),
                     ("chatText", text.GetComponent<TMP_Text>()), ("bubbleAndTextParent", bubble), ("bubble", bubble),
                     ("leftBubbleTransform", bubble.transform), ("rightBubbleTransform", bubble.transform) })
            FirstScene.Set(avatar, field, value);
        var data = GameScene.Pooled(s.objectPoolManager, prefab, 5);
        var feature = s.gameModeAvatarsFeature;
        feature.avatarPooledObject = data;
        feature.spawnOnChatMessage = true;
        // The spawn strip keeps avatars within 0.3 of (0, -1), the bound the roster test asserts
        // on alice's positions.
        feature.gameXRange = new Vector2(-0.3f, 0.3f);
        feature.gameYRange = new Vector2(-1.3f, -0.7f);
        return feature;
    }

    /// <summary>
    /// A chat line from "Viewer1" must reach OnChatMessage with the login lowercased and spawn
    /// viewer1's avatar. The avatar's speech bubble must show the text, fully visible after 1 s and
    /// hidden by 5 s.
    /// </summary>
    [Fact]
    public void AChatLineTypedAtTheServerReachesOnChatMessageAndTheChattersSpeechBubble()
    {
        twitch = new TwitchStandIn();
        GameModeAvatarsFeature avatars = null;
        new ItemBoard(b =>
        {
            avatars = Avatars(b.singleton);
            // GoLive runs in setup, so the login and chat subscription are done before the board
            // starts.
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
        // Checked after unsubscribing, so only the lines heard during the wait count.
        Assert.Equal(new[] { "viewer1: hello there" }, heard);

        var avatar = avatars.spawnedAvatars["viewer1"];
        Assert.Equal("viewer1", avatar._userName);
        var bubble = avatar.GetComponentInChildren<CanvasGroup>(true);
        Assert.Equal("hello there", bubble.GetComponentInChildren<TMP_Text>().text);
        Player.Seconds(1f);
        Assert.Equal(1f, bubble.alpha);
        Player.Seconds(4f);
        Assert.False(bubble.gameObject.activeSelf);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>
    /// Two viewers chat before the mode goes live; with the streamer they make three roster entries
    /// and three avatars. Alice's avatar must both walk and stand while staying inside the spawn
    /// strip. A ball that bonks an avatar fires the Fan mail item, whose coin effect pays exactly
    /// 5.
    /// </summary>
    [Fact]
    public void TheRosterFollowsTheChattersEndpointAndEachChatterGetsAnAvatarThatMoseysAndCanBeBonked()
    {
        twitch = new TwitchStandIn();
        // A fixed seed makes the avatars' random wandering repeat from run to run.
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
            // Waiting in setup means the roster is full before the first round starts.
            Assert.True(TwitchStandIn.Until(() => joined.Count == 3));
            b.Give(ItemBoard.ItemPrefab("Fan mail", new AvatarBonkedTrigger { onlyByBall = true }), 0);
        });
        Assert.Equal(new[] { "alice", "bob", "streamer" }, board.singleton.chatterManager.chatters.Select(c => c.username));
        Assert.Equal(3, avatars.LiveAvatars().Count());

        var alice = avatars.spawnedAvatars["alice"];
        var positions = new HashSet<Vector3>();
        var walking = new HashSet<bool>();
        // The step runs 0.1 s after each sample, so 30 samples cover 3 s.
        for (int i = 0; i < 30; i++, Player.Seconds(0.1f))
        {
            positions.Add(alice.transform.position);
            walking.Add(alice.GetComponent<Animator>().GetBool("isWalking"));
        }
        Assert.True(positions.Count > 1 && walking.Count == 2); // it walks and stops
        Assert.All(positions, p => Assert.True(Mathf.Abs(p.x) <= 0.3f && Mathf.Abs(p.y + 1f) <= 0.3f));

        board.Fire();
        // The wait stops at the first coins or when the bounce ends, so 5 means the trigger fired
        // once in this shot.
        Player.Until(() => board.Coins > 0 || !GameStateMachine.IsInBounceState());
        Assert.Equal(5, board.Coins);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>The general UI's notification text, as the first scene holds it.</summary>
    internal static TMP_Text Notices(Singleton s) => Get<TMP_Text>(s.twitchGeneralUI, "notificationText");

    /// <summary>
    /// An item on the board that fires on a right answer to the category quiz, and the one word list its quiz asks
    /// about (birds, all starting with R) in this test's Resources folder.
    /// </summary>
    static void QuizItem(ItemBoard b, TwitchStandIn twitch)
    {
        // The server's resources setting points at this folder, so the game finds the list under
        // Categories/en.
        string dir = Directory.CreateDirectory(Path.Combine(twitch.resources, "Categories", "en")).FullName;
        File.WriteAllText(Path.Combine(dir, "test-birds.json"),
            "{\"domain\":\"test-birds\",\"displayName\":\"Birds\",\"entries\":[{\"name\":\"Raven\"},{\"name\":\"Robin\"},{\"name\":\"Rook\"}]}");
        // Selecting the "en" locale makes the quiz read the en folder.
        LocalizationSettings.AvailableLocales.AddLocale(Locale.CreateLocale("en"));
        LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.GetLocale("en");
        b.singleton.categoriesQuizManager.allowedDomains.Add("test-birds");
        b.Give(ItemBoard.ItemPrefab("Quiz show", new ChatCategoriesTrigger()), 0);
    }

    [Fact]
    public void AChatCommandMovesItsCommandableObject()
    {
        twitch = new TwitchStandIn();
        twitch.GoLive(twitch.Scene());
        var go = new GameObject("Bumper");
        go.SetActive(false);
        go.transform.position = new Vector3(30f, 0f, 0f); // out of play: the command brings it back first
        var body = go.AddComponent<Rigidbody2D>();
        body.gravityScale = 0f;
        // The "up" control has an impulse of 5, which on a body of Unity's default mass 1 gives
        // the expected velocity (0, 5).
        go.AddComponent<TwitchCommandableObject>().controls.Add(new TwitchMoveControl { commandText = "up", moveImpulse = 5f, commandSFX = new SFXInfo() });
        go.SetActive(true);

        // The line is padded and in upper case, and it must still match "up".
        twitch.Chat("viewer2", " UP ");
        Assert.True(TwitchStandIn.Until(() => body.linearVelocity != Vector2.zero));
        Assert.Equal(new Vector2(0f, 5f), body.linearVelocity);
        Assert.Equal(Vector2.zero, body.position);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>
    /// Six lines come from one chatter. "pogchamp" and "POG!" count as pogs, giving 2 within the 60
    /// s window and 0 after 61 s. "robin" answers the birds quiz and pays 5 coins, while the later
    /// right answers from the same chatter pay nothing more.
    /// </summary>
    [Fact]
    public void ChatFloatsCountAChattersPogsAndARightQuizAnswerFiresTheCategoriesTriggerOncePerChatter()
    {
        twitch = new TwitchStandIn();
        twitch.Chat("birder", "hi");
        ChatterInfo birder = null;
        var board = new ItemBoard(b =>
        {
            Avatars(b.singleton);
            FirstScene.Set(b.singleton.chatterManager, "captureShortText", true);
            QuizItem(b, twitch);
            twitch.GoLive(b.singleton);
            Assert.True(TwitchStandIn.Until(() => b.singleton.chatterManager.TryGetChatter("birder", out birder)));
        });
        var pogs = new PogsInLastXSecondsChatFloat { windowSeconds = 60f };
        foreach (var line in new[] { "pogchamp", "what a shot", "POG!", "robin", "Raven", "Rook" })
            twitch.Chat("birder", line);
        // Waits until the server has passed on the last line and the chatter's log holds all six.
        Assert.True(TwitchStandIn.Until(() => twitch.Printed("chat birder: Rook") && birder.chatLog?.Count == 6));
        // Two frames let the game handle the last lines before the counts are checked.
        Player.Frames(2);

        Assert.Equal(2f, pogs.GetChatFloat(new ChatFloatParams(birder)));
        Assert.Equal(5, board.Coins); // "robin" paid; "Raven" and "Rook" came from the same chatter again
        Player.Seconds(61f);
        Assert.Equal(0f, pogs.GetChatFloat(new ChatFloatParams(birder)));
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>
    /// An AI chatter made from the archetype must get a username starting with "big_bob", be marked
    /// not real, and speak its line in its avatar's bubble. Its join must be announced in the
    /// notice after a second. With intelligence 1 and an answer each second, it wins the quiz's 5
    /// coins within 2.5 s. It must speak again within 20 s and leave the roster once removed.
    /// </summary>
    [Fact]
    public void AnAIChatterJoinsWithANoticeTalksByItsArchetypeAndAnswersTheQuiz()
    {
        twitch = new TwitchStandIn();
        TextTests.Text("en", "AI", "name", "Big Bob", "line", "cabbage time", "joined", "{name} joined the chat");
        var bob = ScriptableObject.CreateInstance<AIChatterArchetype>();
        bob.possibleDisplayNames.Add(new LocalizedString("AI", "name"));
        bob.randomLines.Add(new LocalizedString("AI", "line"));
        TMP_Text notice = null;
        GameModeAvatarsFeature avatars = null;
        var board = new ItemBoard(b =>
        {
            avatars = Avatars(b.singleton);
            notice = Notices(b.singleton);
            QuizItem(b, twitch);
            b.singleton.aiChatterManager.chatterJoinedLoc = new LocalizedString("AI", "joined");
            // No login here: the mode is switched on directly.
            b.singleton.twitchModeManager.EnableTwitchMode();
        });
        var ai = board.singleton.aiChatterManager;
        var id = ai.AddAIChatter(new AIChatterManager.AIChatterParams { intelligence01 = 1f, quizSecondsPerAnswer = 1f }, bob);

        var chatter = board.singleton.chatterManager.GetMostRecent(1).Single();
        Assert.StartsWith("big_bob", chatter.username);
        Assert.False(chatter.realChatter);
        var bubble = avatars.spawnedAvatars[chatter.username].GetComponentInChildren<TMP_Text>(true);
        Assert.Equal("cabbage time", bubble.text);
        Player.Seconds(1f);
        Assert.Equal(chatter.username + " joined the chat", notice.text);

        Player.Seconds(1.5f); // answers every second, always right
        Assert.Equal(5, board.Coins);
        // The bubble is cleared so the later check sees a new line, not the first.
        bubble.text = "";
        Player.Seconds(20f); // and talks again every 15 to 20 seconds
        Assert.Equal("cabbage time", bubble.text);

        ai.RemoveAIChatter(id);
        Assert.False(board.singleton.chatterManager.TryGetChatter(chatter.username, out _));
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>
    /// Entering the map starts a prediction, traced through the server's printed lines: active with
    /// a target of 10 and a 5 s window, then locked. After one low-scoring shot it is resolved with
    /// Under winning. The panel must show while the prediction is open and hide afterwards, and the
    /// notices must announce the start and the winner.
    /// </summary>
    [Fact]
    public void AnOverUnderPredictionOnTheBonkScoreIsCreatedLockedAndResolvedWithItsPanelAndNotices()
    {
        twitch = new TwitchStandIn();
        TextTests.Text("en", "Predict", "title", "Bonk score over", "under", "Under {0}", "over", "Over {0}", "started", "Predict now!",
            "underWins", "Under wins!", "overWins", "Over wins!", "last", "Last", "target", "Target");
        GameObject panel = null;
        TMP_Text notice = null;
        var board = new CabbageBoard(setupBoard: b =>
        {
            notice = Notices(b.singleton);
            // The prediction object carries TwitchHelixPredictions and stays inactive until its
            // fields are set.
            var go = new GameObject("Prediction", typeof(TwitchHelixPredictions));
            go.SetActive(false);
            var prediction = go.AddComponent<Twitch_BonkScoreOverUnderPrediction>();
            foreach (var (field, key) in new[] { ("predictionTitle", "title"), ("underLabelLoc", "under"), ("overLabelLoc", "over"), ("predictionStartedLoc", "started"),
                         ("underWinsLoc", "underWins"), ("overWinsLoc", "overWins"), ("lastRoundScoreLoc", "last"), ("targetScoreLoc", "target") })
                FirstScene.Set(prediction, field, new LocalizedString("Predict", key));
            FirstScene.Set(prediction, "predictionWindowSeconds", 5);
            go.SetActive(true);
            // Bound to the mode manager under the Predictions key, as the scene binds it.
            Bind(b.singleton, TwitchFeatureKey.Predictions, prediction);
            var ui = new GameObject("PredictionUI");
            ui.SetActive(false);
            panel = new GameObject("Content");
            ui.AddComponent<Twitch_BonkScorePredictionUI>().contentRoot = panel;
            ui.SetActive(true);
            twitch.GoLive(b.singleton);
        });
        // One ball and one cabbage keep the round's score under the target of 10.
        board.gsm.ballsRemaining = 1;
        board.SpawnCabbage(new Vector2(0f, 0f));
        Assert.False(panel.activeSelf);

        new GameObject("Map").AddComponent<MapSingleton>(); // entering the map starts a prediction round
        Assert.True(TwitchStandIn.Until(() => twitch.Printed("ACTIVE: Bonk score over 10 (Under 10 / Over 10), locks in 5 s")));
        Player.Frames(2);
        Assert.True(panel.activeSelf);
        Assert.Equal("<twitch>Predict now!\nLast: 0 / Target: 10", notice.text);
        Assert.True(TwitchStandIn.Until(() => twitch.Printed("LOCKED")));

        double final = -1;
        GameStateMachine.DoubleDelegate scored = score => final = score;
        GameStateMachine.FinalRoundScoreDeterminedEvent += scored;
        try
        {
            board.Fire(new Vector2(0.3f, 0f));
            Assert.True(TwitchStandIn.Until(() => twitch.Printed("RESOLVED")));
        }
        finally { GameStateMachine.FinalRoundScoreDeterminedEvent -= scored; }
        Assert.InRange(final, 1, 9); // one cabbage's bonks stay under the target
        Assert.True(twitch.Printed("RESOLVED: Under 10 wins"));
        Assert.True(TwitchStandIn.Until(() => notice.text == "<twitch>Under wins!"));
        Assert.False(panel.activeSelf);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>
    /// A notice shown for 2 s must show its text at full alpha on the next frame, with its picture
    /// and frame. It must be mid-fade at 2.5 s and fully faded by 3.5 s.
    /// </summary>
    [Fact]
    public void AGeneralUINoticeShowsItsTextAndPictureThenFades()
    {
        twitch = new TwitchStandIn();
        var s = twitch.Scene();
        var text = Notices(s);
        var fade = s.twitchGeneralUI.GetComponent<CanvasGroup>();
        var picture = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        s.twitchGeneralUI.ShowNotification("Bonk time", 2f, picture);
        Player.Frame();
        Assert.Equal("Bonk time", text.text);
        Assert.Equal(1f, fade.alpha);
        Assert.Same(picture, Get<Image>(s.twitchGeneralUI, "notificationSpriteImage").sprite);
        Assert.True(Get<GameObject>(s.twitchGeneralUI, "notificationSpriteFrame").activeSelf);
        Player.Seconds(2.5f);
        Assert.InRange(fade.alpha, 0.1f, 0.9f);
        Player.Seconds(1f);
        Assert.Equal(0f, fade.alpha);
    }

    /// <summary>
    /// The panel opens with an interval of 1, at most 100 avatars and both toggles on. Two presses
    /// right and one left give an interval of 2, and one press left on avatars gives 99. The mode
    /// manager must take the changes at once. The second Open is a new launch, so finding the same
    /// values there shows they were saved.
    /// </summary>
    [Fact]
    public void TheSettingsPanelShowsAndChangesTheTwitchSettingsWhichTheNextLaunchKeeps()
    {
        twitch = new TwitchStandIn();
        TwitchSettingsPanel Open()
        {
            twitch.Scene();
            return SettingsPanel(out _);
        }
        var panel = Open();
        var mode = Singleton.Instance.twitchModeManager;
        Assert.Equal("1", Get<TMP_Text>(panel, "intervalValueLabel").text);
        Assert.Equal("100", Get<TMP_Text>(panel, "maxAvatarsValueLabel").text);
        Assert.True(Get<Toggle>(panel, "avatarFeatureToggle").isOn);
        Assert.True(Get<Toggle>(panel, "showChatMessagesToggle").isOn);

        ScreenTests.Press(Get(panel, "intervalRightButton"));
        ScreenTests.Press(Get(panel, "intervalRightButton"));
        ScreenTests.Press(Get(panel, "intervalLeftButton"));
        ScreenTests.Press(Get(panel, "maxAvatarsLeftButton"));
        Get<Toggle>(panel, "avatarFeatureToggle").isOn = false;
        Get<Toggle>(panel, "showChatMessagesToggle").isOn = false;
        Assert.Equal("2", Get<TMP_Text>(panel, "intervalValueLabel").text);
        Assert.Equal("99", Get<TMP_Text>(panel, "maxAvatarsValueLabel").text);
        Assert.Equal(2, mode.PredictionRoundInterval);
        Assert.False(mode.GetFeatureEnabled(TwitchFeatureKey.Avatars));
        Assert.False(mode.ShowChatMessages);

        panel = Open();
        Assert.Equal("2", Get<TMP_Text>(panel, "intervalValueLabel").text);
        Assert.Equal("99", Get<TMP_Text>(panel, "maxAvatarsValueLabel").text);
        Assert.False(Get<Toggle>(panel, "avatarFeatureToggle").isOn);
        Assert.False(Get<Toggle>(panel, "showChatMessagesToggle").isOn);
    }

    [Fact]
    public void ABoardObjectSaysARandomWordInAPooledSpeechBubbleThatGrowsShowsAndShrinksAway()
    {
        LocalizationSettings.StringDatabase.AddEntry("Twitch", "en", "love", "I love {stringIn}!");
        new ItemBoard(b =>
        {
            var prefab = Player.Prefab("SpeechBubble", typeof(SpeechBubble));
            var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            text.transform.SetParent(prefab.transform, false);
            FirstScene.Set(prefab.GetComponent<SpeechBubble>(), "speechText", text.GetComponent<TMP_Text>());
            var data = prefab.GetComponent<SpeechBubble>().thisPooledObject = GameScene.Pooled(b.singleton.objectPoolManager, prefab, 5);
            b.singleton.speechBubbleManager.speechBubblePooledObject = data;

            var talker = new GameObject("Talker");
            talker.SetActive(false);
            talker.transform.position = new Vector3(2f, 0f, 0f);
            var spawner = talker.AddComponent<SpeechBubbleSpawner>();
            var says = new List<SmartDescription> { new SmartDescription { templateLoc = new LocalizedString("Twitch", "love") } };
            spawner.onBoardPopulatedDescriptions = spawner.onAimStateEnteredDescriptions = says;
            spawner.descriptionObjectMode = SpeechBubbleSpawner.DescriptionObjectMode.RandomFromJson;
            // The list holds "cabbages" and a blank entry; the expected text shows "cabbages" is
            // the word used.
            spawner.randomObjectJsonPerLanguage.Add(new SpeechBubbleSpawner.RandomObjectJsonEntry { jsonFile = new TextAsset("[\"cabbages\", \" \"]") });
            spawner.offset = new Vector2(0f, 1f);
            talker.SetActive(true);
        });
        var bubble = Player.Live<SpeechBubble>().Single(); // the aim state came within the cooldown
        Assert.Equal(new Vector3(2f, 1f, 0f), bubble.transform.position);
        Player.Seconds(0.3f);
        Assert.Equal(Vector3.one, bubble.transform.localScale);
        Assert.Equal("I love cabbages!", bubble.GetComponentInChildren<TMP_Text>().text);
        Player.Seconds(3.2f);
        Assert.False(bubble.gameObject.activeSelf);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>
    /// The server's tokens last 2 s. Pressing link shows "Authorizing...", and entering the code
    /// links the streamer. The next launch validates the saved token and gets the scopes back. A
    /// launch after expiry refreshes the token and saves the new one. Logging out clears the token
    /// and disables the logout button.
    /// </summary>
    [Fact]
    public void TheLinkButtonLogsInByDeviceCodeAndLaterLaunchesValidateThenRefreshTheSavedTokenUntilLogOut()
    {
        twitch = new TwitchStandIn(tokenSeconds: 2);
        var auth = twitch.Scene().twitchAuthorizationManager;
        var panel = SettingsPanel(out var status);
        Assert.Equal("Not linked", status.textFull);

        ScreenTests.Press(Get(panel, "linkButton"));
        Assert.Equal("Authorizing...", status.textFull);
        Assert.True(TwitchStandIn.Until(() => twitch.Printed("polled: not entered yet"))); // the game polls until the code is entered
        var issued = twitch.EnterCode();
        Assert.True(TwitchStandIn.Until(() => status.textFull == "Linked as " + TwitchStandIn.DisplayName));
        Assert.Equal(TwitchStandIn.UserId, auth.UserId);
        Assert.True(auth.IsLinked);
        // Kept so the refreshed token can be told apart from it.
        string firstToken = PlayerPrefs.GetString("Twitch.Auth.AccessToken", "");

        // The next launch validates the saved token: its scopes come back from the server.
        auth = twitch.Scene().twitchAuthorizationManager;
        Assert.Equal(AuthStatus.LoggedIn, auth.CurrentStatus);
        Assert.True(TwitchStandIn.Until(() => auth.HasScopes("moderator:read:chatters", "channel:manage:predictions")
                                              && auth.CurrentDisplayName == TwitchStandIn.DisplayName));

        // Once it has expired, a launch gets a new one with the saved refresh token.
        Thread.Sleep(Math.Max(0, 2500 - (int)issued.ElapsedMilliseconds));
        // The sleep has run to 2.5 s after issue, past the 2 s lifetime, so this launch must
        // refresh.
        auth = twitch.Scene().twitchAuthorizationManager;
        Assert.True(TwitchStandIn.Until(() => auth.CurrentDisplayName == TwitchStandIn.DisplayName));
        Assert.Equal(AuthStatus.LoggedIn, auth.CurrentStatus);
        Assert.NotEqual(firstToken, auth.AccessToken);
        Assert.Equal(auth.AccessToken, PlayerPrefs.GetString("Twitch.Auth.AccessToken", ""));
        // The server prints the grant type it received, which shows the refresh token was used.
        Assert.True(twitch.Printed("(refresh_token)"));

        panel = SettingsPanel(out status);
        // Logout is interactable only while linked.
        Assert.True(Get(panel, "logoutButton").interactable);
        ScreenTests.Press(Get(panel, "logoutButton"));
        Assert.Equal("Not linked", status.textFull);
        Assert.Null(auth.AccessToken);
        Assert.Equal("", PlayerPrefs.GetString("Twitch.Auth.AccessToken", ""));
        Assert.False(Get(panel, "logoutButton").interactable);
    }

    /// <summary>
    /// Before login, the toggle cannot be used and switching it on is undone. After login it turns
    /// the mode on and chat is subscribed. The next launch starts with the mode off, and a new
    /// toggle turns it back on by itself. Switching it off must leave the saved "TwitchMode.Wanted"
    /// flag at 0.
    /// </summary>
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
        // The saved wish for the mode reads 0 once the toggle is off.
        Assert.Equal(0, PlayerPrefs.GetInt("TwitchMode.Wanted", 0));
    }
}

/// <summary>
/// The stand-in Twitch server started for one test on a free loopback port, with the game's Twitch addresses
/// (UNITY_STANDIN_HOSTS, TWITCH_EVENTSUB_WS) and its saved data pointed at this test's own; it knows one streamer.
/// </summary>
internal sealed class TwitchStandIn : IDisposable
{
    /// <summary>
    /// The one streamer the server is started with, and the client id the game is configured with.
    /// </summary>
    public const string UserId = "4242", Login = "streamer", DisplayName = "StreamerJo", ClientId = "bonk-client";
    /// <summary>
    /// The environment settings the game reads, zipped in this order with their values in the
    /// constructor and with the saved values in Dispose.
    /// </summary>
    static readonly string[] Settings = { "UNITY_STANDIN_HOSTS", "TWITCH_EVENTSUB_WS", "UNITY_STANDIN_DATA", "UNITY_STANDIN_RESOURCES" };

    readonly Process server;
    readonly List<string> printed = new List<string>();
    /// <summary>
    /// Values from before the test; a null restores the variable to unset.
    /// </summary>
    readonly string[] saved = Settings.Select(Environment.GetEnvironmentVariable).ToArray();
    /// <summary>
    /// A fresh temp folder for each server holds the game's data and resources.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "twitch-tests-" + Guid.NewGuid().ToString("N"));
    public string resources => Path.Combine(data, "Resources");

    public TwitchStandIn(int tokenSeconds = 14400)
    {
        // Binding to port 0 lets the system pick a free port; the listener is stopped so the
        // server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // The server gets its port, the streamer's id, login and display name, and the token
        // lifetime in seconds.
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "TwitchServer.dll"), port.ToString(), UserId, Login, DisplayName, tokenSeconds.ToString() })
            start.ArgumentList.Add(arg);
        server = Process.Start(start);
        // OutputDataReceived runs on another thread while Printed reads the list, hence the lock;
        // a null line marks the end of output.
        server.OutputDataReceived += (_, e) => { lock (printed) if (e.Data != null) printed.Add(e.Data); };
        server.BeginOutputReadLine();
        string url = "http://127.0.0.1:" + port;
        // Both Twitch hosts map to the local server, and EventSub uses its /ws path.
        foreach (var (name, value) in Settings.Zip(new[] { $"id.twitch.tv={url};api.twitch.tv={url}", $"ws://127.0.0.1:{port}/ws", data, resources }))
            Environment.SetEnvironmentVariable(name, value);
        // Waits for the server's "listening" line before any test talks to it.
        Assert.True(Until(() => Printed("listening")));
    }

    public void Dispose()
    {
        Player.Reset();
        // Closing the server's input lets it exit; it is killed if still running after 5 s.
        server.StandardInput.Close();
        if (!server.WaitForExit(5000)) server.Kill();
        server.Dispose();
        // Puts each setting back as it was before the test.
        foreach (var (name, value) in Settings.Zip(saved)) Environment.SetEnvironmentVariable(name, value);
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    /// <summary>Runs frames a millisecond apart, since the server answers in real time, until the condition holds (at most 20 s).</summary>
    public static bool Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            // Gives up after 20 s of real time.
            if (watch.Elapsed.TotalSeconds > 20) return false;
            Player.Frame();
            // The short sleep gives the server time between frames.
            Thread.Sleep(1);
        }
        return true;
    }

    public bool Printed(string text)
    {
        // Matches any printed line containing the text.
        lock (printed) return printed.Exists(line => line.Contains(text));
    }

    /// <summary>A viewer types a chat line in the streamer's chat.</summary>
    public void Chat(string login, string text) => server.StandardInput.WriteLine(login + " " + text);

    /// <summary>A new launch: the first scene's managers with the game's client id and the scopes it asks for (and what
    /// <paramref name="scene"/> sets).</summary>
    public Singleton Scene(Action<Singleton> scene = null)
    {
        // Reset first, so each call starts a new launch.
        Player.Reset();
        return FirstScene.Build(s => { Configure(s); scene?.Invoke(s); });
    }

    static void Configure(Singleton s)
    {
        FirstScene.Set(s.twitchAuthorizationManager, "clientId", ClientId);
        // The scopes that the link test later expects validation to report.
        FirstScene.Set(s.twitchAuthorizationManager, "requiredScopes", new[] { "moderator:read:chatters", "channel:manage:predictions" });
    }

    /// <summary>The streamer opens the address the game showed and enters the code; the watch runs from the token's issue.</summary>
    public Stopwatch EnterCode()
    {
        // The game opens the device-code address; fetching the last opened URL stands in for the
        // streamer entering the code.
        Assert.True(Until(() => Services.OpenedUrls.Count > 0));
        using var browser = new HttpClient();
        browser.GetStringAsync(Services.OpenedUrls[^1]).Wait();
        Assert.True(Until(() => Printed("access token issued")));
        // The watch starts once the token is issued, which lets the link test wait out its
        // lifetime.
        return Stopwatch.StartNew();
    }

    /// <summary>Links the streamer's account as the settings panel's link button does.</summary>
    public void LogIn(Singleton s)
    {
        Configure(s);
        s.twitchAuthorizationManager.LinkOrReauthorize();
        EnterCode();
        // Linking is complete once the streamer's display name has come back.
        Assert.True(Until(() => s.twitchAuthorizationManager.CurrentDisplayName == DisplayName));
    }

    /// <summary>Logs in and turns Twitch mode on; returns once the chat listener has subscribed to chat.</summary>
    public void GoLive(Singleton s)
    {
        LogIn(s);
        s.twitchModeManager.EnableTwitchMode();
        // Returns only after the server reports the chat subscription, so lines sent by Chat
        // afterwards reach the game.
        Assert.True(Until(() => Printed("subscribed channel.chat.message")));
    }
}
