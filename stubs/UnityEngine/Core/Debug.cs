// Plain stand-in for the Unity engine: Debug (one line a message on standard output),
// Application, QualitySettings, and GUI.Label (kept as what this frame drew).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static void Write(LogType type, string message, string stackTrace = "")
        {
            // Only "[Type] message" goes to standard output; the stack trace is passed to
            // listeners but never printed.
            Console.Out.WriteLine($"[{type}] {message}");
            Application.Raise(message, stackTrace, type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        /// <summary>
        /// context is ignored here; in Unity it lets the Console highlight the object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);

        public static void LogException(Exception exception)
            => Write(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "");

        public static void LogException(Exception exception, Object context) => LogException(exception);
        /// <summary>
        /// Draws nothing here.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action<bool> focusChanged;

        public static bool isPlaying => true;
        public static bool isFocused { get; private set; } = true;
        public static int targetFrameRate { get; set; } = -1;

        internal static void Raise(string message, string stackTrace, LogType type) => logMessageReceived?.Invoke(message, stackTrace, type);

        internal static void Focus(bool focused)
        {
            isFocused = focused;
            focusChanged?.Invoke(focused);
        }

        internal static void Reset()
        {
            isFocused = true;
            targetFrameRate = -1;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class GUI
    {
        internal static readonly List<(Rect position, string text)> drawn = new List<(Rect, string)>();

        internal static void BeginFrame() => drawn.Clear();

        public static void Label(Rect position, string text)
        {
            if (Event.current != null && Event.current.type == EventType.Repaint) drawn.Add((position, text));
        }
    }
}
