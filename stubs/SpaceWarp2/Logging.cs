// Stand-in for SpaceWarp2's logging (SpaceWarp2.API.Logging): each line goes to the loader's log sink.
using System;

namespace SpaceWarp2.API.Logging
{
    public partial interface ILogger
    {
        void LogInfo(object message);
        void LogWarning(object message);
        void LogError(object message);
    }

    /// <summary>A logger that hands each line, with its level ("Info", "Warning", "Error"), to a sink.</summary>
    public sealed partial class SinkLogger : ILogger
    {
        /// <summary>Where every mod's lines go; the host prints them.</summary>
        public static Action<string, string> Sink = (level, line) => Console.WriteLine($"[{level}] {line}");

        public void LogInfo(object message) => Sink("Info", message?.ToString());
        public void LogWarning(object message) => Sink("Warning", message?.ToString());
        public void LogError(object message) => Sink("Error", message?.ToString());
    }
}
