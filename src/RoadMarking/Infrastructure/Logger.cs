/*
 * Appends timestamped lines tagged by level to one fixed text file in the temp folder. Each write
 * opens the file again and appends to it, and any file error is swallowed silently.
 */
using System;
using System.IO;

namespace RoadMarking.Infrastructure
{
    public static class Logger
    {
        private static readonly string LogFilePath = Path.Combine(Path.GetTempPath(), "RoadMarking_Log.txt");

        public static void Info(string message)
        {
            // The timestamp holds only the time of day, so entries from different days in the same
            // file share one format.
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
                // The message and stack trace go into a single write, joined by a bare \n rather
                // than Environment.NewLine.
                WriteLog($"[EXCEPTION] {ex.Message}\n[STACKTRACE] {ex.StackTrace}");
            }
        }
        
        public static void ClearLog()
        {
            try
            {
                // Truncates the file to zero length and creates it if it is absent.
                File.WriteAllText(LogFilePath, string.Empty);
            }
            catch { }
        }

        public static string GetLogPath() => LogFilePath;

        private static void WriteLog(string line)
        {
            try
            {
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            catch { }
        }
    }
}
