// Stand-in for the engine's Debug and Application: log lines go to standard error (standard
// output carries the browser's messages) and to the log callbacks.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Application.Write(LogType.Log, message?.ToString() ?? "Null");

        public static void LogWarning(object message) => Application.Write(LogType.Warning, message?.ToString() ?? "Null");

        public static void LogError(object message) => Application.Write(LogType.Error, message?.ToString() ?? "Null");

        // Nothing renders, so the debug lines are not drawn.
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }

        public static void LogException(Exception exception) => Application.Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Called on the main thread only; lines from other threads come at the next frame.</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>Called on the thread that logged.</summary>
        public static event LogCallback logMessageReceivedThreaded;

        private static readonly System.Collections.Concurrent.ConcurrentQueue<(string, string, LogType)> pendingMainThread = new System.Collections.Concurrent.ConcurrentQueue<(string, string, LogType)>();

        public static bool isPlaying => true;

        public static string dataPath => System.IO.Directory.GetCurrentDirectory();

        public static void Quit() => EngineLoop.RequestQuit();

        internal static void Write(LogType type, string message, string stackTrace = null)
        {
            stackTrace ??= type == LogType.Log ? "" : Environment.StackTrace;
            Console.Error.WriteLine(type == LogType.Log ? message : $"{type}: {message}");
            logMessageReceivedThreaded?.Invoke(message, stackTrace, type);
            if (EngineLoop.IsMainThread) logMessageReceived?.Invoke(message, stackTrace, type);
            else pendingMainThread.Enqueue((message, stackTrace, type));
        }

        internal static void FlushThreadedLog()
        {
            while (pendingMainThread.TryDequeue(out var entry)) logMessageReceived?.Invoke(entry.Item1, entry.Item2, entry.Item3);
        }
    }
}
