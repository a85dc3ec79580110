// Part of the Unity stand-in (no Unity API): the services' end-of-frame step and reset, and what the host reads back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Services
    {
        static readonly List<(AsyncOperation op, Func<bool> step)> pending = new List<(AsyncOperation, Func<bool>)>();

        /// <summary>Hooks the services to the frame loop when the stand-in assembly loads.</summary>
#pragma warning disable CA2255 // the stand-in assembly wires itself to its own frame loop
        [ModuleInitializer]
        internal static void Attach()
        {
            Player.FrameEnded += Frame;
            Player.Resetting += Reset;
        }
#pragma warning restore CA2255

        /// <summary>Runs at the end of every frame (Player.FrameEnded), so its work is seen by the next frame: moves the
        /// NavMeshAgents by this frame's deltaTime, finishes the scene loads/unloads and web requests begun before
        /// (web requests once their reply arrived), and ends this frame's key presses and releases.</summary>
        static void Frame()
        {
            foreach (var agent in Player.Live<NavMeshAgent>(true).ToList()) agent.Step(Time.deltaTime);
            foreach (var p in pending.ToList())
                if (p.step()) { pending.Remove(p); p.op.Finish(); }
            Input.EndFrame();
        }

        /// <summary>Runs from Player.Reset: back to one empty scene, no input held, no quit, prefs re-read from disk, no
        /// locales or string tables.</summary>
        static void Reset()
        {
            pending.Clear();
            SceneManager.ResetScenes();
            Input.Clear();
            Application.quitRequested = false;
            Application.openedUrls.Clear();
            PlayerPrefs.Forget();
            Localization.Settings.LocalizationSettings.Clear();
        }

        /// <summary>Queues an operation: each frame its step runs until it returns true, then the operation finishes.</summary>
        internal static void Pending(AsyncOperation op, Func<bool> step) => pending.Add((op, step));

        /// <summary>True once Application.Quit was called.</summary>
        public static bool QuitRequested => Application.quitRequested;
        /// <summary>The URLs passed to Application.OpenURL, in order.</summary>
        public static IReadOnlyList<string> OpenedUrls => Application.openedUrls;

        /// <summary>Runs the static [RuntimeInitializeOnLoadMethod] methods of the assembly that ask for this load
        /// type (Unity's default is AfterSceneLoad), as Unity does at start.</summary>
        public static void RunInitializers(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            var methods = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == loadType && m.GetParameters().Length == 0);
            foreach (var m in methods.ToList()) m.Invoke(null, null);
        }
    }
}
