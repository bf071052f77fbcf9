/*
 * Shows a player-statistics window: a searchable player list on the left and, for one chosen
 * player, a heading plus one tab per statistics section on the right. Every button, Return key
 * press, double-click and the form's first showing goes through LoadPlayers. LoadPlayers fetches
 * on a worker thread through ClientStats.Load, then either refills the list or, when a profile
 * comes back, renders that profile. The busy flag and the disabled toolbar stop a second load from
 * starting while one is running. In preview mode no load runs, and fixed sample data is rendered
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace RalriFen.Launcher
{
    internal sealed class StatsForm : Form
    {
        private readonly TextBox search;
        private readonly DataGridView players;
        private readonly TabControl sections;
        private readonly Label heading;
        private readonly Label status;
        /// <summary>
        /// Account name used by "My stats" and by the first load. When it is null or empty, that
        /// button is disabled and the automatic profile load is skipped.
        /// </summary>
        private readonly string mine;
        private readonly bool preview;
        private readonly FlowLayoutPanel toolbar;
        /// <summary>
        /// True for the whole of a load. LoadPlayers returns at once while it is set, so
        /// overlapping requests are dropped rather than queued.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Name of the profile on screen, or null after a list load. Refresh uses it to choose
        /// between reloading the profile and re-running the search.
        /// </summary>
        private string selectedName;
        public StatsForm(string account = null, bool previewMode = false)
        {
            search = ClientViews.Field(32, false);
            players = ClientViews.Grid("Player", "Score", "Country");
            sections = new TabControl();
            heading = Theme.Label("Choose a player", 14f, Theme.Gold);
            status = Theme.Label("", 9f, Theme.Muted); mine = account; preview = previewMode;
            ClientViews.Style(this, "Player stats", new Size(1120, 690));
            var panel = ClientViews.Layout(this, "Service records", "Live DALSAVO statistics, leaderboard and player search. Double-click a player to open their record.");
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); body.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); body.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            search.Dock = DockStyle.None; search.Width = 240; search.AccessibleName = "Search player name"; search.Margin = new Padding(0, 6, 10, 0);
            toolbar.Controls.Add(search); toolbar.Controls.Add(Theme.Button("Search", async (x, e) => await LoadPlayers(search.Text), true));
            toolbar.Controls.Add(Theme.Button("Top 25", async (x, e) => { search.Clear(); await LoadPlayers(""); }, false));
            var mineButton = Theme.Button("My stats", async (x, e) => await LoadPlayers(null, mine), false); mineButton.Enabled = !string.IsNullOrEmpty(mine);
            toolbar.Controls.Add(mineButton);
            // If a profile is shown, it is reloaded by name with a null query. Otherwise the
            // current search text is run again.
            toolbar.Controls.Add(Theme.Button("Refresh", async (x, e) => await LoadPlayers(selectedName == null ? search.Text : null, selectedName), false));
            // SuppressKeyPress keeps the Return key from being processed further by the text box
            // after it starts the search.
            search.KeyDown += async (x, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await LoadPlayers(search.Text); } };
            body.Controls.Add(toolbar, 0, 0);
            // Size is set before Dock in this initializer, so the splitter distance of 350 and the
            // minimum widths (260 + 450) fit inside a 1070-pixel container.
            var split = new SplitContainer { Size = new Size(1070, 450), Dock = DockStyle.Fill, SplitterDistance = 350, BackColor = Theme.Border, Panel1MinSize = 260, Panel2MinSize = 450 };
            // Fill weights are relative. With 65, 35 and 25, the Player column gets 65/125, or 52%
            // of the width.
            players.Columns[0].FillWeight = 65; players.Columns[1].FillWeight = 35; players.Columns[2].FillWeight = 25; split.Panel1.Controls.Add(players);
            // RowIndex is -1 for the header row, so double-clicking a column header does not open
            // anything.
            players.CellDoubleClick += async (x, e) => { if (e.RowIndex >= 0) await OpenSelected(); };
            players.KeyDown += async (x, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await OpenSelected(); } };
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(12, 0, 0, 0) };
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 62)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            heading.AutoSize = false; heading.Dock = DockStyle.Fill; right.Controls.Add(heading, 0, 0);
            sections.Dock = DockStyle.Fill; sections.Multiline = true; right.Controls.Add(sections, 0, 1); split.Panel2.Controls.Add(right);
            body.Controls.Add(split, 0, 1);
            status.AutoSize = false; status.Dock = DockStyle.Fill; status.Padding = new Padding(0, 12, 0, 0); body.Controls.Add(status, 0, 2);
            panel.Controls.Add(body, 0, 1);
            var actions = ClientViews.Actions();
            actions.Controls.Add(Theme.Button("Open selected player", async (x, e) => await OpenSelected(), false));
            var close = Theme.Button("Close", (x, e) => Close(), false); actions.Controls.Add(close); CancelButton = close;
            panel.Controls.Add(actions, 0, 2);
            // The top list is loaded first. Then, if the window is still open, the account's own
            // profile is loaded. The second call waits for the first to finish, because otherwise
            // the busy flag would make it return without loading.
            Shown += async (x, e) => { if (preview) ShowPreview(); else { await LoadPlayers(""); if (!IsDisposed && !string.IsNullOrEmpty(mine)) await LoadPlayers(null, mine); } };
        }
        /// <summary>
        /// Relies on the StatsPlayer stored in each row's Tag by LoadPlayers. A row without such a
        /// tag, like the preview row, opens nothing.
        /// </summary>
        private async Task OpenSelected()
        {
            if (players.SelectedRows.Count > 0 && players.SelectedRows[0].Tag is StatsPlayer player)
                await LoadPlayers(null, player.name);
        }
        /// <summary>
        /// A non-null name asks for one player's profile. Otherwise query is a search, and an empty
        /// query means the top list.
        /// </summary>
        private async Task LoadPlayers(string query, string name = null)
        {
            if (busy || preview) return;
            busy = true; toolbar.Enabled = false; status.Text = "Loading DALSAVO statistics…";
            // Any exception from the fetch shows its message in the status bar. The finally block
            // resets busy even on the early return after disposal.
            try
            {
                // Task.Run keeps the UI responsive during the fetch. The await resumes on the UI
                // thread, so the control updates below are allowed.
                var response = await Task.Run(() => ClientStats.Load(query, name));
                // The window can be closed during the fetch, and updating disposed controls would
                // throw.
                if (IsDisposed) return;
                // A returned profile takes precedence: the list is left untouched, so the previous
                // results stay on the left.
                if (response.profile != null)
                {
                    selectedName = response.profile.name;
                    RenderProfile(response.profile);
                }
                else
                {
                    players.Rows.Clear();
                    foreach (var player in response.players)
                    {
                        int row = players.Rows.Add(player.name, player.score.ToString("N0"), player.country);
                        players.Rows[row].Tag = player;
                    }
                    selectedName = null;
                    // An empty result clears the right side. A non-empty list leaves the last
                    // rendered profile in place.
                    if (response.players.Count == 0)
                    {
                        heading.Text = "No matching players"; sections.TabPages.Clear();
                    }
                }
                // Example: three matches for "ann" give "3 players · Matches for “ann” ·
                // Double-click a player to view." A blank or whitespace query is labelled as the
                // top list.
                status.Text = response.profile != null
                    ? ("Updated " + DateTime.Now.ToString("HH:mm:ss") + " · Statistics update after completed rounds.")
                    : (response.players.Count + " players · " + (string.IsNullOrWhiteSpace(query) ? "Top 25 by global score" : "Matches for “" + query + "”") + " · Double-click a player to view.");
            }
            catch (Exception exception) { if (!IsDisposed) status.Text = exception.Message; }
            finally { busy = false; if (!IsDisposed) toolbar.Enabled = true; }
        }
        private void RenderProfile(StatsPlayer player)
        {
            // Example: a banned player "Ann", ranked Sergeant from GB with 14235 points, gives
            // "Ann  [BANNED]" on the first line and "Sergeant · GB · 14,235 points" on the second.
            // N0 groups digits by the current culture.
            heading.Text = player.name + (player.banned ? "  [BANNED]" : "") + "\n" + player.rank + " · " + player.country + " · " + player.score.ToString("N0") + " points";
            heading.ForeColor = player.banned ? Color.FromArgb(239, 110, 100) : Theme.Gold;
            // Each old page is removed and disposed, so its grid and label are released and not
            // only detached.
            while (sections.TabPages.Count > 0) { var page = sections.TabPages[0]; sections.TabPages.Remove(page); page.Dispose(); }
            foreach (var section in player.sections)
            {
                var page = new TabPage(section.title) { BackColor = Theme.Surface, ForeColor = Theme.Text, Padding = new Padding(6) };
                var grid = ClientViews.Grid(section.columns);
                // Each row's strings become one object array, one cell per column, in column
                // order.
                foreach (var rowItems in section.rows) grid.Rows.Add(rowItems.Cast<object>().ToArray());
                // An empty section shows a message instead of a table. The unused grid is disposed
                // because it is never added to the page.
                if (section.rows.Count == 0)
                {
                    var empty = Theme.Label("No " + section.title.ToLowerInvariant() + " recorded yet.", 11f, Theme.Muted);
                    empty.Dock = DockStyle.Fill; empty.Padding = new Padding(16); page.Controls.Add(empty); grid.Dispose();
                }
                else page.Controls.Add(grid);
                sections.TabPages.Add(page);
            }
        }

        /// <summary>
        /// Renders a hard-coded sample profile without calling ClientStats. Preview mode also makes
        /// every LoadPlayers call return at once.
        /// </summary>
        private void ShowPreview()
        {
            var player = new StatsPlayer
            {
                name = "RookiePilot",
                rank = "Sergeant",
                country = "GB",
                score = 14235,
                kills = 410,
                deaths = 205,
                time = 72000,
                sections = new List<StatsSection>
                {
                    new StatsSection
                    {
                        title = "Overview",
                        columns = new[] { "Statistic", "Value" },
                        rows = new List<string[]>
                        {
                            new[] { "Global score", "14,235" },
                            new[] { "Kills / deaths", "410 / 205" },
                            new[] { "Time played", "20:00:00" },
                            new[] { "Last battle on DALSAVO", "24 Oct 2026 18:40 UTC" }
                        }
                    },
                    new StatsSection
                    {
                        title = "Awards",
                        columns = new[] { "Award", "Level", "Earned" },
                        rows = new List<string[]>
                        {
                            new[] { "Medic Combat Badge", "Veteran", "24 Oct 2026 18:40 UTC" }
                        }
                    }
                }
            };
            // This row gets no Tag, so double-clicking it or pressing Open does nothing.
            players.Rows.Add(player.name, player.score.ToString("N0"), player.country);
            RenderProfile(player);
            status.Text = "Preview data · No live account or game session used.";
        }
    }
}
