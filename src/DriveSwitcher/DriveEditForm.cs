/*
 * Runs a modal dialog that adds or edits one drive and hands back a new DriveConfig and the chosen
 * location's Id through Result and ResultSiteId, leaving the passed drive and configuration
 * unmodified. The constructor fills the location list and calls FillLetters to build the letter
 * list for that location, attaching the event handlers only afterwards. Changing location reruns
 * FillLetters and may swap the server prefix in the network path. Accept validates the fields in
 * order, stops at the first failure with a warning, and closes with OK only when all pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DriveSwitcher
{
    /// <summary>Add or edit one drive. Drives can live at different locations, so the dialog has a location picker; changing it resuggests the server prefix and the taken letters.</summary>
    internal sealed class DriveEditForm : Form
    {
        /// <summary>
        /// The drive being edited, or null when adding. FillLetters uses it to keep the drive's own
        /// letter available.
        /// </summary>
        private readonly DriveConfig original;
        /// <summary>
        /// Null when adding. So only an edit excludes the drive's letter from the taken letters,
        /// and only at its original location.
        /// </summary>
        private readonly string originalSiteId;
        private readonly AppConfig config;

        private const int FieldWidth = 460;

        public DriveConfig Result { get; private set; }
        public string ResultSiteId { get; private set; }

        private SiteConfig SelectedSite
        {
            get { return (cboLocation.SelectedItem as SiteItem)?.Site; }
        }

        private readonly ComboBox cboLocation = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = FieldWidth, Anchor = AnchorStyles.Left | AnchorStyles.Right };
        private readonly ComboBox cboLetter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = FieldWidth, Anchor = AnchorStyles.Left | AnchorStyles.Right };
        private readonly TextBox txtName = new TextBox { Width = FieldWidth, Anchor = AnchorStyles.Left | AnchorStyles.Right };
        private readonly TextBox txtNetwork = new TextBox { Width = FieldWidth, Anchor = AnchorStyles.Left | AnchorStyles.Right };
        private readonly TextBox txtLocal = new TextBox { Width = FieldWidth, Anchor = AnchorStyles.Left | AnchorStyles.Right };
        private readonly Button btnBrowse = MainForm.UiButton("Browse...");
        /// <summary>
        /// OK has no DialogResult of its own, so the form stays open until Accept sets one, while
        /// Cancel closes directly.
        /// </summary>
        private readonly Button btnOk = MainForm.UiButton("OK");
        private readonly Button btnCancel = MainForm.UiButton("Cancel");

        public DriveEditForm(string siteId, DriveConfig original, AppConfig config)
        {
            this.original = original;
            this.originalSiteId = original == null ? null : siteId;
            this.config = config;

            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = original == null ? "Add drive" : "Edit drive " + original.Letter + ":";
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            btnCancel.DialogResult = DialogResult.Cancel;
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            BuildLayout();

            // Locations: the drive's own is selected, otherwise the first one.
            foreach (SiteConfig site in config.Locations)
            {
                SiteItem item = new SiteItem { Site = site };
                cboLocation.Items.Add(item);
                // A siteId matching no location leaves nothing selected, and the first location is
                // chosen below. With no locations the list stays empty and Accept refuses.
                if (site.Id == siteId) cboLocation.SelectedItem = item;
            }
            if (cboLocation.SelectedItem == null && cboLocation.Items.Count > 0) cboLocation.SelectedIndex = 0;

            // With no letter selected yet, FillLetters falls back to the original drive's letter,
            // so an edit opens on it.
            FillLetters();
            if (original != null)
            {
                txtName.Text = original.Name;
                txtNetwork.Text = original.NetworkPath;
                txtLocal.Text = original.LocalFolder;
            }
            else
            {
                // A new drive starts with the selected location's server prefix, such as \\FS1\,
                // leaving only the share name to type.
                txtNetwork.Text = ServerPrefix(SelectedSite);
            }

            // Handlers are attached after the initial values are set, so filling the controls does
            // not trigger them.
            cboLocation.SelectedIndexChanged += (s, e) => OnSiteChanged();
            btnBrowse.Click += (s, e) => Browse();
            btnOk.Click += (s, e) => Accept();
            txtNetwork.Leave += (s, e) => SuggestName();
        }

        private void BuildLayout()
        {
            TableLayoutPanel table = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                Padding = new Padding(12, 12, 12, 4),
                Location = new Point(0, 0),
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            table.Controls.Add(Caption("Location:"), 0, 0);
            table.Controls.Add(cboLocation, 1, 0);
            table.SetColumnSpan(cboLocation, 2);

            table.Controls.Add(Caption("Drive letter:"), 0, 1);
            table.Controls.Add(cboLetter, 1, 1);
            table.SetColumnSpan(cboLetter, 2);

            table.Controls.Add(Caption("Name:"), 0, 2);
            table.Controls.Add(txtName, 1, 2);
            table.SetColumnSpan(txtName, 2);

            table.Controls.Add(Caption("Network path (there):"), 0, 3);
            table.Controls.Add(txtNetwork, 1, 3);
            table.SetColumnSpan(txtNetwork, 2);

            table.Controls.Add(Caption("Local folder (away):"), 0, 4);
            table.Controls.Add(txtLocal, 1, 4);
            // Only this row uses the third column, so the Browse button sits beside the local
            // folder box.
            table.Controls.Add(btnBrowse, 2, 4);

            Label hint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(610, 0),
                ForeColor = SystemColors.GrayText,
                Text = "Network path example: \\\\SERVER\\Projects - used while you're at this location. "
                     + "The local folder should be the one your sync app keeps in step with that share, "
                     + "so the same files appear on the same letter wherever you are.",
                Margin = new Padding(3, 8, 3, 3),
            };
            table.Controls.Add(hint, 0, 5);
            table.SetColumnSpan(hint, 3);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 10, 0, 8),
            };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOk);
            table.Controls.Add(buttons, 0, 6);
            table.SetColumnSpan(buttons, 3);

            Controls.Add(table);
        }

        private static Label Caption(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 7, 8, 3),
            };
        }

        private static string ServerPrefix(SiteConfig site)
        {
            if (site == null) return @"\\";
            string server = !string.IsNullOrWhiteSpace(site.ServerName) ? site.ServerName : site.ServerIps.FirstOrDefault();
            return string.IsNullOrWhiteSpace(server) ? @"\\" : @"\\" + server.Trim() + @"\";
        }

        private void OnSiteChanged()
        {
            // If the network path is still just another site's prefix, switch it to this site's.
            string path = txtNetwork.Text.Trim();
            // The text is replaced only while it holds no share name: either exactly \\ or some
            // location's prefix, compared without case. A path the user has typed further is kept.
            if (path == @"\\" || config.Locations.Any(l => ServerPrefix(l).Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                txtNetwork.Text = ServerPrefix(SelectedSite);
            }
            FillLetters();
        }

        private void FillLetters()
        {
            // Keeps the current choice by letter across a refill. On the first fill nothing is
            // selected, so the edited drive's letter is used.
            string previous = (cboLetter.SelectedItem as LetterItem)?.Letter ?? original?.Letter;
            cboLetter.Items.Clear();

            SiteConfig site = SelectedSite;
            if (site == null) return;

            // Holds the letters taken at this location, in upper case. The edited drive is left
            // out only at its original location, so moving it to a location where its letter is
            // taken hides that letter.
            HashSet<string> usedHere = new HashSet<string>(site.Drives
                .Where(d => original == null || site.Id != originalSiteId || !d.Letter.Equals(original.Letter, StringComparison.OrdinalIgnoreCase))
                .Select(d => d.Letter.ToUpperInvariant()));

            // Maps each letter used at other locations to a comma-separated list of their names.
            // Those letters are still offered, but with a note.
            Dictionary<string, string> usedElsewhere = config.Locations
                .Where(l => l.Id != site.Id)
                .SelectMany(l => l.Drives.Select(d => new { Letter = d.Letter.ToUpperInvariant(), Site = l.Name }))
                .GroupBy(x => x.Letter)
                .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => x.Site)));

            LetterItem selected = null, firstFree = null;
            for (char letter = 'D'; letter <= 'Z'; letter++)
            {
                string key = letter.ToString();
                if (usedHere.Contains(key)) continue;

                LetterInfo info = DriveManager.GetLetterInfo(key);
                bool claimedByThisApp = config.AllDrives.Any(x => x.Drive.Letter.Equals(key, StringComparison.OrdinalIgnoreCase));
                // A letter held by any configured drive is still offered even when Windows reports
                // a local disk on it.
                if (info.State == LetterState.Other && !claimedByThisApp) continue; // a plain local drive - never offer it

                string text = key + ":";
                // A note about other locations takes priority over the Windows state. A letter
                // held by something outside the configured drives is marked as going to be
                // replaced.
                if (usedElsewhere.TryGetValue(key, out string where))
                    text += "   (also used at " + where + ")";
                else if (info.State != LetterState.Free && !claimedByThisApp)
                    text += "   (in use: " + info.Describe() + " - will be replaced)";

                LetterItem item = new LetterItem { Letter = key, Text = text };
                cboLetter.Items.Add(item);

                if (key.Equals(previous, StringComparison.OrdinalIgnoreCase)) selected = item;
                // The default pick is the first letter that Windows reports free and no other
                // location uses.
                if (firstFree == null && info.State == LetterState.Free && !usedElsewhere.ContainsKey(key)) firstFree = item;
            }

            // If neither the previous letter nor a free one is listed, the first item is chosen.
            // With no items the selection is cleared and Accept asks for a letter.
            cboLetter.SelectedItem = selected ?? firstFree ?? (cboLetter.Items.Count > 0 ? cboLetter.Items[0] : null);
        }

        private void Browse()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose the local folder that syncs with this share";
                dialog.ShowNewFolderButton = true;
                if (Directory.Exists(txtLocal.Text)) dialog.SelectedPath = txtLocal.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) txtLocal.Text = dialog.SelectedPath;
            }
        }

        private void SuggestName()
        {
            if (txtName.Text.Trim().Length > 0) return;
            // Trailing backslashes are dropped before splitting, so \\FS1\Projects\ gives FS1 and
            // Projects, and the name becomes Projects. \\FS1 alone gives one part and no name.
            string[] parts = txtNetwork.Text.Trim().TrimEnd('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2) txtName.Text = parts[parts.Length - 1];
        }

        private void Accept()
        {
            // Checks run in field order, and each Fail leaves the dialog open with focus on the
            // field to correct.
            if (SelectedSite == null) { Fail("Add a location first, then add its drives.", cboLocation); return; }

            LetterItem letterItem = cboLetter.SelectedItem as LetterItem;
            if (letterItem == null) { Fail("Choose a drive letter.", cboLetter); return; }

            // Trailing backslashes go first, so \\FS1\ alone fails. The pattern needs a server
            // part free of \ / : * ? " < > | and at least one character after the next backslash.
            string networkPath = txtNetwork.Text.Trim().TrimEnd('\\');
            if (!Regex.IsMatch(networkPath, @"^\\\\[^\\/:*?""<>|]+\\[^\\]+"))
            {
                Fail(@"Enter the network path as \\SERVER\Share.", txtNetwork);
                return;
            }

            string localFolder = txtLocal.Text.Trim();
            // Requires a drive-letter path: UNC paths and paths whose second character is not a
            // colon are rejected before GetFullPath runs.
            if (localFolder.Length == 0 || localFolder.StartsWith(@"\\") || !Path.IsPathRooted(localFolder) || localFolder.Length < 3 || localFolder[1] != ':')
            {
                Fail(@"Enter a full local folder path, e.g. C:\Sync\Projects.", txtLocal);
                return;
            }
            try
            {
                // GetFullPath normalizes the path and the trailing backslash is cut. So a disk
                // root such as D:\ becomes D:, length 2, which the check below rejects, while D:\A
                // passes.
                localFolder = Path.GetFullPath(localFolder).TrimEnd('\\');
            }
            catch (Exception ex)
            {
                Fail("That local folder path is not valid: " + ex.Message, txtLocal);
                return;
            }
            // Compares the folder's drive letter with the chosen one, so P:\Sync with letter P is
            // refused.
            if (char.ToUpperInvariant(localFolder[0]) == letterItem.Letter[0])
            {
                Fail("The local folder cannot be on " + letterItem.Letter + ": itself - that letter is the one being switched.", txtLocal);
                return;
            }

            // The whole local drive would swallow everything else on it, so it is never allowed.
            if (localFolder.Length <= 3)
            {
                Fail("Choose a folder, not the root of a whole disk.", txtLocal);
                return;
            }

            // Declining the creation returns without a message and keeps the dialog open. A
            // creation error is reported through Fail.
            if (!Directory.Exists(localFolder))
            {
                if (MessageBox.Show(this, localFolder + " does not exist yet. Create it?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                try { Directory.CreateDirectory(localFolder); }
                catch (Exception ex) { Fail("Could not create the folder: " + ex.Message, txtLocal); return; }
            }

            // Called again because the name is otherwise filled only on leaving the path box,
            // which may not have happened.
            SuggestName();
            Result = new DriveConfig
            {
                Letter = letterItem.Letter,
                Name = txtName.Text.Trim(),
                NetworkPath = networkPath,
                LocalFolder = localFolder,
            };
            ResultSiteId = SelectedSite.Id;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Fail(string message, Control focus)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            focus.Focus();
        }

        private sealed class LetterItem
        {
            public string Letter;
            public string Text;
            /// <summary>
            /// The combo box shows Text, which carries the notes built in FillLetters.
            /// </summary>
            public override string ToString() { return Text; }
        }

        private sealed class SiteItem
        {
            public SiteConfig Site;
            public override string ToString() { return Site.Name; }
        }
    }
}
