using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace RalriFen.Launcher.Tests {
    public class ModTests {
        public ModTests() { Assert.NotNull(Stand.Service); }

        /// <summary>
        /// Single throws unless the manifest lists exactly one package with this folder.
        /// </summary>
        static ModPackage Package(string folder) { return ModLibrary.DownloadManifest().packages.Single(p => p.folder == folder); }

        static string Install(string exe, string folder) {
            var package = Package(folder);
            var archive = ModLibrary.Download(package, Stand.Folder(), CancellationToken.None, null);
            ModLibrary.InstallArchive(archive, package, exe, CancellationToken.None, null);
            // This is where the package is expected to land: the mods folder beside the game
            // executable.
            return Path.Combine(Path.GetDirectoryName(exe), "mods", folder);
        }

        [Fact]
        public void InstallFromTheServiceThenScan() {
            var exe = Stand.Game();
            Install(exe, "aix2");
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(exe), "mods", "My Mod"));
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(exe), "mods", "My Mod", "mod.desc"), "<mod />");
            // ToDictionary throws if Scan returns the same folder twice.
            var rows = ModLibrary.Scan(exe).ToDictionary(r => r.Folder, r => r);
            Assert.True(rows["aix2"].Installed && rows["aix2"].Removable);
            Assert.Equal("2.0", rows["aix2"].Version);
            Assert.True(rows["bf2"].Installed && !rows["bf2"].Removable);
            Assert.False(rows["xpack"].Installed || rows["poe2"].Installed);
            Assert.True(rows["My Mod"].Installed && rows["My Mod"].Definition == null);
            Assert.True(Game.HasMod(exe, "aix2"));
            // Even with an empty path, Scan still returns one row for each catalog entry.
            Assert.Equal(ModLibrary.Catalog.Length, ModLibrary.Scan("").Count);
            // No staging folder may be left behind after a successful install.
            Assert.Equal(0, Directory.GetDirectories(Path.Combine(Path.GetDirectoryName(exe), "mods"), ".staging-*").Length);
        }

        [Fact]
        public void HashMismatchIsRefusedAndLeavesNoFile() {
            var package = Package("poe2");
            package.sha256 = new string('0', 64);
            var cache = Stand.Folder();
            // When the download is refused, the cache folder must stay empty, with not even a
            // partial file in it.
            Assert.Contains("SHA-256", Assert.Throws<InvalidDataException>(() => ModLibrary.Download(package, cache, CancellationToken.None, null)).Message);
            Assert.Empty(Directory.GetFiles(cache));
        }

        [Fact]
        public void ArchiveEntryOutsideItsFolderIsRefused() {
            var exe = Stand.Game();
            var archive = Path.Combine(Stand.Folder(), "evil.zip");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create)) {
                using (var writer = new StreamWriter(zip.CreateEntry("mod.desc").Open())) writer.Write("<mod />");
                // This entry's "../" prefix would put the file in mods itself, outside the package
                // folder.
                using (var writer = new StreamWriter(zip.CreateEntry("../escaped.txt").Open())) writer.Write("x");
            }
            var package = new ModPackage { id = "poe2", folder = "poe2", unpacked_bytes = 100 };
            Assert.Contains("outside its folder", Assert.Throws<InvalidDataException>(() => ModLibrary.InstallArchive(archive, package, exe, CancellationToken.None, null)).Message);
            var mods = Path.Combine(Path.GetDirectoryName(exe), "mods");
            // Only the base game's bf2 folder may remain: no partial poe2 folder, no escaped file
            // and no staging folder.
            Assert.Equal(new[] { "bf2" }, Directory.GetFileSystemEntries(mods).Select(Path.GetFileName));
        }

        [Fact]
        public void UninstallRecyclesAnAddOnAndProtectsTheBaseGame() {
            var exe = Stand.Game();
            var folder = Install(exe, "bf2all64");
            ModLibrary.Uninstall(exe, "bf2all64");
            Assert.False(Directory.Exists(folder));
            // bf2 is the base game folder that Stand.Game creates, so Uninstall must refuse it and
            // leave it in place.
            Assert.Equal("Base game files are protected.", Assert.Throws<InvalidDataException>(() => ModLibrary.Uninstall(exe, "bf2")).Message);
            Assert.True(Game.HasMod(exe, "bf2"));
        }

        [Fact]
        public void SafeFolderRefusesAnythingThatCouldLeaveMods() {
            Assert.True(ModLibrary.SafeFolder("bf2") && ModLibrary.SafeFolder("My Mod"));
            // The list covers null, empty, parent reference, separators, a leading space, a
            // trailing dot, a drive prefix and a staging-like name.
            foreach (var name in new[] { null, "", "..", ".staging", "a/b", "a\\b", " bf2", "bf2.", "C:" })
                Assert.False(ModLibrary.SafeFolder(name), name);
        }
    }
}
