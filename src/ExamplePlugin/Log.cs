/*
 * Wraps a BepInEx log source and prefixes each message with the caller's file name and line, which
 * the compiler fills in through caller-info attributes. Init must run before any log call, because
 * each method uses the stored source without a null check.
 */
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace ExamplePlugin
{
    internal static class Log
    {
        private static ManualLogSource _logSource;

        internal static void Init(ManualLogSource logSource)
        {
            _logSource = logSource;
        }

        private static string Format(object data, string file, int line)
        {
            var fileName = Path.GetFileName(file);

            return $"[{fileName}:{line}] {data}";
        }

        /// <summary>
        /// Callers pass only data; the compiler supplies the file and line, replacing the defaults.
        /// </summary>
        internal static void Debug(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            _logSource.LogDebug(Format(data, file, line));
        }

        internal static void Error(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            _logSource.LogError(Format(data, file, line));
        }

        internal static void Fatal(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            _logSource.LogFatal(Format(data, file, line));
        }

        internal static void Info(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            _logSource.LogInfo(Format(data, file, line));
        }

        internal static void Message(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            _logSource.LogMessage(Format(data, file, line));
        }

        internal static void Warning(object data, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            _logSource.LogWarning(Format(data, file, line));
        }
    }
}
