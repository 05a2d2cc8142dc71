// Stand-in for Unity's Debug, Time and Application: log lines go to the console.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static bool IsLoggingEnabled() => true;

        private static void Write(LogType type, object message) => Console.WriteLine($"[{type}: Unity] {message}");
    }

    public static class Time
    {
        /// <summary>
        /// Advances by exactly Engine.FrameTime on each Engine.Frame call, whatever the wall-clock
        /// time, unlike Unity, where it follows real scaled time; deltaTime is likewise always 0.02
        /// here.
        /// </summary>
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = Engine.FrameTime;
        public static float fixedDeltaTime => Engine.FrameTime;
        public static float fixedTime => time;
    }

    public static class Application
    {
        private static readonly HttpClient browser = new HttpClient();

        /// <summary>Does what a browser does with the URL: a GET, in the background.</summary>
        public static void OpenURL(string url)
        {
            Debug.Log("Opening " + url);
            Task.Run(async () =>
            {
                try
                {
                    (await browser.GetAsync(url)).Dispose();
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"The browser could not open {url}: {e.Message}");
                }
            });
        }
    }
}

namespace UnityEngine
{
    /// <summary>Keys pressed this frame. Stand-in only: Press makes a key down during the next frame.</summary>
    public static class Input
    {
        private static HashSet<string> down = new HashSet<string>(), pressed = new HashSet<string>();

        public static bool GetKeyDown(string name) => down.Contains(name.ToLowerInvariant());

        public static void Press(string name)
        {
            lock (pressed) pressed.Add(name.ToLowerInvariant());
        }

        internal static void NextFrame()
        {
            lock (pressed)
            {
                down = pressed;
                pressed = new HashSet<string>();
            }
        }
    }
}
