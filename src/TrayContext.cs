/*
 * Keeps each configured location's drive letters pointed at either that location's server or a
 * local folder, and shows the result in a tray icon. The constructor sets up the tray menu, a
 * polling timer, a one-shot timer armed by network, power and session events, and a wait on the
 * show handle, and all of these lead to RequestCheck. RequestCheck runs RunCheck on a worker
 * thread, one at a time through a semaphore, and remembers one further request that arrives while
 * a check is running. RunCheck releases letters queued by edits, probes every location in
 * parallel, gives a server that stops answering one grace check, decides which location owns each
 * letter, and maps the drives. Work that touches the UI goes back to the UI thread through Post on
 * a hidden control.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DriveSwitcher
{
    /// <summary>
    /// The tray app. Each server location is checked independently; a drive letter is
    /// assigned to the server only if the location it belongs to sees its server,
    /// otherwise it points at that location's local folder.
    /// If a location that was at the server stops answering, it is rechecked once
    /// before any switch, so one dropped packet does not flick its drives about.
    /// </summary>
    internal sealed class TrayContext : ApplicationContext
    {
        /// <summary>
        /// Hidden control that exists only for its window handle, which Post uses to run work from
        /// timers and worker threads on the UI thread.
        /// </summary>
        private readonly Control ui;
        private readonly NotifyIcon tray;
        private readonly ToolStripMenuItem locationItem;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// One-shot timer, armed with Change and never periodic; re-arming replaces the pending due
        /// time, so a burst of events becomes a single check.
        /// </summary>
        private readonly System.Threading.Timer soon;
        private readonly RegisteredWaitHandle showWait;

        /// <summary>
        /// SaveSettings replaces this whole object and never edits it in place; a check that is
        /// already running keeps the snapshot it was started with.
        /// </summary>
        private volatile AppConfig config;
        /// <summary>
        /// Lets one check run at a time; RequestCheck takes it with a zero timeout and the worker
        /// task releases it.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Letters queued by ForgetDrive on the UI thread and unmapped at the start of the next
        /// RunCheck.
        /// </summary>
        private readonly ConcurrentQueue<string> lettersToRelease = new ConcurrentQueue<string>();
        /// <summary>
        /// Status text per drive, keyed "siteId|letter" and case-insensitive so "x" and "X" share
        /// an entry; every access locks the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Probe state per location Id, with case-sensitive keys; adding and removing entries
        /// happens under a lock on this dictionary.
        /// </summary>
        private readonly Dictionary<string, SiteState> sites = new Dictionary<string, SiteState>();
        /// <summary>
        /// Set when a check is asked for during a run; the worker clears it and posts exactly one
        /// more check, however many requests came in.
        /// </summary>
        private volatile bool recheckWanted;
        private MainForm form;

        public NetLocation Location { get; private set; }
        public string LocationReason { get; private set; } = "Not checked yet";
        public string Summary { get; private set; } = "Not checked yet";
        public bool Checking { get; private set; }

        public event Action StateChanged;

        /// <summary>
        /// Here is the last accepted probe result; Strikes is 0 or 1 and counts a held failure;
        /// AppliedLogin is the user name and password joined by a NUL from the last mapping, and
        /// stays null until the first one.
        /// </summary>
        private sealed class SiteState
        {
            public NetLocation Here;
            public int Strikes;
            public string AppliedLogin;
            public string Reason = "Not checked yet";
        }

        /// <summary>
        /// One planned drive letter: the location that owns it and whether it maps to the server or
        /// to the local folder.
        /// </summary>
        private sealed class Assignment
        {
            public SiteConfig Site;
            public DriveConfig Drive;
            public bool UseServer;
        }

        public TrayContext(bool atStartup, WaitHandle showEvent)
        {
            ui = new Control();
            // Reading Handle creates the window now, on the UI thread, so BeginInvoke in Post
            // works before any form is shown.
            _ = ui.Handle;
            config = AppConfig.Load();
            StartupManager.Apply(config.StartWithWindows);

            var menu = new ContextMenuStrip();
            locationItem = new ToolStripMenuItem("Not checked yet") { Enabled = false };
            var openItem = new ToolStripMenuItem("Open Drive Switcher", null, (s, e) => ShowMainForm());
            openItem.Font = new Font(openItem.Font, FontStyle.Bold);
            menu.Items.Add(locationItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(openItem);
            menu.Items.Add("Check now", null, (s, e) => RequestCheck());
            menu.Items.Add("About Drive Switcher", null, (s, e) => ShowAbout());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit", null, (s, e) => ExitThread());

            tray = new NotifyIcon
            {
                Icon = TrayIcons.Unknown,
                Text = "Drive Switcher",
                ContextMenuStrip = menu,
                Visible = true
            };
            // A left click opens the window; a right click shows the context menu.
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowMainForm(); };

            timer = new System.Windows.Forms.Timer { Interval = IntervalMs(config) };
            timer.Tick += (s, e) => RequestCheck();
            timer.Start();

            // Created disarmed; the callback runs on a thread pool thread, so it posts
            // RequestCheck to the UI thread instead of calling it directly.
            soon = new System.Threading.Timer(_ => Post(RequestCheck), null, Timeout.Infinite, Timeout.Infinite);
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            SystemEvents.SessionSwitch += OnSessionSwitch;

            // Because executeOnlyOnce is false, every signal of the handle, not just the first,
            // brings the main window up.
            showWait = ThreadPool.RegisterWaitForSingleObject(
                showEvent, (s, timedOut) => Post(ShowMainForm), null, Timeout.Infinite, false);

            // The window opens on a manual launch, and also at startup when no server is
            // configured yet.
            if (!atStartup || !config.IsServerConfigured)
                ShowMainForm();

            // At startup this waits up to 15 × 2 s = 30 s for a network to appear before the first
            // check; the check is posted afterwards whether or not one appeared.
            Task.Run(() =>
            {
                if (atStartup)
                {
                    for (int i = 0; i < 15 && !NetworkInterface.GetIsNetworkAvailable(); i++)
                        Thread.Sleep(2000);
                }
            }).ContinueWith(_ => Post(RequestCheck));
        }

        /// <summary>
        /// The UI gets a clone, so its edits do not touch the live config until SaveSettings swaps
        /// it in.
        /// </summary>
        public AppConfig ConfigCopy() => config.Clone();

        public string StatusFor(string siteId, string letter)
        {
            // A drive with no recorded status, because it was never applied or was forgotten,
            // returns "".
            lock (statuses) return statuses.TryGetValue(siteId + "|" + letter, out var s) ? s : "";
        }

        public NetLocation SiteHere(string siteId, out string reason)
        {
            // A location that has never been probed, or has been removed, reports Unknown with the
            // default reason.
            lock (sites)
                if (sites.TryGetValue(siteId, out var state)) { reason = state.Reason; return state.Here; }
            reason = "Not checked yet";
            return NetLocation.Unknown;
        }

        public void SaveSettings(AppConfig updated)
        {
            // Saving to disk comes first, so if Save throws, the live config and the timer stay
            // unchanged; a check then starts so mappings follow the new settings.
            updated.Save();
            config = updated;
            StartupManager.Apply(updated.StartWithWindows);
            timer.Interval = IntervalMs(updated);
            RaiseStateChanged();
            RequestCheck();
        }

        public void SaveGeneral(int intervalSeconds, bool startWithWindows)
        {
            var edited = config.Clone();
            edited.CheckIntervalSeconds = intervalSeconds;
            edited.StartWithWindows = startWithWindows;
            SaveSettings(edited);
        }

        public void SaveLocation(SiteConfig original, SiteConfig edited)
        {
            var updated = config.Clone();
            // Matches by Id; a null original, or an Id that is no longer present, adds the edited
            // location as a new one.
            int i = original == null ? -1 : updated.Locations.FindIndex(l => l.Id == original.Id);
            if (i >= 0) updated.Locations[i] = edited;
            else updated.Locations.Add(edited);
            Log.Write(original == null ? $"Location {edited.Name}: added." : $"Location {edited.Name}: updated.");
            SaveSettings(updated);
        }

        public void RemoveLocation(SiteConfig site, bool disconnectNow)
        {
            var updated = config.Clone();
            updated.Locations.RemoveAll(l => l.Id == site.Id);
            // Each drive's status is dropped; with disconnectNow its letter is queued, and
            // RunCheck skips any letter another location still defines.
            foreach (var drive in site.Drives)
                ForgetDrive(site.Id, drive.Letter, disconnectNow);
            lock (sites) sites.Remove(site.Id);
            Log.Write($"Location {site.Name}: removed with its {site.Drives.Count} drive(s).");
            SaveSettings(updated);
        }

        public void SaveDrive(string originalSiteId, DriveConfig original, string siteId, DriveConfig edited)
        {
            var updated = config.Clone();
            // Throws if the target location was removed in the meantime, before anything is
            // changed.
            var target = updated.FindLocation(siteId)
                ?? throw new InvalidOperationException("That location no longer exists.");
            if (original != null)
            {
                updated.FindLocation(originalSiteId)?.Drives.RemoveAll(d => d.Letter.Equals(original.Letter, StringComparison.OrdinalIgnoreCase));
                // The old letter is released only when the letter or the location changed; an edit
                // that keeps both leaves the current mapping in place.
                if (!original.Letter.Equals(edited.Letter, StringComparison.OrdinalIgnoreCase) || originalSiteId != siteId)
                    ForgetDrive(originalSiteId, original.Letter, true);
            }
            // An existing drive in the target location with the same letter is replaced, not
            // duplicated.
            target.Drives.RemoveAll(d => d.Letter.Equals(edited.Letter, StringComparison.OrdinalIgnoreCase));
            target.Drives.Add(edited);
            target.Drives = target.Drives.OrderBy(d => d.Letter).ToList();
            Log.Write(original == null
                ? $"Drive {edited.Letter}: added to {target.Name}."
                : $"Drive {edited.Letter} ({target.Name}): updated.");
            SaveSettings(updated);
        }

        public void RemoveDrive(string siteId, DriveConfig drive, bool disconnectNow)
        {
            var updated = config.Clone();
            var owner = updated.FindLocation(siteId);
            owner?.Drives.RemoveAll(d => d.Letter.Equals(drive.Letter, StringComparison.OrdinalIgnoreCase));
            ForgetDrive(siteId, drive.Letter, disconnectNow);
            Log.Write($"Drive {drive.Letter} ({owner?.Name}): removed from the list.");
            SaveSettings(updated);
        }

        private void ForgetDrive(string siteId, string letter, bool releaseLetter)
        {
            if (releaseLetter) lettersToRelease.Enqueue(letter);
            lock (statuses) statuses.Remove(siteId + "|" + letter);
        }

        public void RequestCheck()
        {
            // Non-blocking: while a check holds the gate, the request only sets the follow-up
            // flag.
            if (!gate.Wait(0)) { recheckWanted = true; return; }
            Checking = true;
            RaiseStateChanged();
            // Snapshot of the config, taken once so the whole check works from one consistent
            // config.
            var cfg = config;
            Task.Run(() =>
            {
                try { RunCheck(cfg); }
                catch (Exception ex) { Log.Write("Check failed: " + ex.Message); }
                finally
                {
                    // Runs even when RunCheck throws, so the gate is always released and the tray
                    // updated.
                    Checking = false;
                    gate.Release();
                    Post(UpdateTray);
                    if (recheckWanted) { recheckWanted = false; Post(RequestCheck); }
                }
            });
        }

        private void RunCheck(AppConfig cfg)
        {
            while (lettersToRelease.TryDequeue(out var letter))
            {
                // A letter still defined in the config is left alone; for example, a drive moved
                // to another location under the same letter is handled by that location's mapping
                // below.
                if (cfg.AllDrives.Any(x => x.Drive.Letter.Equals(letter, StringComparison.OrdinalIgnoreCase))) continue;
                try { DriveManager.Release(letter); }
                catch (Exception ex) { Log.Write(ex.Message); }
            }

            // Ask every location whether its own server can be seen right now, at the same time.
            var probes = cfg.Locations.Select(site => Task.Run(() =>
            {
                // Each location is probed on its own task, so a check takes about as long as the
                // slowest location, not the sum; a probe that throws makes WaitAll throw and fails
                // the whole check.
                NetLocation here = LocationDetector.Detect(site, out string reason);
                return (site, here, reason);
            })).ToArray();
            Task.WaitAll(probes);

            var atSites = new List<SiteConfig>();
            var holdSites = new List<SiteConfig>();
            var changes = new List<string>();
            bool recheckSoon = false;

            foreach (var (site, here, reason) in probes.Select(t => t.Result))
            {
                SiteState state;
                lock (sites) if (!sites.TryGetValue(site.Id, out state)) sites[site.Id] = state = new SiteState();

                // A good server that suddenly stops answering may be one dropped packet.
                if (here == NetLocation.Away && state.Here == NetLocation.Home && state.Strikes < 1)
                {
                    state.Strikes++;
                    Log.Write($"{site.Name}: server did not answer ({reason}); checking again in 10 seconds before switching.");
                    holdSites.Add(site);
                    recheckSoon = true;
                    continue;
                }

                // Any result that is not held clears the strike, so a server that answers again
                // starts fresh.
                state.Strikes = 0;
                if (here != state.Here)
                {
                    Log.Write(site.Name + ": " + (here == NetLocation.Home ? "here" : here == NetLocation.Away ? "not here" : "not set up") + " - " + reason);
                    // No balloon for changes to or from Unknown, such as the first check after
                    // launch or a location that is not set up.
                    if (state.Here != NetLocation.Unknown && here != NetLocation.Unknown)
                        changes.Add(here == NetLocation.Home ? "Arrived at " + site.Name : "Left " + site.Name);
                }
                state.Here = here;
                state.Reason = reason;
                if (here == NetLocation.Home) atSites.Add(site);
            }

            // Re-arming the shared timer to 10 s replaces any delay that an event set earlier.
            if (recheckSoon) soon.Change(10000, Timeout.Infinite);
            UpdateSummary(cfg, atSites, holdSites);
            if (changes.Count > 0)
            {
                string tip = string.Join(". ", changes) + ". "
                    + (atSites.Count > 0 ? "Drives for " + string.Join(", ", atSites.Select(s => s.Name)) + " point at the server." : "Drives point at your local folders.");
                Post(() => tray.ShowBalloonTip(4000, "Drive Switcher", tip, ToolTipIcon.Info));
            }

            // Decide where every drive letter should go. A location holding onto a
            // good server for one more check keeps the letters it already has.
            var plan = new Dictionary<string, Assignment>(StringComparer.OrdinalIgnoreCase);
            // Drives that lose their letter to another location, with the name of the location
            // that owns it.
            var blocked = new List<(SiteConfig Site, DriveConfig Drive, string Owner)>();

            // The first location to claim a letter keeps it and later claimants are recorded as
            // blocked; the loops below give priority to locations found here, then held ones, then
            // the rest in config order. For example, if A is here, B is away and both define X:,
            // then X: goes to A's server and B's X: is marked "Not in use".
            void Add(SiteConfig site, bool useServer)
            {
                foreach (var drive in site.Drives)
                {
                    if (plan.TryGetValue(drive.Letter, out var owner))
                        blocked.Add((site, drive, owner.Site.Name));
                    else
                        plan[drive.Letter] = new Assignment { Site = site, Drive = drive, UseServer = useServer };
                }
            }

            foreach (var site in atSites) Add(site, true);
            foreach (var site in holdSites) Add(site, true);
            foreach (var site in cfg.Locations.Where(l => !atSites.Contains(l) && !holdSites.Contains(l))) Add(site, false);

            foreach (var b in blocked)
                SetStatus(b.Site, b.Drive, $"Not in use: {b.Drive.Letter}: is being used for {b.Owner}");

            // When a location's user name or password differs from what was last applied, its
            // existing network mappings are dropped so that UseNetwork reconnects with the new
            // login; on the first mapping AppliedLogin is null and this step is skipped. Only
            // letters this location owns in the plan are touched.
            foreach (var site in atSites)
            {
                var state = sites[site.Id];
                string login = site.UserName + "\0" + site.Password;
                if (state.AppliedLogin != null && state.AppliedLogin != login)
                {
                    Log.Write($"{site.Name}: login changed - reconnecting its drives.");
                    foreach (var drive in site.Drives.Where(d => plan[d.Letter].Site == site))
                    {
                        try { if (DriveManager.GetLetterInfo(drive.Letter).State == LetterState.Network) DriveManager.Release(drive.Letter); }
                        catch (Exception ex) { Log.Write(ex.Message); }
                    }
                }
            }

            // Held locations are in the plan, so no one else takes their letters, but they are not
            // applied, so their current server drives stay untouched during the grace check.
            var holding = new HashSet<SiteConfig>(holdSites);
            // At most two passes: UseNetwork can set retry through ref, and if any drive sets it,
            // every assignment that is not held is applied once more.
            for (int pass = 0; pass < 2; pass++)
            {
                bool retry = false;
                foreach (var a in plan.Values.Where(a => !holding.Contains(a.Site)))
                {
                    string status;
                    try
                    {
                        status = a.UseServer
                            ? DriveManager.UseNetwork(a.Drive, a.Site.UserName, a.Site.Password, ref retry)
                            : DriveManager.UseLocalFolder(a.Drive);
                    }
                    catch (Exception e) { status = "Error: " + e.Message; }
                    SetStatus(a.Site, a.Drive, status);
                }
                if (!retry) break;
            }

            // The login is recorded only after mapping, and only for locations found here; held
            // locations keep their earlier value.
            foreach (var site in atSites)
                sites[site.Id].AppliedLogin = site.UserName + "\0" + site.Password;
        }

        private void SetStatus(SiteConfig site, DriveConfig drive, string status)
        {
            string previous;
            lock (statuses)
            {
                statuses.TryGetValue(site.Id + "|" + drive.Letter, out previous);
                statuses[site.Id + "|" + drive.Letter] = status;
            }
            // Only errors are logged, and only when the text differs from the previous status, so
            // an error that persists is logged once rather than on every poll.
            if (status != previous && status.StartsWith("Error"))
                Log.Write($"{drive.Letter}: ({site.Name}) {status}");
        }

        private void UpdateSummary(AppConfig cfg, List<SiteConfig> atSites, List<SiteConfig> holdSites)
        {
            // Held locations count as here, so the tray does not show Away during a grace check;
            // "not set up" takes precedence over both.
            var here = atSites.Concat(holdSites).ToList();
            if (!cfg.IsServerConfigured)
            {
                Location = NetLocation.Unknown;
                Summary = "Not set up";
                LocationReason = "Add a location to get started";
            }
            else if (here.Count > 0)
            {
                Location = NetLocation.Home;
                Summary = "At " + string.Join(" + ", here.Select(s => s.Name));
                LocationReason = "Drives for " + (here.Count == 1 ? "this location" : "these locations")
                    + " point at the server; any others use local folders.";
            }
            else
            {
                Location = NetLocation.Away;
                Summary = "Away (local folders)";
                LocationReason = "None of your locations' servers answered, so all drives use local folders.";
            }
        }

        /// <summary>
        /// Network changes wait 4 s, resume from sleep 8 s and unlock 2 s; all of them re-arm the
        /// same timer, so the latest event's delay wins.
        /// </summary>
        private void OnNetworkChanged(object sender, EventArgs e) => CheckSoon(4000);
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) => CheckSoon(4000);
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume) CheckSoon(8000);
        }
        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionUnlock) CheckSoon(2000);
        }

        private void CheckSoon(int delayMs) => soon.Change(delayMs, Timeout.Infinite);

        public void ShowMainForm()
        {
            // The form is reused while it lives and created again once it has been disposed.
            if (form == null || form.IsDisposed) form = new MainForm(this);
            form.Show();
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.Activate();
        }

        public static void ShowAbout(IWin32Window owner = null)
        {
            var asm = typeof(TrayContext).Assembly;
            string version = asm.GetName().Version.ToString(3);
            string copyright = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyCopyrightAttribute)))?.Copyright ?? "";
            MessageBox.Show(owner,
                "Drive Switcher " + version + "\n\n" +
                "Server drives at each of your locations, local sync folders when away - on the same drive letters.\n\n" +
                copyright + " (ABN 12 345 678 901)\n" +
                "Free to use and share unmodified. Provided as is, without warranty.\n" +
                "Use at your own risk: Contoso accepts no liability for damage from its use or misuse.\n" +
                "See LICENSE.txt in the program folder for the full licence.",
                "About Drive Switcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void UpdateTray()
        {
            tray.Icon = TrayIcons.For(Location);
            string text = "Drive Switcher - " + Summary;
            // NotifyIcon text is limited to 63 characters, so longer text is cut to 60 characters
            // plus "...", which is exactly 63.
            tray.Text = text.Length > 63 ? text.Substring(0, 60) + "..." : text;
            locationItem.Text = Summary;
            RaiseStateChanged();
        }

        private void RaiseStateChanged() => StateChanged?.Invoke();

        private void Post(Action action)
        {
            // BeginInvoke queues the action without waiting; a disposed control is skipped and
            // InvalidOperationException is ignored, so late callbacks from workers do nothing
            // during shutdown.
            try { if (!ui.IsDisposed) ui.BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Configured seconds below 10, including zero or negative values, become 10 s; for example
        /// 5 gives 10000 ms and 30 gives 30000 ms.
        /// </summary>
        private static int IntervalMs(AppConfig cfg) => Math.Max(10, cfg.CheckIntervalSeconds) * 1000;

        protected override void ExitThreadCore()
        {
            // NetworkChange and SystemEvents are static events, so handlers that stay attached
            // keep this context reachable and would keep firing after exit.
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            // Passing null unregisters without signalling anything; the mapped drives themselves
            // are deliberately left as they are.
            showWait.Unregister(null);
            timer.Stop();
            soon.Dispose();
            tray.Visible = false;
            tray.Dispose();
            form?.Dispose();
            Log.Write("Exited (drive letters left as they were).");
            base.ExitThreadCore();
        }
    }
}
