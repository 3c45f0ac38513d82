/*
 * Writes every log line to standard error as the level, a space and the message, for example "WARN
 * message". Every level is written, with no filtering.
 */
using System;

namespace Shared.Debug
{
    public static class Log
    {
        public static void Trace(string message) => Write("TRACE", message);
        public static void Debug(string message) => Write("DEBUG", message);
        public static void Info(string message) => Write("INFO", message);
        public static void Warn(string message) => Write("WARN", message);
        public static void Error(string message) => Write("ERROR", message);

        private static void Write(string level, string message) => Console.Error.WriteLine($"{level} {message}");
    }
}
