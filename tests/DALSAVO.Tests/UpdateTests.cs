using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalsavoService;
using Xunit;

namespace RalriFen.Launcher.Tests {
    public class UpdateTests {
        public UpdateTests() { Assert.NotNull(Stand.Service); }

        /// <summary>
        /// Each test changes its own copy rather than the release Check returned. Any field later
        /// added to LauncherRelease must also be copied here.
        /// </summary>
        static LauncherRelease Copy(LauncherRelease r) { return new LauncherRelease { version = r.version, url = r.url, bytes = r.bytes, sha256 = r.sha256, signature = r.signature }; }

        [Fact]
        public void SignedReleaseVerifiesAndAChangedOneIsRefused() {
            var release = LauncherUpdates.Check();
            Assert.Equal("9.9.9", release.version);
            var changed = Copy(release);
            // The signature covers the version, so changing only the version must fail
            // verification.
            changed.version = "9.9.10";
            Assert.Throws<InvalidDataException>(() => LauncherUpdates.Verify(changed));
            changed = Copy(release);
            changed.signature = "not a signature";
            Assert.Throws<InvalidDataException>(() => LauncherUpdates.Verify(changed));
        }

        [Fact]
        public void IsNewerComparesWithThisBuild() {
            Assert.True(LauncherUpdates.IsNewer(new LauncherRelease { version = "1.0.1" }));
            // An equal version is not newer.
            Assert.False(LauncherUpdates.IsNewer(new LauncherRelease { version = BuildInfo.Version }));
            Assert.False(LauncherUpdates.IsNewer(new LauncherRelease { version = "0.9.12" }));
        }

        [Fact]
        public void MainWindowOffersAReleaseWithATwoPartVersion() {
            var service = Environment.GetEnvironmentVariable("DALSAVO_SERVICE");
            using (var stand = new StandIn(Stand.Port(), Path.Combine(Stand.Folder(), "state"), "1.1", Stand.Release))
            using (var form = (Form)Activator.CreateInstance(typeof(LauncherUpdates).Assembly.GetType("RalriFen.Launcher.MainForm"), false, null)) {
                Environment.SetEnvironmentVariable("DALSAVO_SERVICE", stand.Address);
                try {
                    // CheckUpdates is private and reached by reflection. Pumping messages lets any
                    // work it posts back to this thread run while the loop waits.
                    var check = (Task)form.GetType().GetMethod("CheckUpdates", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { false });
                    while (!check.IsCompleted) Application.DoEvents();
                }
                finally { Environment.SetEnvironmentVariable("DALSAVO_SERVICE", service); }
                Assert.Equal("Update to 1.1", ((Button)form.GetType().GetField("updateButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text);
            }
        }

        [Fact]
        public void DownloadRefusesASizeOrHashMismatch() {
            var release = LauncherUpdates.Check();
            var larger = Copy(release);
            // With the stated size one byte short, the real file is larger than announced.
            larger.bytes--;
            Assert.Contains("larger", Assert.Throws<InvalidDataException>(() => LauncherUpdates.Download(larger, CancellationToken.None, null)).Message);
            var tampered = Copy(release);
            tampered.sha256 = new string('a', 64);
            Assert.Contains("SHA-256", Assert.Throws<InvalidDataException>(() => LauncherUpdates.Download(tampered, CancellationToken.None, null)).Message);
            var path = LauncherUpdates.Download(release, CancellationToken.None, null);
            Assert.Equal(File.ReadAllBytes(Stand.Release), File.ReadAllBytes(path));
            // The replacement process must be started with --apply-update.
            Assert.Contains("--apply-update ", LauncherUpdates.PrepareReplacement(path, release, "DALSAVO.exe").Arguments);
        }

        [Fact]
        public void ApplyReplacementKeepsTheOldCopy() {
            var target = Path.Combine(Stand.Folder(), "DALSAVO.exe");
            File.WriteAllText(target, "old launcher");
            var display = Environment.GetEnvironmentVariable("DISPLAY");
            // DISPLAY is cleared only for this call and restored afterwards for the other tests.
            Environment.SetEnvironmentVariable("DISPLAY", null);
            try { LauncherUpdates.ApplyReplacement(target, int.MaxValue); }
            finally { Environment.SetEnvironmentVariable("DISPLAY", display); }
            // The target now holds the running assembly's bytes, and the old contents are kept
            // beside it as .previous.exe.
            Assert.Equal(File.ReadAllBytes(typeof(LauncherUpdates).Assembly.Location), File.ReadAllBytes(target));
            Assert.Equal("old launcher", File.ReadAllText(Path.ChangeExtension(target, ".previous.exe")));
            // Replacing the running assembly's own file is refused.
            Assert.Throws<InvalidDataException>(() => LauncherUpdates.ApplyReplacement(typeof(LauncherUpdates).Assembly.Location, int.MaxValue));
        }
    }
}
