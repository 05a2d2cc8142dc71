/*
 * Routes the mod's log calls to a BepInEx log source once Init has supplied one, and to the
 * console with a "[Level : Gauntlet]:" tag before that. Each level has a variant that puts the
 * caller's source path, line and member in front of the message, and a _NoCallerPrefix variant
 * that passes the data through unchanged. Every write happens under one shared lock, which also
 * guards the single reused StringBuilder that formats caller prefixes. The length of path prefix
 * to strip is measured once, in the static constructor.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace RoRGauntlet
{
    internal static class Log
    {
        /// <summary>
        /// Reused for every caller-prefixed message instead of allocating a builder per call; it is
        /// only touched while _logLock is held, and 256 is just its starting capacity.
        /// </summary>
        private static readonly StringBuilder _sharedStringBuilder = new(256);
        /// <summary>
        /// Leading characters cut from each caller path, fixed once at type initialization; zero
        /// means full paths are logged.
        /// </summary>
        private static readonly int _cachedCallerPathPrefixLength;

        static Log()
        {
            // Measured on this file's own compile-time path and then cut from every caller's path,
            // so it relies on all callers sharing this file's path up to and including the
            // "Gauntlet\src\" folder.
            _cachedCallerPathPrefixLength = determineCallerPathPrefixLength();

            // needed to make sure logger isn't accessed concurrently, which could mess up log output
            _logLock = new();
        }

        /// <summary>
        /// Also protects _sharedStringBuilder, which each caller-prefixed method fills and reads
        /// while holding this lock.
        /// </summary>
        private static readonly object _logLock;

        /// <summary>
        /// Null until Init runs; while null, every method falls back to Console.WriteLine with its
        /// own level tag.
        /// </summary>
        private static ManualLogSource _logSource;


        /// <summary>
        /// Call at plugin startup; anything logged before this goes to the console instead.
        /// </summary>
        internal static void Init(ManualLogSource logSource) => _logSource = logSource;

        private static StringBuilder buildCallerLogString(string callerPath, string callerMemberName, int callerLineNumber, object data)
        {
            return _sharedStringBuilder.Clear()
                .Append(callerPath, _cachedCallerPathPrefixLength, callerPath.Length - _cachedCallerPathPrefixLength)
                .Append(':').Append(callerLineNumber)
                .Append(" (").Append(callerMemberName).Append("):")
                .Append(' ').Append(data);
        }


        /// <summary>
        /// Conditional("DEBUG") removes calls to this method, argument evaluation included, from
        /// builds compiled without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void Debug(object data,
                                   [CallerFilePath] string callerPath = "",
                                   [CallerMemberName] string callerMemberName = "",
                                   [CallerLineNumber] int callerLineNumber = -1)
        {
            // The string is built and written inside the lock; building it outside would let
            // another thread clear the shared builder mid-message.
            lock (_logLock)
            {
                string logData = buildCallerLogString(callerPath, callerMemberName, callerLineNumber, data).ToString();

                if (_logSource is not null)
                    _logSource.LogDebug(logData);
                else
                    global::System.Console.WriteLine("[Debug : Gauntlet]: " + logData);
            }
        }

        /// <summary>
        /// Also removed from non-DEBUG builds; data goes to the source as is, with no path or line
        /// prefix.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void Debug_NoCallerPrefix(object data)
        {
            lock (_logLock)
            {
                if (_logSource is not null)
                    _logSource.LogDebug(data);
                else
                    global::System.Console.WriteLine("[Debug : Gauntlet]: " + data);
            }
        }


        /// <summary>
        /// Always compiled in; callers normally pass only data, and the compiler fills in file
        /// path, member name and line.
        /// </summary>
        internal static void Error(object data,
                                   [CallerFilePath] string callerPath = "",
                                   [CallerMemberName] string callerMemberName = "",
                                   [CallerLineNumber] int callerLineNumber = -1)
        {
            lock (_logLock)
            {
                string logData = buildCallerLogString(callerPath, callerMemberName, callerLineNumber, data).ToString();

                if (_logSource is not null)
                    _logSource.LogError(logData);
                else
                    global::System.Console.WriteLine("[Error : Gauntlet]: " + logData);
            }
        }

        /// <summary>
        /// The _NoCallerPrefix variants hand data to the BepInEx source as an object; only the
        /// console fallback turns it into a string, by concatenation.
        /// </summary>
        internal static void Error_NoCallerPrefix(object data)
        {
            lock (_logLock)
            {
                if (_logSource is not null)
                    _logSource.LogError(data);
                else
                    global::System.Console.WriteLine("[Error : Gauntlet]: " + data);
            }
        }


        /// <summary>
        /// Same steps as Error, written at BepInEx's Fatal level.
        /// </summary>
        internal static void Fatal(object data,
                                   [CallerFilePath] string callerPath = "",
                                   [CallerMemberName] string callerMemberName = "",
                                   [CallerLineNumber] int callerLineNumber = -1)
        {
            lock (_logLock)
            {
                string logData = buildCallerLogString(callerPath, callerMemberName, callerLineNumber, data).ToString();

                if (_logSource is not null)
                    _logSource.LogFatal(logData);
                else
                    global::System.Console.WriteLine("[Fatal : Gauntlet]: " + logData);
            }
        }

        internal static void Fatal_NoCallerPrefix(object data)
        {
            lock (_logLock)
            {
                if (_logSource is not null)
                    _logSource.LogFatal(data);
                else
                    global::System.Console.WriteLine("[Fatal : Gauntlet]: " + data);
            }
        }


        /// <summary>
        /// Same steps as Error, at Info level; Message and Warning below differ only in level and
        /// console tag.
        /// </summary>
        internal static void Info(object data,
                                  [CallerFilePath] string callerPath = "",
                                  [CallerMemberName] string callerMemberName = "",
                                  [CallerLineNumber] int callerLineNumber = -1)
        {
            lock (_logLock)
            {
                string logData = buildCallerLogString(callerPath, callerMemberName, callerLineNumber, data).ToString();

                if (_logSource is not null)
                    _logSource.LogInfo(logData);
                else
                    global::System.Console.WriteLine("[Info : Gauntlet]: " + logData);
            }
        }

        internal static void Info_NoCallerPrefix(object data)
        {
            lock (_logLock)
            {
                if (_logSource is not null)
                    _logSource.LogInfo(data);
                else
                    global::System.Console.WriteLine("[Info : Gauntlet]: " + data);
            }
        }


        internal static void Message(object data,
                                     [CallerFilePath] string callerPath = "",
                                     [CallerMemberName] string callerMemberName = "",
                                     [CallerLineNumber] int callerLineNumber = -1)
        {
            lock (_logLock)
            {
                string logData = buildCallerLogString(callerPath, callerMemberName, callerLineNumber, data).ToString();

                if (_logSource is not null)
                    _logSource.LogMessage(logData);
                else
                    global::System.Console.WriteLine("[Message : Gauntlet]: " + logData);
            }
        }

        internal static void Message_NoCallerPrefix(object data)
        {
            lock (_logLock)
            {
                if (_logSource is not null)
                    _logSource.LogMessage(data);
                else
                    global::System.Console.WriteLine("[Message : Gauntlet]: " + data);
            }
        }


        internal static void Warning(object data,
                                     [CallerFilePath] string callerPath = "",
                                     [CallerMemberName] string callerMemberName = "",
                                     [CallerLineNumber] int callerLineNumber = -1)
        {
            lock (_logLock)
            {
                string logData = buildCallerLogString(callerPath, callerMemberName, callerLineNumber, data).ToString();

                if (_logSource is not null)
                    _logSource.LogWarning(logData);
                else
                    global::System.Console.WriteLine("[Warning : Gauntlet]: " + logData);
            }
        }

        internal static void Warning_NoCallerPrefix(object data)
        {
            lock (_logLock)
            {
                if (_logSource is not null)
                    _logSource.LogWarning(data);
                else
                    global::System.Console.WriteLine("[Warning : Gauntlet]: " + data);
            }
        }


        /// <summary>
        /// Writes at a level chosen at run time, with the caller prefix; unlike Debug it has no
        /// Conditional attribute, so Debug output is filtered out here in every build instead.
        /// </summary>
        internal static void LogType(LogLevel level, object data,
                                     [CallerFilePath] string callerPath = "",
                                     [CallerMemberName] string callerMemberName = "",
                                     [CallerLineNumber] int callerLineNumber = -1)
        {
            // HasFlag tests for the Debug bit, so a combined level such as Error | Debug, or All,
            // is dropped as well, not only Debug alone.
            if (level.HasFlag(LogLevel.Debug))
                return;

            lock (_logLock)
            {
                string logData = buildCallerLogString(callerPath, callerMemberName, callerLineNumber, data).ToString();

                if (_logSource is not null)
                    _logSource.Log(level, logData);
                else
                    global::System.Console.WriteLine($"[{level} : Gauntlet]: {logData}");
            }
        }

        /// <summary>
        /// Run-time level without the caller prefix, with the same Debug filtering as LogType.
        /// </summary>
        internal static void LogType_NoCallerPrefix(LogLevel level, object data)
        {
            if (level.HasFlag(LogLevel.Debug))
                return;

            lock (_logLock)
            {
                if (_logSource is not null)
                    _logSource.Log(level, data);
                else
                    global::System.Console.WriteLine($"[{level} : Gauntlet]: {data}");
            }
        }


        /// <summary>
        /// Called from the static constructor with no argument, so CallerFilePath supplies this
        /// file's own path. Returns the index just past the last "Gauntlet\src\":
        /// "C:\x\Gauntlet\src\Log.cs" has the match at 5, so 5 + 13 = 18 and "Log.cs" remains.
        /// </summary>
        internal static int determineCallerPathPrefixLength([CallerFilePath] string callerPath = null)
        {
            // LastIndexOf picks the deepest match if the folder name occurs more than once; the
            // backslash separators mean a path written with forward slashes does not match.
            int index = callerPath.LastIndexOf(@"Gauntlet\src\");
            if (index >= 0)
            {
                return index + @"Gauntlet\src\".Length;
            }

            // Written straight to the console because _logSource is still null during type
            // initialization; returning 0 makes later messages keep their full paths.
            global::System.Console.WriteLine($"[Warning : Gauntlet]: [{Main.PluginName}] Logger failed to determine caller path prefix length");
            return 0;
        }
    }
}
