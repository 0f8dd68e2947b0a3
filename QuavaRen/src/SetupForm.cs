/*
 * A WinForms wizard that drives a WiX bootstrapper. It shows a licence page, a database choice, a
 * port and firewall page, then progress and a result, or a removal page instead. Each page
 * rebuilds the body panel through Page and sets the _onNext/_onBack delegates that the fixed Next
 * and Back buttons call. Choices are written into the bootstrapper's string variables with _ba.Set
 * before _ba.Start runs the engine. Progress, status and finish events arrive from another thread
 * and are marshalled onto the form through OnUi. Controls that hold user input are created once
 * and kept in fields, so their values survive moving Back and Next.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WixToolset.BootstrapperApplicationApi;

namespace QuavaRen
{
    /// <summary>
    /// The wizard: a sidebar banner, the Jalnovo POS palette, and the page that matters
    /// most: where the data goes.
    /// </summary>
    public sealed class SetupForm : Form
    {
        /// <summary>
        /// The bootstrapper whose named string variables (DB, SQLINSTANCE, PORT and so on) carry
        /// every choice this form makes into the engine, and which raises the Progressed, Status
        /// and Finished events.
        /// </summary>
        private readonly JalnovoBootstrapper _ba;

        /// <summary>
        /// Holds the current page; Page clears and refills it each time the wizard moves.
        /// </summary>
        private readonly Panel _body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 24, 8), BackColor = Ground };

        /// <summary>
        /// Top bar holding the page title and, if the resource exists, the banner image on its
        /// left.
        /// </summary>
        private readonly Panel _header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 58,
            BackColor = Dark,
        };

        /// <summary>
        /// Right-aligned, so a banner docked on the left does not cover the title.
        /// </summary>
        private readonly Label _title = new Label
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI Semibold", 14),
            ForeColor = ColorTranslator.FromHtml("#F6F1E4"),
            BackColor = Dark,
            Padding = new Padding(0, 0, 24, 0),
            TextAlign = ContentAlignment.MiddleRight,
        };

        /// <summary>
        /// Laid out right to left, so the first button added sits at the right edge.
        /// </summary>
        private readonly FlowLayoutPanel _buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(16, 12, 16, 12),
            BackColor = Ground,
        };

        /// <summary>
        /// Added first to the right-to-left flow, so Next is the rightmost button, with Back and
        /// Cancel to its left.
        /// </summary>
        private readonly Button _next = Primary_("Next");
        private readonly Button _back = Secondary("Back");
        private readonly Button _cancel = Secondary("Cancel");

        /// <summary>
        /// Swapped by every page; the click handlers wired in the constructor always call whichever
        /// delegate the current page last set.
        /// </summary>
        private Action _onNext, _onBack;
        /// <summary>
        /// True from ShowRunning until ShowFinish; while it is set the FormClosing handler refuses
        /// to close.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Created lazily on the first visit to the database page and then reused, so the user's
        /// entries survive going back to the welcome page and returning.
        /// </summary>
        private RadioButton _sqlExpress, _existing, _postgres;
        private TextBox _instance, _sqlUser, _sqlPassword;
        private TextBox _pgHost, _pgPort, _pgUser, _pgPassword;
        private RadioButton _windowsAuth, _sqlAuth;
        private CheckBox _grantSystem;
        private CheckBox _restore;
        private TextBox _restoreFile, _restorePassword;
        private Label _testResult;
        /// <summary>
        /// Set only by a successful TestConnection and cleared by any change to the connection
        /// settings; Next on the database page requires it for every choice except SQL Server
        /// Express.
        /// </summary>
        private bool _tested;

        /// <summary>
        /// Port page controls, kept across visits in the same way as the database fields.
        /// </summary>
        private NumericUpDown _port;
        private CheckBox _firewall;
        private Label _portResult;

        /// <summary>
        /// Recreated by each ShowRunning; the engine event handlers check for null, because events
        /// can arrive before any progress page exists.
        /// </summary>
        private ProgressBar _progress;
        private Label _status;
        /// <summary>
        /// Marks a removal started from ShowRemove, so ShowFinish reports "Removed" even when the
        /// launch action was not Uninstall.
        /// </summary>
        private bool _removing;

        public SetupForm(JalnovoBootstrapper ba)
        {
            _ba = ba;
            Text = "Jalnovo POS Server Setup";
            ClientSize = new Size(720, 560);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10F);
            BackColor = Ground;
            try
            {
                // Uses the icon associated with the running executable; if extraction throws
                // ArgumentException, the form keeps its default icon.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (ArgumentException)
            {
            }

            // Order matters because the flow runs right to left: Next, then Back, then Cancel.
            _buttons.Controls.AddRange(new Control[] { _next, _back, _cancel });

            var banner = Picture("banner.png");
            // The title is added before the banner, so the banner docks first and claims the left
            // 260 px; the Fill title takes the rest.
            _header.Controls.Add(_title);
            if (banner != null)
            {
                _header.Controls.Add(new PictureBox
                {
                    Image = banner,
                    Dock = DockStyle.Left,
                    Width = 260,
                    SizeMode = PictureBoxSizeMode.Normal,
                    BackColor = Dark,
                });
            }

            // Body is added first, so the later Bottom buttons and Top header claim their edges
            // before the body fills what remains.
            Controls.Add(_body);
            Controls.Add(_buttons);
            Controls.Add(_header);

            // Both handlers are wired once and use ?. because a page may not have set a delegate
            // yet.
            _next.Click += (s, e) => _onNext?.Invoke();
            _back.Click += (s, e) => _onBack?.Invoke();
            _cancel.Click += (s, e) => Close();
            FormClosing += (s, e) =>
            {
                // Closing mid-install is refused while the engine is running.
                if (_running) e.Cancel = true;
            };

            // Windows Installer reports from its own thread; marshal every one of these
            // onto the form's, or the labels and the progress bar freeze in place.
            _ba.Progressed += p => OnUi(() =>
            {
                // ProgressBar.Value throws outside its 0–100 range, so the engine's figure is
                // clamped first: -5 becomes 0 and 130 becomes 100.
                if (_progress != null) _progress.Value = Math.Max(0, Math.Min(100, p));
            });
            _ba.Status += text => OnUi(() =>
            {
                if (_status != null) _status.Text = text;
            });
            // The finish page replaces the progress page and clears _running.
            _ba.Finished += (code, message) => OnUi(() => ShowFinish(code, message));

            // Placeholder page while detection runs; Next stays disabled until Detected chooses
            // the first real page.
            Page("Jalnovo POS Server", Text_("Looking at this PC…"));
            _next.Enabled = false;
        }

        /// <summary>
        /// BeginInvoke queues the action without blocking the engine thread. Calls made on the UI
        /// thread run directly.
        /// </summary>
        private void OnUi(Action action)
        {
            // Once the form is disposed, BeginInvoke would throw, so events that arrive after
            // closing are dropped.
            if (IsDisposed) return;
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }

        /// <summary>
        /// Installed with no UpgradingFrom means this same version is already present, so the form
        /// offers removal rather than reinstalling.
        /// </summary>
        public void Detected()
        {
            // Uninstalling, or running again with the same version already installed,
            // offers removal; otherwise the install or upgrade starts.
            if (_ba.Action == LaunchAction.Uninstall || (_ba.Installed && _ba.UpgradingFrom == null))
                ShowRemove();
            else
                ShowWelcome();
        }

        // ---------------------------------------------------------------- pages

        private void ShowWelcome()
        {
            // An upgrade names both versions and promises a rollback; a fresh install describes
            // the server role. Both versions come from bootstrapper variables.
            var text = _ba.UpgradingFrom != null
                ? "Jalnovo POS Server " + _ba.UpgradingFrom + " is installed. This upgrades it to " + _ba.Get("WixBundleVersion") + ".\r\n\r\n" +
                  "A backup is taken first; the settings and all data are kept. If anything goes wrong, the previous version and its data are put back."
                : "Jalnovo POS Server " + _ba.Get("WixBundleVersion") + " by NorbeNix Solutions.\r\n\r\n" +
                  "This PC becomes the bar's server: it holds the data and the printing, and the counter PCs connect to it. Please read the licence agreement.";
            // The bundle variable TRUSTCERT equal to "1" adds a paragraph about the certificate;
            // the label then grows from 72 to 124 px to fit it.
            var certificate = _ba.Get("TRUSTCERT") == "1";
            if (certificate) text += "\r\n\r\n" + "This also adds NorbeNix Solutions' code-signing certificate to this PC's trusted certificates, so Windows recognises Jalnovo POS and its updates.";
            var licence = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Text = Licence(),
                BackColor = Color.White,
            };
            var accept = new CheckBox { Text = "I accept the licence agreement", Dock = DockStyle.Bottom, Height = 36 };
            // Next follows the checkbox. Because the page is rebuilt with a fresh unchecked box,
            // coming Back here always requires accepting again.
            accept.CheckedChanged += (s, e) => _next.Enabled = accept.Checked;

            // Page docks the text at the top, the licence box filling the middle and the checkbox
            // at the bottom.
            Page(_ba.UpgradingFrom != null ? "Upgrade Jalnovo POS Server" : "Welcome",
                Text_(text, certificate ? 124 : 72), licence, accept);
            var side = Picture("dialog.png");
            if (side != null)
            {
                // Added after Page has filled the body, so it docks first and takes the left 200
                // px, and the other docked controls share the rest.
                _body.Controls.Add(new PictureBox
                {
                    Image = side,
                    Dock = DockStyle.Left,
                    Width = 200,
                    SizeMode = PictureBoxSizeMode.Normal,
                    BackColor = Dark,
                    Margin = new Padding(0, 0, 16, 0),
                });
            }

            // The welcome page is the first page, so Back is hidden rather than given a target.
            _back.Visible = false;
            _next.Text = _ba.UpgradingFrom != null ? "Upgrade" : "Next";
            _next.Enabled = false;
            _onNext = () =>
            {
                // An upgrade skips the database and port pages and starts straight away, leaving
                // the engine's existing variable values as they are.
                if (_ba.UpgradingFrom != null)
                    Install();                      // An upgrade keeps the database it has.
                else
                    ShowDatabase();
            };
        }

        private void ShowDatabase()
        {
            // The ?? keeps controls from an earlier visit. On first creation, the radio matching
            // the DB variable starts checked. The three radios share one Flow parent, so only one
            // can be checked.
            _sqlExpress = _sqlExpress ?? new RadioButton { Text = "Install SQL Server Express (recommended)", Checked = _ba.Get("DB") == "sqlexpress", AutoSize = true };
            _existing = _existing ?? new RadioButton { Text = "Use an existing SQL Server on this PC or the network", Checked = _ba.Get("DB") == "existing", AutoSize = true };
            _postgres = _postgres ?? new RadioButton { Text = "Use PostgreSQL (advanced)", Checked = _ba.Get("DB") == "postgres", AutoSize = true };

            // Prefills the saved instance only when DB is already "existing"; otherwise it
            // suggests the local SQLEXPRESS instance.
            _instance = _instance ?? new TextBox { Text = _ba.Get("DB") == "existing" ? _ba.Get("SQLINSTANCE") : ".\\SQLEXPRESS", Width = 260 };
            // Windows sign-in and SQL login share a Row parent, which makes them one exclusive
            // pair.
            _windowsAuth = _windowsAuth ?? new RadioButton { Text = "Windows sign-in", Checked = true, AutoSize = true };
            _sqlAuth = _sqlAuth ?? new RadioButton { Text = "SQL login", AutoSize = true };
            _sqlUser = _sqlUser ?? new TextBox { Width = 160 };
            _sqlPassword = _sqlPassword ?? new TextBox { Width = 160, UseSystemPasswordChar = true };

            _grantSystem = _grantSystem ?? new CheckBox
            {
                Text = "Let the installer set up the database (adds this PC's SYSTEM account as a SQL Server administrator)",
                Checked = true,
                AutoSize = true,
                MaximumSize = new Size(600, 0),
            };
            _pgHost = _pgHost ?? new TextBox { Text = _ba.Get("PGHOST"), Width = 200 };
            _pgPort = _pgPort ?? new TextBox { Text = _ba.Get("PGPORT"), Width = 60 };
            _pgUser = _pgUser ?? new TextBox { Text = _ba.Get("PGUSER"), Width = 160 };
            _pgPassword = _pgPassword ?? new TextBox { Width = 160, UseSystemPasswordChar = true };

            // The backup path is read-only, so it can only be set through the Choose dialog.
            _restore = _restore ?? new CheckBox { Text = "Restore from a backup (moving to a new PC): skips setup", AutoSize = true };
            _restoreFile = _restoreFile ?? new TextBox { Width = 380, ReadOnly = true };
            _restorePassword = _restorePassword ?? new TextBox { Width = 160, UseSystemPasswordChar = true };

            _testResult = _testResult ?? new Label { AutoSize = false, Width = 640, Height = 44, ForeColor = Muted };
            // These buttons and the group panels below are built fresh on each visit, unlike the
            // input fields.
            var test = Secondary("Test connection");
            var choose = Secondary("Choose…");

            var existingBox = Group(
                Row(Label_("Server or instance"), _instance),
                Row(_windowsAuth, _sqlAuth),
                Row(Label_("User"), _sqlUser, Label_("Password"), _sqlPassword),
                _grantSystem);
            var postgresBox = Group(
                Row(Label_("Host"), _pgHost, Label_("Port"), _pgPort),
                Row(Label_("User"), _pgUser, Label_("Password"), _pgPassword));
            var restoreBox = Group(
                Row(_restoreFile, choose),
                Row(Label_("Backup password (if any)"), _restorePassword));

            // Makes the visible panels match the current selection. Test is hidden for SQL Server
            // Express because it needs no connection test. User and password are editable only
            // with SQL login, and the SYSTEM grant option is relevant only with Windows sign-in.
            Action refresh = () =>
            {
                existingBox.Visible = _existing.Checked;
                postgresBox.Visible = _postgres.Checked;
                test.Visible = !_sqlExpress.Checked;
                _sqlUser.Enabled = _sqlPassword.Enabled = _sqlAuth.Checked;
                _grantSystem.Visible = _windowsAuth.Checked;
                restoreBox.Visible = _restore.Checked;
            };
            // The list mixes radios and the restore checkbox. Radios change the connection, so
            // they clear _tested; the restore box only changes what is shown.
            foreach (var radio in new Control[] { _sqlExpress, _existing, _postgres, _windowsAuth, _sqlAuth, _restore })
            {
                var r = radio as RadioButton;
                if (r != null) r.CheckedChanged += (s, e) => { _tested = false; refresh(); };
                var c = radio as CheckBox;
                if (c != null) c.CheckedChanged += (s, e) => refresh();
            }
            // Editing the server, the user or the password invalidates an earlier successful test too.
            foreach (var box in new[] { _instance, _sqlUser, _sqlPassword, _pgHost, _pgPort, _pgUser, _pgPassword })
                box.TextChanged += (s, e) => _tested = false;
            test.Click += (s, e) => TestConnection();
            choose.Click += (s, e) =>
            {
                // Only the backup extension is offered. The path is copied only when the dialog
                // returns OK.
                using (var dialog = new OpenFileDialog { Filter = "Jalnovo POS backups (*.tausibak)|*.tausibak", Title = "Choose the backup to restore" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) _restoreFile.Text = dialog.FileName;
            };
            // Applies the rules once, so the first view matches the prefilled choices before any
            // click.
            refresh();

            Page("Database",
                Flow(
                    Text_("Where Jalnovo POS keeps its data. PCs that already run SQL Server Express (for SambaPOS) can use it: Jalnovo POS gets its own database and never touches SambaPOS's.", 44),
                    _sqlExpress,
                    _existing,
                    existingBox,
                    _postgres,
                    postgresBox,
                    Row(test),
                    _testResult,
                    _restore,
                    restoreBox));

            // Back returns to the welcome page.
            _back.Visible = true;
            _next.Text = "Next";
            _next.Enabled = true;
            _onBack = ShowWelcome;
            _onNext = () =>
            {
                // Instead of refusing an untested connection, Next runs the test itself and stays
                // on the page only if the test fails.
                if (!_sqlExpress.Checked && !_tested)
                {
                    TestConnection();
                    if (!_tested) return;
                }
                // An empty path also fails File.Exists, so ticking restore without choosing a file
                // stops here.
                if (_restore.Checked && !File.Exists(_restoreFile.Text))
                {
                    MessageBox.Show(this, "Choose the backup file to restore.", Text);
                    return;
                }
                // The choices are saved before the SYSTEM and media checks below, so the variables
                // hold them even when one of those checks keeps the user on this page.
                SaveDatabase();

                // With Windows sign-in on an existing server, SYSTEM must be a SQL Server
                // administrator; grant it now or ask for a SQL login instead.
                if (_existing.Checked && _windowsAuth.Checked && !Checks.SystemIsSqlAdmin(_instance.Text.Trim()))
                {
                    if (!_grantSystem.Checked)
                    {
                        MessageBox.Show(this,
                            "The installer needs to set up the database as this PC's SYSTEM account. " +
                            "Tick the box, or use a SQL login.",
                            Text);
                        return;
                    }
                    bool ok;
                    // GrantSystem returns the text to show and reports success through ok; on
                    // failure that text is shown and the page stays.
                    var message = Checks.GrantSystem(_instance.Text.Trim(), out ok);
                    if (!ok)
                    {
                        MessageBox.Show(this, message, Text);
                        return;
                    }
                }

                // Without internet, SQL Server Express can't be downloaded: ask for the
                // installer from a local drive instead.
                if (_sqlExpress.Checked && string.IsNullOrEmpty(_ba.Get("SQLMEDIA")) && !Checks.Online())
                {
                    MessageBox.Show(this,
                        "This PC can't reach the internet to download SQL Server Express. " +
                        "Choose the SQL Server Express installer (SQLEXPR_x64_ENU.exe) from a USB drive.",
                        Text);
                    using (var dialog = new OpenFileDialog { Filter = "SQL Server Express installer (SQLEXPR*.exe)|SQLEXPR*.exe|Programs (*.exe)|*.exe" })
                    {
                        // Cancelling the dialog leaves the user on the database page with nothing
                        // stored.
                        if (dialog.ShowDialog(this) != DialogResult.OK) return;
                        _ba.Set("SQLMEDIA", dialog.FileName);
                    }
                }
                ShowPort();
            };
        }

        /// <summary>
        /// Runs the check for PostgreSQL or SQL Server on the UI thread behind a wait cursor. It
        /// reports the outcome in _testResult and records success in _tested.
        /// </summary>
        private void TestConnection()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                bool ok;
                var message = _postgres.Checked
                    ? Checks.TestPostgres(_pgHost.Text.Trim(), int.TryParse(_pgPort.Text, out var port) ? port : 5432, out ok)
                    : Checks.TestSqlServer(_instance.Text.Trim(), _sqlAuth.Checked ? _sqlUser.Text.Trim() : null, _sqlPassword.Text, out ok);
                _testResult.Text = message;
                _testResult.ForeColor = ok ? Dark : WarningText;
                _tested = ok;
            }
            finally
            {
                // In finally, so the cursor is restored even if a check throws.
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Writes the chosen database settings into bootstrapper variables. SQL Server Express gets
        /// a fixed instance name and no SQL user.
        /// </summary>
        private void SaveDatabase()
        {
            if (_sqlExpress.Checked)
            {
                _ba.Set("DB", "sqlexpress");
                _ba.Set("SQLINSTANCE", ".\\JALNOVO");
                _ba.Set("SQLUSER", "");
            }
            else if (_existing.Checked)
            {
                _ba.Set("DB", "existing");
                _ba.Set("SQLINSTANCE", _instance.Text.Trim());
                _ba.Set("SQLUSER", _sqlAuth.Checked ? _sqlUser.Text.Trim() : "");
                _ba.Set("SQLPASSWORD", _sqlAuth.Checked ? _sqlPassword.Text : "");
            }
            else
            {
                // The PostgreSQL branch leaves SQLINSTANCE untouched, so the service-account
                // lookup below uses whatever value that variable already holds.
                _ba.Set("DB", "postgres");
                _ba.Set("PGHOST", _pgHost.Text.Trim());
                _ba.Set("PGPORT", _pgPort.Text.Trim());
                _ba.Set("PGUSER", _pgUser.Text.Trim());
                _ba.Set("PGPASSWORD", _pgPassword.Text);
            }
            _ba.Set("SQLSERVICEACCOUNT", Checks.SqlServiceAccount(_ba.Get("SQLINSTANCE")));
            // When restore is unticked, the path and password are blanked, so a file chosen
            // earlier is not carried into the install.
            _ba.Set("RESTOREFILE", _restore.Checked ? _restoreFile.Text : "");
            _ba.Set("RESTOREPASSWORD", _restore.Checked ? _restorePassword.Text : "");
        }

        private void ShowPort()
        {
            // The saved PORT is used if it parses, otherwise 5080; the control accepts 1 to 65535.
            _port = _port ?? new NumericUpDown { Minimum = 1, Maximum = 65535, Value = int.TryParse(_ba.Get("PORT"), out var p) ? p : 5080, Width = 100 };
            // The firewall box is ticked unless FIREWALL is exactly "0", so an unset variable
            // means open.
            _firewall = _firewall ?? new CheckBox { Text = "Open the Windows Firewall for the local network", Checked = _ba.Get("FIREWALL") != "0", AutoSize = true };
            _portResult = _portResult ?? new Label { AutoSize = false, Width = 640, Height = 44 };

            // Enables Next only while Checks.PortFree says the port is unused, so an install never
            // starts on a port that is already taken.
            Action check = delegate
            {
                var free = Checks.PortFree((int)_port.Value);
                _portResult.Text = free ? "Port " + _port.Value + " is free." : "Something on this PC already uses port " + _port.Value + ". Choose another.";
                _portResult.ForeColor = free ? Dark : WarningText;
                _next.Enabled = free;
            };
            _port.ValueChanged += (s, e) => check();
            // Runs once at once, so Next reflects the starting port before any change.
            check();

            Page("Port",
                Flow(
                    Text_("The counter PCs and browsers reach the server on this port. 5080 suits nearly every bar.", 44),
                    Row(Label_("Port"), _port),
                    _portResult,
                    _firewall,
                    Text_("The firewall rule lets in the private (home or work) network only, on this port.", 44)));

            // Back stays visible from the database page and now leads there.
            _next.Text = "Install";
            _onBack = ShowDatabase;
            _onNext = () =>
            {
                // Stored as a plain integer string, which ShowFinish later reads back to build the
                // addresses.
                _ba.Set("PORT", ((int)_port.Value).ToString());
                _ba.Set("FIREWALL", _firewall.Checked ? "1" : "0");
                Install();
            };
        }

        private void Install()
        {
            // The progress page is built before Start, so _progress and _status exist when the
            // engine's first events arrive.
            ShowRunning(_ba.UpgradingFrom != null ? "Upgrading" : "Installing");
            _ba.Start(LaunchAction.Install);
        }

        private void ShowRunning(string title)
        {
            // New controls on each run; the engine event handlers write to whichever pair these
            // fields hold now.
            _progress = new ProgressBar { Width = 640, Height = 24, Style = ProgressBarStyle.Continuous };
            _status = new Label { AutoSize = false, Width = 640, Height = 64, Text = "Starting…" };
            Page(title, Flow(_progress, _status));
            _running = true;
            // With every button hidden and _running set, the window cannot be closed until
            // ShowFinish runs.
            _next.Visible = _back.Visible = _cancel.Visible = false;
        }

        /// <summary>
        /// Runs on the UI thread through OnUi. It ends the running state and turns Next into Close,
        /// then shows an error, a removal or an install result.
        /// </summary>
        private void ShowFinish(int status, string message)
        {
            _running = false;
            _next.Visible = true;
            _back.Visible = false;
            _cancel.Visible = false;
            _next.Enabled = true;
            _next.Text = "Close";
            _onNext = Close;

            // Something the engine couldn't account for: its own message says what to try.
            if (status < 0)
            {
                Page("Not finished", Flow(Warning(message)));
                return;
            }
            // Covers both an uninstall launch and a removal chosen on ShowRemove; the wording
            // depends on whether DELETEDATA was "1".
            if (_ba.Action == LaunchAction.Uninstall || _removing)
            {
                Page("Removed", Flow(Text_(_ba.Get("DELETEDATA") == "1"
                    ? "Jalnovo POS Server and all its data are removed from this PC."
                    : "Jalnovo POS Server is removed. Its data (C:\\ProgramData\\Jalnovo POS) and its database are kept, and come back when it's installed again.", 64)));
                return;
            }

            // The only things the owner needs from this PC: where the others connect, the
            // setup token, and not to lose the address in an hour.
            var port = _ba.Get("PORT");
            var addresses = Checks.Addresses();
            // One line per local address, each joined with the saved port.
            var urls = string.Join("\r\n", addresses.Select(a => "    http://" + a + ":" + port));
            var token = Checks.SetupToken();
            var restored = !string.IsNullOrEmpty(_ba.Get("RESTOREFILE"));

            var panel = new System.Collections.Generic.List<Control>
            {
                Text_("Jalnovo POS Server is running. On each counter PC, install the Jalnovo POS terminal and enter this server's address:", 44),
                new Label { Text = urls, AutoSize = false, Width = 640, Height = 22 * Math.Max(1, addresses.Count) + 8, Font = new Font("Consolas", 11) },
            };
            // A setup token means the business still has to be set up in the browser. Without one,
            // a restored backup gets a sign-in note, and otherwise no extra line is added.
            if (!string.IsNullOrEmpty(token))
            {
                panel.Add(Text_("Then finish setting up the business in a browser. You'll need the setup token:", 28));
                panel.Add(new TextBox { Text = token, ReadOnly = true, Width = 200, Font = new Font("Consolas", 16), BackColor = Color.White });
            }
            else if (restored)
            {
                panel.Add(Text_("The backup is restored: sign in to the admin site as before.", 28));
            }
            panel.Add(Warning("Give this PC a fixed IP address (in the router or in Windows), so the counter PCs always find it."));
            // The button's text and the path it opens both follow the token: setup when there is
            // one, admin otherwise.
            var go = Primary_(string.IsNullOrEmpty(token) ? "Open the admin site" : "Open setup in the browser");
            go.Click += (s, e) => System.Diagnostics.Process.Start("http://localhost:" + port + "/" + (string.IsNullOrEmpty(token) ? "admin" : "setup"));
            panel.Add(Row(go));

            Page(_ba.UpgradingFrom != null ? "Upgraded" : "Installed", Flow(panel.ToArray()));
        }

        /// <summary>
        /// Removing can leave the data behind, and the form says exactly that, because once
        /// it's gone there's only a backup. The owner, not the installer, decides.
        /// </summary>
        private void ShowRemove()
        {
            // The name box and the warning are enabled and shown only while the delete box is
            // ticked.
            var deleteAll = new CheckBox { Text = "Also delete all data (the database, backups, settings and keys)", AutoSize = true };
            var name = new TextBox { Width = 300, Enabled = false };
            var warning = Warning("This can't be undone. Type the business name exactly as it is in Jalnovo POS to confirm.");
            warning.Visible = false;
            deleteAll.CheckedChanged += (s, e) => name.Enabled = warning.Visible = deleteAll.Checked;

            Page("Remove Jalnovo POS Server",
                Flow(
                    Text_("This removes the service and the program. The data in C:\\ProgramData\\Jalnovo POS and the database are kept unless you tick the box.", 44),
                    deleteAll,
                    warning,
                    Row(Label_("Business name"), name)));

            _back.Visible = false;
            _next.Text = "Remove";
            _next.Enabled = true;
            _onNext = () =>
            {
                // The form requires only non-blank text here; the trimmed name is passed on in
                // BUSINESSNAME.
                if (deleteAll.Checked && string.IsNullOrWhiteSpace(name.Text))
                {
                    MessageBox.Show(this, "Type the business name to delete all data.", Text);
                    return;
                }
                _ba.Set("DELETEDATA", deleteAll.Checked ? "1" : "0");
                _ba.Set("BUSINESSNAME", name.Text.Trim());
                // Set before Start so the finish page knows this run was a removal.
                _removing = true;
                ShowRunning("Removing");
                _ba.Start(LaunchAction.Uninstall);
            };
        }

        // ---------------------------------------------------------------- helpers

        private void Page(string title, params Control[] controls)
        {
            _title.Text = title;
            // Suspending layout avoids a relayout for every control added.
            _body.SuspendLayout();
            _body.Controls.Clear();
            foreach (var control in controls.Reverse()) _body.Controls.Add(control);   // Dock fills bottom-up.
            _body.ResumeLayout();
        }

        /// <summary>
        /// Stacks controls top to bottom without wrapping and scrolls when they are taller than the
        /// body.
        /// </summary>
        private static FlowLayoutPanel Flow(params Control[] controls)
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
            };
            panel.Controls.AddRange(controls);
            return panel;
        }

        /// <summary>
        /// A horizontal strip sized to its contents, used for a label next to its input.
        /// </summary>
        private static FlowLayoutPanel Row(params Control[] controls)
        {
            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 2, 0, 2),
            };
            panel.Controls.AddRange(controls);
            return panel;
        }

        /// <summary>
        /// A vertical block indented 24 px, used for options that belong to the choice above it.
        /// </summary>
        private static FlowLayoutPanel Group(params Control[] controls)
        {
            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(24, 0, 0, 6),
            };
            panel.Controls.AddRange(controls);
            return panel;
        }

        /// <summary>
        /// Fixed-size, docked top label; callers pass a taller height for text that wraps onto more
        /// lines, for example 44 for two lines.
        /// </summary>
        private static Label Text_(string text, int height = 24)
        {
            return new Label { Text = text, AutoSize = false, Width = 660, Height = height, Dock = DockStyle.Top };
        }

        private static Label Label_(string text)
        {
            // The 7 px top margin keeps the label level with the text box beside it in a Row.
            return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 7, 6, 0) };
        }

        /// <summary>
        /// Fixed 640×52 tinted box for text that needs attention.
        /// </summary>
        private static Label Warning(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Width = 640,
                Height = 52,
                BackColor = WarningTint,
                ForeColor = WarningText,
                Padding = new Padding(8),
                Margin = new Padding(0, 8, 0, 8),
            };
        }

        /// <summary>
        /// Filled button in the primary colour, at least 120×40.
        /// </summary>
        private static Button Primary_(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(120, 40),
                BackColor = Primary,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(8, 0, 0, 0),
            };
        }

        /// <summary>
        /// White flat button, slightly narrower than the primary one.
        /// </summary>
        private static Button Secondary(string text)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(100, 40),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(8, 0, 0, 0),
            };
        }

        private static Image Picture(string name)
        {
            // The stream stays open: the image reads from it for as long as it lives.
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            // Returns null when the embedded resource is missing, and callers then leave the image
            // out.
            return stream == null ? null : Image.FromStream(stream);
        }

        private static string Licence()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LICENSE.txt"))
            {
                // An empty text when the resource is missing. Line feeds become CRLF because a
                // multiline TextBox breaks lines only on CRLF.
                return stream == null ? "" : new StreamReader(stream).ReadToEnd().Replace("\n", "\r\n");
            }
        }

        // The palette is the brand's: teal on cream, one warm tone for the bits that need you.
        private static readonly Color Ground = ColorTranslator.FromHtml("#F6F1E4");
        /// <summary>
        /// Fill of the primary buttons.
        /// </summary>
        private static readonly Color Primary = ColorTranslator.FromHtml("#0E6670");
        /// <summary>
        /// Header and sidebar background, and the colour of successful check results.
        /// </summary>
        private static readonly Color Dark = ColorTranslator.FromHtml("#0A4A52");
        /// <summary>
        /// Starting colour of the connection-test result before any test has run.
        /// </summary>
        private static readonly Color Muted = ColorTranslator.FromHtml("#5C5C58");
        /// <summary>
        /// Background behind Warning labels.
        /// </summary>
        private static readonly Color WarningTint = ColorTranslator.FromHtml("#FBE7DA");
        /// <summary>
        /// Warning label text and failed check results.
        /// </summary>
        private static readonly Color WarningText = ColorTranslator.FromHtml("#8A3708");
    }
}
