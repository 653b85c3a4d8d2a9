// Stand-in for Unity's runtime statics (UnityEngine.Time, Application, Debug, SceneManagement): driven by Stubs.Engine.
using System;
using System.IO;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Application
    {
        /// <summary>A folder under the temp dir, or the MUNSHOT_DATA environment variable when set.</summary>
        public static string persistentDataPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("MUNSHOT_DATA");
                var path = string.IsNullOrEmpty(env) ? Path.Combine(Path.GetTempPath(), "MunShotData") : env;
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static bool isPlaying => true;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Every Debug.Log* line; without a listener, warnings and errors go to standard error.</summary>
        public static event LogCallback logMessageReceived;

        internal static void Log(LogType type, string message, string stack)
        {
            if (logMessageReceived != null) logMessageReceived(message, stack ?? "", type);
            else if (type != LogType.Log) Console.Error.WriteLine("[Unity " + type + "] " + message + (stack != null ? "\n" + stack : ""));
        }
        internal static void ClearListeners() => logMessageReceived = null;
    }

    public static partial class Debug
    {
        public static void Log(object message) => Application.Log(LogType.Log, message?.ToString(), null);
        public static void LogWarning(object message) => Application.Log(LogType.Warning, message?.ToString(), null);
        public static void LogError(object message) => Application.Log(LogType.Error, message?.ToString(), null);
        public static void LogException(Exception exception) => Application.Log(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Only here so that the mod's `using UnityEngine.SceneManagement;` finds the namespace.</summary>
    public partial struct Scene { }
}
