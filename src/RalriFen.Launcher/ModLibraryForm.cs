/*
 * A Windows Forms dialog that lists the mods found in the game folder, installs missing ones from
 * a downloaded manifest, and sends removable ones to the Recycle Bin. When the form is shown it
 * scans the folder, then, outside preview mode, fetches the manifest and, if a required folder was
 * passed, checks that row and starts installing it. Install and Remove both go through Busy(true)
 * and Busy(false), which create and dispose the shared cancellation source, lock the controls and
 * rescan the list afterwards. Background progress reaches the UI through Progress reporters.
 * Preview mode fakes the install state and blocks every action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriFen.Launcher
{
    internal sealed class ModLibraryForm : Form
    {
        private readonly string gamePath;
        private readonly string requiredFolder;
        private readonly bool preview;
        private readonly ListView mods = new ListView();
        private readonly Label detail = Theme.Label("Choose a mod to see its details.", 10, Theme.Muted);
        private readonly Label status = Theme.Label("Checking installed mods…", 9, Theme.Gold);
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button install;
        private readonly Button remove;
        private readonly Button removeAll;
        private readonly Button cancel;
        /// <summary>
        /// Kept in step with the list items: every ListViewItem's Tag points at one of these rows,
        /// and both are cleared and refilled together.
        /// </summary>
        private readonly List<InstalledMod> rows = new List<InstalledMod>();
        private ModManifest manifest;
        /// <summary>
        /// Exists only while busy: Busy(true) creates it and Busy(false) disposes it and sets it to
        /// null.
        /// </summary>
        private CancellationTokenSource cancellation;
        private bool busy;

        public ModLibraryForm(string game, bool previewMode = false, string required = null)
        {
            gamePath = game;
            preview = previewMode;
            requiredFolder = required;

            Text = "DALSAVO · Mods";
            Icon = Theme.WindowIcon();
            Size = new Size(920, 650);
            MinimumSize = new Size(760, 600);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9);
            BackColor = Theme.Background;
            ForeColor = Theme.Text;

            // Six rows: header, mod list, details, status, progress bar and buttons. The list
            // takes whatever height the fixed rows leave.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(24) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Controls.Add(layout);

            var header = new Panel { Dock = DockStyle.Fill };
            var title = Theme.Label("Your mod library", 18, Theme.Gold);
            header.Controls.Add(title);
            var subtitle = Theme.Label("Install missing mods in one click. Check several to install or remove them together.", 9, Theme.Muted);
            subtitle.Top = 34;
            header.Controls.Add(subtitle);
            layout.Controls.Add(header, 0, 0);

            mods.Dock = DockStyle.Fill;
            mods.View = View.Details;
            mods.CheckBoxes = true;
            mods.FullRowSelect = true;
            mods.HideSelection = false;
            mods.MultiSelect = false;
            mods.BackColor = Theme.Surface;
            mods.ForeColor = Theme.Text;
            mods.BorderStyle = BorderStyle.None;
            mods.Columns.Add("MOD", 340);
            mods.Columns.Add("STATUS", 150);
            mods.Columns.Add("VERSION", 120);
            mods.SelectedIndexChanged += (_, __) => Describe();
            layout.Controls.Add(mods, 0, 1);

            detail.Dock = DockStyle.Fill;
            detail.AutoSize = false;
            detail.Padding = new Padding(0, 12, 0, 0);
            layout.Controls.Add(detail, 0, 2);
            status.Dock = DockStyle.Fill;
            status.AutoSize = false;
            layout.Controls.Add(status, 0, 3);
            progress.Dock = DockStyle.Fill;
            progress.Margin = new Padding(0, 0, 0, 8);
            layout.Controls.Add(progress, 0, 4);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            install = Theme.Button("Install selected", async (_, __) => await Install(), true);
            remove = Theme.Button("Uninstall selected", async (_, __) => await Remove(false));
            removeAll = Theme.Button("Uninstall all add-ons", async (_, __) => await Remove(true));
            // While work runs, this button is labelled Cancel and signals the token instead of
            // closing the form.
            cancel = Theme.Button("Close", (_, __) => { if (busy) cancellation.Cancel(); else Close(); });
            actions.Controls.AddRange(new Control[] { install, remove, removeAll, cancel });
            layout.Controls.Add(actions, 0, 5);

            // Scanning comes first so the list is filled even if the manifest download fails or
            // preview mode stops here.
            Shown += async (_, __) =>
            {
                RefreshInstalled();
                if (preview) return;
                await LoadManifest();
                if (!preview && requiredFolder != null)
                {
                    // Only the first row whose folder matches, ignoring case, is checked and
                    // selected. If none matches, Install finds nothing eligible and just sets its
                    // status message.
                    foreach (ListViewItem item in mods.Items)
                        if (string.Equals(((InstalledMod)item.Tag).Folder, requiredFolder, StringComparison.OrdinalIgnoreCase)) { item.Checked = item.Selected = true; item.EnsureVisible(); break; }
                    await Install();
                }
            };
            // Closing is refused while busy and cancellation is requested instead. The user closes
            // again once the work has wound down.
            FormClosing += (sender, e) => { if (busy) { e.Cancel = true; cancellation.Cancel(); status.Text = "Cancelling safely…"; } };
        }

        private void RefreshInstalled()
        {
            rows.Clear();
            mods.Items.Clear();
            rows.AddRange(ModLibrary.Scan(gamePath));
            // Preview overrides the scanned state: only bf2 and bf2all64 show as installed, and
            // only bf2all64 as removable.
            if (preview) foreach (var row in rows)
                { row.Installed = row.Folder == "bf2" || row.Folder == "bf2all64"; row.Removable = row.Folder == "bf2all64"; }
            foreach (var row in rows)
            {
                // Example: an installed row that is not removable reads "Included / protected". A
                // missing row whose definition id is xpack reads "Expansion required".
                string label = row.Installed ? (row.Removable ? "Installed" : "Included / protected") : (row.Definition != null && row.Definition.Id == "xpack" ? "Expansion required" : "Not installed");
                var item = new ListViewItem(new[] { row.Name, label, row.Version ?? "" });
                item.Tag = row;
                mods.Items.Add(item);
            }
            status.Text = "Installed mods detected. The base game and built-in co-op share their files.";
            // Items were just cleared, so nothing is selected and Describe leaves the previous
            // detail text unchanged.
            Describe();
        }

        private async Task LoadManifest()
        {
            // The download runs on the thread pool. Any exception skips the assignment, so
            // manifest keeps its earlier value, and Install retries the load when it is null.
            try { manifest = await Task.Run(() => ModLibrary.DownloadManifest()); status.Text = "Downloads ready. Select a missing mod and press Install."; }
            catch { status.Text = "Downloads are temporarily unavailable. Installed mods can still be managed."; }
        }

        private IEnumerable<InstalledMod> Chosen()
        {
            // Checked rows win. The selected row is used only when nothing is checked, and
            // MultiSelect is off, so that adds at most one row.
            var picked = mods.CheckedItems.Cast<ListViewItem>().Select(item => (InstalledMod)item.Tag).ToList();
            if (picked.Count == 0 && mods.SelectedItems.Count > 0) picked.Add((InstalledMod)mods.SelectedItems[0].Tag);
            return picked;
        }

        private void Describe()
        {
            // With no selection the current detail text is left as it is.
            if (mods.SelectedItems.Count == 0) return;
            var row = (InstalledMod)mods.SelectedItems[0].Tag;
            detail.Text = row.Definition == null ? "An installed custom mod. You can launch it from Settings or remove it here." : row.Definition.Description;
            if (row.Definition != null && row.Definition.Id == "xpack" && !row.Installed) detail.Text += " Install Special Forces from your own game media first; retail expansion files are not distributed by DALSAVO.";
        }

        private void Busy(bool value)
        {
            busy = value;
            mods.Enabled = !value;
            install.Enabled = remove.Enabled = removeAll.Enabled = !value;
            cancel.Text = value ? "Cancel" : "Close";
            if (value) { cancellation = new CancellationTokenSource(); progress.Value = 0; }
            else { cancellation.Dispose(); cancellation = null; RefreshInstalled(); }
        }

        private IProgress<ModProgress> Reporter(string prefix)
        {
            // Progress captures the UI synchronization context when it is created here, so this
            // callback runs on the UI thread. Percent is clamped so that 130 becomes 100 and -5
            // becomes 0, since ProgressBar.Value throws outside its 0–100 range.
            return new Progress<ModProgress>(p => { status.Text = prefix + " · " + p.Message; progress.Value = Math.Max(0, Math.Min(100, p.Percent)); });
        }

        private async Task Install()
        {
            if (preview || busy) return;
            // Keeps rows that are not installed, have a known definition and are not marked
            // Included. Duplicate folders, ignoring case, collapse to their first row.
            var selected = Chosen().Where(r => !r.Installed && r.Definition != null && !r.Definition.Included).GroupBy(r => r.Folder, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            if (selected.Count == 0) { status.Text = "Select or check a mod that is not already installed."; return; }
            if (Game.IsRunning()) { status.Text = "Close Battlefield 2 before installing mods."; return; }
            // A single retry. If it fails again, LoadManifest has already set the status text.
            if (manifest == null) await LoadManifest();
            if (manifest == null) return;
            // Every selected mod must have a package before any work starts, so a batch never
            // stops midway for lack of one. The Single call below also expects exactly one
            // matching package.
            foreach (var row in selected) if (!manifest.packages.Any(p => p.id == row.Definition.Id)) { status.Text = row.Name + ": no verified download is currently published."; return; }

            Busy(true);
            string message = "";
            try
            {
                string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALSAVO", "Launcher", "mods");
                foreach (var row in selected)
                {
                    var package = manifest.packages.Single(p => p.id == row.Definition.Id);
                    var report = Reporter(row.Name);
                    // The token is read here on the UI thread because the lambda runs elsewhere
                    // and the field is replaced when Busy(false) runs.
                    var token = cancellation.Token;
                    await Task.Run(() =>
                    {
                        string archive = ModLibrary.Download(package, cache, token, report);
                        ModLibrary.InstallArchive(archive, package, gamePath, token, report);
                        // Only IO and access errors are swallowed, so the install still counts as
                        // done and the archive just stays in the cache folder.
                        try { File.Delete(archive); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    });
                }
                message = "Installed. Ready to play.";
            }
            catch (OperationCanceledException) { message = "Cancelled. Completed installs are retained; unfinished files were removed."; }
            catch (Exception error) { message = error.Message; }
            finally { Busy(false); status.Text = message; }
            // Runs after the finally block. The dialog closes with OK whenever the required mod is
            // now present on disk, whatever message the batch produced.
            if (requiredFolder != null && Game.HasMod(gamePath, requiredFolder)) { DialogResult = DialogResult.OK; Close(); }
        }

        private async Task Remove(bool all)
        {
            if (preview || busy) return;
            // With all set, every scanned row is a candidate, but only those both installed and
            // removable are kept, deduplicated by folder as in Install.
            var selected = (all ? rows : Chosen()).Where(r => r.Installed && r.Removable).GroupBy(r => r.Folder, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            if (selected.Count == 0) { status.Text = "Select an installed add-on to uninstall. Base game files are protected."; return; }
            if (Game.IsRunning()) { status.Text = "Close Battlefield 2 before uninstalling mods."; return; }
            // Any answer other than OK returns before Busy(true), so nothing is locked or changed.
            if (MessageBox.Show(this, "Uninstall these mods?\n\n" + string.Join("\n", selected.Select(r => r.Name)) + "\n\nTheir folders will go to the Windows Recycle Bin. Special Forces needs your own media to reinstall.", "Uninstall mods", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;

            Busy(true);
            string message = "";
            try
            {
                foreach (var row in selected)
                {
                    // Cancellation is checked only between mods. An uninstall already running is
                    // allowed to finish.
                    cancellation.Token.ThrowIfCancellationRequested();
                    status.Text = "Removing " + row.Name + "…";
                    await Task.Run(() => ModLibrary.Uninstall(gamePath, row.Folder));
                }
                message = "Selected mods uninstalled. Your base game is retained.";
            }
            catch (OperationCanceledException) { message = "Cancelled. Mods already removed are in the Recycle Bin."; }
            catch (Exception error) { message = error.Message; }
            finally { Busy(false); status.Text = message; }
        }
    }
}
