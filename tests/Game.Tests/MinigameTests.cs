using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// An Emberdrift level as its scene holds it: flat ground on the Ground layer from x -2 to 12, the character (a
/// 0.25 circle) standing at the origin, the state machine with its start, game-over and complete panels, the
/// arena singleton, and a checkpoint at x 5. Built inactive pieces are switched on together, as a scene loads.
/// </summary>
internal sealed class EmberdriftLevel
{
    /// <summary>
    /// A missing layer name gives -1 here, so the test project has to define a layer called Ground.
    /// </summary>
    public static int Ground => LayerMask.NameToLayer("Ground");

    public readonly GameObject root;
    public readonly PlatformerStateMachine machine;
    public readonly EmberdriftCharacterController hero;
    public readonly EmberdriftStartPanel start;
    public readonly EmberdriftGameOverPanel gameOver;
    public readonly EmberdriftCompletePanel complete;
    public readonly EmberdriftCheckpoint checkpoint;
    readonly Transform canvas;

    /// <summary>
    /// The ground spans x -2 to groundEnd with its top at y 0. With the default 12 the Box centre
    /// is x (12 - 2) / 2 = 5 and its width is 12 + 2 = 14. With 9 the centre is 3.5 and the width
    /// is 11.
    /// </summary>
    public EmberdriftLevel(Action<EmberdriftLevel> setup = null, float groundEnd = 12f)
    {
        root = new GameObject("Emberdrift");
        // The root stays inactive while components are added and wired. Their lifecycle callbacks
        // then first run at the final SetActive, with every reference set.
        root.SetActive(false);
        Box("Ground", new Vector2((groundEnd - 2f) / 2f, -0.5f), new Vector2(groundEnd + 2f, 1f), Ground);

        // The circle's radius is 0.25, so a centre at y 0.25 rests exactly on the ground top at y
        // 0.
        var heroObject = Child("Hero", new Vector2(0f, 0.25f));
        heroObject.AddComponent<Rigidbody2D>();
        heroObject.AddComponent<CircleCollider2D>().radius = 0.25f;
        hero = heroObject.AddComponent<EmberdriftCharacterController>();
        // A one-bit mask for the Ground layer; tests that add rails widen it in the setup
        // callback.
        hero.groundLayers = 1 << Ground;
        hero.maxHealth = 2;

        canvas = ScreenTests.ScreenCanvas(root.transform);
        start = Panel<EmberdriftStartPanel>("StartPanel");
        start.playButton = start.gameObject.AddComponent<Button>();
        start.exitButton = new GameObject("Exit").AddComponent<Button>();
        start.costText = start.gameObject.AddComponent<TextMeshProUGUI>();
        gameOver = Panel<EmberdriftGameOverPanel>("GameOverPanel");
        gameOver.backToMenuButton = gameOver.gameObject.AddComponent<Button>();
        complete = Panel<EmberdriftCompletePanel>("CompletePanel");
        complete.backToMenuButton = complete.gameObject.AddComponent<Button>();

        // A 0.2 by 2 trigger on layer 0 at x 5, tall enough for a running hero to pass through its
        // middle.
        checkpoint = Box("Checkpoint", new Vector2(5f, 0.25f), new Vector2(0.2f, 2f), 0, true).gameObject.AddComponent<EmberdriftCheckpoint>();
        checkpoint.hitSFX = new SFXInfo();

        machine = Child("Machine", Vector2.zero).AddComponent<PlatformerStateMachine>();
        machine.character = hero;
        machine.startPanel = start;
        machine.gameOverPanel = gameOver;
        machine.gameCompletePanel = complete;
        // Created here so a setup callback can fill in the template without creating the
        // description itself.
        machine.playCostDesc = new SmartDescription();
        var arena = root.AddComponent<EmberdriftSingleton>();
        arena.characterController = hero;
        arena.platformerStateMachine = machine;
        // Runs while the root is still inactive, so anything the callback adds is switched on with
        // the rest.
        setup?.Invoke(this);
        root.SetActive(true);
    }

    public GameObject Child(string name, Vector2 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform);
        go.transform.position = at;
        return go;
    }

    public BoxCollider2D Box(string name, Vector2 centre, Vector2 size, int layer, bool trigger = false)
    {
        var box = Child(name, centre).AddComponent<BoxCollider2D>();
        box.size = size;
        box.isTrigger = trigger;
        box.gameObject.layer = layer;
        return box;
    }

    T Panel<T>(string name) where T : Component
    {
        // Panels carry a RectTransform and an Image and sit under the test canvas. Their button
        // and text components are added to the panel object itself.
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(canvas);
        return go.AddComponent<T>();
    }

    /// <summary>The player presses PLAY (a free run) and waits out the countdown.</summary>
    public void Play()
    {
        // One frame passes before the press so the newly activated level has updated once. The
        // wait afterwards covers the start countdown.
        Player.Frame();
        ScreenTests.Press(start.playButton);
        Player.Until(() => Running, 400);
    }

    /// <summary>
    /// Reads the hero's currentState member through FirstScene.Get and returns its runtime type
    /// name, such as "JumpingState". It is null when that member is null.
    /// </summary>
    public string State => FirstScene.Get(hero, "currentState")?.GetType().Name;

    /// <summary>
    /// The state machine's own phase, separate from the character's state that State reports.
    /// </summary>
    public bool Running => machine.currentState is PlatformerStateMachine.RunningState;
}

/// <summary>
/// Minigames through the frame loop: the Emberdrift platformer, the marble race and the category quiz.
/// </summary>
public class MinigameTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so Player.Reset runs before each one.
    /// </summary>
    public MinigameTests() => Player.Reset();

    static Singleton Managers()
    {
        // The notification text is the one the countdown and the marble race write into; the tests
        // read it back.
        var s = FirstScene.Build();
        s.uiManager.notificationText = new GameObject("Notification").AddComponent<TextMeshProUGUI>();
        return s;
    }

    [Fact]
    public void EmberdriftStartPanelChargesItsCostCountsDownAndRunsToACheckpointWhereAFallRespawnsTheCharacter()
    {
        var s = Managers();
        // With {stringIn} filled by the sprite tag and the amount, a cost of 3 embers renders as
        // "Play: <sprite=1>3".
        UnityEngine.Localization.Settings.LocalizationSettings.StringDatabase.AddEntry("Emberdrift", "en", "playCost", "Play: {stringIn}");
        var embers = ScriptableObject.CreateInstance<Metacurrency>();
        embers.dataName = "embers";
        embers.tmpSpriteTag = "<sprite=1>";
        var shown = new List<string>();
        var level = new EmberdriftLevel(l =>
        {
            l.machine.playCost = new MetacurrencyCost { metacurrency = embers, amount = 3 };
            l.machine.playCostDesc.templateLoc = new UnityEngine.Localization.LocalizedString("Emberdrift", "playCost");
            // The ground ends at x 12, so the run continues off the edge and drops below y -4,
            // which counts as a fall.
            l.machine.yKillPlane = -4f;
        });
        Player.Frame();
        // One frame after activation the machine sits in its menu with only the start panel
        // showing.
        Assert.True(level.machine.currentState is PlatformerStateMachine.GameMenuState);
        Assert.True(level.start.gameObject.activeSelf);
        Assert.False(level.gameOver.gameObject.activeSelf);
        Assert.Equal("Play: <sprite=1>3", level.start.costText.text);

        // With 2 embers against a cost of 3, the press is refused: the machine stays in the menu
        // and nothing is deducted.
        s.metacurrencyManager.SetAmount(embers, 2);
        ScreenTests.Press(level.start.playButton);
        Assert.True(level.machine.currentState is PlatformerStateMachine.GameMenuState);
        Assert.Equal(2, s.metacurrencyManager.GetAmount(embers));

        // With 5 embers the press succeeds and 5 - 3 = 2 remain, and the countdown starts at once.
        s.metacurrencyManager.SetAmount(embers, 5);
        ScreenTests.Press(level.start.playButton);
        Assert.Equal(2, s.metacurrencyManager.GetAmount(embers));
        Assert.False(level.start.gameObject.activeSelf);
        Assert.True(level.machine.currentState is PlatformerStateMachine.StartCountdownState);
        for (int i = 0; i < 200 && !level.Running; i++)
        {
            Player.Frame();
            // A text is recorded only when it differs from the last one recorded, so each
            // countdown step counts once however many frames it stays on screen.
            if (shown.Count == 0 || shown[^1] != s.uiManager.notificationText.text) shown.Add(s.uiManager.notificationText.text);
        }
        Assert.Equal(new[] { "3", "2", "1", "GO!" }, shown);
        Assert.True(level.Running);

        EmberdriftCheckpoint hit = null;
        Action<EmberdriftCheckpoint> onHit = c => hit = c;
        // The event is static, so the handler is removed in finally. Otherwise it would outlive
        // the test even when the assertion fails.
        EmberdriftCheckpoint.EmberdriftCheckpointHit += onHit;
        try
        {
            Assert.True(Player.Until(() => hit != null, 120));
        }
        finally { EmberdriftCheckpoint.EmberdriftCheckpointHit -= onHit; }
        // The hero is still rolling on the ground, centre near 0.25, when it crosses the
        // checkpoint.
        Assert.InRange(level.hero.transform.position.y, 0.2f, 0.3f);

        bool respawned = false;
        Action onRespawn = () => respawned = true;
        PlatformerStateMachine.CheckpointRespawned += onRespawn;
        try
        {
            Assert.True(Player.Until(() => respawned, 300));
        }
        finally { PlatformerStateMachine.CheckpointRespawned -= onRespawn; }
        // The fall costs one of the two hearts and puts the hero back at the checkpoint's x 5.
        Assert.Equal(1, level.hero.CurrentHealth);
        Assert.Equal(5f, level.hero.transform.position.x, 3);
        Assert.True(level.machine.currentState is PlatformerStateMachine.ResettingToCheckpointState);
        Assert.True(Player.Until(() => level.Running, 240));
        // A quarter second after running resumes, the hero is between x 6 and 8, so the run
        // restarts forward from the checkpoint.
        Player.Seconds(0.25f);
        Assert.InRange(level.hero.transform.position.x, 6f, 8f);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void EmberdriftJumpAirSlideAndGroundSlideKillACrateThenAGrindHitsALauncherAndTheCrateIsBackAfterTheRespawn()
    {
        Managers();
        // The rail layer is added to groundLayers below, so the hero can stand on the rail as well
        // as the ground.
        int rail = LayerMask.NameToLayer("Rail");
        EmberdriftSpawnable crate = null;
        EmberdriftLauncher launcher = null;
        var level = new EmberdriftLevel(l =>
        {
            // The ground-sliding state is expected to shrink the collider to this radius and
            // restore 0.25 afterwards.
            l.hero.slideColliderRadius = 0.15f;
            l.hero.groundLayers = (1 << EmberdriftLevel.Ground) | (1 << rail);
            // A thin rail from x 9 to 12 whose top is level with the ground top. The ground here
            // stops at x 9, so the run moves straight from the ground onto the rail.
            l.Box("Rail", new Vector2(10.5f, -0.05f), new Vector2(3f, 0.1f), rail);
            launcher = l.Box("Launcher", new Vector2(10.5f, 0.25f), new Vector2(0.4f, 0.4f), 0, true).gameObject.AddComponent<EmberdriftLauncher>();
            var pool = l.root.GetComponent<EmberdriftSingleton>().objectPoolManager = l.root.AddComponent<ObjectPoolManager>();
            var respawner = l.Child("Respawner", Vector2.zero).AddComponent<EmberdriftObjectRespawner>();
            var box = l.Box("Crate", new Vector2(6.5f, 0.25f), new Vector2(0.4f, 0.4f), 0, true);
            // Passing true keeps the world position, so the crate stays at (6.5, 0.25) under the
            // respawner. The final assertion expects it back at exactly that point.
            box.transform.SetParent(respawner.transform, true);
            box.gameObject.AddComponent<EmberdriftKillable>();
            crate = box.gameObject.AddComponent<EmberdriftSpawnable>();
            // Marks the crate to be restored when the level resets to a checkpoint.
            crate.respawnOnCheckpoint = true;
            crate.pooledObjectReference = GameScene.Pooled(pool, box.gameObject, 0);
        }, 9f);
        level.Play();
        Player.Seconds(0.25f);
        Input.Click();
        Player.Frame();
        // One click while running starts a jump with a fixed velocity of 8 across and 10 up.
        Assert.Equal("JumpingState", level.State);
        Assert.Equal(new Vector2(8f, 10f), level.hero.rb.linearVelocity);

        Player.Seconds(0.2f);
        Input.Click();
        Player.Frame();
        Assert.Equal("AirSlidingState", level.State);
        // A second click in the air dives at speed 12 along (1, -1), about (8.485, -8.485).
        // Unity's == for Vector2 allows a tiny tolerance, which exact float equality would not.
        Assert.True(12f * new Vector2(1f, -1f).normalized == level.hero.rb.linearVelocity);
        Assert.True(Player.Until(() => level.State == "GroundSlidingState", 30));
        // While ground sliding, the hero can kill, and the crate at x 6.5 is destroyed when the
        // slide passes it.
        Assert.True(level.hero.CanKill());
        Assert.Equal(0.15f, level.hero.circleCollider.radius);
        Assert.True(Player.Until(() => level.State == "RunningState", 30));
        Assert.False(crate.gameObject.activeSelf);
        Assert.Equal(0.25f, level.hero.circleCollider.radius);

        // Landing on the rail starts a grind that drives the hero at 12 across.
        Assert.True(Player.Until(() => level.State == "GrindingState", 30));
        Player.Frame();
        Assert.Equal(12f, level.hero.rb.linearVelocity.x, 3);
        // The launcher trigger on the rail deactivates when hit and sends the hero up at 14 to 15.
        Assert.True(Player.Until(() => !launcher.gameObject.activeSelf, 30));
        Assert.InRange(level.hero.rb.linearVelocity.y, 14f, 15f);
        Assert.True(Player.Until(() => level.hero.transform.position.y > 2f, 30));
        Assert.Equal("FallingState", level.State);

        // The launched hero later falls out of the level and the machine resets to the checkpoint.
        // The crate killed earlier is active again at its original place.
        Assert.True(Player.Until(() => level.machine.currentState is PlatformerStateMachine.ResettingToCheckpointState, 300));
        Assert.True(crate.gameObject.activeInHierarchy);
        Assert.Equal(new Vector3(6.5f, 0.25f, 0f), crate.transform.position);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void EmberdriftSpikesCostTheHeartsTheDeathShowsTheGameOverPanelAndBackToMenuReloadsTheLevel()
    {
        var s = Managers();
        EmberdriftLevel level = null;
        // Loading the scene by name calls this builder. Each load assigns a new level to the
        // captured variable, which lets the test tell the reloaded level from the first.
        SceneManager.Builders[EmberdriftDialogueTask.EmberdriftSceneName] = () => level = new EmberdriftLevel(l =>
            l.Box("Spikes", new Vector2(3f, 0.2f), new Vector2(0.4f, 0.4f), 0).gameObject.AddComponent<EmberdriftPlayerDamager>());
        s.runManager.GoToSceneExclusive(EmberdriftDialogueTask.EmberdriftSceneName);
        Assert.True(Player.Until(() => level != null, 10));
        level.Play();
        Assert.True(level.Running);

        // The first touch takes one of two hearts, and the hero is knocked back with a negative x
        // velocity.
        Assert.True(Player.Until(() => level.hero.CurrentHealth == 1, 120));
        Assert.Equal("DamagedState", level.State);
        Assert.True(level.hero.rb.linearVelocity.x < 0f);
        // Running into the spikes again takes the last heart, so health 0 moves the machine to its
        // dead state.
        Assert.True(Player.Until(() => level.machine.currentState is PlatformerStateMachine.PlayerDeadState, 300));
        Assert.Equal(0, level.hero.CurrentHealth);
        Assert.Equal("DeadState", level.State);
        // The game-over panel is still hidden 1.5 seconds after death and appears only a little
        // later.
        Player.Seconds(1.5f);
        Assert.False(level.gameOver.gameObject.activeSelf);
        Assert.True(Player.Until(() => level.gameOver.gameObject.activeSelf, 60));

        var first = level;
        ScreenTests.Press(level.gameOver.backToMenuButton);
        // The level must be a new build, not the first one, and back in its menu.
        Assert.True(Player.Until(() => level != first && level.machine.currentState is PlatformerStateMachine.GameMenuState, 30));
        // Unity's overloaded == reports a destroyed object as null, so this shows the first
        // level's root was destroyed.
        Assert.True(first.root == null);
        Assert.Single(UnityEngine.Object.FindObjectsByType<PlatformerStateMachine>(FindObjectsSortMode.None));
        // The reloaded level starts with full health and its start panel showing.
        Assert.Equal(2, level.hero.CurrentHealth);
        Assert.True(level.start.gameObject.activeSelf);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void EmberdriftCameraFollowsWithTheOffsetOfTriggersACoinCountsAndTheEndStopsTheRunCountsItAndShowsTheCompletePanel()
    {
        var s = Managers();
        var rig = new GameObject("CameraRig").transform;
        s.cameraManager.cameraRig = rig;
        var completions = ScriptableObject.CreateInstance<SavedIntVariable>();
        completions.dataName = "emberdriftCompletions";
        EmberdriftCoin coin = null;
        var level = new EmberdriftLevel(l =>
        {
            var cam = l.root.AddComponent<EmberdriftCameraController>();
            // The machine and the singleton share one camera controller.
            l.machine.emberdriftCameraController = l.root.GetComponent<EmberdriftSingleton>().emberdriftCameraController = cam;
            coin = l.Box("Coin", new Vector2(2f, 0.25f), new Vector2(0.3f, 0.3f), 0, true).gameObject.AddComponent<EmberdriftCoin>();
            // The look-ahead trigger spans x 3 to 6. Inside it the camera aims 3 units ahead of
            // the hero, easing there at speed 4.
            var lookAhead = l.Box("LookAhead", new Vector2(4.5f, 0.5f), new Vector2(3f, 2f), 0, true).gameObject.AddComponent<EmberdriftCameraOffsetTrigger>();
            lookAhead.offset = new Vector2(3f, 0f);
            lookAhead.offsetLerpSpeed = 4f;
            // The end trigger at x 10 completes the run.
            l.Box("End", new Vector2(10f, 0.5f), new Vector2(0.2f, 2f), 0, true).gameObject.AddComponent<EmberdriftCompleteTrigger>();
            l.machine.gameCompleteCountVariable = completions;
        });
        // Read first because the saved count may not start at zero; the test checks only that it
        // rises by one.
        int before = completions.GetValue();
        level.Play();
        var hero = level.hero.transform;
        // At the start the rig sits on the hero's x, checked to 3 decimal places.
        Assert.Equal(hero.position.x, rig.position.x, 3);

        Assert.True(Player.Until(() => hero.position.x > 2.5f, 60));
        // Passing the coin at x 2 deactivates it and counts one coin for this run.
        Assert.False(coin.gameObject.activeSelf);
        Assert.Equal(1, level.machine.coinsCollectedThisRun);
        Assert.True(Player.Until(() => hero.position.x > 5.5f, 60));
        // By x 5.5 the hero has been inside the look-ahead trigger long enough for the rig to sit
        // 3 units ahead.
        Assert.Equal(hero.position.x + 3f, rig.position.x, 3);
        Assert.True(Player.Until(() => hero.position.x > 8.5f, 60));
        // After leaving the trigger at x 6, the offset has eased back to zero by x 8.5.
        Assert.Equal(hero.position.x, rig.position.x, 3);

        // Reaching the end trigger puts the machine in its complete state and the character in
        // StoppedState, and increments the saved completion count.
        Assert.True(Player.Until(() => level.machine.currentState is PlatformerStateMachine.GameCompleteState, 60));
        Assert.Equal("StoppedState", level.State);
        Assert.Equal(before + 1, completions.GetValue());
        // After 1.2 seconds the hero is fully stopped and the complete panel is still hidden; it
        // appears within the next frames.
        Player.Seconds(1.2f);
        Assert.Equal(Vector2.zero, level.hero.rb.linearVelocity);
        Assert.False(level.complete.gameObject.activeSelf);
        Assert.True(Player.Until(() => level.complete.gameObject.activeSelf, 30));
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>
    /// The marble scene as it holds it: the marble singleton with its pool (marbles with a crown, the winner's burst),
    /// race globals in two colours and their texts, a selector with a meadow runner and a desert runner, each spawning
    /// marbles in a 6 by 2 box at y 3 over a finish line at y -3.
    /// </summary>
    static (MarbleRaceGlobal global, MarbleRaceRunner meadow, MarbleRaceRunner desert) MarbleScene(Biome meadowBiome, Biome desertBiome)
    {
        // As with the Emberdrift level, the root stays inactive until every component is wired.
        var root = new GameObject("MarbleScene");
        root.SetActive(false);
        var marble = Player.Prefab("Marble", typeof(Rigidbody2D), typeof(CircleCollider2D), typeof(SpriteRenderer), typeof(TextMeshPro), typeof(Marble));
        marble.GetComponent<CircleCollider2D>().radius = 0.25f;
        var m = marble.GetComponent<Marble>();
        // One SpriteRenderer serves as both the chatter and the bubble renderer, so the bubble's
        // colour can be read from the marble itself.
        m.chatterSpriteRenderer = m.bubbleSpriteRenderer = marble.GetComponent<SpriteRenderer>();
        m.chatterNameText = marble.GetComponent<TextMeshPro>();
        m.bounceSFX = m.crownSFX = new SFXInfo();
        m.crown = new GameObject("Crown");
        m.crown.transform.SetParent(marble.transform, false);
        var singleton = root.AddComponent<MarbleSingleton>();
        var pool = singleton.objectPoolManager = root.AddComponent<ObjectPoolManager>();
        var g = singleton.marbleRaceGlobal = root.AddComponent<MarbleRaceGlobal>();
        // Marbles and the winner burst both come from the singleton's pool, so later races can
        // reuse returned marbles.
        g.marblePooledObject = GameScene.Pooled(pool, marble, 0);
        g.winnerVFX = GameScene.Pooled(pool, Player.Prefab("WinnerBurst"), 0);
        g.stopButton = new GameObject("Stop").AddComponent<StopTryButton>();
        g.stopButton.transform.SetParent(root.transform);
        // One SFXInfo instance is shared by every sound slot.
        g.winnerSFX = g.countdown3 = g.countdown2 = g.countdown1 = g.countdownGO = new SFXInfo();
        UnityEngine.Localization.LocalizedString Text(string key) => new UnityEngine.Localization.LocalizedString("Marbles", key);
        // The list index is the colour index: 0 is red and 1 is blue, matching the order of the
        // choice buttons.
        g.colorList.Add(new MarbleRaceGlobal.ColorInfo { label = Text("red"), color = Color.red });
        g.colorList.Add(new MarbleRaceGlobal.ColorInfo { label = Text("blue"), color = Color.blue });
        g.pickMarbleColorLoc = Text("pick");
        g.goLoc = Text("go");
        g.marbleWinnerLoc = Text("winner");
        g.winnerDialogueOptionsLoc = new List<UnityEngine.Localization.LocalizedString> { Text("cheer") };
        g.winnerDialogueLine = new DialogueLine();
        // The line the marble dialogue is expected to show after the winner's cheer.
        g.notARealChatterLine = new DialogueLine { dialogueLineLoc = Text("fake") };
        // A correct prediction runs a task that adds 10 coins; a wrong one runs an empty sequence.
        g.predictedCorrectlyTask = new DialogueSequenceTask { dialogueTasks = new List<DialogueTask> { new AddCoinsDialogueTask { coinAmount = 10 } } };
        g.predictedIncorrectlyTask = new DialogueSequenceTask { dialogueTasks = new List<DialogueTask>() };
        g.winnerLerpDuration = 0.5f;

        MarbleRaceRunner Runner(string name, Biome biome)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform);
            // Both runners spawn in a 6 by 2 box centred at y 3, six units above the finish line.
            go.transform.position = new Vector3(0f, 3f, 0f);
            var runner = go.AddComponent<MarbleRaceRunner>();
            runner.spawner = go.AddComponent<MarbleSpawner>();
            runner.spawner.boxSize = new Vector2(6f, 2f);
            runner.winnerToastDuration = 0.5f;
            // The first call creates the selector and the second reuses it. Each runner is
            // registered as its own race, tied to a single biome.
            var selector = singleton.marbleRaceSelector ??= root.AddComponent<MarbleRaceSelector>();
            selector.races.Add(new MarbleRaceSelector.RaceInfo
            {
                biomes = new List<Biome> { biome },
                marbleRaceRunners = { new MarbleRaceSelector.RaceInfo.MarbleRaceRunnerInfo { marbleRaceRunner = runner } },
            });
            return runner;
        }
        var meadow = Runner("MeadowRace", meadowBiome);
        var desert = Runner("DesertRace", desertBiome);
        var finish = new GameObject("Finish");
        finish.transform.SetParent(root.transform);
        finish.transform.position = new Vector3(0f, -3f, 0f);
        var line = finish.AddComponent<BoxCollider2D>();
        // A 20-unit-wide trigger at y -3, wider than the 6-unit spawn box, so any marble falling
        // straight down crosses it.
        line.size = new Vector2(20f, 1f);
        line.isTrigger = true;
        finish.AddComponent<MarbleRaceFinishTrigger>();
        root.SetActive(true);
        return (g, meadow, desert);
    }

    [Fact]
    public void MarbleRaceFromDialogueRunsTheBiomesRaceWithAMarblePerChatterAndPaysTheBetOnTheWinnersColour()
    {
        var s = Managers();
        // The strings are in key and value pairs for the Marbles table; "{winnerName}" and
        // "{name}" take the chatter's name.
        TextTests.Text("en", "Marbles", "pick", "Pick a colour!", "go", "GO!", "winner", "{winnerName} wins!", "cheer", "Well raced, {name}!",
            "red", "Red", "blue", "Blue", "fake", "Not a real chatter, though.", "joined", "{name} joined");
        var notice = TwitchTests.Notices(s);
        s.dialogueManager.dialogueBox = DialogueTests.MakeBox();
        // Two AI chatters are added to meet the minimum of two marbles.
        s.twitchModeManager.minNumberMarbles = 2;
        s.aiChatterManager.chatterJoinedLoc = new UnityEngine.Localization.LocalizedString("Marbles", "joined");
        // Fixes the sequence of UnityEngine.Random so each run draws the same values.
        UnityEngine.Random.InitState(5);
        s.aiChatterManager.AddAIChatter(new AIChatterManager.AIChatterParams());
        s.aiChatterManager.AddAIChatter(new AIChatterManager.AIChatterParams());
        var meadowBiome = ScriptableObject.CreateInstance<Biome>();
        var desertBiome = ScriptableObject.CreateInstance<Biome>();
        // The current biome is desert before the scene is built, so only the desert runner's race
        // should activate.
        s.runManager.ChangeBiome(desertBiome, true);
        var (global, meadow, desert) = MarbleScene(meadowBiome, desertBiome);
        ChatterInfo won = null;
        MarbleRaceRunner.ChatterDelegate onWin = c => won = c;
        MarbleRaceRunner.RaceWonEvent += onWin;
        try
        {
            s.dialogueManager.PlayDialogueTask(new MarbleRaceDialogueTask(), false);
            var box = s.dialogueManager.dialogueBox;
            Assert.True(Player.Until(() => box.dialogueText.text == "Pick a colour!", 60));
            Assert.False(meadow.gameObject.activeSelf);
            Assert.True(desert.gameObject.activeSelf);
            var marbles = desert.spawner.GetSpawnedMarbles();
            // One marble per chatter: the sorted usernames of the marbles equal the sorted
            // usernames of the chatters.
            Assert.Equal(s.chatterManager.chatters.Select(c => c.username).OrderBy(n => n), marbles.Select(m => m.chatterInfo.username).OrderBy(n => n));
            // While the colour choice is open, the game is paused and the marbles are kinematic,
            // so they hold their spawn positions.
            Assert.True(s.pauseManager.isPaused);
            Assert.Equal(RigidbodyType2D.Kinematic, marbles[0].rb.bodyType);
            Assert.Equal("Blue", box.choiceButtons[1].buttonText.text);
            // Button 1 reads "Blue" and marble 1's bubble is blue, so marbles take their colours
            // from the colour list by index.
            Assert.Equal(Color.blue, marbles[1].bubbleSpriteRenderer.color);

            // The marble lowest at spawn is nearest the finish line at y -3. The test bets on its
            // colour and later asserts it wins.
            var leader = marbles.OrderBy(m => m.transform.position.y).First();
            box.choiceButtons[leader.assignedColorIndex].ButtonDown();
            // After the pick, the countdown ends on "GO!" and the game unpauses.
            Assert.True(Player.Until(() => s.uiManager.notificationText.text == "GO!", 300));
            Assert.False(s.pauseManager.isPaused);
            Assert.True(Player.Until(() => won != null, 300));
            Assert.Same(leader.chatterInfo, won);
            Assert.True(Player.Until(() => notice.text.Contains(won.username + " wins!"), 60));
            Assert.True(Player.Until(() => leader.crown.activeSelf, 120));
            // The winner is crowned and stays a chatter; every losing marble is deactivated.
            Assert.Same(won, s.chatterManager.GetCurrentCrowned());
            Assert.Equal(marbles.Count, s.chatterManager.chatters.Count);
            Assert.All(marbles.Where(m => m != leader), m => Assert.False(m.gameObject.activeSelf));

            Assert.True(Player.Until(() => box.dialogueText.text == "Well raced, " + won.username + "!", 300));
            Player.Seconds(1f);
            // Each click comes a second after the line appears, advancing from the cheer to the
            // follow-up line and then to the payout.
            Input.Click();
            Assert.True(Player.Until(() => box.dialogueText.text == "Not a real chatter, though.", 30));
            Player.Seconds(1f);
            Input.Click();
            // Betting on the winner's colour runs the correct-prediction task, which adds 10
            // coins.
            Assert.True(Player.Until(() => s.playerStats.coins == 10, 60));
            Assert.True(Player.Until(() => !s.dialogueManager.IsPlayingDialogue(), 120));

            var crowned = leader.transform.position;
            // A pause toggle, then 20 seconds of play, must leave the crowned marble where it
            // stopped and the stop button hidden.
            s.pauseManager.SetPaused(true);
            Player.Frame();
            s.pauseManager.SetPaused(false);
            Player.Seconds(20f);
            Assert.Equal(crowned, leader.transform.position);
            Assert.False(global.stopButton.gameObject.activeSelf);

            var first = marbles.ToList(); // the losers go back to the pool for the next race to reuse
            foreach (var m in first.Where(m => m != leader)) MarbleSingleton.Instance.objectPoolManager.ReturnToPool(global.marblePooledObject, m.gameObject);
            won = null;
            s.dialogueManager.PlayDialogueTask(new MarbleRaceDialogueTask(), false);
            Assert.True(Player.Until(() => box.dialogueText.text == "Pick a colour!", 60));
            // The second race again spawns two marbles, at least one of them taken from those
            // returned to the pool.
            var again = desert.spawner.GetSpawnedMarbles();
            Assert.Equal(2, again.Count);
            Assert.Contains(again, m => first.Contains(m));
            box.choiceButtons[0].ButtonDown();
            Assert.True(Player.Until(() => !s.pauseManager.isPaused, 300));
            Player.Frame();
            // One frame after unpausing, every marble in the new race is dynamic again.
            Assert.All(again, m => Assert.Equal(RigidbodyType2D.Dynamic, m.rb.bodyType));
            Assert.True(Player.Until(() => won != null, 600));
        }
        finally { MarbleRaceRunner.RaceWonEvent -= onWin; }
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void CategoryQuizOnTheShippedEnglishListAcceptsARightAnswerOnceAndRefusesAWrongLetterAndAnUnknownWord()
    {
        // Disposed when the test ends, after the event handler has been removed.
        using var twitch = new TwitchStandIn();
        CategoryQuizManager quiz = null;
        TMP_Text notice = null;
        var board = new ItemBoard(b =>
        {
            TwitchTests.Avatars(b.singleton);
            notice = TwitchTests.Notices(b.singleton);
            quiz = b.singleton.categoriesQuizManager;
            // Adding and selecting English means the quiz runs on the English category list that
            // the test loads below.
            UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.AddLocale(UnityEngine.Localization.Locale.CreateLocale("en"));
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale = UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales.GetLocale("en");
            // With oncePerChatterPerBoard false, the trigger does not limit each chatter to one
            // use per board.
            b.Give(ItemBoard.ItemPrefab("Quiz show", new ChatCategoriesTrigger { oncePerChatterPerBoard = false }), 0);
            twitch.GoLive(b.singleton);
        });
        Assert.Equal("fruits", quiz.currentDomain);
        Assert.StartsWith("Fruits that start with ", quiz.currentPrompt);
        Assert.True(Player.Until(() => notice.text == quiz.currentPrompt, 30));
        // A prompt such as "Fruits that start with A or B" gives the letters ["A", "B"]. The names
        // are then matched on their first character, case-sensitive.
        var letters = quiz.currentPrompt.Substring("Fruits that start with ".Length).Split(" or ");
        // The test reads the same shipped fruits list the quiz uses, so its answers are valid
        // whatever letters were drawn.
        var fruits = JsonUtility.FromJson<CategoryQuizManager.DomainDoc>(Resources.Load<TextAsset>("Categories/en/fruits").text).entries.Select(e => e.name).ToList();
        // The first two fruits matching a drawn letter become the right answers. The first fruit
        // that matches neither letter becomes the wrong one.
        var right = fruits.Where(f => letters.Contains(f.Substring(0, 1))).Take(2).ToArray();
        string wrong = fruits.First(f => !letters.Contains(f.Substring(0, 1)));

        var accepted = new List<string>();
        Action<ChatterAvatar, string> onAccepted = (avatar, answer) => accepted.Add(avatar._userName + ": " + answer);
        CategoryQuizManager.OnAnswerAccepted += onAccepted;
        try
        {
            // The first chatter sends the wrong-letter fruit, then "kiwi", then the first right
            // answer in upper case with "!". The second chatter repeats that answer and then sends
            // the second right answer, lower-cased with a leading space.
            foreach (var (login, text) in new[] { ("alice", wrong), ("alice", "kiwi"), ("alice", right[0].ToUpperInvariant() + "!"), ("bob", right[0]), ("bob", " " + right[1].ToLowerInvariant()) })
                twitch.Chat(login, text);
            Assert.True(TwitchStandIn.Until(() => accepted.Count == 2 && twitch.Printed("chat bob:")));
            Player.Frames(2);
        }
        finally { CategoryQuizManager.OnAnswerAccepted -= onAccepted; }
        // Answers are recorded under their listed names, so case, punctuation and surrounding
        // spaces are ignored. A repeated answer is refused even from another chatter.
        Assert.Equal(new[] { "alice: " + right[0], "bob: " + right[1] }, accepted);
        // The two accepted answers bring the board's coins to 10.
        Assert.Equal(10, board.Coins);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void WikidataPresetsBuildTheirQueryTextWithTheRowLimitAndTheirPopularityAndWikipediaGates()
    {
        var elements = ScriptableObject.CreateInstance<ChemicalElementsPreset>();
        // FirstScene.Set writes the preset's minSitelinks member by name, and the number appears
        // in the sitelinks filter.
        FirstScene.Set(elements, "minSitelinks", 25);
        string q = elements.GetSparql(118);
        Assert.Contains("wdt:P31 wd:Q11344", q);
        // Carriage returns are stripped so the check holds whether the preset text uses CRLF or LF
        // line endings.
        Assert.Contains("?item wikibase:sitelinks ?s .\n  FILTER(?s >= 25)", q.Replace("\r", ""));
        // The row limit passed in is appended as the final LIMIT line, after the ORDER BY.
        Assert.EndsWith("ORDER BY ASC(?atomicNumber)\nLIMIT 118", q.Replace("\r", ""));

        var movies = ScriptableObject.CreateInstance<MoviesPreset>();
        q = movies.GetSparql(40);
        // The movie preset has no item sitelinks filter; it gates on the actor's sitelinks at 30
        // instead.
        Assert.DoesNotContain("FILTER(?s", q);
        Assert.Contains("?actorSitelinks >= 30", q);
        Assert.Contains("?actor rdfs:label ?actorLabel .", q);
        Assert.EndsWith("LIMIT 40", q);

        var custom = ScriptableObject.CreateInstance<EmptyPreset>();
        // A blank domain falls back to the default "custom-category".
        FirstScene.Set(custom, "domain", " ");
        Assert.Equal("custom-category", custom.GetDefaultDomain());
        q = custom.GetSparql(7);
        Assert.Contains("LIMIT 7", q);
        // The {SITELINKS_GATE} placeholder is replaced even when the query has no gate to add.
        Assert.DoesNotContain("{SITELINKS_GATE}", q);
        // The custom query contains a no-break space, which the assertion below expects to come
        // out as a plain space. The {WIKIPEDIA_GATE} placeholder expands into an isPartOf clause.
        FirstScene.Set(custom, "fullSparql", "SELECT ?item ?itemLabel WHERE {\u00A0?item wdt:P31 wd:Q5 . {WIKIPEDIA_GATE} }");
        q = custom.GetSparql(12);
        Assert.Contains("SELECT ?item ?itemLabel WHERE { ?item wdt:P31 wd:Q5 .", q);
        Assert.Contains("schema:isPartOf <https://en.wikipedia.org/>", q);
        Assert.Contains("BIND(?commonName AS ?itemLabel)", q);
        // The LIMIT line follows the query's closing brace, with the passed row count of 12.
        Assert.EndsWith("}\nLIMIT 12", q);
    }
}
