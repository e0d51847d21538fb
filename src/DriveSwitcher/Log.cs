/*
 * Appends timestamped lines to a log file in the app's config folder, keeps the last 300 in memory
 * for display, and raises LineWritten for each line. One lock serialises writers, and file errors
 * are swallowed so a logging failure doesn't reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DriveSwitcher
{
    internal static class Log
    {
        private static readonly object Sync = new object();
        private static readonly Queue<string> RecentLines = new Queue<string>();

        public static string FilePath => Path.Combine(AppConfig.Folder, "log.txt");

        public static event Action<string> LineWritten;

        public static void Write(string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss}  {1}", DateTime.Now, message);

            lock (Sync)
            {
                RecentLines.Enqueue(line);
                while (RecentLines.Count > 300) RecentLines.Dequeue();

                try
                {
                    Directory.CreateDirectory(AppConfig.Folder);

                    var info = new FileInfo(FilePath);
                    // Past 1,000,000 bytes the current file replaces log.old.txt, so at most two
                    // files exist.
                    if (info.Exists && info.Length > 1000000)   // keep the log small
                    {
                        string old = Path.Combine(AppConfig.Folder, "log.old.txt");
                        File.Delete(old);
                        File.Move(FilePath, old);
                    }

                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
                catch { }
            }

            // Raised outside the lock, on the writer's thread, so slow handlers don't hold up
            // other writers.
            LineWritten?.Invoke(line);
        }

        public static string[] Recent() { lock (Sync) return RecentLines.ToArray(); }
    }
}
