using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriveSwitcher.Tests
{
    /// <summary>
    /// Each test starts with no settings, no log and an empty drive table (the stand-in's), all
    /// under the run's own HOME, and servers that are listeners on 127.0.0.1.
    /// </summary>
    public abstract class Harness : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "ds-test-" + Guid.NewGuid().ToString("N"));
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private TrayContext app;

        protected Harness()
        {
            if (Directory.Exists(AppConfig.Folder)) Directory.Delete(AppConfig.Folder, true);
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("DRIVESWITCHER_STUB_TABLE", TablePath);
        }

        private string TablePath => Path.Combine(Root, "drives.txt");
        protected string TableText => File.Exists(TablePath) ? File.ReadAllText(TablePath) : "";
        protected void AddToTable(string line) => File.AppendAllText(TablePath, line + "\n");

        protected TcpListener Listen()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            listeners.Add(listener);
            return listener;
        }

        protected static int PortOf(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

        protected static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            listener.Stop();
            return PortOf(listener);
        }

        protected static SiteConfig Site(string name, int port, params DriveConfig[] drives) => new SiteConfig
        {
            Name = name, ServerName = "localhost", ServerIps = { "127.0.0.1" }, Port = port, Drives = drives.ToList()
        };

        protected DriveConfig Drive(string letter, string share) => new DriveConfig
        {
            Letter = letter, NetworkPath = @"\\localhost\" + share, LocalFolder = Path.Combine(Root, share)
        };

        /// <summary>Starts the tray program on these locations, as Program does, and waits for its first check.</summary>
        internal TrayContext Start(params SiteConfig[] sites)
        {
            if (sites.Length > 0) new AppConfig { Locations = sites.ToList() }.Save();
            app = new TrayContext(false, new ManualResetEvent(false));
            WaitFor(() => app.Summary != "Not checked yet");
            Settle();
            return app;
        }

        protected void Check()
        {
            app.RequestCheck();
            Settle();
        }

        /// <summary>Waits for the running check and any check it queued, and the window's updates.</summary>
        protected void Settle()
        {
            do
            {
                WaitFor(() => !app.Checking);
                var pump = Stopwatch.StartNew();
                while (pump.ElapsedMilliseconds < 200) { Application.DoEvents(); Thread.Sleep(10); }
            } while (app.Checking);
        }

        private static void WaitFor(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            if (app != null)
            {
                Settle();
                app.ExitThread();
            }
            listeners.ForEach(l => l.Stop());
            Directory.Delete(Root, true);
        }
    }
}
