using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriFen.Launcher
{
    internal sealed class SignInForm : Form
    {
        private readonly TextBox name = ClientViews.Field(32, false), password = ClientViews.Field(32, true);
        private readonly CheckBox remember = new CheckBox { Text = "Remember my sign-in for this Windows account", AutoSize = true, ForeColor = Theme.Text, Margin = new Padding(0, 8, 0, 0) };
        private readonly Label status = Theme.Label("", 9F, Theme.Gold);
        private readonly Button submit;

        public LoginCredentials Login { get; private set; }
        public bool Remember { get; private set; }
        public ClientAccountInfo Account { get; private set; }

        public SignInForm(LoginCredentials current)
        {
            ClientViews.Style(this, "Sign in", new Size(560, 440));
            var panel = ClientViews.Layout(this, "Sign in to DALSAVO", "Your name and password are checked with DALSAVO before they are used.");
            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            foreach (var row in new[] { Tuple.Create("Player name", name), Tuple.Create("Password", password) })
            {
                var label = Theme.Label(row.Item1, 10F, Theme.Muted); label.Margin = new Padding(0, 8, 0, 4); body.Controls.Add(label);
                row.Item2.Dock = DockStyle.None; row.Item2.Width = 480; body.Controls.Add(row.Item2);
            }
            name.Text = current != null ? current.name : "";
            body.Controls.Add(remember);
            status.AutoSize = false; status.Size = new Size(480, 48); status.Margin = new Padding(0, 12, 0, 0); body.Controls.Add(status);
            panel.Controls.Add(body, 0, 1);
            var actions = ClientViews.Actions();
            submit = Theme.Button("Sign in", async delegate { await Submit(); }, true); actions.Controls.Add(submit);
            var cancel = Theme.Button("Cancel", delegate { DialogResult = DialogResult.Cancel; }, false); actions.Controls.Add(cancel);
            AcceptButton = submit; CancelButton = cancel;
            panel.Controls.Add(actions, 0, 2);
        }

        private async Task Submit()
        {
            var login = new LoginCredentials { name = name.Text.Trim(), password = password.Text };
            submit.Enabled = false; status.Text = "Checking your sign-in with DALSAVO…";
            try
            {
                var account = await Task.Run(delegate { return ClientAccounts.SignIn(login); });
                if (IsDisposed) return;
                login.name = account.name;
                Login = login; Account = account; Remember = remember.Checked;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { if (!IsDisposed) status.Text = ex.Message; }
            finally { if (!IsDisposed) submit.Enabled = true; }
        }
    }
}
