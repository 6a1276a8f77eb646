/*
 * Appends timestamped, level-tagged lines to one UTF-8 log file per day under LogDir. A lock
 * serialises writers and any I/O failure is swallowed.
 */
using System;
using System.IO;
using System.Text;
using MstMcp.Config;

namespace MstMcp.Logging
{
    public static class AddinLog
    {
        private static readonly object s_lock = new object();

        public static void Info(string message) { Write("INFO", message); }
        public static void Warn(string message) { Write("WARN", message); }
        public static void Error(string message) { Write("ERROR", message); }
        /// <summary>
        /// A null exception still adds a line break, so the message is followed by an empty line.
        /// </summary>
        public static void Error(string message, Exception ex) { Write("ERROR", message + Environment.NewLine + (ex == null ? "" : ex.ToString())); }

        private static void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message;
            try
            {
                lock (s_lock)
                {
                    // Recreated before each append, so logging resumes if the folder is removed
                    // while the add-in runs.
                    Directory.CreateDirectory(AddinConfig.LogDir);
                    File.AppendAllText(Path.Combine(AddinConfig.LogDir, "addin-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch
            {
                // Logging must never throw.
            }
        }
    }
}
