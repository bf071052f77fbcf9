/*
 * Main launcher window: it lists game servers from a downloaded catalog, lets the user filter,
 * search and sort them, and starts the game against the chosen server with the stored sign-in.
 * Server data flows from RefreshServers into the servers list. RefreshLocations and RefreshGames
 * rebuild the two combo boxes from that list, and Populate pushes the filtered, sorted result into
 * the grid, whose selection drives UpdateSelected and the play button. A 30-second timer repeats
 * the refresh and, no more than once per 15 minutes, the update check. Boolean flags and a
 * non-null updateCancel keep async work from overlapping and stop handlers from reacting while
 * lists are rebuilt; preview mode swaps in sample data and disables loading, saving and launching.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriFen.Launcher;

sealed class MainForm : Form
{
    private readonly DataGridView grid = new();
    private readonly TextBox search = new();
    private readonly ComboBox filter = new();
    private readonly ComboBox location = new();
    /// <summary>
    /// Set while RefreshLocations rebuilds the location combo box, so its SelectedIndexChanged
    /// handler does not call Populate for each intermediate index change.
    /// </summary>
    private bool changingLocations;
    /// <summary>
    /// Same role as changingLocations, but for the game filter combo box during RefreshGames.
    /// </summary>
    private bool changingGames;
    /// <summary>
    /// Holds the current sort column and direction; Populate asks it to filter and order the
    /// servers list and reads SortBy and Descending back to draw the header glyphs.
    /// </summary>
    private readonly ServerBrowser browser = new();
    private readonly Label feedStatus = Theme.Label("Connecting to the network...", 9, Theme.Muted);
    private readonly Label selectedTitle = Theme.Label("Choose a server", 12, Theme.Text);
    private readonly Label selectedDetail = Theme.Label("Choose a server and sign in with your DALSAVO account.", 9, Theme.Muted);
    private readonly Label gameStatus = Theme.Label("", 9, Theme.Muted);
    private readonly Button refresh;
    private readonly Button play;
    private readonly System.Windows.Forms.Timer refreshTimer = new();
    /// <summary>
    /// Replaced wholesale when the settings dialog returns OK; in preview mode it is a default
    /// instance that is never loaded from disk.
    /// </summary>
    private LauncherSettings settings;
    /// <summary>
    /// The last server list received, or the sample list in preview mode; every filter, search and
    /// sort is reapplied to it by Populate rather than refetched.
    /// </summary>
    private List<Server> servers = [];
    /// <summary>
    /// True while a download is in flight, so a timer tick and a Refresh click cannot start two
    /// downloads at once.
    /// </summary>
    private bool fetching;
    /// <summary>
    /// True during Launch, so a double-click and a button press cannot start the game twice.
    /// </summary>
    private bool launching;
    /// <summary>
    /// Set first thing in FormClosing; async continuations check it after each await so they stop
    /// touching controls of a closing form.
    /// </summary>
    private bool closing;
    private readonly bool preview;
    /// <summary>
    /// Stays DateTime.MinValue until the first successful download; the error message in
    /// RefreshServers uses that to choose between "check your connection" and "showing the last
    /// list".
    /// </summary>
    private DateTime lastUpdated;
    /// <summary>
    /// UTC time before which the timer skips the automatic update check; starting at MinValue means
    /// nothing blocks the first check.
    /// </summary>
    private DateTime nextUpdateCheck = DateTime.MinValue;
    /// <summary>
    /// True while the search box shows its grey hint text; Populate then searches for an empty
    /// query instead of the hint.
    /// </summary>
    private bool searchPlaceholder = true;
    private LoginCredentials? credentials;
    private readonly Button updateButton = Theme.Button("Check updates", null, false);
    /// <summary>
    /// Non-null only when the last check found a newer release; the update button then installs
    /// instead of checking.
    /// </summary>
    private LauncherRelease? availableUpdate;
    /// <summary>
    /// Non-null exactly while InstallUpdate is downloading, which makes the update button cancel,
    /// blocks Launch and skips further update checks.
    /// </summary>
    private CancellationTokenSource? updateCancel;
    /// <summary>
    /// Server id passed in at start-up; RefreshServers consumes it once after the first successful
    /// download and tries to join that server.
    /// </summary>
    private string? pendingJoinId;

    public MainForm(bool previewMode, string? joinId = null)
    {
        preview = previewMode;
        pendingJoinId = joinId;
        Text = "DALSAVO Client";
        Icon = Theme.WindowIcon();
        Font = new Font("Segoe UI", 9F);
        ForeColor = Theme.Text;
        BackColor = Theme.Background;
        Size = new Size(1120, 740);
        MinimumSize = new Size(960, 640);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Preview mode uses fresh defaults and no credentials so that nothing on disk is read; a
        // real run loads both and, if no game path is stored, tries to discover one.
        settings = preview ? new() : LauncherSettings.Load(LauncherSettings.DefaultPath);
        credentials = preview ? null : CredentialVault.Load(CredentialVault.DefaultPath);
        if (!preview && Game.NormalizePath(settings.game_path) == "") settings.game_path = Game.Discover();
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26, 18, 26, 18), ColumnCount = 1, RowCount = 7, BackColor = Theme.Background };
        // Seven fixed rows, top to bottom: header, filter bar, grid (takes all remaining height),
        // selection detail, action buttons, help buttons, status line.
        foreach (var style in new RowStyle[] { new(SizeType.Absolute, 82), new(SizeType.Absolute, 50), new(SizeType.Percent, 100), new(SizeType.Absolute, 76), new(SizeType.Absolute, 44), new(SizeType.Absolute, 42), new(SizeType.Absolute, 23) }) root.RowStyles.Add(style);
        Controls.Add(root);
        var header = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
        var title = Theme.Label("DALSAVO", 27, Theme.Gold); title.Font = new Font("Segoe UI", 27F, FontStyle.Bold); title.Location = new Point(88, -3);
        var subtitle = Theme.Label("Your battlefield. Your profile. Your community.", 10, Theme.Muted); subtitle.Location = new Point(91, 48);
        var versionLabel = Theme.Label("DALSAVO CLIENT  " + Version.Parse(BuildInfo.Version).ToString(3), 9, Theme.Muted);
        versionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        versionLabel.AutoSize = false;
        versionLabel.Size = new Size(240, 30);
        versionLabel.TextAlign = ContentAlignment.MiddleRight;
        versionLabel.Cursor = Cursors.Hand;
        versionLabel.Click += (_, _) =>
        {
            if (preview) return;
            // Reads the notices text embedded in the executable; the null-forgiving operator
            // assumes the resource is present.
            using var stream = typeof(Program).Assembly.GetManifestResourceStream("DALSAVO.ThirdPartyNotices")!;
            using var reader = new StreamReader(stream);
            MessageBox.Show(this, "DALSAVO Client " + Version.Parse(BuildInfo.Version).ToString(3) + "\nUses your installed Battlefield 2. No hosts-file edits.\n\nNetwork component notice:\n\n" + reader.ReadToEnd(), "About DALSAVO", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        // The header panel has no layout manager, so this handler and the one for the update
        // button reposition the right-aligned controls whenever the header width changes.
        header.Resize += (_, _) => versionLabel.Location = new Point(header.Width - 240, 4);
        var logo = Theme.Logo(78); logo.Location = new Point(0, -4); header.Controls.Add(logo);
        updateButton.Size = new Size(200, 32);
        updateButton.Click += async (_, _) =>
        {
            // One button, three states: while an install is running it cancels, when a newer
            // release is known it installs, otherwise it runs a manual check that reports even
            // when nothing is found.
            if (updateCancel != null) updateCancel.Cancel();
            else if (availableUpdate != null) await InstallUpdate();
            else await CheckUpdates(true);
        };
        header.Resize += (_, _) => updateButton.Location = new Point(header.Width - 200, 38);
        header.Controls.Add(updateButton);
        header.Controls.Add(title); header.Controls.Add(subtitle); header.Controls.Add(versionLabel); root.Controls.Add(header, 0, 0);
        var controls = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = new Padding(0), Padding = new Padding(0, 0, 0, 12) };
        controls.RowStyles.Add(new(SizeType.Percent, 100));
        controls.ColumnStyles.Add(new(SizeType.Absolute, 170));
        controls.ColumnStyles.Add(new(SizeType.Absolute, 170));
        controls.ColumnStyles.Add(new(SizeType.Percent, 100));
        controls.ColumnStyles.Add(new(SizeType.Absolute, 110));
        filter.DisplayMember = "Value";
        filter.ValueMember = "Key";
        // At construction servers is empty, so this adds only what GameFilters yields for an empty
        // list; the real entries arrive later through RefreshGames.
        foreach (var game in ServerBrowser.GameFilters(servers)) filter.Items.Add(game);
        filter.DropDownStyle = ComboBoxStyle.DropDownList;
        filter.DropDownWidth = 260;
        filter.MaxDropDownItems = 16;
        filter.BackColor = Theme.Raised;
        filter.ForeColor = Theme.Text;
        filter.FlatStyle = FlatStyle.Flat;
        Theme.Combo(filter);
        filter.Dock = DockStyle.Fill;
        filter.Margin = new Padding(0, 0, 12, 0);
        filter.SelectedIndex = 0;
        filter.AccessibleName = "Game filter";
        // Ignores index changes made by RefreshGames itself; only a user selection re-filters the
        // grid.
        filter.SelectedIndexChanged += (_, _) => { if (!changingGames) Populate(); };
        location.DisplayMember = "Value";
        location.ValueMember = "Key";
        location.Items.Add(new KeyValuePair<string, string>("", "All locations"));
        location.DropDownStyle = ComboBoxStyle.DropDownList;
        Theme.Combo(location);
        location.Dock = DockStyle.Fill;
        location.Margin = new Padding(0, 0, 12, 0);
        location.AccessibleName = "Server location";
        location.SelectedIndex = 0;
        location.SelectedIndexChanged += (_, _) => { if (!changingLocations) Populate(); };
        // Every keystroke re-filters the grid; the placeholder text is assigned before this
        // handler is attached.
        search.Dock = DockStyle.Fill; search.BackColor = Theme.Raised; search.ForeColor = Theme.Muted; search.Text = "Search server names or maps"; search.BorderStyle = BorderStyle.FixedSingle; search.Margin = new Padding(0, 1, 12, 0); search.AccessibleName = "Search server names, maps or mods"; search.TextChanged += (_, _) => Populate();
        // Clears the hint text when the box gains focus so the user types into an empty field;
        // that change fires TextChanged and repopulates with an empty query.
        search.Enter += (_, _) =>
        {
            if (searchPlaceholder) { searchPlaceholder = false; search.Text = ""; search.ForeColor = Theme.Text; }
        };
        // Puts the hint back only if the user left the box empty, so a real query survives losing
        // focus.
        search.Leave += (_, _) =>
        {
            if (search.Text == "") { searchPlaceholder = true; search.Text = "Search server names or maps"; search.ForeColor = Theme.Muted; }
        };
        refresh = Theme.Button("Refresh", async (_, _) => await RefreshServers(), false);
        refresh.AutoSize = false;
        refresh.MinimumSize = Size.Empty;
        refresh.Dock = DockStyle.Fill;
        refresh.Margin = new Padding(0);
        controls.Controls.Add(filter, 0, 0); controls.Controls.Add(location, 1, 0); controls.Controls.Add(search, 2, 0); controls.Controls.Add(refresh, 3, 0);
        root.Controls.Add(controls, 0, 1);
        // ConfigureGrid must run before any Populate call can reach the grid, which returns early
        // while the grid has no columns.
        ConfigureGrid();
        root.Controls.Add(grid, 0, 2);
        var detail = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0, 14, 0, 0) };
        selectedTitle.Location = new Point(0, 13);
        selectedDetail.AutoSize = false;
        selectedDetail.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        selectedDetail.Location = new Point(0, 38);
        selectedDetail.Size = new Size(1020, 32);
        detail.Controls.Add(selectedTitle);
        detail.Controls.Add(selectedDetail);
        root.Controls.Add(detail, 0, 3);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), WrapContents = false };
        // Created disabled; UpdateSelected enables it once a row is selected.
        play = Theme.Button("PLAY SELECTED SERVER", async (_, _) => await Launch(SelectedServer()), true);
        play.Enabled = false;
        actions.Controls.Add(play);
        // Passing null launches without a server, using the start mod from the settings and not
        // requiring a sign-in.
        actions.Controls.Add(Theme.Button("Start BF2", async (_, _) => await Launch(null), false));
        actions.Controls.Add(Theme.Button("Settings", (_, _) => ShowSettings(), false));
        actions.Controls.Add(Theme.Button("Mods", async (_, _) => await ShowMods(), false));
        actions.Controls.Add(Theme.Button("Account", (_, _) => ShowAccount(), false));
        root.Controls.Add(actions, 0, 4);
        var help = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), WrapContents = false, Padding = new Padding(0, 4, 0, 0) };
        help.Controls.Add(Theme.Button("Password recovery", (_, _) =>
        {
            using var form = new RecoveryForm();
            form.ShowDialog(this);
        }, false));
        help.Controls.Add(Theme.Button("Player stats", (_, _) =>
        {
            using var form = new StatsForm(credentials?.name, preview);
            form.ShowDialog(this);
        }, false));
        help.Controls.Add(Theme.Button("How to play", (_, _) =>
        {
            using var form = new HowToPlayForm(
                ShowAccount,
                async () => await ShowMods());
            form.ShowDialog(this);
        }, false));
        help.Controls.Add(gameStatus); gameStatus.Margin = new Padding(12, 9, 0, 0);
        root.Controls.Add(help, 0, 5);
        feedStatus.Dock = DockStyle.Fill;
        feedStatus.TextAlign = ContentAlignment.BottomLeft;
        root.Controls.Add(feedStatus, 0, 6);
        // Sets the installation status line and refreshes the selection panel.
        UpdateGameStatus();
        // 30 seconds between automatic refreshes.
        refreshTimer.Interval = 30_000;
        refreshTimer.Tick += async (_, _) =>
        {
            await RefreshServers();
            // The update check rides on the same tick but is throttled by nextUpdateCheck, which
            // each check pushes 15 minutes ahead.
            if (!closing && DateTime.UtcNow >= nextUpdateCheck) await CheckUpdates(false);
        };
        Shown += async (_, _) =>
        {
            // Preview mode shows a fixed sample list and returns before starting the timer,
            // downloading or checking for updates.
            if (preview)
            {
                servers = new List<Server>
                {
                    new Server { id = "coop-knife-only", name = "=BmW= | Knife Arena | Hotel & Square", address = "203.0.113.10", port = 16605, mod = "bf2all64", map = "Strike at Karkand", mode = "gpm_coop", players = 17, max_players = 64, online = true },
                    new Server { id = "us-cq-all", name = "[OldSkool] | USA | Conquest | All Maps", address = "203.0.113.20", port = 17567, mod = "bf2", map = "Gulf of Oman", mode = "gpm_cq", players = 12, max_players = 64, online = true },
                    new Server { id = "revive-only", name = "=BmW= Padding", address = "203.0.113.10", port = 16608, mod = "bf2all64", map = "Wake Island 2007", mode = "gpm_coop", players = 17, max_players = 64, online = true },
                    new Server { id = "city-cq", name = "[SAS] | Special Forces | Night Ops", address = "203.0.113.10", port = 16579, mod = "xpack", map = "Ghost Town", mode = "gpm_cq", players = 8, max_players = 64, online = true },
                    new Server { id = "time-only", name = "[The Veterans] | Time Only | FuShe", address = "203.0.113.10", port = 16607, mod = "bf2", map = "FuShe Pass", mode = "gpm_cq", players = 4, max_players = 64, online = true }
                };
                // Locations and games are rebuilt from the new list before Populate so that the
                // filter keys it reads match the data.
                RefreshLocations();
                RefreshGames();
                Populate();
                feedStatus.Text = "Preview data · 5 servers listed · Server-reported player counts";
                return;
            }
            // The timer starts only after the first refresh completes, and only if the form is
            // still open.
            await RefreshServers();
            if (!closing) { refreshTimer.Start(); await CheckUpdates(false); }
        };
        // Stopping the timer and cancelling any update download stops further background work from
        // continuing after the form closes.
        FormClosing += (_, _) => { closing = true; refreshTimer.Stop(); updateCancel?.Cancel(); };
    }

    private void ConfigureGrid()
    {
        grid.Dock = DockStyle.Fill;
        grid.Margin = new Padding(0);
        grid.BackgroundColor = Theme.Surface;
        grid.BorderStyle = BorderStyle.None;
        grid.GridColor = Theme.Border;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Theme.Raised,
            ForeColor = Theme.Muted,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Padding = new Padding(8, 0, 0, 0),
            SelectionBackColor = Theme.Raised,
            SelectionForeColor = Theme.Muted
        };
        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            SelectionBackColor = Color.FromArgb(92, 80, 40),
            SelectionForeColor = Theme.Text,
            Padding = new Padding(8, 0, 0, 0),
            Font = new Font("Segoe UI", 9F)
        };
        // Rows after the first are banded with a slightly different background so long lists stay
        // readable.
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(38, 42, 42);
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = 36;
        grid.RowTemplate.Height = 39;
        grid.RowHeadersVisible = false;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.ReadOnly = true;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Columns are defined by hand; Populate adds rows as plain cell values and stores the
        // Server object in each row's Tag.
        grid.AutoGenerateColumns = false;
        // Programmatic sort mode disables the grid's own sorting; clicks are handled below by
        // ServerBrowser so that sort survives each Populate.
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Server", HeaderText = "SERVER", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 42, SortMode = DataGridViewColumnSortMode.Programmatic });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Location", HeaderText = "LOCATION", Width = 122, SortMode = DataGridViewColumnSortMode.Programmatic });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Map", HeaderText = "MAP", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 22, SortMode = DataGridViewColumnSortMode.Programmatic });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Game", HeaderText = "GAME", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 20, SortMode = DataGridViewColumnSortMode.Programmatic });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Players", HeaderText = "PLAYERS", Width = 102, SortMode = DataGridViewColumnSortMode.Programmatic });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "STATUS", Width = 112, SortMode = DataGridViewColumnSortMode.Programmatic });
        // Sorting goes by column Name: each Name must match a ServerSort member (Server, Location,
        // Map, Game, Players, Status) or Enum.Parse throws. Clicking the header with index -1 or
        // with a non-left button is ignored.
        grid.ColumnHeaderMouseClick += (_, args) =>
        {
            if (args.ColumnIndex < 0 || args.Button != MouseButtons.Left) return;
            browser.Sort((ServerSort)Enum.Parse(typeof(ServerSort), grid.Columns[args.ColumnIndex].Name));
            Populate();
        };
        // Any selection change, whether from the user or from Populate, refreshes the detail panel
        // and play button.
        grid.SelectionChanged += (_, _) => UpdateSelected();
        // Header double-clicks give RowIndex -1 and are ignored.
        grid.CellDoubleClick += async (_, args) => { if (args.RowIndex >= 0) await Launch(SelectedServer()); };
    }

    /// <summary>
    /// Downloads the server list on a worker thread, then, back on the UI thread, rebuilds the
    /// filters and grid and reports the result in the status line. It also handles a pending join
    /// request on the first successful refresh. It does nothing if a download is already running,
    /// the form is closing, or in preview mode.
    /// </summary>
    private async Task RefreshServers()
    {
        if (fetching || closing || preview) return;
        fetching = true;
        refresh.Enabled = false;
        feedStatus.ForeColor = Theme.Muted;
        feedStatus.Text = "Refreshing the trusted HTTPS server list...";
        try
        {
            var list = await Task.Run(Network.Download);
            // The form may have closed during the download; returning here still runs the finally
            // block, which skips re-enabling the button.
            if (closing) return;
            servers = list.servers;
            RefreshLocations();
            RefreshGames();
            lastUpdated = DateTime.Now;
            Populate();
            // The heartbeat flag separates a list with confirmed live status (green, with counts)
            // from a catalog whose availability is unconfirmed (gold).
            feedStatus.ForeColor = list.heartbeat_available ? Theme.Green : Theme.Gold;
            feedStatus.Text = list.heartbeat_available
                ? $"Updated {lastUpdated:HH:mm:ss} · {servers.Count} servers listed · {servers.Count(server => server.online)} online · Server-reported player counts"
                : "Server catalog loaded; live availability is temporarily unconfirmed. Refreshing automatically.";
            if (pendingJoinId != null)
            {
                // The id is cleared before anything else, so a failed or repeated refresh never
                // retries the same join.
                var requested = pendingJoinId;
                pendingJoinId = null;
                // Search, game and location are reset so that a filter cannot hide the linked
                // server; the rows are then searched by the Server stored in each Tag.
                searchPlaceholder = false;
                search.Text = "";
                search.ForeColor = Theme.Text;
                filter.SelectedIndex = 0;
                location.SelectedIndex = 0;
                Populate();
                var linked = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(row => ((Server)row.Tag).id == requested);
                if (linked != null)
                {
                    grid.ClearSelection();
                    grid.CurrentCell = linked.Cells[0];
                    linked.Selected = true;
                    UpdateSelected();
                    feedStatus.Text = "Joining the server selected on the website…";
                    // Launches immediately with the matched server; Launch applies its own checks
                    // for a running game, missing mods and sign-in.
                    await Launch((Server)linked.Tag);
                }
                else
                {
                    feedStatus.ForeColor = Theme.Gold;
                    feedStatus.Text = "The linked server is no longer listed. Choose another server below.";
                }
            }
        }
        catch
        {
            if (!closing)
            {
                feedStatus.ForeColor = Theme.Gold;
                // Keeps the previous grid contents on failure; lastUpdated still at MinValue means
                // no list was ever loaded, so the message asks the user to check the connection
                // instead.
                feedStatus.Text = "Could not refresh the trusted server list." + (lastUpdated == DateTime.MinValue ? " Check your connection, then Refresh." : " Showing the last list from " + lastUpdated.ToString("HH:mm:ss") + ".");
            }
        }
        finally
        {
            fetching = false;
            // The Refresh button stays disabled if the form is closing.
            if (!closing) refresh.Enabled = true;
        }
    }

    private Server? SelectedServer()
    {
        // With MultiSelect off there is at most one selected row; a row whose Tag is not a Server
        // yields null.
        return grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as Server : null;
    }

    /// <summary>
    /// Rebuilds the location list from the current servers while keeping the user's choice: the key
    /// selected before the rebuild is searched in the new items, and if it is gone index 0 is
    /// selected instead. Keys are matched with ordinal, case-sensitive equality. If several items
    /// share the key, the last one wins.
    /// </summary>
    private void RefreshLocations()
    {
        // A selected item that is not a KeyValuePair, or no selection, is treated as the empty
        // key.
        string selected = location.SelectedItem is KeyValuePair<string, string> item ? item.Key : "";
        // Raised before Items.Clear so the index changes during the rebuild do not trigger
        // Populate; the finally block lowers it even if the rebuild throws.
        changingLocations = true;
        location.BeginUpdate();
        try
        {
            location.Items.Clear();
            foreach (var country in ServerBrowser.Locations(servers)) location.Items.Add(country);
            int restored = 0;
            // Example: with "de" selected and new items ("", "de", "us"), restored becomes 1; if
            // "de" disappeared, restored stays 0.
            for (int i = 0; i < location.Items.Count; i++) if (((KeyValuePair<string, string>)location.Items[i]).Key == selected) restored = i;
            location.SelectedIndex = restored;
        }
        finally
        {
            location.EndUpdate();
            changingLocations = false;
        }
    }

    /// <summary>
    /// Same rebuild-and-restore steps as RefreshLocations, but for the game filter, and the
    /// previous key is matched case-insensitively, so "BF2" restores an item keyed "bf2".
    /// </summary>
    private void RefreshGames()
    {
        string selected = filter.SelectedItem is KeyValuePair<string, string> item ? item.Key : "";
        changingGames = true;
        filter.BeginUpdate();
        try
        {
            filter.Items.Clear();
            foreach (var game in ServerBrowser.GameFilters(servers)) filter.Items.Add(game);
            int restored = 0;
            for (int i = 0; i < filter.Items.Count; i++)
                if (string.Equals(((KeyValuePair<string, string>)filter.Items[i]).Key, selected, StringComparison.OrdinalIgnoreCase)) restored = i;
            filter.SelectedIndex = restored;
        }
        finally
        {
            filter.EndUpdate();
            changingGames = false;
        }
    }

    /// <summary>
    /// Rebuilds the grid from scratch on every filter, search, sort or data change. It remembers
    /// the selected server's id, lets ServerBrowser filter and order the list, adds one row per
    /// result and reselects the row with the same id, or the first row if that server is gone. It
    /// then updates the sort glyphs and the detail panel.
    /// </summary>
    private void Populate()
    {
        // Guards calls that arrive before ConfigureGrid has added the columns.
        if (grid.Columns.Count == 0) return;
        var previous = SelectedServer();
        string selectedId = previous?.id ?? "";
        // The placeholder text is never used as a query; a real query is trimmed, so trailing
        // spaces do not change the result.
        string query = searchPlaceholder ? "" : search.Text.Trim();
        string locationKey = location.SelectedItem is KeyValuePair<string, string> item ? item.Key : "";
        string gameKey = filter.SelectedItem is KeyValuePair<string, string> game ? game.Key : "";
        // Clearing rows drops the selection, which is why the selected id is read before this
        // line.
        grid.Rows.Clear();
        DataGridViewRow? selected = null;
        foreach (var server in browser.Apply(servers, gameKey, locationKey, query))
        {
            // Cell values are given in column order; underscores in map names are shown as spaces,
            // and players render as "12 / 64".
            int row = grid.Rows.Add(server.name, ServerBrowser.LocationName(server), server.map.Replace('_', ' '), server.ModeLabel, server.players + " / " + server.max_players, server.online ? "Online" : "Unconfirmed");
            var view = grid.Rows[row];
            view.Tag = server;
            view.Cells["Status"].Style.ForeColor = server.online ? Theme.Green : Theme.Muted;
            if (server.id == selectedId) selected = view;
        }
        // Example: if the selected server was filtered out by a new search, the first remaining
        // row is selected instead; with no rows, nothing is selected.
        if (selected == null && grid.Rows.Count > 0) selected = grid.Rows[0];
        grid.ClearSelection();
        // CurrentCell is set along with Selected so keyboard navigation starts from the chosen
        // row.
        if (selected != null) { grid.CurrentCell = selected.Cells[0]; selected.Selected = true; }
        // Only the column whose Name matches browser.SortBy shows a glyph, oriented by
        // browser.Descending.
        foreach (DataGridViewColumn column in grid.Columns) column.HeaderCell.SortGlyphDirection = column.Name == browser.SortBy.ToString() ? (browser.Descending ? SortOrder.Descending : SortOrder.Ascending) : SortOrder.None;
        UpdateSelected();
    }

    /// <summary>
    /// Fills the detail panel and play button from the selected row. With no selection the button
    /// is disabled. Otherwise the button text says whether the server's mod is already in the game
    /// folder; preview mode always counts the mod as present.
    /// </summary>
    private void UpdateSelected()
    {
        var server = SelectedServer();
        // play is assigned later in the constructor than the grid and its selection handler, so it
        // can still be null here during construction.
        if (server == null) { selectedTitle.Text = "Choose a server"; selectedDetail.Text = "Search by name or map. Double-click a server to play."; if (play != null) play.Enabled = false; return; }
        selectedTitle.Text = server.name;
        bool modReady = preview || Game.HasMod(settings.game_path, server.mod);
        selectedDetail.Text = ServerBrowser.LocationName(server) + "  ·  " + server.address + ":" + server.port + "  ·  " + Network.ModName(server.mod) + (modReady ? "  ·  Close the game before switching mods." : "  ·  Required mod is missing from the selected game folder.");
        if (play != null)
        {
            play.Enabled = true;
            // "&&" renders as a single ampersand in button text.
            play.Text = modReady ? "PLAY SELECTED SERVER" : "INSTALL MOD && PLAY";
        }
    }

    private void UpdateGameStatus()
    {
        // Preview mode shows fixed text; otherwise the first part depends only on whether a game
        // path is set, and the network support part is appended after a lookup that may throw.
        gameStatus.Text = preview ? "BF2 installation found · Network support ready" : Game.NormalizePath(settings.game_path) != "" ? "BF2 installation found" : "Choose BF2.exe in Settings";
        if (!preview)
        {
            try
            {
                // Network support counts as ready if it is found next to the launcher or if it is
                // embedded.
                gameStatus.Text += ClientSupport.Find(AppDomain.CurrentDomain.BaseDirectory) != null || ClientSupport.IsEmbedded ? " · Network support ready" : " · Full client package required";
            }
            catch
            {
                // An exception from the lookup is reported as needing repair instead of escaping
                // the status update.
                gameStatus.Text += " · Network support needs repair";
            }
        }
        UpdateSelected();
    }

    /// <summary>
    /// Starts the game, optionally joining a server, after a chain of preconditions: no update
    /// download running, game not already running, a game path set, the required mod installed,
    /// network files prepared, and for a server join a sign-in. Every failed check either returns
    /// quietly after a dialog the user dismissed or throws InvalidDataException, whose message the
    /// catch block shows.
    /// </summary>
    private async Task Launch(Server? server)
    {
        if (preview || launching) return;
        launching = true;
        try
        {
            // An update in progress may replace the launcher and exit, so launching is refused
            // until it ends or is cancelled.
            if (updateCancel != null) throw new InvalidDataException("Wait for the launcher update to finish, or cancel it first.");
            if (Game.IsRunning())
            {
                MessageBox.Show(this, "Battlefield 2 is already running. Close it completely before starting another mod or server.", "Close BF2 first", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Joining a server needs that server's mod; starting without a server uses the start
            // mod from settings.
            string required = server == null ? settings.start_mod : server.mod;
            // With no game path the settings dialog opens; if the path is still empty afterwards
            // the user cancelled, so launching stops.
            if (Game.NormalizePath(settings.game_path) == "") ShowSettings();
            if (Game.NormalizePath(settings.game_path) == "") return;
            if (!Game.HasMod(settings.game_path, required))
            {
                // Offers to install the missing mod, then checks again, since the user may have
                // closed the mod dialog without installing it.
                await ShowMods(required);
                if (!Game.HasMod(settings.game_path, required)) return;
            }
            string networkDir = ClientSupport.PrepareDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // A sign-in is required only for joining a server; if the user cancels the sign-in
            // dialog, nothing is launched.
            if (server != null && credentials == null && !ChooseAccount()) return;
            feedStatus.Text = "Checking DALSAVO sign-in availability…";
            string signInHost = await Task.Run(ServiceNetwork.Resolve);
            // Checked again because the game could have been started while the sign-in host was
            // being resolved.
            if (Game.IsRunning()) throw new InvalidDataException("Battlefield 2 has already started. Close it before starting another copy.");
            var startInfo = Game.StartInfo(settings, server, networkDir, credentials, signInHost);
            // If the prepared start command points straight at the game executable, no network
            // component sits in between, so the launch is refused.
            if (string.Equals(startInfo.FileName, Game.NormalizePath(settings.game_path), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("This build is missing its network components. Download the full DALSAVO client from dalsavo.com. Your game and hosts file have not been changed.");
            // Settings are saved before starting; if saving throws, the catch reports it and the
            // game is not started.
            settings.Save(LauncherSettings.DefaultPath);
            // Disposing the Process object only releases the handle; the started game keeps
            // running.
            using var started = Process.Start(startInfo);
            feedStatus.ForeColor = Theme.Gold;
            feedStatus.Text = credentials == null ? "Battlefield 2 is starting. Sign in or create an account inside the game." : "Battlefield 2 is starting with your account" + (server == null ? "." : " and selected server.");
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "Could not start Battlefield 2", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            // Cleared in finally so every early return or exception re-enables launching.
            launching = false;
        }
    }

    /// <summary>
    /// Opens the settings dialog and, on OK only, adopts and saves the edited settings. A save
    /// failure leaves the new settings active for this session. The game status line is refreshed
    /// after OK in both cases.
    /// </summary>
    private void ShowSettings()
    {
        using var form = new SettingsForm(settings);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        settings = form.Settings;
        try { settings.Save(LauncherSettings.DefaultPath); }
        catch { MessageBox.Show(this, "Your choices are available for this session, but Windows could not save the settings file.", "Settings", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        UpdateGameStatus();
    }

    /// <summary>
    /// Opens mod management for the current game folder, optionally focused on a required mod. If
    /// the folder cannot be written to, the launcher re-runs itself elevated with a "--mods"
    /// argument and waits for that process to exit. Otherwise it shows the mod dialog in-process.
    /// The status line is refreshed afterwards, since mods may have changed.
    /// </summary>
    private async Task ShowMods(string? required = null)
    {
        if (preview) return;
        try
        {
            if (Game.NormalizePath(settings.game_path) == "") ShowSettings();
            if (Game.NormalizePath(settings.game_path) == "") return;
            if (Game.IsRunning()) throw new InvalidDataException("Close Battlefield 2 before managing mods.");
            if (!ModLibrary.CanWrite(settings.game_path))
            {
                // The window is disabled while the elevated copy runs, so the user cannot start a
                // launch or a second mod session meanwhile; finally re-enables it and brings it to
                // the front.
                Enabled = false;
                try
                {
                    var info = new ProcessStartInfo
                    {
                        FileName = Application.ExecutablePath,
                        Arguments = "--mods " + ClientSupport.Quote(settings.game_path) + (required == null ? "" : " " + ClientSupport.Quote(required)),
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                    using var process = Process.Start(info);
                    // Waiting happens on a worker thread so the message loop keeps running while
                    // the elevated process is open.
                    await Task.Run(process!.WaitForExit);
                }
                finally
                {
                    Enabled = true;
                    Activate();
                }
            }
            else
            {
                using var form = new ModLibraryForm(settings.game_path, false, required);
                form.ShowDialog(this);
            }
            UpdateGameStatus();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Native error 1223 is the Win32 code for an operation cancelled by the user, which is
            // what declining the elevation prompt reports.
            MessageBox.Show(this, ex.NativeErrorCode == 1223 ? "Windows permission was declined. Your mods have not changed." : ex.Message, "Mod library");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Mod library");
        }
    }

    /// <summary>
    /// Asks for the latest release on a worker thread and records it in availableUpdate only if it
    /// is newer, updating the button text and colours. A manual check also reports "current" or a
    /// failure in a message box; an automatic check stays silent. It is skipped in preview mode or
    /// while an install is running.
    /// </summary>
    private async Task CheckUpdates(bool manual)
    {
        if (preview || updateCancel != null) return;
        updateButton.Enabled = false;
        // Set before the request, so even a failed check postpones the next automatic one by 15
        // minutes.
        nextUpdateCheck = DateTime.UtcNow.AddMinutes(15);
        try
        {
            var release = await Task.Run(LauncherUpdates.Check);
            // The form may have been closed or disposed while the check ran.
            if (IsDisposed || closing) return;
            availableUpdate = LauncherUpdates.IsNewer(release) ? release : null;
            updateButton.Text = availableUpdate == null ? "Check updates" : "Update to " + Version.Parse(release.version).ToString(Math.Min(3, release.version.Split('.').Length));
            if (manual && availableUpdate == null) MessageBox.Show(this, "You have the current DALSAVO client (" + Version.Parse(BuildInfo.Version).ToString(3) + ").", "Launcher updates");
            if (availableUpdate != null)
            {
                feedStatus.Text = "A verified launcher update is available. Click Update to install it.";
                updateButton.BackColor = Theme.Gold;
                updateButton.ForeColor = Theme.Background;
            }
        }
        catch
        {
            if (manual) MessageBox.Show(this, "The update check is temporarily unavailable. You can keep playing and try again later.", "Launcher updates");
        }
        finally { if (!IsDisposed) updateButton.Enabled = true; }
    }

    /// <summary>
    /// Downloads the available release with cancellation and progress reporting, prepares a
    /// replacement process for the running executable, starts it and exits the application.
    /// Clicking the update button again while this runs cancels through updateCancel. On cancel or
    /// error the current launcher keeps running and the button is restored.
    /// </summary>
    private async Task InstallUpdate()
    {
        if (availableUpdate == null || updateCancel != null) return;
        updateCancel = new CancellationTokenSource();
        updateButton.Text = "Cancel update";
        // Play is disabled during the download; Launch also refuses while updateCancel is set.
        play.Enabled = false;
        try
        {
            // Progress is created on the UI thread, so reports from the worker are posted back to
            // it and may update the label directly.
            var report = new Progress<ModProgress>(p => feedStatus.Text = p.Message + " " + p.Percent + "%");
            // Copied into locals so the worker uses the release and token captured now, not
            // whatever the fields hold later.
            var release = availableUpdate;
            var token = updateCancel.Token;
            string downloaded = await Task.Run(() => LauncherUpdates.Download(release, token, report));
            var info = LauncherUpdates.PrepareReplacement(downloaded, release, Application.ExecutablePath);
            Process.Start(info);
            // Released and cleared before exiting, so the finally block finds nothing left to
            // dispose.
            updateCancel.Dispose();
            updateCancel = null;
            Application.Exit();
        }
        catch (OperationCanceledException)
        {
            feedStatus.Text = "Update cancelled. Your current launcher is unchanged.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not update launcher");
        }
        finally
        {
            if (updateCancel != null) { updateCancel.Dispose(); updateCancel = null; }
            // Restores the button text from availableUpdate and lets UpdateSelected re-enable play
            // according to the current selection.
            if (!IsDisposed) { updateButton.Text = availableUpdate == null ? "Check updates" : "Update to " + Version.Parse(availableUpdate.version).ToString(Math.Min(3, availableUpdate.version.Split('.').Length)); UpdateSelected(); }
        }
    }

    /// <summary>
    /// Shows the sign-in dialog and returns true only if the user confirmed it. The new login is
    /// kept for the session; "remember" saves it to the vault, otherwise the vault is cleared. A
    /// save failure still returns true with the session login in place.
    /// </summary>
    private bool ChooseAccount()
    {
        if (preview) return false;
        using var form = new SignInForm(credentials);
        if (form.ShowDialog(this) != DialogResult.OK) return false;
        credentials = form.Login;
        try
        {
            if (form.Remember) CredentialVault.Save(CredentialVault.DefaultPath, credentials);
            else CredentialVault.Clear();
        }
        catch { MessageBox.Show(this, "Your sign-in is available for this session, but Windows could not save it.", "Account", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        return true;
    }

    /// <summary>
    /// Shows the account dialog and applies its result only when it reports a change. A null login
    /// or an unchecked "remember" clears the stored sign-in; otherwise the new login is saved. A
    /// storage failure keeps the change for this session.
    /// </summary>
    private void ShowAccount()
    {
        using var form = new AccountForm(credentials, preview);
        form.ShowDialog(this);
        if (!form.Changed) return;
        credentials = form.Login;
        try
        {
            if (credentials != null && form.Remember) CredentialVault.Save(CredentialVault.DefaultPath, credentials);
            else CredentialVault.Clear();
        }
        catch { MessageBox.Show(this, "Your account is available in this session, but Windows could not update remembered sign-in.", "Account"); }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is a field rather than part of a component container, so it is disposed here
        // explicitly.
        if (disposing) refreshTimer.Dispose();
        base.Dispose(disposing);
    }
}
