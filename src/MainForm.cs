using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Management;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RecFlare
{
    // Nothing here wipes accounts or rooms.
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Root of the server checkout. MonoDir, PersistDir and the pnpm store searched by
        /// FindWrangler all come from it, so moving the checkout only needs this value changed.
        /// </summary>
        private const string ServerRoot = "C:\\Users\\drarara\\Downloads\\server-0.0.9";
        /// <summary>
        /// Working directory of the API launcher, which runs cd /d into it before starting
        /// wrangler.
        /// </summary>
        private static readonly string MonoDir = Path.Combine(ServerRoot, "apps", "mono");
        /// <summary>
        /// Passed to wrangler as --persist-to, so the API keeps its data in this folder across
        /// restarts. The Stop buttons only end processes and never touch this folder. Open saved
        /// data opens it in the shell.
        /// </summary>
        private static readonly string PersistDir = Path.Combine(ServerRoot, ".wrangler", "state");
        /// <summary>
        /// Written verbatim into the API launcher as the value of CLOUDFLARE_ACCOUNT_ID. Nothing
        /// here reads it from the process environment.
        /// </summary>
        private const string AccountIdEnv = "YOUR_CLOUDFLARE_ACCOUNT_ID";
        private static readonly string Cloudflared = "C:\\Program Files (x86)\\cloudflared\\cloudflared.exe";
        /// <summary>
        /// Tunnel configuration under the user profile. StartTunnel will not launch cloudflared
        /// unless both this file and the executable exist.
        /// </summary>
        private static readonly string TunnelConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cloudflared", "config.yml");
        /// <summary>
        /// Luxon install folder. It must hold luxon_server.exe and config.yml before StartPhoton
        /// will launch anything, and it is also that launcher's working directory.
        /// </summary>
        private static readonly string LuxonDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "recflare", "luxon");
        /// <summary>
        /// Every service log, launcher.log and maintenance.log go here. The constructor creates
        /// this folder before the first Note, because Note appends to a file inside it.
        /// </summary>
        private static readonly string LogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "recflare", "logs");
        /// <summary>
        /// Holds the regenerated start-*.cmd launchers. It is created at startup, so
        /// File.WriteAllText in the Start methods has a folder to write into.
        /// </summary>
        private static readonly string LauncherDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "recflare", "launcher");
        /// <summary>
        /// Added to the log picker only when the file exists at the time FillLogList runs.
        /// </summary>
        private const string GameLog = "C:\\Games\\RecFlare\\2025patch.log";

        private readonly Label _apiStatus = new Label();
        private readonly Label _tunnelStatus = new Label();
        private readonly Label _photonStatus = new Label();
        private readonly Label _note = new Label();
        private readonly ComboBox _logPick = new ComboBox();
        private readonly TextBox _log = new TextBox();
        private readonly DataGridView _accounts = new DataGridView();
        private readonly DataGridView _bans = new DataGridView();
        private readonly TextBox _newUser = new TextBox();
        private readonly TextBox _newPassword = new TextBox();
        private readonly CheckBox _newDev = new CheckBox();
        private readonly TextBox _banId = new TextBox();
        private readonly NumericUpDown _banDays = new NumericUpDown();
        private readonly NumericUpDown _banHours = new NumericUpDown();
        private readonly CheckBox _banPermanent = new CheckBox();
        private readonly TextBox _banReason = new TextBox();
        private readonly TextBox _staffId = new TextBox();
        private readonly TextBox _toolPlayerId = new TextBox();
        private readonly TextBox _toolStaffId = new TextBox();
        private readonly TextBox _toolReason = new TextBox();
        private readonly TextBox _toolNote = new TextBox();
        private readonly NumericUpDown _toolMuteMinutes = new NumericUpDown();
        private readonly NumericUpDown _toolLevel = new NumericUpDown();
        private readonly ComboBox _toolCheer = new ComboBox();
        private readonly ComboBox _toolBadge = new ComboBox();
        private readonly TextBox _health = new TextBox();
        private readonly NumericUpDown _maintMinutes = new NumericUpDown();
        private readonly Label _maintLeft = new Label();
        /// <summary>
        /// UTC end of the maintenance countdown. DateTime.MinValue means no countdown is running,
        /// and TickMaintenance returns at once in that case.
        /// </summary>
        private DateTime _maintUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Start-watch deadlines, one per service. MinValue means that service is not being
        /// watched. A Start method sets a deadline, and WatchOne or a Stop button clears it back to
        /// MinValue.
        /// </summary>
        private DateTime _watchApiUntil = DateTime.MinValue;
        private DateTime _watchTunnelUntil = DateTime.MinValue;
        private DateTime _watchPhotonUntil = DateTime.MinValue;
        private readonly Timer _timer = new Timer();
        /// <summary>
        /// Path and byte length of the log last drawn into _log. ShowLog compares against these to
        /// skip rereading an unchanged file. A length of -1 never matches a real file, so setting
        /// it forces a reload.
        /// </summary>
        private string _shownLog = "";
        private long _shownLength = -1;

        public MainForm()
        {
            Text = "RecFlare Server";
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(980, 720);
            MinimumSize = new Size(860, 600);
            StartPosition = FormStartPosition.CenterScreen;

            // Must run before FillLogList, RefreshStatus and any Note, since Note appends to
            // launcher.log in LogDir and Launch needs LauncherDir for the .cmd files.
            Directory.CreateDirectory(LogDir);
            Directory.CreateDirectory(LauncherDir);

            // Tabs appear in the order they are added, so Player tools comes before Maintenance
            // even though its builder is defined later.
            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.TabPages.Add(BuildServerTab());
            tabs.TabPages.Add(BuildAccountsTab());
            tabs.TabPages.Add(BuildBansTab());
            tabs.TabPages.Add(BuildPlayerToolsTab());
            tabs.TabPages.Add(BuildMaintenanceTab());

            Panel logBar = new Panel();
            logBar.Dock = DockStyle.Bottom;
            logBar.Height = 28;
            Label logLabel = new Label();
            logLabel.Text = "Log";
            logLabel.AutoSize = true;
            logLabel.Location = new Point(8, 6);
            _logPick.DropDownStyle = ComboBoxStyle.DropDownList;
            _logPick.Location = new Point(40, 2);
            _logPick.Width = 520;
            // Changing the selected log resets the cached length, so ShowLog redraws even when the
            // new item points at the path already shown.
            _logPick.SelectedIndexChanged += delegate { _shownLength = -1; ShowLog(); };
            logBar.Controls.Add(logLabel);
            logBar.Controls.Add(_logPick);

            _log.Multiline = true;
            _log.ReadOnly = true;
            _log.ScrollBars = ScrollBars.Both;
            _log.Dock = DockStyle.Bottom;
            _log.Height = 160;
            _log.Font = new Font("Consolas", 9f);
            _log.WordWrap = false;

            _note.Dock = DockStyle.Bottom;
            _note.Height = 22;
            _note.Padding = new Padding(8, 2, 8, 0);
            _note.Text = "This window does not wipe accounts or rooms. A role change applies the next time that player signs in.";

            // WinForms docks controls from the end of the Controls collection backwards. _log,
            // added last, therefore takes the very bottom edge, logBar sits above it, _note above
            // that, and tabs fills what is left.
            Controls.Add(tabs);
            Controls.Add(_note);
            Controls.Add(logBar);
            Controls.Add(_log);

            // Fills the picker first so the first timer tick already has a selected log to tail.
            FillLogList();
            RefreshStatus();

            _timer.Interval = 1000;
            // Each tick polls the listener tables and process list, redraws the log only if its
            // size changed, advances the countdown, and resolves any pending start watches, all on
            // the UI thread.
            _timer.Tick += delegate { RefreshStatus(); ShowLog(); TickMaintenance(); WatchStarts(); };
            _timer.Start();

            // Shown fires once, after the window first appears, so any start notes and confirm
            // prompts land on a visible form. An API that was just launched usually isn't
            // listening yet, so the first account load normally only leaves the "not running"
            // message in the note strip.
            Shown += delegate {
                StartAll();
                try { LoadAccounts(); } catch (Exception e) { Note(e.Message); }
            };
        }

        private TabPage BuildServerTab()
        {
            TabPage tab = new TabPage("Server");
            Button start = new Button();
            start.Text = "Start anything that is off";
            start.Dock = DockStyle.Top;
            start.Height = 36;
            start.Click += delegate { StartAll(); };

            // Three label rows with a fixed 80-pixel name column. AddStatusRow places each status
            // label in the second column.
            TableLayoutPanel status = new TableLayoutPanel();
            status.Dock = DockStyle.Top;
            status.Height = 108;
            status.ColumnCount = 2;
            status.RowCount = 3;
            status.Padding = new Padding(8);
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddStatusRow(status, 0, "API", _apiStatus);
            AddStatusRow(status, 1, "Tunnel", _tunnelStatus);
            AddStatusRow(status, 2, "Photon", _photonStatus);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Top;
            buttons.Height = 44;
            buttons.Padding = new Padding(8, 4, 8, 0);
            // Every Stop button asks for confirmation first. The tunnel and Photon buttons stop
            // processes by image name, while the API button matches command lines in StopApi.
            buttons.Controls.Add(MakeButton("Stop API", delegate { StopApi(); }));
            buttons.Controls.Add(MakeButton("Stop tunnel", delegate { StopNamed("cloudflared", "the tunnel"); }));
            buttons.Controls.Add(MakeButton("Stop Photon", delegate { StopNamed("luxon_server", "Photon"); }));

            Label help = new Label();
            help.Dock = DockStyle.Fill;
            help.Padding = new Padding(12);
            help.Text =
                "Start turns on the API (port 2057), the game-hub.example tunnel, and the local Photon server. " +
                "If one of those is already running, it is left alone.\r\n\r\n" +
                "Saved players, rooms, and passwords live in the local database and are not touched by Start or Stop.\r\n\r\n" +
                "Account tools need the API build that includes them. If the Accounts tab says they are not loaded, stop the API here and start it again. " +
                "That keeps every account and room.";

            // Added in reverse of their on-screen order because of back-to-front docking: start
            // sits at the top, then status and buttons, and help fills the rest.
            tab.Controls.Add(help);
            tab.Controls.Add(buttons);
            tab.Controls.Add(status);
            tab.Controls.Add(start);
            return tab;
        }

        private TabPage BuildAccountsTab()
        {
            TabPage tab = new TabPage("Accounts");

            // The id column must stay at index 0, because SelectedAccount and FillBanIdFromAccount
            // read Cells[0] as the account number.
            StyleGrid(_accounts);
            _accounts.Columns.Add("id", "Id");
            _accounts.Columns.Add("username", "Username");
            _accounts.Columns.Add("display", "Display name");
            _accounts.Columns.Add("dev", "Developer");
            _accounts.Columns.Add("mod", "Moderator");
            _accounts.Columns.Add("plus", "Plus");
            _accounts.Columns.Add("studio", "Studio");
            _accounts.Columns.Add("influencer", "Influencer");
            _accounts.Columns.Add("password", "Password");
            // Selecting an account copies its id into the Bans tab's account box, so a ban can be
            // issued straight after picking a row.
            _accounts.SelectionChanged += delegate { FillBanIdFromAccount(); };

            FlowLayoutPanel create = new FlowLayoutPanel();
            create.Dock = DockStyle.Top;
            create.Height = 36;
            create.Padding = new Padding(6, 4, 6, 0);
            create.Controls.Add(new Label { Text = "Username", AutoSize = true, Margin = new Padding(4, 8, 4, 0) });
            _newUser.Width = 140;
            create.Controls.Add(_newUser);
            create.Controls.Add(new Label { Text = "Password", AutoSize = true, Margin = new Padding(8, 8, 4, 0) });
            _newPassword.Width = 140;
            // This box is shared. Create account uses it for the new password, and Set password
            // reads the selected account's new password from it.
            _newPassword.UseSystemPasswordChar = true;
            create.Controls.Add(_newPassword);
            _newDev.Text = "Developer";
            _newDev.AutoSize = true;
            _newDev.Margin = new Padding(8, 6, 4, 0);
            create.Controls.Add(_newDev);
            create.Controls.Add(MakeButton("Create account", delegate { CreateAccount(); }));

            FlowLayoutPanel tools = new FlowLayoutPanel();
            tools.Dock = DockStyle.Top;
            tools.Height = 36;
            tools.Padding = new Padding(6, 2, 6, 0);
            tools.Controls.Add(MakeButton("Refresh", delegate { LoadAccounts(); }));
            tools.Controls.Add(MakeButton("Set password", delegate { SetPassword(); }));
            tools.Controls.Add(MakeButton("Clear password", delegate { ClearPassword(); }));
            // The key string is sent as the JSON property name to the flags route. LoadAccounts
            // reads the same names back, so a renamed key changes both what is written and what
            // the grid shows.
            tools.Controls.Add(MakeButton("Make developer", delegate { SetFlag("isDeveloper", true); }));
            tools.Controls.Add(MakeButton("Remove developer", delegate { SetFlag("isDeveloper", false); }));
            tools.Controls.Add(MakeButton("Make moderator", delegate { SetFlag("isModerator", true); }));
            tools.Controls.Add(MakeButton("Remove moderator", delegate { SetFlag("isModerator", false); }));

            FlowLayoutPanel entitlements = new FlowLayoutPanel();
            entitlements.Dock = DockStyle.Top;
            entitlements.Height = 36;
            entitlements.Padding = new Padding(6, 2, 6, 0);
            entitlements.Controls.Add(MakeButton("Give Plus", delegate { SetFlag("hasPlus", true); }));
            entitlements.Controls.Add(MakeButton("Remove Plus", delegate { SetFlag("hasPlus", false); }));
            entitlements.Controls.Add(MakeButton("Give Studio", delegate { SetFlag("hasStudio", true); }));
            entitlements.Controls.Add(MakeButton("Remove Studio", delegate { SetFlag("hasStudio", false); }));
            entitlements.Controls.Add(MakeButton("Make influencer", delegate { SetFlag("isInfluencer", true); }));
            entitlements.Controls.Add(MakeButton("Remove influencer", delegate { SetFlag("isInfluencer", false); }));

            tab.Controls.Add(_accounts);
            tab.Controls.Add(entitlements);
            tab.Controls.Add(tools);
            tab.Controls.Add(create);
            return tab;
        }

        private TabPage BuildBansTab()
        {
            TabPage tab = new TabPage("Bans");

            StyleGrid(_bans);
            _bans.Columns.Add("id", "Report");
            _bans.Columns.Add("player", "Account");
            _bans.Columns.Add("username", "Username");
            _bans.Columns.Add("until", "Until");
            _bans.Columns.Add("reason", "Reason");

            FlowLayoutPanel ban = new FlowLayoutPanel();
            ban.Dock = DockStyle.Top;
            ban.Height = 72;
            ban.Padding = new Padding(6, 6, 6, 0);
            ban.Controls.Add(new Label { Text = "Account id", AutoSize = true, Margin = new Padding(4, 8, 4, 0) });
            _banId.Width = 70;
            ban.Controls.Add(_banId);
            ban.Controls.Add(new Label { Text = "Days", AutoSize = true, Margin = new Padding(8, 8, 4, 0) });
            // Days may run up to 3650 and hours up to 23. When both are zero, BanAccount treats
            // the ban as permanent even if the box is unchecked.
            _banDays.Minimum = 0;
            _banDays.Maximum = 3650;
            _banDays.Width = 60;
            ban.Controls.Add(_banDays);
            ban.Controls.Add(new Label { Text = "Hours", AutoSize = true, Margin = new Padding(8, 8, 4, 0) });
            _banHours.Minimum = 0;
            _banHours.Maximum = 23;
            _banHours.Width = 50;
            ban.Controls.Add(_banHours);
            _banPermanent.Text = "Permanent";
            _banPermanent.AutoSize = true;
            _banPermanent.Margin = new Padding(8, 6, 4, 0);
            ban.Controls.Add(_banPermanent);
            ban.Controls.Add(new Label { Text = "Your id", AutoSize = true, Margin = new Padding(8, 8, 4, 0) });
            _staffId.Width = 50;
            // Default staff id. BanAccount and UnbanAccount also fall back to 2 when this box does
            // not parse as an integer.
            _staffId.Text = "2";
            ban.Controls.Add(_staffId);
            // Puts the reason box and the action buttons on a second row, which is why the panel
            // is 72 pixels tall.
            ban.SetFlowBreak(_staffId, true);
            ban.Controls.Add(new Label { Text = "Reason", AutoSize = true, Margin = new Padding(4, 8, 4, 0) });
            _banReason.Width = 280;
            ban.Controls.Add(_banReason);
            ban.Controls.Add(MakeButton("Ban", delegate { BanAccount(); }));
            ban.Controls.Add(MakeButton("Unban", delegate { UnbanAccount(); }));
            ban.Controls.Add(MakeButton("Refresh", delegate { LoadBans(); }));

            tab.Controls.Add(_bans);
            tab.Controls.Add(ban);
            return tab;
        }

        private TabPage BuildMaintenanceTab()
        {
            TabPage tab = new TabPage("Maintenance");

            FlowLayoutPanel maint = new FlowLayoutPanel();
            maint.Dock = DockStyle.Top;
            maint.Height = 40;
            maint.Padding = new Padding(8, 8, 8, 0);
            maint.Controls.Add(new Label { Text = "Minutes until shutdown (0 = now)", AutoSize = true, Margin = new Padding(4, 8, 4, 0) });
            // Zero sends an immediate notice with no local countdown. Larger values, up to 1440 (a
            // full day), start the countdown label.
            _maintMinutes.Minimum = 0;
            _maintMinutes.Maximum = 1440;
            _maintMinutes.Value = 5;
            _maintMinutes.Width = 60;
            maint.Controls.Add(_maintMinutes);
            maint.Controls.Add(MakeButton("Shutting down for maintenance", delegate { BroadcastMaintenance(); }));
            maint.Controls.Add(MakeButton("Cancel maintenance", delegate { CancelMaintenance(); }));
            // Breaks the row after the last button added (Cancel maintenance), so _maintLeft sits
            // alone on a second line. The height is then raised to 68 to show both lines.
            maint.SetFlowBreak(maint.Controls[maint.Controls.Count - 1], true);
            _maintLeft.AutoSize = true;
            _maintLeft.Margin = new Padding(4, 6, 4, 0);
            _maintLeft.Text = "No maintenance countdown.";
            maint.Controls.Add(_maintLeft);
            maint.Height = 68;

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Top;
            actions.Height = 40;
            actions.Padding = new Padding(8, 4, 8, 0);
            actions.Controls.Add(MakeButton("Check health", delegate { CheckHealth(); }));
            actions.Controls.Add(MakeButton("Open logs", delegate { OpenFolder(LogDir); }));
            actions.Controls.Add(MakeButton("Open saved data", delegate { OpenFolder(PersistDir); }));
            actions.Controls.Add(MakeButton("Reload accounts", delegate { LoadAccounts(); }));

            _health.Multiline = true;
            _health.ReadOnly = true;
            _health.Dock = DockStyle.Fill;
            _health.ScrollBars = ScrollBars.Vertical;
            _health.Font = new Font("Consolas", 9f);
            _health.Text =
                "Shutting down for maintenance shows the in-game notice and starts its countdown.\r\n" +
                "The timer below counts the same minutes. Cancel maintenance clears that notice for people who are in the game.\r\n" +
                "Neither one erases accounts or rooms, and neither one stops the server.\r\n\r\n" +
                "Health check talks to the running API, the public name server, and Photon.\r\n" +
                "Developer, moderator, Plus, Studio, and influencer apply the next time that player signs in.\r\n" +
                "A ban blocks matchmaking. It does not kick someone who is already in a room.";

            tab.Controls.Add(_health);
            tab.Controls.Add(actions);
            tab.Controls.Add(maint);
            return tab;
        }

        private TabPage BuildPlayerToolsTab()
        {
            TabPage tab = new TabPage("Player tools");
            FlowLayoutPanel body = new FlowLayoutPanel();
            body.Dock = DockStyle.Fill;
            body.AutoScroll = true;
            body.FlowDirection = FlowDirection.TopDown;
            body.WrapContents = false;
            body.Padding = new Padding(8);

            GroupBox target = new GroupBox();
            target.Text = "Target player";
            target.Width = 890;
            target.Height = 72;
            _toolPlayerId.Location = new Point(12, 28);
            _toolPlayerId.Width = 100;
            target.Controls.Add(_toolPlayerId);
            target.Controls.Add(new Label { Text = "Account ID", Location = new Point(122, 32), AutoSize = true });
            body.Controls.Add(target);

            GroupBox levelGroup = new GroupBox();
            levelGroup.Text = "Set level (resets XP progress to 0)";
            levelGroup.Width = 890;
            levelGroup.Height = 76;
            // Level is limited to 1 through 100 by the control itself, so SetPlayerLevel does no
            // range check of its own.
            _toolLevel.Minimum = 1;
            _toolLevel.Maximum = 100;
            _toolLevel.Value = 1;
            _toolLevel.Location = new Point(12, 30);
            _toolLevel.Width = 80;
            levelGroup.Controls.Add(_toolLevel);
            levelGroup.Controls.Add(MakeButton("Set level", delegate { SetPlayerLevel(); }));
            // Controls[1] is the button MakeButton just added, after the level box at index 0.
            // These index-based placements depend on the order of the Add calls above them.
            levelGroup.Controls[1].Location = new Point(108, 28);
            body.Controls.Add(levelGroup);

            GroupBox cheer = new GroupBox();
            cheer.Text = "Send a server cheer (does not use player cheer credit)";
            cheer.Width = 890;
            cheer.Height = 76;
            _toolCheer.DropDownStyle = ComboBoxStyle.DropDownList;
            // Each item starts with its numeric category followed by a space. SelectedToolCategory
            // parses the part before the first space, so choosing "30 Great Host" sends 30.
            _toolCheer.Items.AddRange(new object[] { "0 General", "10 Helpful", "20 Sportsmanship", "30 Great Host", "40 Creative" });
            _toolCheer.SelectedIndex = 0;
            _toolCheer.Location = new Point(12, 30);
            _toolCheer.Width = 180;
            cheer.Controls.Add(_toolCheer);
            cheer.Controls.Add(MakeButton("Send cheer", delegate { SendAdminCheer(); }));
            cheer.Controls[1].Location = new Point(210, 28);
            body.Controls.Add(cheer);

            GroupBox badge = new GroupBox();
            badge.Text = "Set profile cheer badge";
            badge.Width = 890;
            badge.Height = 76;
            _toolBadge.DropDownStyle = ComboBoxStyle.DropDownList;
            // Includes -1 for no badge, which is why SetPlayerBadge only rejects the -999
            // parse-failure value rather than every negative one.
            _toolBadge.Items.AddRange(new object[] { "-1 None", "0 General", "10 Helpful", "20 Sportsmanship", "30 Great Host", "40 Creative", "9000 Developer" });
            _toolBadge.SelectedIndex = 0;
            _toolBadge.Location = new Point(12, 30);
            _toolBadge.Width = 210;
            badge.Controls.Add(_toolBadge);
            badge.Controls.Add(MakeButton("Set badge", delegate { SetPlayerBadge(); }));
            badge.Controls[1].Location = new Point(230, 28);
            body.Controls.Add(badge);

            GroupBox warning = new GroupBox();
            warning.Text = "Record a warning (saved to moderation history)";
            warning.Width = 890;
            warning.Height = 108;
            _toolReason.Location = new Point(12, 27);
            _toolReason.Width = 340;
            warning.Controls.Add(_toolReason);
            _toolNote.Location = new Point(12, 62);
            _toolNote.Width = 500;
            warning.Controls.Add(_toolNote);
            warning.Controls.Add(MakeButton("Record warning", delegate { WarnPlayer(); }));
            // Index 2 is the Record warning button, after the reason box (0) and the note box (1).
            warning.Controls[2].Location = new Point(530, 48);
            body.Controls.Add(warning);

            GroupBox mute = new GroupBox();
            mute.Text = "Global mute (blocks outgoing chat and applies a voice timeout)";
            mute.Width = 890;
            mute.Height = 92;
            _toolStaffId.Location = new Point(12, 30);
            _toolStaffId.Width = 80;
            // Staff id for cheers, warnings and mutes. PlayerToolStaffId uses 2 when this box is
            // blank, not a number, or negative.
            _toolStaffId.Text = "2";
            mute.Controls.Add(_toolStaffId);
            mute.Controls.Add(new Label { Text = "Staff ID", Location = new Point(100, 33), AutoSize = true });
            _toolMuteMinutes.Minimum = 1;
            // Mute length runs from 1 minute up to 525600, which is 365 × 24 × 60, one year of
            // minutes.
            _toolMuteMinutes.Maximum = 525600;
            _toolMuteMinutes.Value = 60;
            _toolMuteMinutes.Location = new Point(180, 30);
            _toolMuteMinutes.Width = 90;
            mute.Controls.Add(_toolMuteMinutes);
            mute.Controls.Add(new Label { Text = "Duration (minutes)", Location = new Point(278, 33), AutoSize = true });
            mute.Controls.Add(MakeButton("Mute globally", delegate { SetPlayerMute(true); }));
            // Index 4 is the mute button, following the staff box (0), its label (1), the minutes
            // box (2) and its label (3). The unmute button is index 5.
            mute.Controls[4].Location = new Point(430, 28);
            mute.Controls.Add(MakeButton("Global unmute", delegate { SetPlayerMute(false); }));
            mute.Controls[5].Location = new Point(590, 28);
            mute.Controls.Add(new Label { Text = "Reason uses the warning reason field above.", Location = new Point(12, 63), AutoSize = true });
            body.Controls.Add(mute);

            tab.Controls.Add(body);
            return tab;
        }

        private static void AddStatusRow(TableLayoutPanel table, int row, string name, Label value)
        {
            // Each of the three rows takes a third of the table height, so the rows share the
            // 108-pixel panel evenly.
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 33f));
            Label label = new Label();
            label.Text = name;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            value.Dock = DockStyle.Fill;
            value.TextAlign = ContentAlignment.MiddleLeft;
            table.Controls.Add(label, 0, row);
            table.Controls.Add(value, 1, row);
        }

        private static Button MakeButton(string text, EventHandler click)
        {
            // AutoSize buttons keep the FlowLayoutPanels wrapping on their text width. The small
            // margin keeps rows within the 36- to 44-pixel panel heights.
            Button b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.Margin = new Padding(4, 2, 4, 2);
            b.Click += click;
            return b;
        }

        private static void StyleGrid(DataGridView grid)
        {
            // Read-only grids with single full-row selection, so CurrentRow always names exactly
            // one record for the account actions.
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.RowHeadersVisible = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        }

        private void StartAll()
        {
            // All three starts share one try, so an exception in one skips the ones after it.
            // Missing prerequisites don't throw: each method notes them and returns. Only file or
            // process errors reach the catch.
            try
            {
                StartApi();
                StartTunnel();
                StartPhoton();
            }
            catch (Exception e)
            {
                Note("Start failed: " + e.Message);
            }
            // Updates the labels at once instead of waiting for the next tick. A freshly launched
            // service usually still shows Off here.
            RefreshStatus();
        }

        private void StartApi()
        {
            // Any TCP listener on 2057, on any local address, counts as the API already running,
            // whatever program owns it.
            if (TcpOpen(2057))
            {
                Note("API already listening on 2057 — left it running.");
                return;
            }

            // Node comes from Program Files or PATH, and wrangler from the newest version in the
            // pnpm store. Without both, nothing is written or launched.
            string node = FindNode();
            string wrangler = FindWrangler();
            if (node == null || wrangler == null)
            {
                Note("Could not find node.exe or wrangler. API was not started.");
                return;
            }

            string log = Path.Combine(LogDir, "api.log");
            string bat = Path.Combine(LauncherDir, "start-api.cmd");
            // The launcher is rewritten on every start, so edits to the constants take effect on
            // the next Start. Output and errors are appended (>> and 2>&1) to api.log, which is
            // the file LastProblem reads if the start fails.
            File.WriteAllText(bat,
                "@echo off\r\n" +
                "set CI=true\r\n" +
                "set CLOUDFLARE_ACCOUNT_ID=" + AccountIdEnv + "\r\n" +
                "cd /d \"" + MonoDir + "\"\r\n" +
                "\"" + node + "\" \"" + wrangler + "\" dev --port 2057 --inspector-port 9237 " +
                "--persist-to \"" + PersistDir + "\" --var NAME:mono --var DOMAIN:game-hub.example " +
                "--var PASSWORD_SIGNUP:on --var LOCAL_ADMIN:on " +
                "--var PHOTON_REALTIME_APP_ID:11111111-1111-4111-8111-111111111111 " +
                "--var PHOTON_VOICE_APP_ID:22222222-2222-4222-8222-222222222222 " +
                "--var PHOTON_CHAT_APP_ID:33333333-3333-4333-8333-333333333333 " +
                "--var PHOTON_REGION:us >> \"" + log + "\" 2>&1\r\n");

            Launch(bat, MonoDir);
            // The API gets 45 seconds to open port 2057 before WatchOne reports that it did not
            // stay up.
            _watchApiUntil = DateTime.UtcNow.AddSeconds(45);
            Note("Starting API. It can take half a minute. Log: " + log);
        }

        private void StartTunnel()
        {
            // The check is by process name alone, so any running cloudflared counts as the tunnel,
            // whatever its configuration.
            if (ProcessRunning("cloudflared"))
            {
                Note("Tunnel already running — left it running.");
                return;
            }
            if (!File.Exists(Cloudflared) || !File.Exists(TunnelConfig))
            {
                Note("cloudflared or its config is missing. Tunnel was not started.");
                return;
            }

            string log = Path.Combine(LogDir, "tunnel.log");
            string bat = Path.Combine(LauncherDir, "start-tunnel.cmd");
            File.WriteAllText(bat,
                "@echo off\r\n" +
                "\"" + Cloudflared + "\" tunnel --config \"" + TunnelConfig + "\" run >> \"" + log + "\" 2>&1\r\n");

            // Runs from cloudflared's own folder. The config path is passed in full, so the
            // working directory does not affect which config is used.
            Launch(bat, Path.GetDirectoryName(Cloudflared));
            // The tunnel gets 20 seconds for a cloudflared process to appear.
            _watchTunnelUntil = DateTime.UtcNow.AddSeconds(20);
            Note("Starting tunnel. Log: " + log);
        }

        private void StartPhoton()
        {
            string exe = Path.Combine(LuxonDir, "luxon_server.exe");
            // Photon counts as running if its process exists or anything listens on UDP 5058, the
            // same test RefreshStatus and WatchStarts use.
            if (ProcessRunning("luxon_server") || UdpOpen(5058))
            {
                Note("Photon already running — left it running.");
                return;
            }
            if (!File.Exists(exe) || !File.Exists(Path.Combine(LuxonDir, "config.yml")))
            {
                Note("Luxon is not installed under " + LuxonDir + ". Photon was not started.");
                return;
            }

            string log = Path.Combine(LogDir, "photon.log");
            string bat = Path.Combine(LauncherDir, "start-photon.cmd");
            File.WriteAllText(bat,
                "@echo off\r\n" +
                "cd /d \"" + LuxonDir + "\"\r\n" +
                "\"" + exe + "\" >> \"" + log + "\" 2>&1\r\n");

            Launch(bat, LuxonDir);
            // Photon gets 15 seconds to show its process or the UDP listener.
            _watchPhotonUntil = DateTime.UtcNow.AddSeconds(15);
            Note("Starting Photon. Log: " + log);
        }

        private static void Launch(string bat, string workingDirectory)
        {
            // cmd /d skips any AutoRun commands and /c exits when the script ends. The quotes keep
            // paths with spaces intact. With UseShellExecute false and CreateNoWindow, no console
            // window appears. The Process object is discarded, so success is judged only by the
            // timer watch.
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "cmd.exe";
            info.Arguments = "/d /c \"" + bat + "\"";
            info.WorkingDirectory = workingDirectory;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            Process.Start(info);
        }

        private void StopApi()
        {
            if (!Confirm("Stop the API process? Accounts and rooms stay on disk.")) return;
            // Clearing the watch before killing keeps the timer from reporting a deliberate stop
            // as "did not stay up".
            _watchApiUntil = DateTime.MinValue;
            // Kills node processes whose command line mentions wrangler, plus workerd processes
            // whose command line mentions 2057, and reports the combined count. For example, one
            // of each gives "Stopped API processes: 2".
            int killed = KillCommandLine("node", "wrangler") + KillCommandLine("workerd", "2057");
            Note(killed == 0 ? "API process was not found." : "Stopped API processes: " + killed + ". Start will bring it back.");
        }

        private void StopNamed(string processName, string label)
        {
            if (!Confirm("Stop " + label + "? Saved data is not deleted.")) return;
            // Only these two names have a start watch to clear. A stop confirmed while a start is
            // pending therefore does not later produce a failure note.
            if (processName == "cloudflared") _watchTunnelUntil = DateTime.MinValue;
            if (processName == "luxon_server") _watchPhotonUntil = DateTime.MinValue;
            int killed = 0;
            foreach (Process p in Process.GetProcessesByName(processName))
            {
                // A process that can't be killed is skipped without being counted, so the note can
                // say "was not running" even when matching processes exist.
                try { KillTree(p.Id); killed++; } catch (Exception) { }
            }
            Note(killed == 0 ? label + " was not running." : "Stopped " + label + ". Start will bring it back.");
        }

        private static int KillCommandLine(string image, string needle)
        {
            // Matching is case-insensitive. Two more substrings exclude a process even when the
            // needle matches, so processes with those words in their command lines survive Stop
            // API. A process whose command line can't be read yields "" and never matches.
            int killed = 0;
            foreach (Process p in Process.GetProcessesByName(image))
            {
                try
                {
                    string line = CommandLineOf(p.Id);
                    if (line.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (line.IndexOf("openclaw", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (line.IndexOf("Elgato", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    KillTree(p.Id);
                    killed++;
                }
                catch (Exception) { }
            }
            return killed;
        }

        private static string CommandLineOf(int pid)
        {
            try
            {
                // Uses a WMI query against Win32_Process. The pid is an int, so building the query
                // by concatenation only ever inserts digits. The first row found is returned, and
                // a null CommandLine, no row, or any WMI error all give "".
                using (ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid))
                {
                    foreach (ManagementObject row in searcher.Get())
                    {
                        object value = row["CommandLine"];
                        return value == null ? "" : value.ToString();
                    }
                }
            }
            catch (Exception) { }
            return "";
        }

        private void LoadAccounts()
        {
            // The wait cursor is reset in finally, so a failed load does not leave the form
            // looking busy.
            UseWaitCursor = true;
            try
            {
                Dictionary<string, object> root = Api("GET", "/_recflare/admin/accounts", null);
                // Rows gives an empty list when the reply has no accounts array, so a reply
                // without that key clears the grid and reports 0 accounts.
                IList rows = Rows(root, "accounts");
                _accounts.Rows.Clear();
                foreach (object item in rows)
                {
                    // An entry that is not a JSON object becomes null here, and Cell returns ""
                    // for every column, so it shows as a blank row instead of throwing.
                    Dictionary<string, object> row = item as Dictionary<string, object>;
                    _accounts.Rows.Add(
                        Cell(row, "accountId"),
                        Cell(row, "username"),
                        Cell(row, "displayName"),
                        Flag(row, "isDeveloper"),
                        Flag(row, "isModerator"),
                        Flag(row, "hasPlus"),
                        Flag(row, "hasStudio"),
                        Flag(row, "isInfluencer"),
                        Flag(row, "hasPassword") == "yes" ? "set" : "none");
                }
                Note("Loaded " + rows.Count + " accounts.");
            }
            catch (Exception e)
            {
                Note(e.Message);
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        private void CreateAccount()
        {
            try
            {
                string username = (_newUser.Text ?? "").Trim();
                string password = _newPassword.Text ?? "";
                // Checks run before the confirm prompt. For example, "ab_9" passes the name rule,
                // while "a" (too short) and "a-b" (hyphen) fail it, and a 3-character password
                // stops here before any request is sent.
                if (!SafeName(username)) { Note("Username must be 2–20 letters, numbers, or underscores."); return; }
                if (password.Length < 4) { Note("Password must be at least 4 characters."); return; }
                if (!Confirm("Create account " + username + "?")) return;

                Dictionary<string, object> body = new Dictionary<string, object>();
                body["username"] = username;
                body["password"] = password;
                body["isDeveloper"] = _newDev.Checked;
                Dictionary<string, object> result = Api("POST", "/_recflare/admin/accounts", body);
                // The password box is cleared only after the API call succeeds. If Api throws, the
                // typed password stays in place for another try.
                _newPassword.Text = "";
                Note("Created account " + Cell(result, "accountId") + " (" + username + "). They can sign in with that password.");
                LoadAccounts();
            }
            catch (Exception e)
            {
                Note(e.Message);
            }
        }

        private void SetPassword()
        {
            try
            {
                int id;
                // SelectedAccount notes "Select an account" only when no row is current. If the id
                // cell does not parse, it returns false without a note.
                if (!SelectedAccount(out id)) return;
                string password = _newPassword.Text ?? "";
                if (password.Length < 4) { Note("Type the new password in the Password box (at least 4 characters)."); return; }
                if (!Confirm("Set a new password for account " + id + "?")) return;

                Dictionary<string, object> body = new Dictionary<string, object>();
                body["password"] = password;
                // The id is taken from the grid, not typed, so the route always names an account
                // the last load returned.
                Api("POST", "/_recflare/admin/accounts/" + id + "/password", body);
                _newPassword.Text = "";
                Note("Password updated for account " + id + ". It applies the next time they sign in.");
                LoadAccounts();
            }
            catch (Exception e)
            {
                Note(e.Message);
            }
        }

        private void ClearPassword()
        {
            try
            {
                int id;
                if (!SelectedAccount(out id)) return;
                if (!Confirm("Clear the password for account " + id + "? The game will ask them to set a new one.")) return;

                // Sends an empty JSON object, so the request still carries a body and a content
                // type like the other POSTs.
                Api("POST", "/_recflare/admin/accounts/" + id + "/password/clear", new Dictionary<string, object>());
                Note("Password cleared for account " + id + ".");
                LoadAccounts();
            }
            catch (Exception e)
            {
                Note(e.Message);
            }
        }

        private void SetFlag(string key, bool value)
        {
            try
            {
                int id;
                if (!SelectedAccount(out id)) return;
                string verb = value ? "Grant" : "Remove";
                if (!Confirm(verb + " " + key + " for account " + id + "? It applies the next time they sign in.")) return;

                Dictionary<string, object> body = new Dictionary<string, object>();
                // The body carries exactly one key. For example, SetFlag("hasPlus", true) on
                // account 7 posts {"hasPlus":true} to /_recflare/admin/accounts/7/flags.
                body[key] = value;
                Api("POST", "/_recflare/admin/accounts/" + id + "/flags", body);
                Note(key + " " + (value ? "granted" : "removed") + " for account " + id + ". They need to sign in again.");
                LoadAccounts();
            }
            catch (Exception e)
            {
                Note(e.Message);
            }
        }

        private bool PlayerToolTarget(out int id)
        {
            // Accepts any non-negative integer, including 0. The target box is read fresh on each
            // tool action.
            if (int.TryParse((_toolPlayerId.Text ?? "").Trim(), out id) && id >= 0) return true;
            Note("Enter the target player's account ID.");
            return false;
        }

        private int PlayerToolStaffId()
        {
            int id;
            // Unlike BanAccount's staff parse, a negative value here also falls back to 2.
            return int.TryParse((_toolStaffId.Text ?? "").Trim(), out id) && id >= 0 ? id : 2;
        }

        private int SelectedToolCategory(ComboBox box)
        {
            // Returns -999 when nothing is selected or the leading token is not a number. "9000
            // Developer" yields 9000 and "-1 None" yields -1, because the token before the first
            // space may carry a sign.
            string text = Convert.ToString(box.SelectedItem) ?? "";
            int space = text.IndexOf(' ');
            int category;
            return int.TryParse(space < 0 ? text : text.Substring(0, space), out category) ? category : -999;
        }

        private void SetPlayerLevel()
        {
            try
            {
                int id;
                if (!PlayerToolTarget(out id)) return;
                // NumericUpDown holds a decimal, and the cast is exact because the control allows
                // only whole numbers from 1 to 100.
                int level = (int)_toolLevel.Value;
                if (!Confirm("Set account " + id + " to level " + level + " and reset its XP progress?")) return;
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["accountId"] = id;
                body["level"] = level;
                Api("POST", "/_recflare/admin/player/level", body);
                Note("Set account " + id + " to level " + level + ".");
            }
            catch (Exception e) { Note(e.Message); }
        }

        private void SendAdminCheer()
        {
            try
            {
                int id;
                if (!PlayerToolTarget(out id)) return;
                int category = SelectedToolCategory(_toolCheer);
                // Rejects every negative value, which covers both the -999 parse failure and any
                // negative category.
                if (category < 0) { Note("Choose a cheer category."); return; }
                if (!Confirm("Send this cheer to account " + id + "?")) return;
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["accountId"] = id;
                body["staffId"] = PlayerToolStaffId();
                body["category"] = category;
                Api("POST", "/_recflare/admin/player/cheer", body);
                Note("Sent the cheer to account " + id + ".");
            }
            catch (Exception e) { Note(e.Message); }
        }

        private void SetPlayerBadge()
        {
            try
            {
                int id;
                if (!PlayerToolTarget(out id)) return;
                int category = SelectedToolCategory(_toolBadge);
                // Only the parse-failure value is rejected, so "-1 None" goes through and sends
                // category -1.
                if (category == -999) { Note("Choose a badge."); return; }
                if (!Confirm("Set the profile badge for account " + id + "?")) return;
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["accountId"] = id;
                body["category"] = category;
                Api("POST", "/_recflare/admin/player/badge", body);
                Note("Updated the profile badge for account " + id + ".");
            }
            catch (Exception e) { Note(e.Message); }
        }

        private void WarnPlayer()
        {
            try
            {
                int id;
                if (!PlayerToolTarget(out id)) return;
                string reason = (_toolReason.Text ?? "").Trim();
                // The reason is required for a warning. The note may be empty and is still sent as
                // an empty string.
                if (reason.Length == 0) { Note("Enter a warning reason."); return; }
                if (!Confirm("Record a warning for account " + id + "?")) return;
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["accountId"] = id;
                body["staffId"] = PlayerToolStaffId();
                body["reason"] = reason;
                body["note"] = (_toolNote.Text ?? "").Trim();
                Api("POST", "/_recflare/admin/player/warn", body);
                Note("Recorded a warning for account " + id + ". This saves to moderation history; it does not send an in-game notice.");
            }
            catch (Exception e) { Note(e.Message); }
        }

        private void SetPlayerMute(bool muted)
        {
            try
            {
                int id;
                if (!PlayerToolTarget(out id)) return;
                int staffId = PlayerToolStaffId();
                if (!Confirm((muted ? "Globally mute " : "Globally unmute ") + "account " + id + "?")) return;
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["accountId"] = id;
                body["staffId"] = staffId;
                body["muted"] = muted;
                // Duration and reason are only sent when muting, so an unmute body holds just the
                // account, staff id and muted=false. The reason comes from the warning reason box
                // and may be empty.
                if (muted)
                {
                    body["durationMinutes"] = (int)_toolMuteMinutes.Value;
                    body["reason"] = (_toolReason.Text ?? "").Trim();
                }
                Api("POST", "/_recflare/admin/player/mute", body);
                Note(muted ? "Globally muted account " + id + " for " + _toolMuteMinutes.Value + " minutes." : "Globally unmuted account " + id + ".");
            }
            catch (Exception e) { Note(e.Message); }
        }

        private void BanAccount()
        {
            try
            {
                int id;
                // Negative ids are refused here. UnbanAccount below accepts any integer that
                // parses.
                if (!int.TryParse((_banId.Text ?? "").Trim(), out id) || id < 0)
                {
                    Note("Enter the account id to ban.");
                    return;
                }
                int staff;
                // Any integer that parses is used as the staff id, including negative ones.
                // Otherwise 2 is sent.
                if (!int.TryParse((_staffId.Text ?? "").Trim(), out staff)) staff = 2;
                // For example, with Days 0, Hours 0 and Permanent unchecked, the ban is still sent
                // as permanent.
                bool permanent = _banPermanent.Checked || (_banDays.Value == 0 && _banHours.Value == 0);

                string endsAt = "never";
                if (!permanent)
                    endsAt = DateTime.UtcNow.AddDays((double)_banDays.Value).AddHours((double)_banHours.Value).ToString("yyyy-MM-dd HH:mm") + " UTC";
                if (!Confirm("Ban account " + id + (permanent ? " permanently?" : " until " + endsAt + "?"))) return;

                Dictionary<string, object> body = new Dictionary<string, object>();
                body["accountId"] = id;
                body["staffId"] = staff;
                // Days and hours are sent even when permanent is true, so the body always has the
                // same fields.
                body["days"] = (int)_banDays.Value;
                body["hours"] = (int)_banHours.Value;
                body["permanent"] = permanent;
                body["reason"] = (_banReason.Text ?? "").Trim();
                Dictionary<string, object> result = Api("POST", "/_recflare/admin/bans", body);
                string until = Cell(result, "until");
                // An empty or missing until in the reply is reported as permanent.
                Note("Banned account " + id + (until.Length == 0 ? " permanently." : " until " + until + ".") + " Rooms refuse them on the next matchmake.");
                LoadBans();
            }
            catch (Exception e)
            {
                Note(e.Message);
            }
        }

        private void UnbanAccount()
        {
            try
            {
                int id;
                if (!int.TryParse((_banId.Text ?? "").Trim(), out id))
                {
                    Note("Enter the account id to unban.");
                    return;
                }
                // A single request lifts every ban in force for that account, not only the row
                // selected in the grid.
                if (!Confirm("Lift every ban on account " + id + "?")) return;

                int staff;
                if (!int.TryParse((_staffId.Text ?? "").Trim(), out staff)) staff = 2;
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["accountId"] = id;
                body["staffId"] = staff;
                Dictionary<string, object> result = Api("POST", "/_recflare/admin/unban", body);
                string lifted = Cell(result, "lifted");
                // The API's lifted count is shown as text. "0" gets its own message, and a missing
                // value becomes "" and falls into the count message.
                Note(lifted == "0" ? "Account " + id + " had no ban in force." : "Lifted " + lifted + " ban(s) on account " + id + ".");
                LoadBans();
            }
            catch (Exception e)
            {
                Note(e.Message);
            }
        }

        private void LoadBans()
        {
            try
            {
                Dictionary<string, object> root = Api("GET", "/_recflare/admin/bans", null);
                IList rows = Rows(root, "bans");
                _bans.Rows.Clear();
                foreach (object item in rows)
                {
                    Dictionary<string, object> row = item as Dictionary<string, object>;
                    string until = Cell(row, "until");
                    _bans.Rows.Add(
                        Cell(row, "id"),
                        Cell(row, "accountId"),
                        Cell(row, "username"),
                        until.Length == 0 ? "permanent" : until,
                        Cell(row, "reason"));
                }
                Note(rows.Count + " ban(s) in force.");
            }
            catch (Exception e)
            {
                Note(e.Message);
            }
        }

        private bool SelectedAccount(out int id)
        {
            id = 0;
            if (_accounts.CurrentRow == null) { Note("Select an account in the list."); return false; }
            // Reads the id from column 0 of the current row. The grid is read-only and filled only
            // by LoadAccounts, so that cell holds the API's accountId text.
            return int.TryParse(Convert.ToString(_accounts.CurrentRow.Cells[0].Value), out id);
        }

        private void FillBanIdFromAccount()
        {
            int id;
            // Overwrites the ban id box only when the selected row's id parses, so a blank row
            // leaves whatever was typed there.
            if (_accounts.CurrentRow != null && int.TryParse(Convert.ToString(_accounts.CurrentRow.Cells[0].Value), out id))
                _banId.Text = id.ToString();
        }

        private void CheckHealth()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(DateTime.Now.ToString("HH:mm:ss") + " health");
            // Sends the local request with the Host header set to the name-server hostname instead
            // of 127.0.0.1. The second probe goes through the public name over HTTPS.
            text.AppendLine("API local   " + Probe("http://127.0.0.1:2057/", "ns.game-hub.example"));
            text.AppendLine("Name server " + Probe("https://ns.game-hub.example/", null));
            text.AppendLine("Photon web  " + Probe("http://127.0.0.1:5088/", null));
            // Only checks the local UDP listener table. No packet is sent, so "open" just means
            // something is bound to 5058.
            text.AppendLine("Photon UDP 5058 " + (UdpOpen(5058) ? "open" : "closed"));
            text.AppendLine("Saved data  " + PersistDir);
            _health.Text = text.ToString();
            // The report is appended to maintenance.log, and the log view then switches to that
            // file so it appears in the panel as well.
            File.AppendAllText(Path.Combine(LogDir, "maintenance.log"), text.ToString() + Environment.NewLine);
            SelectLog("maintenance.log");
            Note("Health check finished. Nothing was restarted.");
        }

        private static string Probe(string url, string host)
        {
            try
            {
                // SecurityProtocol is process-wide, so this also fixes TLS 1.2 for every later
                // HttpWebRequest in the process, including Api.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 4000;
                req.Method = "GET";
                // HttpWebRequest.Host replaces the Host header while the connection still goes to
                // the address in the URL.
                if (host != null) req.Host = host;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    return ((int)resp.StatusCode).ToString() + " " + resp.StatusCode;
            }
            catch (WebException e)
            {
                // Non-2xx replies arrive as a WebException carrying the response, so a 404 is
                // reported as "404 NotFound" like a success ("200 OK"). Only failures with no
                // reply at all show an exception message.
                HttpWebResponse resp = e.Response as HttpWebResponse;
                if (resp != null) return ((int)resp.StatusCode).ToString() + " " + resp.StatusCode;
                return e.Message;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private static Dictionary<string, object> Api(string method, string path, Dictionary<string, object> body)
        {
            // Every admin call goes straight to the loopback API on 2057, never through the
            // tunnel, so only a running local API can answer.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:2057" + path);
            req.Method = method;
            // 20-second timeout. Both the connect made by GetRequestStream and the wait in
            // GetResponse fall under it.
            req.Timeout = 20000;
            req.Accept = "application/json";
            try
            {
                // The body is written inside the try, as writing it is what connects, so a
                // refused connection gets the "not running" note below.
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                    req.ContentType = "application/json";
                    req.ContentLength = data.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                // A successful reply is parsed as a JSON object. An empty body gives an empty
                // dictionary, so callers reading fields with Cell get "".
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                    return ParseObject(reader.ReadToEnd());
            }
            catch (WebException we)
            {
                HttpWebResponse resp = we.Response as HttpWebResponse;
                // No response object means there was no HTTP reply at all, such as a refused
                // connection or a timeout. All of these are reported as the API not running.
                if (resp == null) throw new InvalidOperationException("API is not running. Use Start on the Server tab.");
                using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                {
                    string text = reader.ReadToEnd();
                    Dictionary<string, object> fail;
                    // A body that is not JSON, such as a plain-text or HTML error page, has no
                    // error field, so the rules below still apply to it.
                    try { fail = ParseObject(text); } catch (Exception) { fail = new Dictionary<string, object>(); }
                    string error = Cell(fail, "error");
                    // A 404 with no error field, or with the "unknown_service" error, is read as
                    // the admin routes being absent. A 404 that carries any other error falls
                    // through and shows that error text.
                    if (resp.StatusCode == HttpStatusCode.NotFound && (error.Length == 0 || error == "unknown_service"))
                        throw new InvalidOperationException(
                            "Account tools are not loaded yet. On the Server tab, stop the API, then start it again. Accounts and rooms stay.");
                    if (error.Length > 0) throw new InvalidOperationException(error);
                    // With no error field, the raw reply body is shown if there is one, otherwise
                    // the WebException's own message.
                    throw new InvalidOperationException(text.Length > 0 ? text : we.Message);
                }
            }
        }

        private static IList Rows(Dictionary<string, object> root, string key)
        {
            object value;
            // A null root, a missing key or a null value all give an empty list, so callers can
            // always loop and report Count.
            if (root == null || !root.TryGetValue(key, out value) || value == null) return new ArrayList();
            return value as IList ?? new ArrayList();
        }

        private static Dictionary<string, object> ParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, object>();
            // DeserializeObject returns Dictionary<string, object> for a JSON object. A top-level
            // array or scalar fails the as-cast and becomes an empty dictionary, while malformed
            // JSON still throws.
            return new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static string Cell(Dictionary<string, object> row, string key)
        {
            object value;
            if (row == null || !row.TryGetValue(key, out value) || value == null) return "";
            // Missing keys and JSON null both become "". A JSON true becomes "True" through
            // Convert.ToString, which is why Flag compares case-insensitively.
            return Convert.ToString(value);
        }

        private static string Flag(Dictionary<string, object> row, string key)
        {
            string value = Cell(row, key);
            // "1" and any casing of "true" count as set, so a boolean true ("True") and a numeric
            // 1 both show "yes". Everything else shows blank.
            if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)) return "yes";
            return "";
        }

        private static bool SafeName(string username)
        {
            // Length is counted in UTF-16 chars, from 2 to 20. char.IsLetterOrDigit follows
            // Unicode, so non-ASCII letters and digits pass as well.
            if (username.Length < 2 || username.Length > 20) return false;
            foreach (char c in username)
            {
                if (!char.IsLetterOrDigit(c) && c != '_') return false;
            }
            return true;
        }

        private void BroadcastMaintenance()
        {
            try
            {
                int minutes = (int)_maintMinutes.Value;
                // Builds the wording for the prompt and the note. For example, 0 gives "now", 1
                // gives "in 1 minute" and 5 gives "in 5 minutes".
                string when = minutes == 0 ? "now" : "in " + minutes + " minute" + (minutes == 1 ? "" : "s");
                if (!Confirm("Tell everyone in the game that Rec Room is shutting down for scheduled maintenance " + when + "?")) return;

                Dictionary<string, object> body = new Dictionary<string, object>();
                body["minutes"] = minutes;
                Dictionary<string, object> result = Api("POST", "/_recflare/admin/maintenance", body);
                string delivered = Cell(result, "delivered");
                // A reply without a delivered count is reported as reaching 0 players.
                if (delivered.Length == 0) delivered = "0";

                if (minutes > 0)
                {
                    // The local countdown starts only after the API accepts the notice. If Api
                    // throws, the earlier countdown state is left unchanged.
                    _maintUntilUtc = DateTime.UtcNow.AddMinutes(minutes);
                    TickMaintenance();
                }
                else
                {
                    _maintUntilUtc = DateTime.MinValue;
                    _maintLeft.Text = "Shutdown is now.";
                }
                Note("Maintenance notice sent (" + when + "). Reached " + delivered + " connected player(s).");
            }
            catch (Exception e)
            {
                Note(e.Message);
            }
        }

        private void CancelMaintenance()
        {
            try
            {
                if (!Confirm("Cancel the maintenance notice for everyone in the game?")) return;

                Dictionary<string, object> body = new Dictionary<string, object>();
                body["cancel"] = true;
                Dictionary<string, object> result = Api("POST", "/_recflare/admin/maintenance", body);
                // The local countdown is cleared only after the cancel request succeeds, so a
                // failed cancel leaves the countdown running.
                _maintUntilUtc = DateTime.MinValue;
                _maintLeft.Text = "Maintenance cancelled.";
                string delivered = Cell(result, "delivered");
                if (delivered.Length == 0) delivered = "0";
                Note("Maintenance cancelled. Reached " + delivered + " connected player(s).");
            }
            catch (Exception e)
            {
                Note(e.Message);
            }
        }

        private void TickMaintenance()
        {
            // MinValue means no countdown is running. It is also set once the countdown reaches
            // zero, so the "time reached" text is written only once.
            if (_maintUntilUtc == DateTime.MinValue) return;
            TimeSpan left = _maintUntilUtc - DateTime.UtcNow;
            if (left.TotalSeconds <= 0)
            {
                _maintUntilUtc = DateTime.MinValue;
                _maintLeft.Text = "Maintenance time reached.";
                return;
            }
            // For example, 4 minutes 37.8 seconds left gives minutes 4 and Seconds 37, shown as
            // "Shutdown in 4:37". Past an hour, TotalMinutes keeps counting, so 2 hours 5 minutes
            // 9 seconds shows "Shutdown in 125:09".
            int minutes = (int)left.TotalMinutes;
            _maintLeft.Text = "Shutdown in " + minutes + ":" + left.Seconds.ToString("00");
        }

        private void WatchStarts()
        {
            // Uses the same up tests as RefreshStatus, so the "is up" note and the status label
            // change on the same tick.
            WatchOne(ref _watchApiUntil, TcpOpen(2057), "API is up.", Path.Combine(LogDir, "api.log"), "API did not stay up. ");
            WatchOne(ref _watchTunnelUntil, ProcessRunning("cloudflared"), "Tunnel is up.", Path.Combine(LogDir, "tunnel.log"), "Tunnel did not stay up. ");
            WatchOne(ref _watchPhotonUntil, ProcessRunning("luxon_server") || UdpOpen(5058), "Photon is up.", Path.Combine(LogDir, "photon.log"), "Photon did not stay up. ");
        }

        // Down at first is normal while a console process is starting.
        private void WatchOne(ref DateTime until, bool up, string ready, string log, string failed)
        {
            // The deadline is passed by ref so clearing it here updates the form's field. Each
            // watch ends with exactly one note: the ready message as soon as the service is up, or
            // one failure note after the deadline passes.
            if (until == DateTime.MinValue) return;
            if (up)
            {
                until = DateTime.MinValue;
                Note(ready);
                return;
            }
            if (DateTime.UtcNow < until) return;
            until = DateTime.MinValue;
            Note(failed + LastProblem(log));
        }

        private static string LastProblem(string path)
        {
            if (!File.Exists(path)) return "No log was written.";
            // Reads only the last 8000 bytes and searches lines from newest to oldest. The first
            // line containing "std::terminate" or "error" in any casing wins, so words like
            // "errors" or "ErrorCount" also match.
            string text = Tail(path, 8000);
            string[] lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string line = lines[i].Trim();
                if (line.IndexOf("std::terminate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
                    return line.Length > 220 ? line.Substring(0, 220) : line;
            }
            // With no matching line, the newest non-empty line is used, cut to 220 characters like
            // a matching one.
            if (lines.Length == 0) return "The process exited with an empty log.";
            string last = lines[lines.Length - 1].Trim();
            return last.Length > 220 ? last.Substring(0, 220) : last;
        }

        private static void KillTree(int pid)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = "taskkill.exe";
            // /F forces termination and /T also ends child processes, so stopping a node process
            // takes its workerd children with it. The wait is capped at 8 seconds so a stuck
            // taskkill cannot hang the UI for long.
            info.Arguments = "/F /T /PID " + pid;
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            using (Process p = Process.Start(info))
            {
                if (p != null) p.WaitForExit(8000);
            }
        }

        private void RefreshStatus()
        {
            // The API counts as running when anything listens on TCP 2057, the tunnel when any
            // cloudflared process exists, and Photon when its process or UDP 5058 is present.
            SetStatus(_apiStatus, TcpOpen(2057), "listening on port 2057");
            SetStatus(_tunnelStatus, ProcessRunning("cloudflared"), "cloudflared");
            SetStatus(_photonStatus, ProcessRunning("luxon_server") || UdpOpen(5058), "Luxon on UDP 5058");
        }

        private static void SetStatus(Label label, bool up, string detail)
        {
            label.Text = (up ? "Running" : "Off") + " — " + detail;
            // Sets green for Running and red for Off. The text always starts with the state word,
            // followed by a fixed detail.
            label.ForeColor = up ? Color.FromArgb(20, 120, 40) : Color.FromArgb(160, 40, 40);
        }

        private static bool TcpOpen(int port)
        {
            // Reads the system's active TCP listener table and matches on port alone. Address and
            // owning process are not checked.
            foreach (System.Net.IPEndPoint ep in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
            {
                if (ep.Port == port) return true;
            }
            return false;
        }

        private static bool UdpOpen(int port)
        {
            // Same test against the UDP listener table, which lists bound sockets rather than
            // anything actually answering traffic.
            foreach (System.Net.IPEndPoint ep in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners())
            {
                if (ep.Port == port) return true;
            }
            return false;
        }

        private static bool ProcessRunning(string name)
        {
            // The name is the image name without ".exe", as GetProcessesByName expects.
            return Process.GetProcessesByName(name).Length > 0;
        }

        private void FillLogList()
        {
            // Items are plain strings of the form "name| path", so IndexOf can find the previous
            // selection by string equality after the list is rebuilt.
            object keep = _logPick.SelectedItem;
            _logPick.Items.Clear();
            AddLogItem("api.log");
            AddLogItem("tunnel.log");
            AddLogItem("photon.log");
            AddLogItem("launcher.log");
            AddLogItem("maintenance.log");
            // The game patch log and any recflare-*.log files in the temp folder are listed only
            // if they exist when the list is rebuilt.
            if (File.Exists(GameLog)) _logPick.Items.Add("Game patch| " + GameLog);
            string temp = Path.GetTempPath();
            if (Directory.Exists(temp))
            {
                foreach (string path in Directory.GetFiles(temp, "recflare-*.log"))
                    _logPick.Items.Add("Earlier session| " + path);
            }
            if (_logPick.Items.Count == 0) return;
            int keptIndex = keep == null ? -1 : _logPick.Items.IndexOf(keep);
            // Restores the earlier item if it is still listed, otherwise selects the first one.
            // Setting SelectedIndex fires the change handler, which reloads the view.
            _logPick.SelectedIndex = keptIndex < 0 ? 0 : keptIndex;
        }

        private void AddLogItem(string name)
        {
            _logPick.Items.Add(name + "| " + Path.Combine(LogDir, name));
        }

        private void SelectLog(string name)
        {
            FillLogList();
            for (int i = 0; i < _logPick.Items.Count; i++)
            {
                // Matches on the "name|" prefix, so "api.log" cannot match a different item that
                // merely contains that text later.
                if (_logPick.Items[i].ToString().StartsWith(name + "|", StringComparison.OrdinalIgnoreCase))
                {
                    _logPick.SelectedIndex = i;
                    return;
                }
            }
        }

        private void ShowLog()
        {
            if (_logPick.SelectedItem == null) return;
            string item = _logPick.SelectedItem.ToString();
            int cut = item.IndexOf("| ", StringComparison.Ordinal);
            // The path is everything after the first "| ", which is the separator FillLogList and
            // AddLogItem put between label and path.
            if (cut < 0) return;
            string path = item.Substring(cut + 2);
            if (!File.Exists(path))
            {
                // The placeholder is written once per path. Setting the length to 0 means that if
                // the file then appears empty, the placeholder stays, and it is replaced once the
                // file has content.
                if (_shownLog != path)
                {
                    _log.Text = "No lines yet. " + path;
                    _shownLog = path;
                    _shownLength = 0;
                }
                return;
            }

            long length = new FileInfo(path).Length;
            if (path == _shownLog && length == _shownLength) return;
            _shownLog = path;
            _shownLength = length;
            // The view follows the end only if the caret was within two characters of the end
            // before the redraw, so reading earlier lines is not interrupted on each tick.
            bool stickyBottom = _log.SelectionStart >= Math.Max(0, _log.TextLength - 2);
            // Shows at most the last 120000 bytes of the file.
            _log.Text = Tail(path, 120000);
            if (stickyBottom)
            {
                _log.SelectionStart = _log.TextLength;
                _log.ScrollToCaret();
            }
        }

        private static string Tail(string path, int maxBytes)
        {
            // FileShare.ReadWrite lets this read logs that a running service is still appending to
            // through its launcher.
            using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // For example, a 150000-byte file with maxBytes 120000 starts at 30000 and reads
                // 120000 bytes. A file no larger than maxBytes is read from 0.
                long start = s.Length > maxBytes ? s.Length - maxBytes : 0;
                s.Seek(start, SeekOrigin.Begin);
                byte[] data = new byte[s.Length - start];
                s.Read(data, 0, data.Length);
                // An FF FE byte-order mark selects UTF-16LE, and anything else is read as UTF-8.
                // The mark can only be seen when reading starts at byte 0.
                Encoding enc = data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE ? Encoding.Unicode : new UTF8Encoding(false);
                string text = enc.GetString(data);
                int line = text.IndexOf('\n');
                // When reading starts mid-file, the first, partial line is dropped, but only if a
                // newline comes within the first 400 characters.
                if (start > 0 && line >= 0 && line < 400) text = text.Substring(line + 1);
                return text;
            }
        }

        private void Note(string message)
        {
            // The timestamp is local time. The line goes to launcher.log before the strip is
            // updated, so the file keeps every message while the strip shows only the latest one.
            string stamp = DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine;
            File.AppendAllText(Path.Combine(LogDir, "launcher.log"), stamp);
            _note.Text = message;
        }

        private static bool Confirm(string question)
        {
            // Only Yes returns true. Closing the box or choosing No both cancel the action.
            return MessageBox.Show(question, "RecFlare Server", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        private static void OpenFolder(string path)
        {
            // Creates a missing folder so the shell has something to open. Starting a folder path
            // opens it through the shell in Explorer.
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            Process.Start(path);
        }

        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        private static string FindNode()
        {
            // The Program Files install is checked first. Otherwise the first node.exe found on
            // PATH is used, or null if none is found.
            string pf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe");
            if (File.Exists(pf)) return pf;
            return FindOnPath("node.exe");
        }

        private static string FindWrangler()
        {
            // Looks in the pnpm store under the checkout. Without that folder there is no
            // wrangler, and StartApi gives up.
            string pnpm = Path.Combine(ServerRoot, "node_modules", ".pnpm");
            if (!Directory.Exists(pnpm)) return null;
            string best = null;
            int bestMajor = -1;
            int bestMinor = -1;
            int bestPatch = -1;
            foreach (string dir in Directory.GetDirectories(pnpm, "wrangler@*"))
            {
                string candidate = Path.Combine(dir, "node_modules", "wrangler", "bin", "wrangler.js");
                if (!File.Exists(candidate)) continue;
                string name = Path.GetFileName(dir);
                string ver = name.Substring("wrangler@".Length);
                int cut = ver.IndexOf('_');
                if (cut >= 0) ver = ver.Substring(0, cut);
                string[] parts = ver.Split('.');
                int major = 0;
                int minor = 0;
                int patch = 0;
                if (parts.Length > 0) int.TryParse(parts[0], out major);
                if (parts.Length > 1) int.TryParse(parts[1], out minor);
                if (parts.Length > 2) int.TryParse(parts[2], out patch);
                // Compares major, then minor, then patch. On an exact tie the folder found first
                // is kept.
                if (major > bestMajor || (major == bestMajor && (minor > bestMinor || (minor == bestMinor && patch > bestPatch))))
                {
                    best = candidate;
                    bestMajor = major;
                    bestMinor = minor;
                    bestPatch = patch;
                }
            }
            return best;
        }

        private static string FindOnPath(string file)
        {
            string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
            // PATH entries are split on ';' and tried in order. The try skips entries with
            // characters Path.Combine rejects, so one bad entry doesn't end the search.
            foreach (string dir in pathEnv.Split(';'))
            {
                try
                {
                    string candidate = Path.Combine(dir.Trim(), file);
                    if (File.Exists(candidate)) return candidate;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
    }
}
