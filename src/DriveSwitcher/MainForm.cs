/*
 * Hosts the editing window for the configuration that TrayContext owns. It reads a copy of the
 * config when it is built and again on every StateChanged event, and it rebuilds both lists from
 * that copy. Edits made in the location and drive dialogs go back through TrayContext save and
 * remove calls, each wrapped in Apply so that an exception becomes a warning. The activity box is
 * first filled from Log.Recent and then follows Log.LineWritten, with each line marshalled onto
 * the UI thread. When the user closes the window it is only hidden, so its event subscriptions
 * stay live until Dispose removes them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DriveSwitcher
{
    /// <summary>
    /// The Drive Switcher window. It lists the locations and the drives that apply in each;
    /// what they are now; whether to start with Windows; and the activity log.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly TrayContext app;
        /// <summary>
        /// Set while LoadSettings pushes stored values into numInterval and chkStartup, so the
        /// change handlers those assignments raise do not save the same values straight back
        /// through SaveGeneral.
        /// </summary>
        private bool loadingSettings;

        private readonly Label lblLocation = new Label
        {
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont!.FontFamily, 10.5F, FontStyle.Bold),
        };
        private readonly Label lblReason = new Label { AutoSize = true, ForeColor = SystemColors.GrayText };
        private readonly Label lblFeedback = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold),
        };
        /// <summary>
        /// Clears lblFeedback 6000 ms after it is started. Feedback restarts it on every message,
        /// so each new message gets the full six seconds.
        /// </summary>
        private readonly System.Windows.Forms.Timer feedbackTimer = new System.Windows.Forms.Timer { Interval = 6000 };
        private readonly PictureBox picLocation = new PictureBox
        {
            Size = new Size(32, 32),
            SizeMode = PictureBoxSizeMode.Zoom,
        };

        // Locations (servers) section
        private readonly ListView sitesList = NewList();
        private readonly Button btnAddSite = SideButton("Add location...");
        private readonly Button btnEditSite = SideButton("Edit location...");
        private readonly Button btnRemoveSite = SideButton("Remove location");

        // Drives section
        private readonly ListView drivesList = NewList();
        private readonly Button btnAdd = SideButton("Add drive...");
        private readonly Button btnEdit = SideButton("Edit drive...");
        private readonly Button btnRemove = SideButton("Remove drive");
        private readonly Button btnCheck = SideButton("Check now");

        /// <summary>
        /// Valid range is 10 to 3600 seconds. Assigning a Value outside Minimum and Maximum throws
        /// ArgumentOutOfRangeException, which is why LoadSettings clamps the stored interval first.
        /// </summary>
        private readonly NumericUpDown numInterval = new NumericUpDown
        {
            Minimum = 10,
            Maximum = 3600,
            Width = 80,
            Anchor = AnchorStyles.Left,
        };
        private readonly CheckBox chkStartup = new CheckBox
        {
            Text = "Start with Windows",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(20, 6, 3, 3),
        };
        /// <summary>
        /// Receives appended lines from the constructor and OnLogLine. It is emptied once it grows
        /// past 200,000 characters.
        /// </summary>
        private readonly TextBox txtLog = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9F),
            BackColor = SystemColors.Window,
        };

        /// <summary>
        /// Order matters here. BuildLayout creates the list columns before RefreshAll adds rows,
        /// and the settings handlers are attached only after LoadSettings has set the initial
        /// values.
        /// </summary>
        public MainForm(TrayContext app)
        {
            this.app = app;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Drive Switcher";
            Icon = TrayIcons.App;
            Font = SystemFonts.MessageBoxFont!;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(940, 720);
            MinimumSize = new Size(780, 600);

            BuildLayout();
            LoadSettings();
            RefreshAll();

            // Earlier log lines come from Log.Recent. Lines written after this point arrive
            // through OnLogLine.
            foreach (var line in Log.Recent())
                txtLog.AppendText(line + Environment.NewLine);

            // Both subscriptions are removed in Dispose. Because a user close only hides the form,
            // it keeps refreshing and logging while hidden.
            app.StateChanged += RefreshAll;
            Log.LineWritten += OnLogLine;

            btnAddSite.Click += (s, e) => AddSite();
            btnEditSite.Click += (s, e) => EditSite();
            btnRemoveSite.Click += (s, e) => RemoveSite();
            sitesList.DoubleClick += (s, e) => EditSite();
            sitesList.SelectedIndexChanged += (s, e) => UpdateButtons();
            // The Delete key takes the same confirmation path as the Remove button.
            sitesList.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) RemoveSite(); };

            btnAdd.Click += (s, e) => AddDrive();
            btnEdit.Click += (s, e) => EditDrive();
            btnRemove.Click += (s, e) => RemoveDrive();
            // The button only asks the app to check. RefreshAll disables it while app.Checking is
            // true.
            btnCheck.Click += (s, e) => app.RequestCheck();
            drivesList.DoubleClick += (s, e) => EditDrive();
            drivesList.SelectedIndexChanged += (s, e) => UpdateButtons();
            drivesList.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) RemoveDrive(); };

            // Every step of the spinner saves at once. For example, moving to 30 shows "Checking
            // every 30 seconds".
            numInterval.ValueChanged += (s, e) => SaveGeneral($"Checking every {numInterval.Value} seconds");
            chkStartup.CheckedChanged += (s, e) =>
                SaveGeneral(chkStartup.Checked ? "Will start with Windows" : "Won't start with Windows");
        }

        /// <summary>
        /// MultiSelect is off because SelectedSite and SelectedDrive read only SelectedItems[0].
        /// HideSelection is false so the selection stays visible while focus is on a side button.
        /// </summary>
        private static ListView NewList() => new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
        };

        /// <summary>
        /// Builds one column with five rows: the header and the settings row size to their content,
        /// and the remaining height is split 30% locations, 42% drives and 28% activity.
        /// </summary>
        private void BuildLayout()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(10),
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));        // header
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 30));     // locations
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 42));     // drives
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));        // settings
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 28));     // activity
            Controls.Add(root);

            // Header: location icon + name and network reason, with message on the right.
            var header = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                Margin = new Padding(3, 3, 3, 8),
            };
            // The icon and the feedback label size to their content, and the text column takes the
            // rest, which pushes lblFeedback to the right edge.
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var headerText = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
            };
            headerText.Controls.Add(lblLocation);
            headerText.Controls.Add(lblReason);
            header.Controls.Add(picLocation, 0, 0);
            header.Controls.Add(headerText, 1, 0);
            header.Controls.Add(lblFeedback, 2, 0);
            feedbackTimer.Tick += (s, e) =>
            {
                feedbackTimer.Stop();
                lblFeedback.Text = "";
            };
            root.Controls.Add(header, 0, 0);

            // Column widths are given for 96 DPI and scaled by the current DPI. At 144 DPI the
            // factor is 1.5, so the 150-pixel Location column becomes 225.
            var scale = CurrentAutoScaleDimensions.Width / 96f;
            sitesList.Columns.Add("Location", (int)(150 * scale));
            sitesList.Columns.Add("Server", (int)(130 * scale));
            sitesList.Columns.Add("IP addresses", (int)(200 * scale));
            sitesList.Columns.Add("Status", (int)(150 * scale));
            // Each resize stretches the Status column over the remaining width.
            sitesList.Resize += (s, e) => FitLastColumn(sitesList);
            root.Controls.Add(Section(
                "Locations - each place you work, and how to recognise its server",
                sitesList, btnAddSite, btnEditSite, btnRemoveSite), 0, 1);

            drivesList.Columns.Add("Location", (int)(110 * scale));
            drivesList.Columns.Add("Drive", (int)(50 * scale));
            drivesList.Columns.Add("Name", (int)(100 * scale));
            drivesList.Columns.Add("Network path (there)", (int)(160 * scale));
            drivesList.Columns.Add("Local folder (away)", (int)(170 * scale));
            drivesList.Columns.Add("Status", (int)(150 * scale));
            drivesList.Resize += (s, e) => FitLastColumn(drivesList);
            // The extra top margin sets Check now apart from the three edit buttons above it.
            btnCheck.Margin = new Padding(3, 15, 3, 3);
            root.Controls.Add(Section("Drives", drivesList, btnAdd, btnEdit, btnRemove, btnCheck), 0, 2);

            // Settings row: how often to check, and start with Windows.
            var settings = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                WrapContents = true,
                Margin = new Padding(3, 4, 3, 4),
            };
            settings.Controls.Add(new Label
            {
                Text = "Check every (seconds):",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 6, 6, 3),
            });
            settings.Controls.Add(numInterval);
            settings.Controls.Add(chkStartup);
            root.Controls.Add(settings, 0, 3);

            var logBox = new GroupBox
            {
                Text = "Activity",
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
            };
            logBox.Controls.Add(txtLog);
            root.Controls.Add(logBox, 0, 4);
        }

        private static GroupBox Section(string title, ListView list, params Button[] buttons)
        {
            // The list is added before the button panel. Docking is laid out from the last-added
            // control backwards, so the panel takes its right-hand strip first and the Fill list
            // takes what is left.
            var box = new GroupBox { Text = title, Dock = DockStyle.Fill, Padding = new Padding(8) };
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6, 0, 0, 0),
            };
            buttonPanel.Controls.AddRange(buttons);
            box.Controls.Add(list);
            box.Controls.Add(buttonPanel);
            return box;
        }

        /// <summary>
        /// Sizes itself to its text with padding, but is never narrower than 90 pixels.
        /// </summary>
        internal static Button UiButton(string text) => new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10, 4, 10, 4),
            MinimumSize = new Size(90, 0),
        };

        /// <summary>
        /// Buttons in a vertical column keep a uniform width by stretching across it.
        /// </summary>
        private static Button SideButton(string text)
        {
            var button = UiButton(text);
            button.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            // Replaces UiButton's 90-pixel minimum so all side buttons start at the same width.
            button.MinimumSize = new Size(130, 0);
            return button;
        }

        private void LoadSettings()
        {
            loadingSettings = true;
            var config = app.ConfigCopy();
            // Clamps the stored interval into the spinner's range. A stored 5 shows as 10, and
            // 7200 shows as 3600.
            numInterval.Value = Math.Max(numInterval.Minimum, Math.Min(numInterval.Maximum, config.CheckIntervalSeconds));
            chkStartup.Checked = config.StartWithWindows;
            loadingSettings = false;
        }

        private void SaveGeneral(string success)
        {
            if (loadingSettings) return;
            // Sends both current values together, whichever control changed, so one call always
            // saves the complete general settings.
            Apply(() => app.SaveGeneral((int)numInterval.Value, chkStartup.Checked), success, "Setting not saved");
        }

        /// <summary>
        /// Runs a change and reports the outcome under the header - an error raised by the
        /// change is shown as a warning instead of killing the whole app.
        /// </summary>
        private void Apply(Action change, string success, string failure)
        {
            try
            {
                change();
                Feedback(success, ok: true);
            }
            catch (Exception ex)
            {
                // The short failure text appears in the header. The fuller text, including the
                // exception message, appears in a modal warning that blocks until dismissed.
                Feedback(failure, ok: false);
                Warn($"{failure}: {ex.Message}");
            }
        }

        private void Feedback(string text, bool ok)
        {
            // The same green marks the current location in RefreshAll.
            lblFeedback.ForeColor = ok ? Color.FromArgb(30, 130, 50) : Color.Firebrick;
            lblFeedback.Text = (ok ? "✔ " : "✖ ") + text;
            // Stopping before starting restarts the countdown, so an older message's timer cannot
            // clear a newer message early.
            feedbackTimer.Stop();
            feedbackTimer.Start();
        }

        /// <summary>
        /// Tag holds the SiteConfig that RefreshAll attached to the row. With MultiSelect off there
        /// is at most one selected item.
        /// </summary>
        private SiteConfig? SelectedSite =>
            sitesList.SelectedItems.Count == 0 ? null : (SiteConfig)sitesList.SelectedItems[0].Tag!;

        private void AddSite()
        {
            // Passes null where EditSite passes the selected site, in both the dialog and
            // SaveLocation.
            using var dlg = new LocationEditForm(null, app.ConfigCopy());
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            Apply(() => app.SaveLocation(null, dlg.Result),
                $"Added location {dlg.Result.Name} - now add its drives", "Location not added");
        }

        private void EditSite()
        {
            var site = SelectedSite;
            if (site == null) return;
            using var dlg = new LocationEditForm(site, app.ConfigCopy());
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The originally selected site is passed with the dialog result, so the app can tell
            // which location the edit applies to.
            Apply(() => app.SaveLocation(site, dlg.Result), $"Updated location {dlg.Result.Name}", "Changes not saved");
        }

        private void RemoveSite()
        {
            var site = SelectedSite;
            if (site == null) return;
            // For two drives P and S this reads "Its 2 drive(s) (P:, S:) will be removed too."
            var detail = site.Drives.Count == 0
                ? "It has no drives."
                : $"Its {site.Drives.Count} drive(s) ({string.Join(", ", site.Drives.Select(d => d.Letter + ":"))}) will be removed too.";

            var answer = MessageBox.Show(this,
                $"Remove the location {site.Name}?\n\n{detail}\n\n" +
                "Yes - remove it and disconnect its drive letters now.\n" +
                "No - remove it but leave the letters as they are.\n\n" +
                "Files on the server and in the local folders are not touched.",
                "Remove location", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            // Cancel, which the box also returns when closed without choosing, aborts. Yes removes
            // the location and disconnects its letters, and No removes it but leaves the letters
            // as they are.
            if (answer == DialogResult.Cancel) return;
            var disconnect = answer == DialogResult.Yes;

            Apply(() => app.RemoveLocation(site, disconnect), $"Removed location {site.Name}", "Location not removed");
        }

        /// <summary>
        /// The row pairs a drive with its location because the same letter can be configured under
        /// more than one location.
        /// </summary>
        private DriveRow? SelectedDrive =>
            drivesList.SelectedItems.Count == 0 ? null : (DriveRow)drivesList.SelectedItems[0].Tag!;

        private void AddDrive()
        {
            var config = app.ConfigCopy();
            // A drive needs a location to belong to, so adding stops here when there is none.
            if (config.Locations.Count == 0)
            {
                Warn("Add a location first: drives belong to the location whose server they're on.");
                return;
            }

            // Pre-select the selected location or the selected drive's location.
            var siteId = SelectedSite?.Id ?? SelectedDrive?.Site.Id ?? config.Locations[0].Id;
            using var dlg = new DriveEditForm(siteId, null, config);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The two nulls mark a new drive. The target location is the one chosen in the dialog,
            // which may differ from the one preselected.
            Apply(() => app.SaveDrive(null, null, dlg.ResultSiteId, dlg.Result),
                $"Added {dlg.Result.Letter}: ({dlg.Result.DisplayName})", "Drive not added");
        }

        private void EditDrive()
        {
            var row = SelectedDrive;
            if (row == null) return;
            using var dlg = new DriveEditForm(row.Site.Id, row.Drive, app.ConfigCopy());
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Passes the old location and drive along with the location chosen in the dialog,
            // which can differ from the old one.
            Apply(() => app.SaveDrive(row.Site.Id, row.Drive, dlg.ResultSiteId, dlg.Result),
                $"Updated {dlg.Result.Letter}: ({dlg.Result.DisplayName})", "Changes not saved");
        }

        private void RemoveDrive()
        {
            var row = SelectedDrive;
            if (row == null) return;

            var drive = row.Drive;
            var answer = MessageBox.Show(this,
                $"Remove {drive.Letter}: ({drive.DisplayName}) at {row.Site.Name} from Drive Switcher?\n\n" +
                $"Yes - remove it and disconnect {drive.Letter}: now (unless another location uses {drive.Letter}:).\n" +
                $"No - remove it but leave {drive.Letter}: as it is.\n\n" +
                "Files on the server and in the local folder are not touched.",
                "Remove drive", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            if (answer == DialogResult.Cancel) return;
            var disconnect = answer == DialogResult.Yes;

            // The success text follows the choice made, for example "Removed P: and disconnected
            // it".
            Apply(() => app.RemoveDrive(row.Site.Id, drive, disconnect),
                $"Removed {drive.Letter}:" + (disconnect ? " and disconnected it" : " (letter left as it was)"),
                "Drive not removed");
        }

        /// <summary>
        /// Rebuilds the header and both lists from a fresh config copy. It runs at construction and
        /// on every StateChanged event.
        /// </summary>
        private void RefreshAll()
        {
            var config = app.ConfigCopy();

            // ToBitmap makes a new bitmap on every refresh, so the previous image is disposed only
            // after it has been replaced in the picture box.
            var oldImage = picLocation.Image;
            picLocation.Image = TrayIcons.For(app.Location).ToBitmap();
            oldImage?.Dispose();
            lblLocation.Text = app.Summary + (app.Checking ? "   - checking..." : "");
            lblReason.Text = app.LocationReason;
            btnCheck.Enabled = !app.Checking;

            // The selection is captured before Items.Clear discards it, then restored by matching
            // site Id.
            var selectedSiteId = SelectedSite?.Id;
            // BeginUpdate suppresses repainting until EndUpdate, while the list is rebuilt row by
            // row.
            sitesList.BeginUpdate();
            sitesList.Items.Clear();
            foreach (var site in config.Locations)
            {
                var here = app.SiteHere(site.Id, out var reason);
                // A site reported neither Away nor Home shows only the reason text.
                var status = here switch
                {
                    NetLocation.Away => $"Not here - {reason}",
                    NetLocation.Home => $"Here - {reason}",
                    _ => reason,
                };
                var item = new ListViewItem(new[] { site.Name, site.ServerName, site.IpList, status }) { Tag = site };
                if (here == NetLocation.Home) item.ForeColor = Color.FromArgb(30, 130, 50);
                sitesList.Items.Add(item);
                if (site.Id == selectedSiteId) item.Selected = true;
            }

            sitesList.EndUpdate();

            var selected = SelectedDrive;
            drivesList.BeginUpdate();
            drivesList.Items.Clear();
            // The drive selection is captured before the rebuild and restored by matching both
            // location Id and letter.
            foreach (var (site, d) in config.AllDrives)
            {
                var status = app.StatusFor(site.Id, d.Letter);
                var item = new ListViewItem(new[]
                {
                    site.Name,
                    $"{d.Letter}:",
                    d.Name,
                    d.NetworkPath,
                    d.LocalFolder,
                    status,
                }) { Tag = new DriveRow { Site = site, Drive = d } };

                // The status text's prefix chooses the colour: "Error" is red, "Not in use" is
                // grey, and anything else uses the default colour.
                if (status.StartsWith("Error"))
                    item.ForeColor = Color.Firebrick;
                else if (status.StartsWith("Not in use"))
                    item.ForeColor = SystemColors.GrayText;

                drivesList.Items.Add(item);

                if (selected != null && selected.Site.Id == site.Id && selected.Drive.Letter == d.Letter)
                    item.Selected = true;
            }

            drivesList.EndUpdate();
            // Runs after the rebuild because a previously selected row may no longer exist.
            UpdateButtons();
        }

        /// <summary>
        /// Makes the last column fill the rest of the list's width, so there's no empty
        /// strip to the right.
        /// </summary>
        private void FitLastColumn(ListView list)
        {
            // Gives the last column whatever the others leave, with at least 120 pixels at 96 DPI.
            // For example, columns of 150, 130 and 200 in an 800-pixel-wide list leave 800 - 480 -
            // 4 = 316 for Status.
            if (list.Columns.Count == 0) return;
            int others = 0;
            for (int i = 0; i < list.Columns.Count - 1; i++)
                others += list.Columns[i].Width;
            var width = list.ClientSize.Width - others - 4;   // small reserve to avoid a scrollbar
            list.Columns[list.Columns.Count - 1].Width = Math.Max((int)(120 * CurrentAutoScaleDimensions.Width / 96f), width);
        }

        private void UpdateButtons()
        {
            // Only the edit and remove buttons depend on selection. Check now is governed by
            // RefreshAll.
            btnEditSite.Enabled = btnRemoveSite.Enabled = SelectedSite != null;
            btnEdit.Enabled = btnRemove.Enabled = SelectedDrive != null;
        }

        private void OnLogLine(string line)
        {
            // BeginInvoke needs a window handle. The check also drops lines that arrive before the
            // handle exists or after disposal.
            if (!IsHandleCreated || IsDisposed) return;
            // LineWritten may be raised off the UI thread, so the append is posted to the UI
            // thread.
            BeginInvoke(new Action(() =>
            {
                // Once the box is over the limit, all of its text is discarded rather than just
                // the oldest lines.
                if (txtLog.TextLength > 200_000) txtLog.Clear();
                txtLog.AppendText(line + Environment.NewLine);
            }));
        }

        private void Warn(string message) =>
            MessageBox.Show(this, message, "Drive Switcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // On a small, high-scaled display the window's default size can be taller than
            // the whole screen - force it back inside the working area.
            var area = Screen.FromControl(this).WorkingArea;
            if (Width > area.Width || Height > area.Height)
            {
                // MinimumSize is lowered first. Otherwise the smaller Bounds would be pushed back
                // up to the old minimum.
                MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
                Bounds = new Rectangle(area.Left, area.Top, Math.Min(Width, area.Width), Math.Min(Height, area.Height));
            }

            // Columns are fitted here, once layout and DPI scaling have given the lists their real
            // widths.
            FitLastColumn(sitesList);
            FitLastColumn(drivesList);
        }

        /// <summary>Closing by the user only hides the window - Drive Switcher keeps running.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Any other close reason, such as the application exiting or Windows shutting down,
            // falls through to a normal close.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unhooking both events stops the app and the static Log from calling into a
                // disposed form or keeping it alive.
                app.StateChanged -= RefreshAll;
                feedbackTimer.Dispose();
                Log.LineWritten -= OnLogLine;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Row payload that pairs a drive with the location it belongs to.
        /// </summary>
        private sealed class DriveRow
        {
            public SiteConfig Site = null!;
            public DriveConfig Drive = null!;
        }
    }
}
