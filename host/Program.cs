using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

/// <summary>
/// The start: does Unity's part. It builds in code the objects that the game's first scene holds, and the map and
/// game scenes as they load, starts a run of two map layers and drives the stand-in's frame loop, feeding the
/// player's clicks: on the map it picks a point of the next layer, on the board, whenever the game waits for aim, it
/// points at a cabbage and clicks. It prints the points played, the bonks and each round's score against its goal,
/// the run's record in the save and the run-complete panel's total and grade. It holds no game logic of its own.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        int maxFrames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 6000;
        Debug.unityLogger.filterLogType = LogType.Warning;
        UnityEngine.Random.InitState(3);

        Singleton singleton = FirstScene.Build();
        Console.WriteLine($"Singleton started: {Singleton.Instance == singleton}, managers: {FirstScene.Managers(singleton)}");
        foreach (var (grade, text) in new[] { ("low", "C"), ("mid", "B"), ("high", "A") })
            LocalizationSettings.StringDatabase.AddEntry("UI", "en", "run-grade-" + grade, text);
        SceneManager.Builders["Map"] = () => MapScene.Build();
        SceneManager.Builders["CabbageShoot"] = () => GameScene.Build(singleton, firstRoundGoal: 25);

        var run = ScriptableObject.CreateInstance<RunData>();
        run.runDataName = "host";
        run.mapBlueprint = ScriptableObject.CreateInstance<MapBlueprint>();
        run.mapBlueprint.mapLayers.Add(MapScene.Layer(MapScene.Point("Meadow"), MapScene.Point("Bog")));
        run.mapBlueprint.mapLayers.Add(MapScene.Layer(MapScene.Point("Fair")));
        RunManager.MapPointEnteredEvent += p => Console.WriteLine($"[{Time.time,6:0.00}s] map point {p.name} entered (layer {singleton.playerStats.currentMapLayer}), lives {singleton.playerStats.lives}");
        RunManager.RunFinishedEvent += r => Console.WriteLine($"[{Time.time,6:0.00}s] run {(r.success ? "won" : "lost")}: total {r.totalBonkValue}, best round {r.highestRoundScore}");

        var log = new RoundLog();
        singleton.runManager.StartNewRun(run, "Map");
        bool ended = new RunPlayer().PlayRun(singleton.runManager, maxFrames);
        log.Close();

        List<SaveManager.RunRecord> records = singleton.saveManager.GetAllRunRecords();
        if (ended && records.Count > 0)
            Console.WriteLine($"Run records in the save: {records.Count}, the last: {records[records.Count - 1].runDataName}, {records[records.Count - 1].finalTotalPoints} points");
        var panel = singleton.menuManager.GetPanel<RunCompletedPanel>(singleton.runManager.runCompletePanelName);
        if (ended && panel.gameObject.activeSelf && Player.Until(() => panel.totalBonkGradeLabel.gameObject.activeSelf))
            Console.WriteLine($"Run-complete panel: total {panel.totalBonkSlider.GetComponentInChildren<TMP_Text>().text}, grade {panel.totalBonkGradeLabel.text}");
        Console.WriteLine($"Ran {Time.frameCount} frames, {Time.time:0.00} s of game time, {Player.Exceptions.Count} exceptions.");
        foreach (var e in Player.Exceptions) Console.WriteLine("  " + e.GetType().Name + ": " + e.Message);
        return Player.Exceptions.Count == 0 && ended ? 0 : 1;
    }
}
