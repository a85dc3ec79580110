using System;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// The start: does Unity's part. It builds in code the objects that the game's first scene holds, then drives the
/// stand-in's frame loop and prints a short log of what happened. It holds no game logic of its own.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        int frames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 300;
        Debug.unityLogger.filterLogType = LogType.Warning;

        Singleton singleton = FirstScene.Build();
        Console.WriteLine($"Singleton started: {Singleton.Instance == singleton}, managers: {FirstScene.Managers(singleton)}");

        Player.Frames(frames);
        Console.WriteLine($"Ran {Time.frameCount} frames, {Time.time:0.00} s of game time, {Player.Exceptions.Count} exceptions.");
        foreach (var e in Player.Exceptions) Console.WriteLine("  " + e.GetType().Name + ": " + e.Message);
        return Player.Exceptions.Count == 0 ? 0 : 1;
    }
}
