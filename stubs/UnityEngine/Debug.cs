// Stand-in for Unity's Debug, Application and LogType (UnityEngine): logs go to standard error.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static partial class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message, "");
        public static void LogWarning(object message) => Write(LogType.Warning, message, "");
        public static void LogError(object message) => Write(LogType.Error, message, Environment.StackTrace);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");

        private static void Write(LogType type, object message, string stackTrace)
        {
            string text = message == null ? "Null" : message.ToString();
            System.Console.Error.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
            if (type == LogType.Exception) System.Console.Error.WriteLine(stackTrace);
            Application.RaiseLog(text, stackTrace, type);
        }
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>Stand-in only: set once Quit() was called; the start reads it.</summary>
        public static bool quitRequested { get; set; }
        /// <summary>
        /// In Unity, Application.isBatchMode is read-only. This stub gives it a setter.
        /// </summary>
        public static bool isBatchMode { get; set; }
        public static bool runInBackground { get; set; }
        /// <summary>
        /// In Unity, version and persistentDataPath are read-only and come from the build and the
        /// platform. Here they are fixed starting values that any code can overwrite.
        /// </summary>
        public static string version { get; set; } = "0.220.5";
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "IronGate", "Valheim");
        public static void Quit() => quitRequested = true;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler == null) return;
            foreach (LogCallback h in handler.GetInvocationList())
            {
                try
                {
                    h(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    System.Console.Error.WriteLine("Exception in log handler: " + e);
                }
            }
        }
    }
}
