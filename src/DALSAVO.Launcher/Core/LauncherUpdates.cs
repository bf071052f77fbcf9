using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RalriFen.Launcher {
    public sealed class LauncherRelease {
        public string version { get; set; }
        public string url { get; set; }
        public long bytes { get; set; }
        public string sha256 { get; set; }
        public string signature { get; set; }
    }
    public static class LauncherUpdates {
        private const string PublicKey = "<RSAKeyValue><Modulus>9a2176lwrc3WKOjyom8A+MPMXedZQ7Tvss8+R+xTmlfrdHSngyDNfh59C29EhWxGb4oUTvcE5oXikBgmecaqp6BZ7Y3lsIiuHFFqzJ81rv/cnDFOzBZYUo/aU/KSu+9LoSD/qqsNiMZ3b7rUioloRfZ8MWLjTanZ1L6rf1TDBsO7HFeknVoM2glC8YhbatYU2nUMwGuZkOz7BsAvfGwMCdPMKFmx9+PEMvuaAeuE/IFbGiTB3Gk4HSIkP+CjZsLSVmusRzC8dxOBZLqzagxPgk/W38nlAX+OnvahfWNhAYN4OjRG4P30hVaWQzms+s310qNlHI/wraYlGjBjuBpb5w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        public static LauncherRelease Check() {
            var release = Network.Request<LauncherRelease>("launcher/release", null);
            Verify(release);
            return release;
        }
        public static void Verify(LauncherRelease release) {
            Version version;
            byte[] signature;
            try { signature = Convert.FromBase64String(release.signature ?? ""); } catch (FormatException) { signature = new byte[0]; }
            using (var rsa = RSA.Create()) {
                rsa.FromXmlString(PublicKey);
                var signed = release.version + "\n" + release.url + "\n" + release.bytes.ToString(CultureInfo.InvariantCulture) + "\n" + release.sha256;
                if (!Version.TryParse(release.version, out version) || signature.Length != rsa.KeySize / 8 || !rsa.VerifyData(Encoding.UTF8.GetBytes(signed), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("The launcher update failed its signature check.");
            }
        }
        public static bool IsNewer(LauncherRelease release) {
            return Version.Parse(release.version) > Version.Parse(BuildInfo.Version);
        }
        public static string Download(LauncherRelease release, CancellationToken token, IProgress<ModProgress> progress) {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALSAVO", "Launcher", "update", Version.Parse(release.version).ToString());
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "DALSAVO.exe");
            Network.DownloadFile(release.url, path, release.bytes, release.sha256, token, progress);
            return path;
        }
        public static ProcessStartInfo PrepareReplacement(string downloaded, LauncherRelease release, string currentExe) {
            if (new FileInfo(downloaded).Length != release.bytes || ClientSupport.Hash(downloaded) != release.sha256.ToLowerInvariant()) throw new InvalidDataException("The downloaded launcher changed after its check. Your current launcher is unchanged.");
            return new ProcessStartInfo(downloaded, "--apply-update " + ClientSupport.Quote(Path.GetFullPath(currentExe)) + " " + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)) { UseShellExecute = false };
        }
        public static void ApplyReplacement(string currentExe, int processId) {
            var self = Path.GetFullPath(typeof(LauncherUpdates).Assembly.Location);
            var target = Path.GetFullPath(currentExe);
            if (!File.Exists(target) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || string.Equals(self, target, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid update session.");
            try {
                using (var previous = Process.GetProcessById(processId))
                    if (!previous.WaitForExit(30000)) throw new InvalidDataException("The previous launcher did not close.");
            }
            catch (ArgumentException) { }
            var staged = target + ".new";
            File.Copy(self, staged, true);
            File.Replace(staged, target, Path.ChangeExtension(target, ".previous.exe"));
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) });
        }
    }
}
