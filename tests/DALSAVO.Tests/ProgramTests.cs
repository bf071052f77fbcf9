using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RalriFen.Launcher.Tests {
    public class ProgramTests {
        [Fact]
        public void EveryPreviewWritesItsPicture() {
            foreach (var option in new[] { "--preview", "--preview-signup", "--preview-mods", "--preview-account", "--preview-stats", "--preview-guide", "--preview-recovery" }) {
                var image = Path.Combine(Stand.Folder(), "preview.png");
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DALSAVO.exe");
                var unix = Environment.OSVersion.Platform == PlatformID.Unix;
                // On Unix the executable runs through mono with its path as the first argument.
                // Both paths are quoted in case they contain spaces.
                var info = new ProcessStartInfo(unix ? "mono" : exe, (unix ? "\"" + exe + "\" " : "") + option + " \"" + image + "\"") { UseShellExecute = false };
                // Each preview gets 60 seconds. A timeout or a nonzero exit fails and names the
                // option.
                using (var process = Process.Start(info)) Assert.True(process.WaitForExit(60000) && process.ExitCode == 0, option);
                Assert.True(new FileInfo(image).Length > 0, option);
            }
        }
    }
}
