/*
 * Provides three start paths. With --release-drives it releases each configured letter once,
 * logging any failure, and exits without UI. A second instance signals the named show event and
 * exits. The first instance holds the mutex and event, logs unhandled errors, and runs
 * TrayContext.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DriveSwitcher
{
    internal static class Program
    {
        /// <summary>
        /// The Local\ prefix limits both named objects to the current session.
        /// </summary>
        private const string MutexName = @"Local\DriveSwitcher.SingleInstance";
        private const string ShowEventName = @"Local\DriveSwitcher.ShowWindow";

        [STAThread]
        private static void Main(string[] args)
        {
            // --release-drives: release every configured drive letter once, then exit.
            if (args.Any(a => a.Equals("--release-drives", StringComparison.OrdinalIgnoreCase)))
            {
                // Upper-casing before Distinct releases a letter set as "p" and "P" only once. A
                // failure on one letter does not stop the rest.
                foreach (var d in AppConfig.Load().AllDrives.Select(x => x.Drive.Letter.ToUpperInvariant()).Distinct())
                {
                    try { DriveManager.Release(d); }
                    catch (Exception ex) { Log.Write(ex.Message); }
                }
                return;
            }

            // The mutex is held for as long as Main runs.
            using var single = new Mutex(true, MutexName, out var isFirst);
            if (!isFirst)
            {
                try
                {
                    using var show = EventWaitHandle.OpenExisting(ShowEventName);
                    show.Set();
                }
                catch { }
                return;
            }

            using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) => Log.Write($"Unexpected error: {e.Exception.Message}");
            AppDomain.CurrentDomain.UnhandledException +=
                (s, e) => Log.Write($"Fatal error: {(e.ExceptionObject as Exception)?.Message}");

            var startup = args.Any(a => a.Equals("--startup", StringComparison.OrdinalIgnoreCase));
            Log.Write(startup ? "Started with Windows." : "Started.");

            Application.Run(new TrayContext(startup, showEvent));
        }
    }
}
