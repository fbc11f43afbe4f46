// A plain stand-in for the Unity engine, written from how this project's code uses it.
using System;
using System.Collections.Generic;

// The tests read what the stand-in records in place of a device (e.g. the URLs opened).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static string streamingAssetsPath { get; internal set; }

        // No browser here: the URLs asked for are only recorded.
        internal static readonly List<string> OpenedUrls = new List<string>();

        public static void OpenURL(string url) => OpenedUrls.Add(url);

        /// <summary>
        /// Unlike Unity, which closes the player, this only sets QuitRequested on EngineHost.
        /// </summary>
        public static void Quit() => EngineHost.QuitRequested = true;

        internal static void Report(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Report(message?.ToString(), "", LogType.Log);
        public static void LogWarning(object message) => Application.Report(message?.ToString(), "", LogType.Warning);
        public static void LogError(object message) => Application.Report(message?.ToString(), "", LogType.Error);
        public static void LogException(Exception exception) => Application.Report(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception);
    }

    /// <summary>
    /// The copy buffer here is a plain string that starts empty, unlike Unity, which reads and
    /// writes the system clipboard.
    /// </summary>
    public static class GUIUtility
    {
        /// <summary>The clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class EventCommandNames
    {
        public const string Paste = "Paste";
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }

        public RuntimeInitializeLoadType loadType { get; }
    }
}
