/*
 * End-to-end tests of runs, progress and saves, each starting from FirstScene.Build and its own
 * temporary data folder. The constructor points the data folder variable at a unique temp path and
 * resets Player. Dispose resets Player again, removes the scene builders the tests register,
 * clears the variable and deletes the folder, so no state carries from one test to the next.
 * Helpers build a one-difficulty RunData, register map and game scene builders, and start a run
 * through the run-start panel, after which RunPlayer drives the run to its end. Persistence checks
 * call Player.Reset and rebuild the first scene on the same folder to act as the next session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Runs, progress and saves: a run across its map to its end and its record, the screens that show it, and what the
/// save keeps for the next session, on a data folder of each test's own.
/// </summary>
public class RunTests : IDisposable
{
    /// <summary>
    /// A unique folder under the temp path for each instance; xUnit builds a new instance for every
    /// Fact, so every test gets its own save data.
    /// </summary>
    readonly string dataFolder = Path.Combine(Path.GetTempPath(), "run-tests-" + Guid.NewGuid().ToString("N"));

    public RunTests()
    {
        // Points the data folder at this test's own path before the player state is reset; the
        // variable is process-wide, which is why Dispose sets it back to null.
        Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", dataFolder);
        Player.Reset();
    }

    public void Dispose()
    {
        // Resets first, while the folder still exists, then drops the three scene builders tests
        // may register, so a later test never builds a scene from a lambda that captured this
        // test's singleton.
        Player.Reset();
        SceneManager.Builders.Remove("Map");
        SceneManager.Builders.Remove("CabbageShoot");
        SceneManager.Builders.Remove("Overworld");
        Environment.SetEnvironmentVariable("UNITY_STANDIN_DATA", null);
        // Recursive delete; the folder may not exist if nothing was written.
        if (Directory.Exists(dataFolder)) Directory.Delete(dataFolder, true);
    }

    /// <summary>A recorded run named meadow on a map of the given layers, at one difficulty whose goals are all 1.</summary>
    static RunData Run(params MapBlueprint.MapLayer[] layers)
    {
        var run = ScriptableObject.CreateInstance<RunData>();
        run.runDataName = "meadow";
        run.mapBlueprint = ScriptableObject.CreateInstance<MapBlueprint>();
        // Layers go into the blueprint in argument order, so the first argument is the first layer
        // crossed, as layers[1] holding the boss point shows in the won-run test.
        run.mapBlueprint.mapLayers.AddRange(layers);
        var difficulty = ScriptableObject.CreateInstance<Difficulty>();
        // Level 2 is what the saved run record is expected to carry.
        difficulty.difficultyLevel = 2;
        // Goals of 1 that grow by 1 keep rounds easy to beat, so a run ends within the limit the
        // tests give RunPlayer.
        difficulty.firstRoundGoal = 1;
        difficulty.roundGoalGrowth = 1;
        // A single difficulty, so the panel shows exactly one button, the one StartFromPanel
        // presses.
        run.difficulties = new List<Difficulty> { difficulty };
        return run;
    }

    /// <summary>The first scene, with the map and game scenes built as they load.</summary>
    static Singleton Scenes()
    {
        // The builders below run when SceneManager loads the scene of that name, not now.
        var s = FirstScene.Build();
        SceneManager.Builders["Map"] = () => MapScene.Build();
        // Captures s, so the board it builds is wired to this test's managers; Dispose removes the
        // builder.
        SceneManager.Builders["CabbageShoot"] = () => GameScene.Build(s, 1);
        return s;
    }

    /// <summary>The run-start panel filled with run, as its trigger shows it; its first difficulty button starts the run.</summary>
    static void StartFromPanel(RunData run)
    {
        var panel = new GameObject("RunStartPanel").AddComponent<RunStartPanel>();
        panel.runTitleText = new GameObject("Title").AddComponent<TextMeshProUGUI>();
        // Difficulty buttons are spawned under a screen canvas, where ScreenTests.Press can reach
        // them.
        panel.difficultyButtonParent = ScreenTests.ScreenCanvas();
        panel.chaosCabbageParent = new GameObject("ChaosCabbages").transform;
        var buttonPrefab = Player.Prefab("DifficultyButton", typeof(RectTransform), typeof(Image), typeof(Button));
        // The button prefab gets a child text, which the panel fills on each spawned button.
        new GameObject("Label", typeof(TextMeshProUGUI)).transform.SetParent(buttonPrefab.transform);
        panel.difficultyButtonPrefab = buttonPrefab.GetComponent<Button>();
        // Fills the panel as its trigger would; pressing the first difficulty button then starts
        // the run on that difficulty.
        panel.PopulateRunStartPanel(run);
        ScreenTests.Press(panel.difficultyButtonParent.GetChild(0).GetComponent<Button>());
    }

    [Fact]
    public void ARunStartedFromItsPanelCrossesItsMapLayerByLayerAndItsRecordIsReadBackAfterARestart()
    {
        var s = Scenes();
        MapPoint meadow = MapScene.Point("Meadow"), bog = MapScene.Point("Bog"), fair = MapScene.Point("Fair");
        // One layer of two points; the inserted Fair layer follows it, which is why two maps are
        // shown and Bog and then Fair are entered.
        var run = Run(MapScene.Layer(meadow, bog));
        var coin = ScriptableObject.CreateInstance<Metacurrency>();
        coin.dataName = "coin";
        run.metacurrencyType = coin;
        // With a period of 2 and two layers crossed, one coin is expected, as checked after the
        // restart.
        run.metacurrencyLayerPeriod = 2;
        int mapsShown = 0;
        var entered = new List<MapPoint>();
        var exited = new List<MapPoint>();
        // everyXLayer = 1 adds a Fair layer after the base layer, giving the order Bog then Fair.
        Action<List<MapInsertedLayers>> insert = l => l.Add(new MapInsertedLayers { everyXLayer = 1, layer = MapScene.Layer(fair) });
        Action onMap = () => mapsShown++;
        Action<MapPoint> onEnter = entered.Add, onExit = exited.Add;
        // These are static events, so each handler is removed in finally; left attached, it would
        // keep counting in later tests.
        MapGenerator.CollectInsertedLayersEvent += insert;
        MapSingleton.MapSceneEnteredEvent += onMap;
        RunManager.MapPointEnteredEvent += onEnter;
        RunManager.MapPointExitedEvent += onExit;
        try
        {
            StartFromPanel(run);
            // The map scene arrives some frames after the press; Player.Until polls until it
            // exists or its limit of 10 runs out.
            Assert.True(Player.Until(() => MapSingleton.Instance != null, 10));
            // One button per point of the first layer: Meadow and Bog.
            Assert.Equal(2, MapSingleton.Instance.GetComponentsInChildren<MapPointButton>().Length);
            // pick = 1 makes RunPlayer take the second point, Bog rather than Meadow, as the
            // entered list confirms.
            Assert.True(new RunPlayer { pick = 1 }.PlayRun(s.runManager, 6000));
        }
        finally
        {
            MapGenerator.CollectInsertedLayersEvent -= insert;
            MapSingleton.MapSceneEnteredEvent -= onMap;
            RunManager.MapPointEnteredEvent -= onEnter;
            RunManager.MapPointExitedEvent -= onExit;
        }

        Assert.Empty(Player.Exceptions);
        // The map is shown once per layer: before Bog and before Fair.
        Assert.Equal(2, mapsShown);
        Assert.Equal(new[] { bog, fair }, entered);
        Assert.Equal(new[] { bog, fair }, exited);
        // The statistics keep one entry per layer, in the order crossed.
        Assert.Equal(new[] { bog, fair }, s.runStatisticsManager.MapLayers.Select(l => l.mapPoint));
        Assert.All(s.runStatisticsManager.MapLayers, l => Assert.True(l.finalRoundScore > 0));
        // Summed before the reset, then compared with the total stored in the record.
        double total = s.runStatisticsManager.MapLayers.Sum(l => l.finalRoundScore.Value);

        Player.Reset(); // the next session, on the same data folder
        s = FirstScene.Build();
        // Exactly one record: the run was saved once, when it ended.
        var record = Assert.Single(s.saveManager.GetAllRunRecords());
        Assert.Equal("meadow", record.runDataName);
        Assert.Equal(2, record.difficultyLevel);
        Assert.Equal(total, record.finalTotalPoints);
        // One coin: two layers crossed with a period of 2.
        Assert.Equal(1d, s.metacurrencyManager.GetAmount("coin"));
    }

    [Fact]
    public void ABossPointKeepsItsBoardRoundAfterRoundUntilItsLastPhaseIsBeatenAndThenEndsTheRun()
    {
        var s = Scenes();
        var den = MapScene.Point("Den");
        den.boss = ScriptableObject.CreateInstance<Boss>();
        // Two phases: the point is expected to take two rounds, one per phase, while being exited
        // only once.
        den.boss.phases.Add(new BossPhase());
        den.boss.phases.Add(new BossPhase());
        int rounds = 0, exits = 0;
        // Counts every round whose final score is determined, across both phases.
        GameStateMachine.DoubleDelegate onRound = _ => rounds++;
        Action<MapPoint> onExit = _ => exits++;
        GameStateMachine.FinalRoundScoreDeterminedEvent += onRound;
        RunManager.MapPointExitedEvent += onExit;
        try
        {
            StartFromPanel(Run(MapScene.Layer(den)));
            Assert.True(new RunPlayer().PlayRun(s.runManager, 6000));
        }
        finally
        {
            GameStateMachine.FinalRoundScoreDeterminedEvent -= onRound;
            RunManager.MapPointExitedEvent -= onExit;
        }
        // Two rounds, one exit: the boss point stayed entered until its last phase was beaten.
        Assert.Equal((2, 1), (rounds, exits));
        // The fight flag is cleared once the last phase falls.
        Assert.False(s.bossFightManager.isBossFight);
        // The run still ends and is recorded once.
        Assert.Single(s.saveManager.GetAllRunRecords());
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void AWonRunShowsItsPanelWithItsGradedTotalItsBossAndTheGraphOfItsLayersWhosePointsTellTheirScoresThenGoesBackToTown()
    {
        var s = Scenes();
        // The low grade reads C, which the panel is expected to show for this small total.
        LocalizationSettings.StringDatabase.AddEntry("UI", "en", "run-grade-low", "C");
        var bossPoint = MapScene.Point("Den");
        bossPoint.boss = ScriptableObject.CreateInstance<Boss>();
        bossPoint.boss.bossCharacter = ScriptableObject.CreateInstance<DialogueCharacter>();
        bossPoint.boss.bossCharacter.downSprite = Blank();
        // Two layers with the boss on the second, so layers[1] carries the boss.
        var run = Run(MapScene.Layer(MapScene.Point("Meadow")), MapScene.Layer(bossPoint));

        var panel = s.menuManager.GetPanel<RunCompletedPanel>("RunComplete");
        panel.bpm = 600f; // a beat is 0.1 s
        var graph = panel.runStatisticsGraph = FirstScene.Child<RunStatisticsGraph>(panel, "Graph");
        graph.roundScoreLine = FirstScene.Child<LineRenderer>(graph, "Score");
        graph.roundGoalLine = FirstScene.Child<LineRenderer>(graph, "Goal");
        graph.graphBounds = FirstScene.Child<RectTransform>(graph, "Bounds");
        // Bounds of 8 by 4 give the graph its plot area to place points in.
        graph.graphBounds.sizeDelta = new Vector2(8f, 4f);
        graph.graphPointParent = graph.transform;
        graph.trackingNumberText = FirstScene.Child<RectTransform>(graph, "Tracking").gameObject.AddComponent<TextMeshProUGUI>();
        // The goal line is built from the difficulty's goals, so it gets one position per layer,
        // like the score line.
        graph.goalLineSource = RunStatisticsGraph.GoalLineSource.GenerateFromDifficulty;
        // Score points come from a pool of 5, enough for two layers; the BoxCollider2D lets a
        // click land on them.
        graph.scorePointPooledObject = GameScene.Pooled(s.objectPoolManager, Player.Prefab("ScorePoint", typeof(BoxCollider2D), typeof(RunStatsGraphScorePoint)), 5);
        // Leaving the panel loads Overworld, built here as a bare town scene.
        SceneManager.Builders["Overworld"] = () => new GameObject("Town").AddComponent<OverworldScene>();

        StartFromPanel(run);
        Assert.True(new RunPlayer().PlayRun(s.runManager, 6000));
        // The completed panel is already open when PlayRun returns.
        Assert.True(panel.gameObject.activeSelf);
        // Three seconds is thirty beats at 600 bpm, time for the panel's staged reveals before its
        // texts are read.
        Player.Seconds(3f);
        Assert.Empty(Player.Exceptions);

        var layers = s.runStatisticsManager.MapLayers;
        Assert.Same(bossPoint.boss, layers[1].boss);
        double total = layers.Sum(l => l.finalRoundScore.Value);
        // The slider label shows the same sum of final layer scores, formatted by
        // Helpers.FormatWithSuffix.
        Assert.Equal(Helpers.FormatWithSuffix(total), panel.totalBonkSlider.GetComponentInChildren<TMP_Text>().text);
        Assert.Equal("C", panel.totalBonkGradeLabel.text);
        Assert.Same(bossPoint.boss.bossCharacter.downSprite, panel.bossBeatSpriteParent.GetComponentInChildren<Image>().sprite);
        // Two positions in each line, one per layer.
        Assert.Equal(2, graph.roundGoalLine.positionCount);
        Assert.Equal(2, graph.roundScoreLine.positionCount);
        var points = graph.GetComponentsInChildren<RunStatsGraphScorePoint>();
        Assert.Equal(2, points.Length);
        new GameObject("ButtonBehaviorManager", typeof(ButtonBehaviorManager));
        // Clicking the second point sets the tracking text to that layer's formatted score.
        RunPlayer.ClickAt(points[1].transform.position);
        Player.Frame();
        Assert.Equal(Helpers.FormatWithSuffix(layers[1].finalRoundScore.Value), graph.trackingNumberText.text);

        s.menuManager.Back(); // the player leaves the panel: back in the town, the board gone
        // Waits, with a limit of 120, for the town scene to register with the overworld manager.
        Assert.True(Player.Until(() => s.overworldManager.currentScene != null, 120));
        Assert.Equal("Overworld", SceneManager.GetActiveScene().name);
        // Once Overworld is active, the board's singleton is gone.
        Assert.Null(GameSingleton.Instance);
    }

    static Skin Skin(string id, Metacurrency currency, double cost)
    {
        var skin = ScriptableObject.CreateInstance<Skin>();
        // The id doubles as name and display name, so an unowned skin's label reads as id and
        // cost, for example Fox 3.
        skin.dataName = skin.displayName = id;
        skin.cost = new MetacurrencyCost { metacurrency = currency, amount = cost };
        skin.downSprite = Blank();
        return skin;
    }

    [Fact]
    public void TheAppearanceShopSellsASkinForItsCostOnceItsRequirementsAreMetAndTheSkinWornComesBackNextSession()
    {
        var s = FirstScene.Build();
        var coin = ScriptableObject.CreateInstance<Metacurrency>();
        coin.dataName = "coin";
        // 5 coins: enough for Fox at 3, not for Owl at 9.
        s.metacurrencyManager.Add(coin, 5);
        var hen = ScriptableObject.CreateInstance<PetDefinition>();
        Skin fox = Skin("Fox", coin, 3), owl = Skin("Owl", coin, 9), plain = Skin("Plain", coin, 0);
        // Fox can be bought only while the hen is the current pet.
        fox.requirements.Add(new PetEquippedRequirement { pet = hen });
        // Plain is owned from the start, so its label shows no cost.
        plain.unlockedByDefault = true;
        var database = ScriptableObject.CreateInstance<SkinDatabase>();
        foreach (var skin in new[] { fox, owl, plain }) database.skinInfos.Add(new SkinDatabase.SkinInfo { skin = skin });
        s.skinManager.skinDatabase = database;
        var shop = s.menuManager.appearanceShopPanel = new GameObject("AppearanceShop").AddComponent<AppearanceShopPanel>();
        shop.skinButtonParent = ScreenTests.ScreenCanvas();
        shop.skinButtonPrefab = Player.Prefab("SkinButton", typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<Button>();
        new GameObject("Label", typeof(TextMeshProUGUI)).transform.SetParent(shop.skinButtonPrefab.transform);
        var hero = new GameObject("Hero", typeof(SpriteRenderer));
        // targetRenderer is assigned through FirstScene.Set rather than a public field.
        FirstScene.Set(hero.AddComponent<CurrentSkinSpriteRenderer>(), "targetRenderer", hero.GetComponent<SpriteRenderer>());
        // One frame for the renderer to start before any skin changes.
        Player.Frame();

        shop.PopulateFromDatabase(database);
        Func<int, Button> button = i => shop.skinButtonParent.GetChild(i).GetComponent<Button>();
        // Unowned skins show name and cost; Plain, owned, shows its name alone.
        Assert.Equal(new[] { "Fox 3", "Owl 9", "Plain" }, new[] { 0, 1, 2 }.Select(i => button(i).GetComponentInChildren<TMP_Text>().text));
        for (int i = 0; i < 3; i++) button(i).transform.localPosition = new Vector3(120f * i, 0f, 0f); // in a row, as the shop lays them out
        ScreenTests.Press(button(0)); // no pet yet
        // Nothing bought, so no skin is worn and no coins are spent.
        Assert.Null(s.skinManager.currentSkin);
        s.petManager.SetCurrentPet(hen);
        ScreenTests.Press(button(0));
        // Bought for 3, taking 5 to 2, and the hero's sprite follows the new skin.
        Assert.Same(fox, s.skinManager.currentSkin);
        Assert.Same(fox.downSprite, hero.GetComponent<SpriteRenderer>().sprite);
        ScreenTests.Press(button(1)); // too dear
        ScreenTests.Press(button(2)); // owned from the start
        Assert.Same(plain, s.skinManager.currentSkin);
        ScreenTests.Press(button(0)); // owned now: worn for nothing
        // Still 2: Fox was paid for once, and wearing it again cost nothing.
        Assert.Equal(2d, s.metacurrencyManager.GetAmount(coin));
        Assert.Empty(Player.Exceptions);

        Player.Reset(); // the next session, on the same data folder
        s = FirstScene.Build();
        // Set again because the rebuilt skin manager needs the database to map the saved ID back
        // to Fox.
        s.skinManager.skinDatabase = database;
        Player.Frame();
        Assert.Same(fox, s.skinManager.currentSkin);
        // Only Fox is saved as owned; Plain, unlocked by default, is not stored.
        Assert.Equal(new List<string> { "Fox" }, s.saveManager.GetOwnedSkinIDs());
        Assert.Equal(2d, s.metacurrencyManager.GetAmount(coin));
    }

    [Fact]
    public void ALegacySaveIsGrantedItsMetacurrenciesOnLoadWhileASaveHoldingSomeKeepsItsOwn()
    {
        var s = FirstScene.Build();
        Metacurrency coin = ScriptableObject.CreateInstance<Metacurrency>(), gem = ScriptableObject.CreateInstance<Metacurrency>();
        coin.dataName = "coin";
        gem.dataName = "gem";
        var meta = s.metacurrencyManager;
        meta.giveLegacyPlayersMetacurrency = true;
        meta.legacyMetacurrencyGrants.Add(new MetacurrencyManager.LegacyMetacurrencyGrant { currency = coin, amount = 10 });
        meta.legacyMetacurrencyGrants.Add(new MetacurrencyManager.LegacyMetacurrencyGrant { currency = gem, amount = 2 });

        // The first load on this fresh folder grants both legacy amounts: 10 coin and 2 gem.
        s.saveManager.LoadFromDisk();
        Assert.Equal((10d, 2d), (meta.GetAmount(coin), meta.GetAmount(gem)));
        Assert.True(meta.Spend(coin, 4));
        // 3 gems is more than the 2 held, so Spend fails and gem stays at 2.
        Assert.False(meta.Spend(gem, 3));
        // Loading again with coins at 6: the save now holds currency, so no grant is added.
        s.saveManager.LoadFromDisk();
        Assert.Equal((6d, 2d), (meta.GetAmount(coin), meta.GetAmount(gem)));
        Assert.True(meta.Spend(coin, 6));
        Assert.True(meta.Spend(gem, 1));
        s.saveManager.LoadFromDisk();
        // No grant either with coin at zero; the save still holds 1 gem.
        Assert.Equal((0d, 1d), (meta.GetAmount(coin), meta.GetAmount(gem)));
    }

    internal static Difficulty Difficulty(int level)
    {
        var difficulty = ScriptableObject.CreateInstance<Difficulty>();
        difficulty.difficultyLevel = level;
        return difficulty;
    }

    [Fact]
    public void RequirementsFollowThePetTakenTheDifficultyPlayedAndASavedCount()
    {
        var s = FirstScene.Build();
        var hen = ScriptableObject.CreateInstance<PetDefinition>();
        Difficulty normal = Difficulty(1), hard = Difficulty(3);
        var visits = DialogueTaskTests.SavedInt("visits");
        var henTaken = new PetEquippedRequirement { pet = hen };
        // With no pet set, this requirement is met only while no pet is taken.
        var noPet = new PetEquippedRequirement();
        var onHard = new DifficultyRequirement { difficulties = new List<Difficulty> { hard } };
        var threeVisits = new SavedIntRequirement { savedInt = visits, targetValue = 3 };
        s.playerStats.currentDifficulty = normal;
        // Two visits, one short of the target of 3.
        visits.Add(2);
        // In order: hen not taken, no pet taken, normal difficulty, 2 of 3 visits.
        Assert.Equal(new[] { false, true, false, false }, new Requirement[] { henTaken, noPet, onHard, threeVisits }.Select(r => r.IsRequirementMet()));

        s.petManager.SetCurrentPet(hen);
        s.playerStats.currentDifficulty = hard;
        // Three visits now meet the target of 3.
        visits.Add(1);
        Assert.Equal(new[] { true, false, true, true }, new Requirement[] { henTaken, noPet, onHard, threeVisits }.Select(r => r.IsRequirementMet()));
        // 3 is not less than 3, so the switched comparison fails.
        threeVisits.comparison = SavedIntRequirement.ComparisonType.LessThan;
        Assert.False(threeVisits.IsRequirementMet());
    }

    [Fact]
    public void DifficultyValuesAreReadAtTheLevelPlayedAndFallBackOutsideTheirEntries()
    {
        var s = FirstScene.Build();
        LocalizationSettings.StringDatabase.AddEntry("UI", "en", "difficulty-tough", "Tough");
        var tough = Difficulty(2);
        tough.displayName = new LocalizedString("UI", "difficulty-tough");
        // Entries are read by level, level 1 taking the first and level 2 the second; past them
        // the int returns its defaultValue of -1.
        var ints = new DifficultyInt { entries = new[] { new DifficultyInt.Entry { value = 1 }, new DifficultyInt.Entry { value = 5 } }, defaultValue = -1 };
        var floats = new DifficultyFloat { entries = new[] { new DifficultyFloat.Entry { value = 0.5f }, new DifficultyFloat.Entry { value = 2.5f } } };
        var doubles = new DifficultyDouble { entries = new[] { new DifficultyDouble.Entry { value = 10 }, new DifficultyDouble.Entry { value = 40 } } };
        var atLeastTwo = new DifficultyLevelCondition { minDifficultyLevel = 2 };

        s.playerStats.currentDifficulty = tough;
        // The label takes the current difficulty's localized name when the component is added.
        var label = new GameObject("Difficulty", typeof(TextMeshProUGUI), typeof(DifficultyText));
        Assert.Equal("Tough", label.GetComponent<TextMeshProUGUI>().text);
        // Level 2 reads the second entries 5, 2.5 and 40, and meets the condition's minimum of 2.
        Assert.Equal((5, 2.5f, 40d, true), (ints.GetInt(), floats.GetFloat(), doubles.GetDouble(), atLeastTwo.IsConditionMet()));

        s.playerStats.currentDifficulty = Difficulty(3); // past the entries
        // Past the entries: the int gives its default of -1, while the float gives 1 and the
        // double 0, neither having a default set here.
        Assert.Equal((-1, 1f, 0d), (ints.GetInt(), floats.GetFloat(), doubles.GetDouble()));
        s.playerStats.currentDifficulty = Difficulty(1);
        // Level 1 reads the first entry, 1, and falls below the minimum of 2.
        Assert.Equal((1, false), (ints.GetInt(), atLeastTwo.IsConditionMet()));
    }

    [Fact]
    public void TheSaveKeepsCountsStoryFlagsTheClockAndThePatchNotesSeenForTheNextSession()
    {
        var s = FirstScene.Build();
        var visits = DialogueTaskTests.SavedInt("visits");
        // The value reads 1 before any change, so adding 2 raises a single event from 1 to 3.
        visits.defaultValue = 1;
        var changes = new List<(int, int)>();
        Action<SavedIntVariable, int, int> changed = (v, from, to) => changes.Add((from, to));
        SavedIntVariable.ValueChanged += changed;
        try
        {
            visits.Add(2);
            visits.SetValue(3); // unchanged: no event
        }
        finally { SavedIntVariable.ValueChanged -= changed; }
        Assert.Equal(new[] { (1, 3) }, changes);
        s.saveManager.SetStoryFlag("met-the-mayor", true);
        s.saveManager.SetDayNumber(4);
        s.saveManager.SetTimeOfDayHour(17.5f);
        s.buildManager.version = "1.2";
        var newLabel = new GameObject("New");
        var notice = new GameObject("PatchNotice").AddComponent<ShowIfFirstTimeOnPatch>();
        FirstScene.Set(notice, "targets", new List<GameObject> { newLabel });
        // Makes the first showing record version 1.2 as seen.
        FirstScene.Set(notice, "markSeenOnFirstShow", true);
        Player.Frame();
        Assert.True(newLabel.activeSelf); // first time on 1.2, now marked seen

        Player.Reset(); // the next session, on the same data folder
        s = FirstScene.Build();
        s.buildManager.version = "1.2";
        newLabel = new GameObject("New");
        notice = new GameObject("PatchNotice").AddComponent<ShowIfFirstTimeOnPatch>();
        // This notice is not asked to mark anything; it only reads what was saved.
        FirstScene.Set(notice, "targets", new List<GameObject> { newLabel });
        Player.Frame();
        // Hidden: 1.2 was marked seen last session.
        Assert.False(newLabel.activeSelf);
        // visits reads 3 after the reload, greater than 2.
        Assert.True(new SavedIntCondition { variable = visits, comparison = SavedIntCondition.ComparisonType.GreaterThan, compareTo = 2 }.IsConditionMet());
        Assert.True(s.saveManager.GetStoryFlag("met-the-mayor"));
        // A flag never set reads false.
        Assert.False(s.saveManager.GetStoryFlag("met-the-baker"));
        Assert.Equal((4, 17.5f), (s.saveManager.GetDayNumber(), s.saveManager.GetTimeOfDayHour()));
        s.buildManager.version = "1.3";
        // Version 1.3 has not been seen, so Refresh shows the label again.
        notice.Refresh();
        Assert.True(newLabel.activeSelf);
    }

    [Fact]
    public void ObjectsShowOrHideByThePetTheRunInProgressAClearedRunAndTheDemoBuild()
    {
        var s = FirstScene.Build();
        GameObject petBadge = new GameObject("PetBadge"), runHud = new GameObject("RunHud"), trophy = new GameObject("Trophy"),
            demoBanner = new GameObject("DemoBanner"), fullGameOnly = new GameObject("FullGameOnly");
        var group = new GameObject("Group");
        // Inactive while its components are set up, so they evaluate when the group is activated.
        group.SetActive(false);
        group.AddComponent<DeactivateObjectsIfNoPet>().objectsToDeactivate = new List<GameObject> { petBadge };
        group.AddComponent<DeactivateObjectsIfNotInRun>().objectsToSet = new List<GameObject> { runHud };
        var cleared = group.AddComponent<ActivateGameobjectsIfRunCleared>();
        cleared.customRunDataName = "meadow";
        // The trophy needs a recorded clear of meadow at difficulty 2 or more.
        cleared.minDifficulty = 2;
        cleared.targets.Add(trophy);
        var demo = group.AddComponent<DemoOnlyObjects>();
        demo.demoObjects = new List<GameObject> { demoBanner };
        demo.demoOffObjects = new List<GameObject> { fullGameOnly };
        Func<bool[]> shown = () => new[] { petBadge, runHud, trophy, demoBanner, fullGameOnly }.Select(g => g.activeSelf).ToArray();
        s.saveManager.RecordRun("meadow", "", 1, null, 60f, 100, false, false); // too easy to count
        group.SetActive(true);
        // No pet, no run, no clear at level 2, full build: only the full-game object shows.
        Assert.Equal(new[] { false, false, false, false, true }, shown());

        s.petManager.SetCurrentPet(ScriptableObject.CreateInstance<PetDefinition>());
        s.runManager.StartNewRun(Run(), null);
        // A level 2 clear now meets the trophy's minimum.
        s.saveManager.RecordRun("meadow", "", 2, null, 60f, 100, false, false);
        s.buildManager.buildMode = BuildManager.BuildMode.Demo;
        // Switched off and on so every component evaluates again.
        group.SetActive(false);
        group.SetActive(true);
        Assert.Equal(new[] { true, true, true, true, false }, shown());
    }

    [Fact]
    public void TheNewRunButtonStartsTheSameRunAgainFromItsFirstLayerBiomeHeartsAndCoinsOnItsMap()
    {
        var s = Scenes();
        var run = Run(MapScene.Layer(MapScene.Point("Meadow")));
        run.startingBiome = ScriptableObject.CreateInstance<Biome>();
        run.startingCoins = 7;
        s.runManager.StartNewRun(run, null);
        // Layer, coins and lives are changed before the run finishes, so the new run has to set
        // them back.
        s.playerStats.currentMapLayer = 3;
        s.playerStats.coins = s.playerStats.lives = 0;
        s.runManager.FinishRun(false);

        new GameObject("NewRun").AddComponent<NewRunButton>().StartNewRun();
        Assert.True(s.runManager.IsInRun());
        Assert.Same(run, s.runManager.currentRunData);
        Assert.Same(run.startingBiome, s.runManager.currentBiome);
        // Layer back to 0, coins to the run's starting 7, and lives to 3.
        Assert.Equal((0, 7, 3), (s.playerStats.currentMapLayer, s.playerStats.coins, s.playerStats.lives));
        Assert.True(Player.Until(() => MapSingleton.Instance != null, 10));
        // One button for the single point of the first layer.
        Assert.Single(MapSingleton.Instance.GetComponentsInChildren<MapPointButton>());
    }

    /// <summary>
    /// Each call makes a distinct sprite, so tests compare sprites by reference with Assert.Same.
    /// </summary>
    static Sprite Blank() => Sprite.Create(null, new Rect(0, 0, 4, 4), Vector2.zero);

    [Fact]
    public void ThePetSpriteShowsThePetTakenInTheDirectionAsked()
    {
        var s = FirstScene.Build();
        var hen = ScriptableObject.CreateInstance<PetDefinition>();
        hen.downSprite = Blank();
        hen.leftSprite = Blank();
        var go = new GameObject("Pet", typeof(SpriteRenderer));
        // Kept inactive while targetRenderer is set, so the component starts with its renderer in
        // place.
        go.SetActive(false);
        var pet = go.AddComponent<CurrentPetSpriteRenderer>();
        FirstScene.Set(pet, "targetRenderer", go.GetComponent<SpriteRenderer>());
        go.SetActive(true);
        // No pet taken yet, so there is no sprite.
        Assert.False(pet.HasSprite());

        s.petManager.SetCurrentPet(hen);
        // Taking the hen shows its down sprite.
        Assert.Same(hen.downSprite, go.GetComponent<SpriteRenderer>().sprite);
        pet.SetLeft();
        Assert.Same(hen.leftSprite, go.GetComponent<SpriteRenderer>().sprite);
    }

    [Fact]
    public void TheChaosCabbageGridShowsAnIconPerCabbageEquippedOneAfterAnother()
    {
        var s = FirstScene.Build();
        Player.Frame(); // the chaos cabbages collected are loaded
        LocalizationSettings.StringDatabase.AddEntry("UI", "en", "cc-feathers", "Feathers");
        var feathers = ScriptableObject.CreateInstance<ChaosCabbageSO>();
        feathers.displayNameLoc = new LocalizedString("UI", "cc-feathers");
        feathers.item = Player.Prefab("FeatherPerk", typeof(Item)).GetComponent<Item>();
        feathers.item.icon = Blank();
        var scales = ScriptableObject.CreateInstance<ChaosCabbageSO>();
        scales.displayName = "Scales";
        // An empty localized name, so the grid is expected to show the plain displayName, Scales.
        scales.displayNameLoc = new LocalizedString();
        s.chaosManager.equippedChaosCabbages.AddRange(new[] { feathers, scales });
        var icon = Player.Prefab("Icon", typeof(Image));
        new GameObject("Name", typeof(TextMeshProUGUI)).transform.SetParent(icon.transform);

        var go = new GameObject("ChaosCabbages", typeof(RectTransform));
        go.SetActive(false);
        var grid = go.AddComponent<ChaosCabbageDisplayGrid>();
        grid.gridParent = go.GetComponent<RectTransform>();
        grid.iconPrefab = icon;
        grid.showNames = true;
        // Half a second apart: one icon appears on enabling, the second once 0.6 s has passed.
        grid.spawnInterval = 0.5f;
        go.SetActive(true);
        Assert.Equal(1, go.transform.childCount);
        Player.Seconds(0.6f);
        Assert.Equal(2, go.transform.childCount);

        var images = go.GetComponentsInChildren<Image>();
        Assert.Same(feathers.item.icon, images[0].sprite);
        // Feathers has an item icon and stays white; Scales has none and takes
        // fallbackTintIfNoIcon.
        Assert.Equal((Color.white, grid.fallbackTintIfNoIcon), (images[0].color, images[1].color));
        Assert.Equal(new[] { "Feathers", "Scales" }, go.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
    }

    [Fact]
    public void AParticleSystemTakesTheSpritesOfTheRunInProgressOrItsDefaults()
    {
        var s = FirstScene.Build();
        RunData meadow = Run(), bog = Run();
        Sprite petal = Blank(), leaf = Blank(), drop = Blank();
        var go = new GameObject("Leaves", typeof(ParticleSystem));
        go.SetActive(false);
        var sprites = go.AddComponent<ParticleSpriteFromRunData>();
        // The null in the list is skipped, so two sprites are applied.
        sprites.mappings.Add(new ParticleSpriteFromRunData.RunSpriteSet { runData = meadow, sprites = new List<Sprite> { petal, null, leaf } });
        sprites.defaultSprites.Add(drop);
        s.runManager.StartNewRun(meadow, null);
        go.SetActive(true);
        var sheet = go.GetComponent<ParticleSystem>().textureSheetAnimation;
        Assert.True(sheet.enabled);
        Assert.Equal(new[] { petal, leaf }, new[] { sheet.GetSprite(0), sheet.GetSprite(1) });
        Assert.Equal(2, sheet.spriteCount);

        // bog has no mapping, so Apply falls back to the default sprites.
        s.runManager.StartNewRun(bog, null);
        sprites.Apply();
        Assert.Equal(1, sheet.spriteCount);
        Assert.Same(drop, sheet.GetSprite(0));
    }

    [Fact]
    public void ASpawnedFlowerPopsItsScaledEffectWhereItGrows()
    {
        var s = FirstScene.Build();
        var flower = Player.Prefab("Flower", typeof(Flower)).GetComponent<Flower>();
        // Flowers come from a pool of 5.
        var flowerData = GameScene.Pooled(s.objectPoolManager, flower.gameObject, 5);
        flower.spawnVFX = GameScene.Pooled(s.objectPoolManager, Player.Prefab("Petals"), 5);
        // Scale 2 applies to x and y; z stays 1.
        flower.spawnVFXScale = 2f;

        flowerData.Spawn(new Vector2(2f, 1f));
        // Pooled effects live under the pool manager, found here by name.
        var petals = s.objectPoolManager.transform.Cast<Transform>().Single(t => t.name == "Petals");
        Assert.Equal(new Vector3(2f, 1f, 0f), petals.position);
        Assert.Equal(new Vector3(2f, 2f, 1f), petals.localScale);
    }

    [Fact]
    public void ATentacleWigglesItsBonesMoreTowardTheTipWithinTheirClamps()
    {
        var root = new GameObject("Tentacle");
        root.SetActive(false);
        var parent = root.transform;
        // A chain of three bones, each the child of the one before.
        for (int i = 0; i < 3; i++)
        {
            var bone = new GameObject("Bone" + i).transform;
            bone.SetParent(parent, false);
            parent = bone;
        }
        var tentacle = root.AddComponent<TentacleSpriteSkinAnimator>();
        tentacle.tipAmplitudeDeg = 40f;
        // With no smoothing each frame's rotation is the target angle itself.
        tentacle.rotationSmoothing = 0f;
        root.SetActive(true);
        // The animator collects the three bones of the chain when enabled.
        Assert.Equal(3, tentacle.bones.Count);

        var widest = new float[3];
        // Records each bone's largest swing over 120 frames.
        for (int frame = 0; frame < 120; frame++)
        {
            Player.Frame();
            // DeltaAngle maps 350 degrees to -10, so the absolute value gives the swing either
            // way.
            for (int i = 0; i < 3; i++)
                widest[i] = Mathf.Max(widest[i], Mathf.Abs(Mathf.DeltaAngle(0f, tentacle.bones[i].localEulerAngles.z)));
        }
        Assert.Equal(0f, widest[0], 3); // the root's share of the amplitude is none
        Assert.InRange(widest[1], 18f, 20.01f); // half the amplitude
        Assert.Equal(25f, widest[2], 2); // clamped at maxDeviationDeg
    }

    [Fact]
    public void TheSaveDataGeneratorFillsTheSaveWithRunsWithinItsRanges()
    {
        var s = FirstScene.Build();
        // This earlier record is not among the five read back, so generating replaces what the
        // save held.
        s.saveManager.RecordRun("old", "", 1, null, 1f, 1, false, false);
        var pets = ScriptableObject.CreateInstance<PetDatabase>();
        pets.allPets = new List<PetDefinition> { ScriptableObject.CreateInstance<PetDefinition>() };
        pets.allPets[0].dataName = "hen";
        var generator = new GameObject("Generator").AddComponent<SaveDataGenerator>();
        generator.petDatabase = pets;
        generator.numberOfRuns = 5;
        generator.minDifficulty = 3;
        // The minimum is set above the maximum; records still fall within 2 to 3.
        generator.maxDifficulty = 2;
        generator.runDataOptions.Add(Run());

        generator.GenerateFakeRunRecords();
        var records = s.saveManager.GetAllRunRecords();
        Assert.Equal(5, records.Count);
        Assert.All(records, r =>
        {
            Assert.Equal(("meadow", "hen"), (r.runDataName, r.petID));
            Assert.InRange(r.difficultyLevel, 2, 3);
            // Run times are expected between 600 and 1800 seconds.
            Assert.InRange(r.completedRunTimeSeconds, 600f, 1800f);
        });
    }
}
