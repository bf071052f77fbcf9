/*
 * Fixed-size dialog that edits the game path, the full-screen flag and the mod used by the start
 * button. Settings stays null until Save accepts a path; it then holds a new LauncherSettings and
 * the dialog closes with OK, while Cancel leaves it null. The mod list is read once from the
 * settings passed in, so editing the path here does not refresh the choices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;

namespace RalriFen.Launcher
{
    internal sealed class SettingsForm : Form
    {
        public LauncherSettings Settings { get; private set; }
        private readonly TextBox path = new TextBox();
        private readonly CheckBox fullscreen = new CheckBox();
        private readonly ComboBox mod = new ComboBox();

        public SettingsForm(LauncherSettings settings)
        {
            Icon = Theme.WindowIcon();
            Text = "Launcher settings";
            // Equal minimum and maximum sizes lock the window at 720 by 355.
            Size = new Size(720, 355); MinimumSize = Size; MaximumSize = Size;
            Font = new Font("Segoe UI", 9F); ForeColor = Theme.Text; BackColor = Theme.Background;
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            var label = Theme.Label("Your existing Battlefield 2 installation", 13F, Theme.Gold);
            label.Location = new Point(24, 22); Controls.Add(label);
            path.Location = new Point(26, 63); path.Size = new Size(534, 27);
            path.BackColor = Theme.Raised; path.ForeColor = Theme.Text; path.Text = settings.game_path;
            Controls.Add(path);
            var browse = Theme.Button("Browse...", delegate { Browse(); }, false);
            browse.Location = new Point(572, 59); browse.MinimumSize = new Size(105, 32);
            Controls.Add(browse);
            var hint = Theme.Label("Your BF2.exe is preserved. The Mods library manages add-on folders.", 9F, Theme.Muted);
            hint.Location = new Point(25, 100); Controls.Add(hint);
            fullscreen.Text = "Start in full screen"; fullscreen.ForeColor = Theme.Text;
            fullscreen.Checked = settings.fullscreen; fullscreen.AutoSize = true;
            fullscreen.Location = new Point(26, 140); Controls.Add(fullscreen);
            var modLabel = Theme.Label("Start BF2 button uses", 9F, Theme.Muted);
            modLabel.Location = new Point(26, 184); Controls.Add(modLabel);
            // Each item is a KeyValuePair of folder and display name. DisplayMember shows the
            // name, and Save reads the folder from Key.
            mod.DropDownStyle = ComboBoxStyle.DropDownList; mod.DisplayMember = "Value";
            // Only installed rows are offered, one per folder ignoring case, in Scan's order:
            // catalog entries first, then extra folders.
            var available = ModLibrary.Scan(settings.game_path).Where(r => r.Installed).GroupBy(r => r.Folder, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            // With nothing installed, for example when no game path is set yet, a single
            // Battlefield 2 entry keeps the list non-empty, so index 0 and Save always have an
            // item.
            if (available.Count == 0) mod.Items.Add(new KeyValuePair<string, string>("bf2", "Battlefield 2"));
            foreach (InstalledMod r in available) mod.Items.Add(new KeyValuePair<string, string>(r.Folder, r.Name));
            mod.SelectedIndex = 0;
            // Index 0 is the fallback. If start_mod matches an item's folder in any letter case,
            // that item is selected instead.
            for (int i = 0; i < mod.Items.Count; i++) if (string.Equals(((KeyValuePair<string, string>)mod.Items[i]).Key, settings.start_mod, StringComparison.OrdinalIgnoreCase)) mod.SelectedIndex = i;
            mod.Location = new Point(200, 180); mod.Size = new Size(245, 29);
            mod.BackColor = Theme.Raised; mod.ForeColor = Theme.Text; mod.FlatStyle = FlatStyle.Flat; Theme.Combo(mod); Controls.Add(mod);
            var service = Theme.Label("Joining selects the required mod. Use Account to manage automatic sign-in.", 9F, Theme.Muted);
            service.Location = new Point(25, 226); Controls.Add(service);
            var cancel = Theme.Button("Cancel", delegate { DialogResult = DialogResult.Cancel; }, false);
            cancel.Location = new Point(455, 266); Controls.Add(cancel); CancelButton = cancel;
            var ok = Theme.Button("Save", delegate { Save(); }, true);
            ok.Location = new Point(572, 266); Controls.Add(ok); AcceptButton = ok;
        }

        private void Browse()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Find your existing BF2.exe";
                dialog.Filter = "Battlefield 2 (BF2.exe)|BF2.exe";
                dialog.CheckFileExists = true; dialog.Multiselect = false;
                // The file picker opens in the executable's folder only when the text box holds a
                // path that NormalizePath accepts.
                string current = Game.NormalizePath(path.Text);
                if (current != "") dialog.InitialDirectory = Path.GetDirectoryName(current);
                if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.FileName;
            }
        }

        private void Save()
        {
            string normalized = Game.NormalizePath(path.Text);
            // A path that NormalizePath rejects keeps the dialog open and leaves Settings
            // unchanged.
            if (normalized == "")
            {
                MessageBox.Show(this, "Choose an existing BF2.exe first.", "Find Battlefield 2", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The start mod is stored as the selected item's folder key, not its display name.
            Settings = new LauncherSettings { game_path = normalized, fullscreen = fullscreen.Checked, start_mod = ((KeyValuePair<string, string>)mod.SelectedItem).Key };
            DialogResult = DialogResult.OK;
        }
    }
}
