// Stand-in for the host engine (UnityEngine): Application, Debug (console log), Screen and Random.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Game_Data");
        /// <summary>
        /// A fixed string here, while Unity reports the version of the engine actually running.
        /// </summary>
        public static string unityVersion => "2021.3.33f1";
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        // Every Debug.Log* message passes here (host part may subscribe).
        public static event LogCallback logMessageReceived;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        static void Write(LogType type, object message, string stack = "")
        {
            string text = message == null ? "Null" : message.ToString();
            string prefix = type == LogType.Log ? "" : type == LogType.Warning ? "[Warning] " : "[Error] ";
            Console.WriteLine(type == LogType.Exception && !string.IsNullOrEmpty(stack) ? prefix + text + "\n" + stack : prefix + text);
            // Log, LogWarning and LogError reach logMessageReceived with an empty stack trace
            // here, while Unity passes the caller's stack trace by default.
            Application.RaiseLog(text, stack ?? "", type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception)
        {
            string stack = exception?.StackTrace ?? "";
            stack = string.Join("\n", Array.FindAll(stack.Split('\n'), l => !l.Contains("System.Reflection.")));
            Write(LogType.Exception, exception == null ? "Null" : exception.GetType().FullName + ": " + exception.Message, stack);
        }
    }

    public static class Screen
    {
        // Host part may set the size directly.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; }
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public static class Random
    {
    }
}
