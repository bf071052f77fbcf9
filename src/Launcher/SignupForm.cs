using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriFen.Launcher
{
    internal sealed class SignupForm : Form
    {
        private readonly TextBox name = ClientViews.Field(32, false), email = ClientViews.Field(64, false), password = ClientViews.Field(32, true), confirm = ClientViews.Field(32, true);
        private readonly ComboBox country = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Value", Width = 480 };
        private readonly Label status = Theme.Label("", 9F, Theme.Gold);
        private readonly Button submit;

        public LoginCredentials Login { get; private set; }

        public SignupForm()
        {
            ClientViews.Style(this, "Create account", new Size(560, 600));
            var panel = ClientViews.Layout(this, "Create your DALSAVO account", "Free. One account for the launcher, ranked servers and your stats.");
            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            foreach (var row in new[] { Tuple.Create("Player name", (Control)name), Tuple.Create("Email address", (Control)email), Tuple.Create("Password (10–32 visible characters, no spaces)", (Control)password), Tuple.Create("Repeat password", (Control)confirm), Tuple.Create("Country", (Control)country) })
            {
                var label = Theme.Label(row.Item1, 10F, Theme.Muted); label.Margin = new Padding(0, 8, 0, 4); body.Controls.Add(label);
                row.Item2.Dock = DockStyle.None; row.Item2.Width = 480; body.Controls.Add(row.Item2);
            }
            foreach (var item in AccountSignup.Countries()) country.Items.Add(item);
            Theme.Combo(country);
            status.AutoSize = false; status.Size = new Size(480, 48); status.Margin = new Padding(0, 12, 0, 0); body.Controls.Add(status);
            panel.Controls.Add(body, 0, 1);
            var actions = ClientViews.Actions();
            submit = Theme.Button("Create account", async delegate { await Submit(); }, true); actions.Controls.Add(submit);
            var cancel = Theme.Button("Cancel", delegate { DialogResult = DialogResult.Cancel; }, false); actions.Controls.Add(cancel);
            AcceptButton = submit; CancelButton = cancel;
            panel.Controls.Add(actions, 0, 2);
        }

        private async Task Submit()
        {
            var login = new LoginCredentials { name = name.Text.Trim(), password = password.Text };
            string repeated = confirm.Text, address = email.Text, code = country.SelectedItem is KeyValuePair<string, string> item ? item.Key : null;
            submit.Enabled = false; status.Text = "Creating your account…";
            try
            {
                var account = await Task.Run(delegate { return AccountSignup.Create(login, repeated, address, code); });
                if (IsDisposed) return;
                login.name = account.name;
                Login = login;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; }
            finally { if (!IsDisposed) submit.Enabled = true; }
        }
    }
}
