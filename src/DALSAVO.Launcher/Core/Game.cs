using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace RalriFen.Launcher {
    public sealed class LauncherSettings {
        public string game_path { get; set; }
        public bool fullscreen { get; set; }
        public string start_mod { get; set; }
        public LauncherSettings() { game_path = ""; fullscreen = false; start_mod = "bf2"; }
        public static string DefaultPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALSAVO", "Launcher", "settings.json"); } }
        public static LauncherSettings Load(string path) {
            try {
                if (!File.Exists(path) || new FileInfo(path).Length > 8 * 1024) return new LauncherSettings();
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8 * 1024 };
                var settings = serializer.Deserialize<LauncherSettings>(File.ReadAllText(path));
                if (settings == null) return new LauncherSettings();
                if (settings.game_path == null || settings.game_path.Length > 32760) settings.game_path = "";
                if (!ModLibrary.SafeFolder(settings.start_mod)) settings.start_mod = "bf2";
                return settings;
            }
            catch { return new LauncherSettings(); }
        }
        public void Save(string path) {
            if (!ModLibrary.SafeFolder(start_mod)) throw new InvalidDataException("Unsupported game mod.");
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            var temp = Path.Combine(directory, ".settings-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                File.WriteAllText(temp, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(this), new System.Text.UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
    public static class Game {
        public static string NormalizePath(string path) {
            if (string.IsNullOrWhiteSpace(path)) return "";
            try {
                var full = Path.GetFullPath(path.Trim().Trim('"'));
                if (Directory.Exists(full)) full = Path.Combine(full, "BF2.exe");
                return File.Exists(full) && string.Equals(Path.GetFileName(full), "BF2.exe", StringComparison.OrdinalIgnoreCase) ? full : "";
            }
            catch { return ""; }
        }
        public static bool HasMod(string gamePath, string mod) {
            var exe = NormalizePath(gamePath);
            if (!ModLibrary.SafeFolder(mod) || exe == "") return false;
            return File.Exists(Path.Combine(Path.GetDirectoryName(exe), "mods", mod, "mod.desc"));
        }
        public static string Discover() {
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
                try {
                    using (var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    foreach (var subKey in new[] { @"SOFTWARE\EA GAMES\Battlefield 2", @"SOFTWARE\Electronic Arts\EA Games\Battlefield 2" }) {
                        using (var key = local.OpenSubKey(subKey)) {
                            if (key == null) continue;
                            foreach (var value in new[] { "InstallDir", "InstallPath", "InstallLocation" }) {
                                var found = NormalizePath(Convert.ToString(key.GetValue(value)));
                                if (found != "") return found;
                            }
                        }
                    }
                }
                catch { }
            }
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }) {
                foreach (var suffix in new[] { @"EA Games\Battlefield 2", @"EA GAMES\Battlefield 2", @"Steam\steamapps\common\Battlefield 2" }) {
                    var found = NormalizePath(Path.Combine(root, suffix));
                    if (found != "") return found;
                }
            }
            return "";
        }
        public static ProcessStartInfo StartInfo(LauncherSettings settings, Server server) {
            return StartInfo(settings, server, AppDomain.CurrentDomain.BaseDirectory);
        }
        public static ProcessStartInfo StartInfo(LauncherSettings settings, Server server, string launcherDirectory) {
            return StartInfo(settings, server, launcherDirectory, null);
        }
        public static ProcessStartInfo StartInfo(LauncherSettings settings, Server server, string launcherDirectory, LoginCredentials login) {
            return StartInfo(settings, server, launcherDirectory, login, "203.0.113.10");
        }
        public static ProcessStartInfo StartInfo(LauncherSettings settings, Server server, string launcherDirectory, LoginCredentials login, string serviceAddress) {
            if (!ServiceNetwork.Owned(serviceAddress)) throw new InvalidDataException("Unknown DALSAVO sign-in destination.");
            var exe = NormalizePath(settings.game_path);
            if (exe == "") throw new InvalidDataException("Choose your existing Battlefield 2 BF2.exe in Settings first.");
            var mod = server == null ? settings.start_mod : server.mod;
            if (!ModLibrary.SafeFolder(mod)) throw new InvalidDataException("Unsupported game mod.");
            if (server != null) Network.Validate(server);
            if (!HasMod(exe, mod)) throw new InvalidDataException(Network.ModName(mod) + " is not installed in this game folder. Install the mod before joining this server.");
            var modPath = "mods/" + mod;
            var arguments = "+gamespy " + serviceAddress + " +menu 1 +fullscreen " + (settings.fullscreen ? "1" : "0") + " +modPath " + (modPath.Any(char.IsWhiteSpace) ? ClientSupport.Quote(modPath) : modPath) + " +restart";
            if (!settings.fullscreen) arguments += " +szx 1280 +szy 720";
            if (login != null) {
                login.Validate();
                arguments += " +playerName " + ClientSupport.Quote(login.name) + " +playerPassword " + ClientSupport.Quote(login.password);
            }
            if (server != null) arguments += " +joinServer " + server.address + " +port " + server.port.ToString(CultureInfo.InvariantCulture);
            var info = new ProcessStartInfo {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe),
                Arguments = arguments,
                UseShellExecute = false
            };
            var support = ClientSupport.Find(launcherDirectory);
            if (support != null) {
                info.FileName = support.Loader;
                info.Arguments = "/d:" + ClientSupport.Quote(support.Redirect) + " " + ClientSupport.Quote(exe) + " " + arguments;
                if (info.Arguments.Length > 1900 || exe.Length > 1000) throw new InvalidDataException("The existing network support needs a shorter game or launcher folder path.");
                info.CreateNoWindow = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;
            }
            return info;
        }
        public static bool IsRunning() {
            foreach (var process in Process.GetProcessesByName("BF2")) using (process) { if (!process.HasExited) return true; }
            return false;
        }
    }
}
