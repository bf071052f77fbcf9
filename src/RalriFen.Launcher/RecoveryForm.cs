/*
 * A two-tab dialog for recovering a password: the first tab requests a reset email for an address,
 * and the second sends a reset link or code with a new password and its repeat. One submit button
 * serves both tabs, and its label follows the selected tab. Submit chooses the account call by tab
 * index and runs it off the UI thread. The busy flag and the disabled controls block a second
 * request, and the returned message or exception text is shown in the status label.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriFen.Launcher
{
    internal sealed class RecoveryForm : Form
    {
        private readonly TextBox email = ClientViews.Field(64, false), link = ClientViews.Field(300, false), password = ClientViews.Field(32, true), confirm = ClientViews.Field(32, true);
        private readonly Label status = Theme.Label("", 9F, Theme.Gold);
        private readonly TabControl tabs = new TabControl();
        private readonly Button submit;
        /// <summary>
        /// Set only while Submit runs; it is checked first, so a repeated press during a request
        /// returns at once.
        /// </summary>
        private bool busy;

        public RecoveryForm()
        {
            ClientViews.Style(this, "Password recovery", new System.Drawing.Size(720, 590));
            var panel = ClientViews.Layout(this, "Get back into your account", "Request an email, then use its reset link here. Links expire after 30 minutes.");
            tabs.Dock = DockStyle.Fill;
            // The tabs are added in order, so "Request email" is index 0 and "Set password" is
            // index 1; Submit and the tab-change handler both rely on those indexes.
            var request = Page("Request email"); var reset = Page("Set password");
            Add(request, "Registered email address", email);
            Add(request, "Use the address saved on your DALSAVO account.\n\nIf DALSAVO created your account through a player import, contact support@accounts.example to claim it. Do not send a password.", null);
            Add(reset, "Reset link or code from your email", link); Add(reset, "New password (10–32 visible characters, no spaces)", password); Add(reset, "Repeat new password", confirm);
            Add(reset, "Changing your password signs out previous game sessions. Sign in again afterwards.", null);
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 }; body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); body.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
            body.Controls.Add(tabs, 0, 0); status.AutoSize = false; status.Dock = DockStyle.Fill; status.Padding = new Padding(0, 12, 0, 0); body.Controls.Add(status, 0, 1);
            panel.Controls.Add(body, 0, 1);
            var actions = ClientViews.Actions(); submit = Theme.Button("Send reset email", async delegate { await Submit(); }, true); actions.Controls.Add(submit);
            var close = Theme.Button("Close", delegate { Close(); }, false); actions.Controls.Add(close); CancelButton = close; AcceptButton = submit;
            panel.Controls.Add(actions, 0, 2);
            // Switching tabs clears the status so a message from one action does not stay under
            // the other.
            tabs.SelectedIndexChanged += delegate { submit.Text = tabs.SelectedIndex == 0 ? "Send reset email" : "Save new password"; status.Text = ""; };
        }

        private FlowLayoutPanel Page(string name)
        {
            var tab = new TabPage(name) { BackColor = Theme.Surface, ForeColor = Theme.Text, Padding = new Padding(18) };
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            tab.Controls.Add(panel); tabs.TabPages.Add(tab); return panel;
        }

        private void Add(FlowLayoutPanel panel, string label, TextBox field)
        {
            // A caption with no field is a note and gets 115 pixels of height for wrapped text; a
            // caption above a field gets 26.
            var l = Theme.Label(label, 10F, Theme.Muted); l.AutoSize = false; l.Size = new System.Drawing.Size(610, field == null ? 115 : 26); l.Margin = new Padding(0, 0, 0, 4); panel.Controls.Add(l);
            if (field != null) { field.Dock = DockStyle.None; field.Width = 610; panel.Controls.Add(field); }
        }

        private async Task Submit()
        {
            if (busy) return;
            // The text values are read here on the UI thread, because the background delegate in
            // Task.Run must not touch the controls.
            bool reset = tabs.SelectedIndex == 1; string e = email.Text, t = link.Text, p = password.Text, c = confirm.Text;
            busy = true; submit.Enabled = false; tabs.Enabled = false; status.Text = reset ? "Saving your new password…" : "Requesting a reset email…";
            try { string message = await Task.Run(delegate { return reset ? ClientAccounts.Reset(t, p, c) : ClientAccounts.RequestRecovery(e); });
                // The form can be closed while the call is awaited, hence the IsDisposed checks.
                // After a reset, only the reset fields are cleared, so the email stays.
                if (!IsDisposed) { status.Text = message; if (reset) { link.Clear(); password.Clear(); confirm.Clear(); } }
            } catch (Exception exception) { if (!IsDisposed) status.Text = exception.Message; } finally { busy = false; if (!IsDisposed) { submit.Enabled = true; tabs.Enabled = true; } }
        }
    }
}
