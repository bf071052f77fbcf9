using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RalriFen.Launcher {
    internal static class Program {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
        [STAThread]
        private static void Main(string[] arguments) {
            SetCurrentProcessExplicitAppUserModelID("DALSAVO.Client");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (arguments.Length == 3 && arguments[0] == "--apply-update") {
                try { int parent; if (!int.TryParse(arguments[2], out parent) || parent <= 0) throw new InvalidDataException("Invalid update session."); LauncherUpdates.ApplyReplacement(arguments[1], parent); }
                catch (Exception ex) { MessageBox.Show(ex.Message + "\nYour previous launcher has been retained. Reopen it to retry, or download from dalsavo.example.", "DALSAVO update", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                return;
            }
            if (arguments.Length == 2 || arguments.Length == 3) {
                if (arguments[0] == "--mods") {
                    try { if (Game.NormalizePath(arguments[1]) == "") throw new InvalidDataException("Choose your installed BF2.exe first."); string required = arguments.Length == 3 ? arguments[2] : null; if (required != null && !ModLibrary.Catalog.Any(m => m.Folder == required)) throw new InvalidDataException("Unknown required mod."); Application.Run(new ModLibraryForm(arguments[1], false, required)); }
                    catch (Exception ex) { MessageBox.Show(ex.Message, "DALSAVO mods"); }
                    return;
                }
            }
            if (arguments.Length == 2) {
                if (arguments[0] == "--preview" || arguments[0] == "--preview-signup" || arguments[0] == "--preview-mods" || arguments[0] == "--preview-account" || arguments[0] == "--preview-stats" || arguments[0] == "--preview-guide" || arguments[0] == "--preview-recovery") {
                    Form form = arguments[0] == "--preview-signup" ? new SignupForm() : arguments[0] == "--preview-mods" ? new ModLibraryForm("", true, null) : arguments[0] == "--preview-account" ? new AccountForm(null, true) : arguments[0] == "--preview-stats" ? new StatsForm("SamplePlayer", true) : arguments[0] == "--preview-guide" ? new HowToPlayForm(null, null) : arguments[0] == "--preview-recovery" ? new RecoveryForm() : new MainForm(true, null);
                    using (form) { form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-3000, -3000); form.Show(); Application.DoEvents(); using (var image = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size)); image.Save(Path.GetFullPath(arguments[1]), System.Drawing.Imaging.ImageFormat.Png); } }
                    return;
                }
            }
            string websiteRequest = null;
            try { if (arguments.Length > 0) { if (arguments.Length != 1) throw new InvalidDataException("Invalid DALSAVO server link."); websiteRequest = WebsiteJoin.Parse(arguments[0]); } }
            catch (Exception ex) { MessageBox.Show(ex.Message, "DALSAVO server link"); return; }
            try { WebsiteJoin.Register(Application.ExecutablePath); } catch { }
            Application.Run(new MainForm(false, websiteRequest));
        }
    }
}
