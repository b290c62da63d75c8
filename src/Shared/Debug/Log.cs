/*
 * Writes each message as one line on standard output, with a millisecond timestamp and the
 * upper-case level name padded to five characters. Messages more verbose than the current level,
 * which starts at Info, are dropped.
 */
using System;

namespace Shared.Debug
{
    public static class Log
    {
        private static readonly object WriteLock = new object();

        public static LogLevel Level { get; private set; } = LogLevel.Info;

        /// <summary>
        /// Levels grow with verbosity, so Debug is enabled when the level is Debug, Trace or Dump.
        /// </summary>
        public static bool IsDebugEnabled => Level >= LogLevel.Debug;
        public static bool IsTraceEnabled => Level >= LogLevel.Trace;
        public static bool IsDumpEnabled => Level >= LogLevel.Dump;

        public static void SetLevel(LogLevel level)
        {
            Level = level;
        }

        public static void Fatal(string message) => Write(LogLevel.Fatal, message);
        public static void Error(string message) => Write(LogLevel.Error, message);
        public static void Warn(string message) => Write(LogLevel.Warn, message);
        public static void Info(string message) => Write(LogLevel.Info, message);
        public static void Debug(string message) => Write(LogLevel.Debug, message);
        public static void Trace(string message) => Write(LogLevel.Trace, message);
        public static void Dump(string message) => Write(LogLevel.Dump, message);

        private static void Write(LogLevel level, string message)
        {
            // With the level at Info, Fatal through Info are written and Debug returns here.
            if (level > Level)
            {
                return;
            }

            // The lock keeps lines from concurrent callers whole, each one flushed before the next
            // is written.
            lock (WriteLock)
            {
                Console.Out.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpper(),-5} {message}");
                Console.Out.Flush();
            }
        }
    }
}
