// Stand-in for Unity's UnityEngine.ScriptableObject: data assets made in code, with Awake/OnEnable as Unity sends them.
using System;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = Cloner.FillDefaults((ScriptableObject)Activator.CreateInstance(type, true));
            so.name = "";
            so.Send("Awake");
            so.Send("OnEnable");
            return so;
        }

        internal void Send(string message)
        {
            for (Type t = GetType(); t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Player.ReportException(e.InnerException); }
                return;
            }
        }
    }
}
