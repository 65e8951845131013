// Stand-in for BepInEx.Logging (not the real logger): every message goes to StandIn.Log.Lines and, unless
// StandIn.Log.Quiet, to the console, formatted as BepInEx's console does ("[Info   :Source] text").
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable
    {
    }

    public partial class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>
        /// Goes straight to StandIn.Log; BepInEx's own source raises its LogEvent instead, and its
        /// registered listeners write the message.
        /// </summary>
        public void Log(LogLevel level, object data) => StandIn.Log.Write(level.ToString(), SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() => BepInEx.Logging.Logger.Sources.Remove(this);
    }

    public static partial class Logger
    {
        public static List<ILogSource> Sources { get; } = new List<ILogSource>();
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }
}
