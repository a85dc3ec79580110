using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// The start: does Unity's part. It builds in code the objects that the game's first scene holds and the game
/// scene's board, then drives the stand-in's frame loop and feeds the player's clicks: whenever the game waits for
/// aim, it points at a cabbage and clicks. It prints the bonks and the round's score against its goal. It holds no
/// game logic of its own.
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

        GameStateMachine gsm = GameScene.Build(singleton, firstRoundGoal: 25);
        var log = new RoundLog(gsm);
        Camera camera = Camera.main;

        int shot = 0;
        for (int frame = 0; frame < maxFrames && !log.roundScored; frame++)
        {
            if (gsm.currentState is GameStateMachine.AimState && gsm.ballsRemaining > 0 && gsm.activeCabbages.Count > 0)
            {
                // The player points at a cabbage (a different one each shot) and clicks.
                Cabbage target = gsm.activeCabbages[(shot * 7) % gsm.activeCabbages.Count];
                Vector3 viewport = camera.WorldToViewportPoint(target.transform.position);
                Vector3 screen = new Vector3(viewport.x * camera.pixelWidth, viewport.y * camera.pixelHeight, 0f);
                Console.WriteLine($"[{Time.time,6:0.00}s] click at screen ({screen.x:0}, {screen.y:0}) = world ({target.transform.position.x:0.00}, {target.transform.position.y:0.00})");
                Input.SetMousePosition(screen);
                Input.Click(0);
                shot++;
                Player.Frames(2);
            }
            Player.Frame();
        }
        log.Close();

        Console.WriteLine($"Ran {Time.frameCount} frames, {Time.time:0.00} s of game time, {Player.Exceptions.Count} exceptions.");
        foreach (var e in Player.Exceptions) Console.WriteLine("  " + e.GetType().Name + ": " + e.Message);
        return Player.Exceptions.Count == 0 && log.roundScored ? 0 : 1;
    }
}
