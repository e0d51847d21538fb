/*
 * Dialog for adding or editing one location. It covers the server name and IP addresses that
 * identify the location, the SMB port, whether the name must resolve to those addresses, and the
 * login. Fields are filled from the given SiteConfig, or from a fresh one when adding. Test
 * connection validates the same way OK does, then runs LocationDetector.Detect off the UI thread.
 * OK checks the name is unique, copies the original with the edited values into Result, and leaves
 * the original object as it was.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace DriveSwitcher
{
    /// <summary>One location and the network it is recognised by.</summary>
    internal sealed class LocationEditForm : Form
    {
        /// <summary>
        /// Shared by every text field and used as the wrap width of hint labels, so hints line up
        /// under their fields.
        /// </summary>
        private const int FieldWidth = 420;

        /// <summary>
        /// Null until OK succeeds; Cancel leaves it null.
        /// </summary>
        public SiteConfig Result { get; private set; }

        /// <summary>
        /// Null when adding. It is used for the title, as the source to clone, and to exclude
        /// itself from the duplicate-name check.
        /// </summary>
        private readonly SiteConfig original;
        /// <summary>
        /// Only read, for its list of existing locations.
        /// </summary>
        private readonly AppConfig config;

        private static TextBox Field() => new TextBox { Width = FieldWidth,
                                                        Anchor = AnchorStyles.Left | AnchorStyles.Right };

        private readonly TextBox txtName = Field();
        private readonly TextBox txtServer = Field();
        private readonly TextBox txtIps = Field();
        /// <summary>
        /// Limits match the TCP port range; stored values outside it are clamped in the
        /// constructor.
        /// </summary>
        private readonly NumericUpDown numPort = new NumericUpDown { Minimum = 1, Maximum = 65535,
                                                                     Width = 90,
                                                                     Anchor = AnchorStyles.Left };
        private readonly CheckBox chkNameMatch = new CheckBox
        {
            Text = "Server name must resolve to one of these addresses (recommended)", AutoSize = true
        };
        private readonly TextBox txtUser = Field();
        private readonly TextBox txtPassword = Field();
        private readonly Button btnTest = MainForm.UiButton("Test connection");
        private readonly Button btnOk = MainForm.UiButton("OK");
        private readonly Button btnCancel = MainForm.UiButton("Cancel");

        public LocationEditForm(SiteConfig original, AppConfig config)
        {
            this.original = original;
            this.config = config;

            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;

            Text = original == null ? "Add location" : "Edit location: " + original.Name;
            Font = SystemFonts.MessageBoxFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            // Size comes from the table layout, not fixed pixels, so the captions don't crowd
            // the fields under non-default DPI or larger system fonts
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            txtPassword.UseSystemPasswordChar = true;

            // Cancel closes the dialog by itself, but OK has no DialogResult, so a failed check in
            // Accept keeps the dialog open.
            btnCancel.DialogResult = DialogResult.Cancel;
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            BuildLayout();

            // Fill from an existing location, but don't touch the caller's copy until OK
            var s = original ?? new SiteConfig();
            txtName.Text = s.Name;
            txtServer.Text = s.ServerName;
            txtIps.Text = s.IpList;
            // Assigning Value outside Minimum to Maximum would throw, so the stored port is
            // clamped: 0 becomes 1 and 70000 becomes 65535.
            numPort.Value = Math.Max(numPort.Minimum, Math.Min(numPort.Maximum, s.Port));
            chkNameMatch.Checked = s.RequireNameMatch;
            txtUser.Text = s.UserName;
            txtPassword.Text = s.Password;

            // The async handler keeps the UI thread free while the probe runs.
            btnTest.Click += async (s2, e) => await TestConnection();
            btnOk.Click += (s2, e) => Accept();
        }

        private void BuildLayout()
        {
            var grid = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, Padding = new Padding(12, 12, 12, 4)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Puts a caption in column 0 and the field in column 1 on row r, then an optional grey
            // hint under the field on the next row; r advances past whatever was added.
            void Add(string caption, Control field, string hint, ref int r)
            {
                grid.Controls.Add(Caption(caption), 0, r);
                grid.Controls.Add(field, 1, r++);
                if (hint != null)
                    grid.Controls.Add(new Label
                    {
                        Text = hint, AutoSize = true, MaximumSize = new Size(FieldWidth, 0),
                        ForeColor = SystemColors.GrayText, Margin = new Padding(3, 0, 3, 6)
                    }, 1, r++);
            }

            int row = 0;
            Add("Location name:", txtName, "e.g. Melbourne office, Canberra, Home", ref row);
            Add("Server name:", txtServer, null, ref row);
            Add("IP addresses:", txtIps,
                "One or more, separated by commas - e.g. one per network port: 192.168.1.20, 192.168.1.21. " +
                "Any one answering means you're at this location.", ref row);
            Add("SMB port:", numPort, null, ref row);
            // Column 1 only, with no caption, so the checkbox sits under the port field.
            grid.Controls.Add(chkNameMatch, 1, row++);
            Add("User name:", txtUser, null, ref row);
            Add("Password:", txtPassword,
                "Leave the user name blank to use your Windows login. The password is " +
                "encrypted for your Windows account only.", ref row);

            var buttons = new TableLayoutPanel
            {
                AutoSize = true, ColumnCount = 3, Dock = DockStyle.Fill,
                Margin = new Padding(0, 10, 0, 8)
            };
            // The first column takes all spare width, pushing OK and Cancel right while Test stays
            // at the left.
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            btnTest.Anchor = AnchorStyles.Left;
            buttons.Controls.Add(btnTest, 0, 0);
            buttons.Controls.Add(btnOk, 1, 0);
            buttons.Controls.Add(btnCancel, 2, 0);
            grid.Controls.Add(buttons, 0, row);
            grid.SetColumnSpan(buttons, 2);

            Controls.Add(grid);
        }

        private static Label Caption(string text) => new Label
        {
            Text = text, AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 7, 8, 3)
        };

        // ---------------------------------------------------------------- actions

        private string ServerName => txtServer.Text.Trim().TrimStart('\\');

        private bool ValidateServer()
        {
            // Same splitting Accept uses, so what passes here is what gets saved.
            var ips = LocationDetector.SplitIps(txtIps.Text);
            if (ServerName.Length == 0 && ips.Count == 0)
            {
                Fail("Enter the server name, at least one IP address, or both.", txtServer);
                return false;
            }

            // Only the address format is checked; whether anything answers is left to Test
            // connection.
            string badIp = ips.FirstOrDefault(ip => !IPAddress.TryParse(ip, out _));
            if (badIp != null) { Fail("'" + badIp + "' is not a valid IP address.", txtIps); return false; }
            return true;
        }

        private async System.Threading.Tasks.Task TestConnection()
        {
            if (!ValidateServer()) return;

            // Values are copied from the controls first, so the background thread never touches
            // them.
            string name = ServerName;
            var ips = LocationDetector.SplitIps(txtIps.Text);
            int port = (int)numPort.Value;
            bool match = chkNameMatch.Checked;

            // Disabled so a second test cannot start meanwhile; restored in finally even if Detect
            // throws.
            btnTest.Enabled = false;
            btnTest.Text = "Testing...";
            try
            {
                string reason = null;
                // Detect waits on DNS and TCP probes for seconds at worst, so it runs on a pool
                // thread; reason is a captured local because the lambda assigns the out value.
                var where = await System.Threading.Tasks.Task.Run(() =>
                    LocationDetector.Detect(name, ips, port, match, out reason));

                MessageBox.Show(this,
                    where == NetLocation.Home
                        ? "Server found - you are at this location.\n\n" + reason
                        : "Server not found - this location's drives would use their local folders.\n\n" + reason,
                    "Test connection", MessageBoxButtons.OK,
                    where == NetLocation.Home ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally
            {
                btnTest.Text = "Test connection";
                btnTest.Enabled = true;
            }
        }

        private void Accept()
        {
            string name = txtName.Text.Trim();
            if (name.Length == 0) { Fail("Give the location a name.", txtName); return; }

            // Case-insensitive; the location being edited is skipped by Id, so it may keep its own
            // name.
            if (config.Locations.Any(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                                          && l.Id != original?.Id))
            {
                Fail("There is already a location called " + name + ".", txtName);
                return;
            }

            if (!ValidateServer()) return;

            // Starts from the original's values for anything the dialog doesn't edit, and works on
            // a copy so the caller's object stays unchanged.
            SiteConfig site = original?.Clone() ?? new SiteConfig();
            site.Name = name;
            site.ServerName = ServerName;
            site.ServerIps = LocationDetector.SplitIps(txtIps.Text);
            site.Port = (int)numPort.Value;
            site.RequireNameMatch = chkNameMatch.Checked;
            site.UserName = txtUser.Text.Trim();
            // Taken untrimmed, since spaces can be part of a password.
            site.Password = txtPassword.Text;

            Result = site;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Fail(string message, Control focus)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            focus.Focus();
        }
    }
}
