using System;
using System.IO;

namespace RenreBex.Tools.Core.Utils
{
    /// <summary>
    /// Basic static logger for RenreBex Tools.
    /// Writes log messages to a text file in the system's temp directory.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// A single shared file in the user's temp folder; it is appended to forever unless
        /// ClearLog is called.
        /// </summary>
        private static readonly string LogFilePath =
            Path.Combine(Path.GetTempPath(), "RenreBex_Tools_Log.txt");

        public static void Info(string message)
        {
            // Time only with no date, so entries from different days cannot be told apart.
            WriteLog($"[INFO] {DateTime.Now:HH:mm:ss.fff} - {message}");
        }

        public static void Warning(string message)
        {
            WriteLog($"[WARNING] {DateTime.Now:HH:mm:ss.fff} - {message}");
        }

        public static void Error(string message, Exception ex = null)
        {
            WriteLog($"[ERROR] {DateTime.Now:HH:mm:ss.fff} - {message}");

            if (ex != null)
            {
                // The whole exception is written as one entry and an embedded newline splits it;
                // inner exceptions are not logged.
                WriteLog($"[EXCEPTION] {ex.Message}\n[STACKTRACE] {ex.StackTrace}");
            }
        }

        public static void ClearLog()
        {
            try
            {
                File.WriteAllText(LogFilePath, string.Empty);
            }
            catch
            {
                // Suppress file locking exceptions silently for logging
            }
        }

        public static string GetLogPath()
        {
            return LogFilePath;
        }

        /// <summary>
        /// Every write opens and closes the file, and write errors are dropped so logging can never
        /// break the caller.
        /// </summary>
        private static void WriteLog(string line)
        {
            try
            {
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            catch
            {
                // Suppress file locking exceptions silently for logging
            }
        }
    }
}
