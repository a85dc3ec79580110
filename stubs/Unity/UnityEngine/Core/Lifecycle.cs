// Part of the Unity stand-in (no Unity API): how messages reach MonoBehaviours, found by reflection as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    /// <summary>Sends a named message to the MonoBehaviours of a GameObject (collision, trigger and other messages).</summary>
    public static class Messages
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string), MethodInfo[]> cache = new Dictionary<(Type, string), MethodInfo[]>();

        internal static MethodInfo[] Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var found)) return found;
            var list = new List<MethodInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
            {
                foreach (var m in t.GetMethods(Flags))
                    if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition) list.Add(m);
                if (list.Count > 0) break;
            }
            return cache[(type, name)] = list.ToArray();
        }

        /// <summary>Calls the message on every MonoBehaviour of the object; true when one had it.</summary>
        public static bool Send(GameObject go, string message, object arg)
        {
            bool any = false;
            foreach (var mb in go.components.ToArray())
                if (mb is MonoBehaviour m && !m.destroyed && Find(m.GetType(), message).Length > 0)
                {
                    any = true;
                    Lifecycle.Call(m, message, arg);
                }
            return any;
        }
    }

    internal static class Lifecycle
    {
        /// <summary>Calls a message; a coroutine message (IEnumerator) is started. Exceptions are logged, as Unity does.</summary>
        internal static void Call(MonoBehaviour mb, string message, object arg = null)
        {
            MethodInfo[] methods = Messages.Find(mb.GetType(), message);
            if (methods.Length == 0) return;
            MethodInfo m = Array.Find(methods, x => x.GetParameters().Length == 1 && (arg == null || x.GetParameters()[0].ParameterType.IsInstanceOfType(arg)))
                ?? Array.Find(methods, x => x.GetParameters().Length == 0);
            if (m == null) return;
            try
            {
                // Any message whose method returns an IEnumerator is started as a coroutine here,
                // Update included; Unity does not run Update as a coroutine.
                if (m.Invoke(mb, m.GetParameters().Length == 1 ? new[] { arg } : null) is IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Player.ReportException(e.InnerException ?? e);
            }
        }

        internal static void Activate(MonoBehaviour mb)
        {
            if (!mb.awakeCalled)
            {
                mb.awakeCalled = true;
                Player.Track(mb);
                Call(mb, "Awake");
                if (mb.destroyed || !mb.gameObject.activeInHierarchy) return;
            }
            if (mb.enabled && !mb.enableCalled)
            {
                mb.enableCalled = true;
                Call(mb, "OnEnable");
                if (!mb.startCalled) Player.PendingStart(mb);
            }
        }

        internal static void Deactivate(MonoBehaviour mb, bool gameObjectInactive)
        {
            if (mb.enableCalled)
            {
                mb.enableCalled = false;
                Call(mb, "OnDisable");
            }
            if (gameObjectInactive) mb.StopAllCoroutines();
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.enabled) Activate(mb);
            else Deactivate(mb, false);
        }

        internal static void HierarchyActiveChanged(GameObject root)
        {
            if (root.IsAsset) return;
            foreach (var go in root.SelfAndDescendants(true))
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed)
                    {
                        if (go.activeInHierarchy) Activate(mb);
                        else Deactivate(mb, true);
                    }
        }
    }
}
