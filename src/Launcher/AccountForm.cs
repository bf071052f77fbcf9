/*
 * A dialog that shows the launcher's current sign-in and lets the user sign in, create an account,
 * sign out, open password recovery or view stats. The caller passes in credentials, then reads
 * Login, Remember and Changed after the dialog closes. Saved credentials are checked in the
 * background by Verify, which passes the returned account info to Render. SignIn and Create update
 * state and call Verify when they have no account info. A shared busy flag stops other actions
 * while a check is running.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriFen.Launcher
{
    internal sealed class AccountForm : Form
    {
        private readonly Label details;
        private readonly Label status;
        private readonly FlowLayoutPanel actions;
        /// <summary>
        /// When true, the Shown handler renders sample data and SignIn and Create return at once.
        /// Sign out still works.
        /// </summary>
        private readonly bool preview;
        /// <summary>
        /// Set only by Verify while its background call runs. SignIn, Create and Sign out return
        /// early while it is true.
        /// </summary>
        private bool busy;

        public LoginCredentials Login { get; private set; }
        public bool Remember { get; private set; }
        /// <summary>
        /// Becomes true after sign-out, sign-in or account creation, even if the same credentials
        /// are chosen again.
        /// </summary>
        public bool Changed { get; private set; }

        public AccountForm(LoginCredentials current, bool previewMode = false)
        {
            preview = previewMode;
            Login = current;
            // True only when credentials were passed in and a vault file exists at the default
            // path. The file's contents are not compared with these credentials.
            Remember = current != null && File.Exists(CredentialVault.DefaultPath);
            details = Theme.Label("", 11, Theme.Text);
            status = Theme.Label("", 9, Theme.Muted);
            ClientViews.Style(this, "Account", new Size(720, 560));
            var content = ClientViews.Layout(this, "Your DALSAVO account", "One account for the launcher, ranked servers and your progression.");
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18), BackColor = Theme.Surface };
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            details.AutoSize = false; details.Dock = DockStyle.Fill;
            main.Controls.Add(details, 0, 0);
            status.AutoSize = false; status.Dock = DockStyle.Fill;
            main.Controls.Add(status, 0, 1);
            actions = ClientViews.Actions(); actions.Padding = Padding.Empty;
            actions.Controls.Add(Theme.Button("Sign in / switch", async delegate { await SignIn(); }, true));
            actions.Controls.Add(Theme.Button("Create account", async delegate { await Create(); }, false));
            actions.Controls.Add(Theme.Button("Sign out", delegate {
                if (busy) return;
                // Only this form's state is cleared. The caller must read Changed and act on the
                // null Login.
                Login = null; Remember = false; Changed = true;
                Render(null);
                status.Text = "Sign-in cleared from this launcher. An open game keeps its current session.";
            }, false));
            main.Controls.Add(actions, 0, 2);
            var account = ClientViews.Actions(); account.Padding = Padding.Empty;
            account.Controls.Add(Theme.Button("Password recovery", delegate { using (RecoveryForm form = new RecoveryForm()) form.ShowDialog(this); }, false));
            account.Controls.Add(Theme.Button("My stats", delegate { using (StatsForm stats = new StatsForm(Login != null ? Login.name : null, false)) stats.ShowDialog(this); }, false));
            main.Controls.Add(account, 0, 3);
            content.Controls.Add(main, 0, 1);
            FlowLayoutPanel lower = ClientViews.Actions();
            Button done = Theme.Button("Done", delegate { Close(); }, false);
            lower.Controls.Add(done);
            // Registering Done as CancelButton lets Escape close the form too.
            CancelButton = done;
            content.Controls.Add(lower, 0, 2);
            Render(null);
            // The check waits for Shown so the window is already visible, with the "Checking" text
            // from Render(null), while the network call runs.
            Shown += async delegate {
                if (preview) { Render(new ClientAccountInfo { name = "SamplePlayer", email = "player@example.invalid", country = "GB" }); status.Text = "Preview data"; return; }
                if (Login != null) await Verify();
            };
        }

        private void Render(ClientAccountInfo info)
        {
            // There are three cases. No login and no info gives the signed-out text. A login
            // without info gives the checking text. Any info gives full details, with the country
            // code looked up in AccountSignup.Countries and shown raw when no key matches.
            details.Text = Login == null && info == null
                ? "You are not signed in.\n\nSign in to join servers automatically, or create a free DALSAVO account."
                : info == null
                    ? "Account: " + Login.name + "\n\nChecking your saved sign-in…"
                    : "Signed in as " + info.name + "\n\nEmail: " + info.email + "\nCountry: " + (AccountSignup.Countries().FirstOrDefault(c => c.Key == info.country).Value ?? info.country) + "\n\n" + (Remember ? "Remembered securely for this Windows account." : "Available for this launcher session.");
        }

        private async Task Verify()
        {
            if (busy || Login == null) return;
            busy = true;
            actions.Enabled = false;
            status.Text = "Verifying with DALSAVO…";
            try
            {
                // Copying Login to a local means the background delegate uses the credentials
                // captured when the check started.
                LoginCredentials login = Login;
                ClientAccountInfo info = await Task.Run(delegate { return ClientAccounts.SignIn(login); });
                // The user may close the form while the call runs, and updating controls on a
                // disposed form would throw.
                if (IsDisposed) return;
                // This writes the server's name into the credentials object that the caller also
                // holds.
                Login.name = info.name;
                Render(info);
                status.Text = "Account verified. Your game sessions are unchanged.";
            }
            catch (Exception ex)
            {
                // On failure the saved login is kept and the error message is shown in the status
                // line.
                if (!IsDisposed) { details.Text = "Saved account: " + Login.name + "\n\nSign-in could not be verified. Choose Sign in / switch to check your details."; status.Text = ex.Message; }
            }
            finally { busy = false; if (!IsDisposed) actions.Enabled = true; }
        }

        private async Task SignIn()
        {
            if (busy || preview) return;
            using (SignInForm form = new SignInForm(Login))
            {
                // A cancelled dialog leaves Login, Remember and Changed untouched.
                if (form.ShowDialog(this) != DialogResult.OK) return;
                Login = form.Login;
                Remember = form.Remember;
                Changed = true;
                Render(form.Account);
                status.Text = "Account verified. You are ready to play.";
                // When the dialog returned no account info, the details are fetched through Verify
                // instead.
                if (form.Account == null) await Verify();
            }
        }

        private async Task Create()
        {
            if (busy || preview) return;
            using (SignupForm form = new SignupForm())
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                Login = form.Login;
                // Accounts created here are never marked as remembered.
                Remember = false;
                Changed = true;
                Render(null);
            }
            // Verify runs after the signup dialog is disposed and checks the new credentials.
            await Verify();
        }
    }
}
