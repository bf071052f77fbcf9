using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace RalriFen.Launcher {
    public sealed class ClientSupport {
        public const string LoaderHash = "441521058d11cf73ddda797bf5d030a97351b67c4f682dd18e89fef824d57f98";
        public const string RedirectHash = "5c89aaaabfd5deb07cc978e41ae16ed010c645f9d81da045600f0d49cc7f2f89";
        public string Loader { get; private set; }
        public string Redirect { get; private set; }
        public static bool IsEmbedded {
            get {
                var assembly = typeof(ClientSupport).Assembly;
                using (var loader = assembly.GetManifestResourceStream("DALSAVO.Support.withdll32.exe"))
                using (var redirect = assembly.GetManifestResourceStream("DALSAVO.Support.redirect32-post.dll")) {
                    return loader != null && redirect != null;
                }
            }
        }
        public static string PrepareDirectory(string launcherDirectory, string runtimeDirectory) {
            if (Find(launcherDirectory) != null || !IsEmbedded) return launcherDirectory;
            var directory = Path.Combine(Path.GetFullPath(runtimeDirectory), RedirectHash.Substring(0, 16));
            var local = Path.Combine(directory, "client-vps");
            Directory.CreateDirectory(local);
            foreach (var item in new[] { new { Resource = "withdll32.exe", Hash = LoaderHash }, new { Resource = "redirect32-post.dll", Hash = RedirectHash } }) {
                var path = Path.Combine(local, item.Resource);
                if (File.Exists(path) && Hash(path) == item.Hash) continue;
                byte[] bytes;
                using (var resource = typeof(ClientSupport).Assembly.GetManifestResourceStream("DALSAVO.Support." + item.Resource))
                using (var ms = new MemoryStream()) {
                    resource.CopyTo(ms);
                    if (ms.Length > 4 * 1024 * 1024) throw new InvalidDataException("Network component exceeded its size limit.");
                    bytes = ms.ToArray();
                }
                using (var sha = SHA256.Create()) {
                    if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != item.Hash) throw new InvalidDataException("Bundled network component failed verification.");
                }
                var temp = Path.Combine(local, ".component-" + Guid.NewGuid().ToString("N") + ".tmp");
                try {
                    File.WriteAllBytes(temp, bytes);
                    if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            if (Find(directory) == null) throw new InvalidDataException("Network support could not be prepared.");
            return directory;
        }
        public static string PrepareDirectory(string launcherDirectory) {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return PrepareDirectory(launcherDirectory, Path.Combine(local, "DALSAVO", "Launcher", "runtime"));
        }
        public static ClientSupport Find(string launcherDirectory) {
            var directory = Path.Combine(Path.GetFullPath(launcherDirectory), "client-vps");
            var loader = Path.Combine(directory, "withdll32.exe");
            var redirect = Path.Combine(directory, "redirect32-post.dll");
            if (!File.Exists(loader) && !File.Exists(redirect)) return null;
            if (!File.Exists(loader) || !File.Exists(redirect) || Hash(loader) != LoaderHash || Hash(redirect) != RedirectHash) throw new InvalidDataException("The existing network support files are incomplete or have changed. Restore the working client-vps folder before launching.");
            return new ClientSupport { Loader = loader, Redirect = redirect };
        }
        internal static string Hash(string path) {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        public static string Quote(string argument) {
            var value = new StringBuilder("\"");
            var slashes = 0;
            foreach (var c in argument) {
                if (c == '\\') { slashes++; continue; }
                if (c == '"') value.Append('\\', slashes * 2 + 1); else value.Append('\\', slashes);
                value.Append(c);
                slashes = 0;
            }
            value.Append('\\', slashes * 2);
            value.Append('"');
            return value.ToString();
        }
    }
}
