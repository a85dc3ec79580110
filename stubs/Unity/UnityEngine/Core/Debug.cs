// Stand-in for Unity's UnityEngine.Debug: logs to the console (unless Debug.unityLogger.logEnabled is false).
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public sealed class Logger
    {
        public bool logEnabled { get; set; } = true;
        public LogType filterLogType { get; set; } = LogType.Log;
    }

    public static class Debug
    {
        public static Logger unityLogger { get; } = new Logger();

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Player.Logged(type, text);
            if (!unityLogger.logEnabled || (type == LogType.Log && unityLogger.filterLogType < LogType.Log)
                || (type == LogType.Warning && unityLogger.filterLogType < LogType.Warning)) return;
            Console.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored here; in Unity it marks which object the editor selects
        /// when the console entry is clicked.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }
}
