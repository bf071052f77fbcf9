using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace RalriFen.Launcher.Tests {
    public class CoreTests {
        /// <summary>
        /// In this fixture a and c share one address. b is offline, uses co-op mode and has no
        /// region.
        /// </summary>
        static List<Server> Servers() {
            return new List<Server> {
                new Server { id = "a", name = "Alpha", address = "203.0.113.10", port = 16567, mod = "bf2", map = "strike_at_karkand", mode = "gpm_cq", players = 10, online = true, region_id = "DE", region_name = "Germany" },
                new Server { id = "b", name = "Bravo", address = "203.0.113.20", port = 16568, mod = "bf2all64", map = "wake_island_2007", mode = "gpm_coop", players = 30, online = false },
                new Server { id = "c", name = "Charlie", address = "203.0.113.10", port = 16569, mod = "aix2", map = "dalian_plant", mode = "gpm_cq", players = 5, online = true }
            };
        }

        static string Ids(IEnumerable<Server> servers) { return string.Join(",", servers.Select(s => s.id)); }

        [Fact]
        public void BrowserFiltersByGameLocationAndSearch() {
            var browser = new ServerBrowser();
            Assert.Equal("a,c", Ids(browser.Apply(Servers(), "mode:cq", "", "")));
            Assert.Equal("b", Ids(browser.Apply(Servers(), "mode:coop", "", "")));
            Assert.Equal("c", Ids(browser.Apply(Servers(), "mod:AIX2", "", "")));
            Assert.Equal("b", Ids(browser.Apply(Servers(), 4, "", "")));
            // b has no region yet matches "US", and the locations list holds "US Central", so a
            // server without a region falls into that location.
            Assert.Equal("b", Ids(browser.Apply(Servers(), "", "US", "")));
            Assert.Equal("a,c", Ids(browser.Apply(Servers(), "", "DE", "")));
            // Search trims, ignores case and treats spaces as matching the underscores in map
            // names. "AIX 2" also matches the mod aix2.
            Assert.Equal("b", Ids(browser.Apply(Servers(), "", "", " wake island ")));
            Assert.Equal("c", Ids(browser.Apply(Servers(), "", "", "AIX 2")));
            Assert.Equal(new[] { "All locations", "Germany", "US Central" }, ServerBrowser.Locations(Servers()).Select(l => l.Value));
            Assert.Contains(ServerBrowser.GameFilters(Servers()), f => f.Key == "mod:bf2all64" && f.Value == "BF2 All 64 · Co-op");
        }

        [Fact]
        public void BrowserSortsByColumnAndReversesOnSecondClick() {
            var browser = new ServerBrowser();
            // With no sort chosen, the order is by players, highest first: 30, 10, 5.
            Assert.Equal("b,a,c", Ids(browser.Apply(Servers(), "", "", "")));
            browser.Sort(ServerSort.Server);
            Assert.Equal("a,b,c", Ids(browser.Apply(Servers(), "", "", "")));
            browser.Sort(ServerSort.Server);
            Assert.Equal("c,b,a", Ids(browser.Apply(Servers(), "", "", "")));
            browser.Sort(ServerSort.Status);
            // Online servers come before the offline one.
            Assert.Equal("a,c,b", Ids(browser.Apply(Servers(), "", "", "")));
        }

        [Fact]
        public void SettingsSaveLoadAndFallBackOnABadFile() {
            var path = Path.Combine(Stand.Folder(), "settings.json");
            new LauncherSettings { game_path = "C:/Games/BF2/BF2.exe", fullscreen = true, start_mod = "aix2" }.Save(path);
            var loaded = LauncherSettings.Load(path);
            Assert.Equal(new object[] { "C:/Games/BF2/BF2.exe", true, "aix2" }, new object[] { loaded.game_path, loaded.fullscreen, loaded.start_mod });
            Assert.Throws<InvalidDataException>(() => new LauncherSettings { start_mod = "../bf2" }.Save(path));
            File.WriteAllText(path, "{\"game_path\":\"x\",\"start_mod\":\"../evil\"}");
            Assert.Equal("bf2", LauncherSettings.Load(path).start_mod);
            // Unparsable JSON and an oversized file both fall back to defaults, giving an empty
            // game_path.
            File.WriteAllText(path, "not json");
            Assert.Equal("", LauncherSettings.Load(path).game_path);
            File.WriteAllText(path, "{\"game_path\":\"" + new string('x', 9000) + "\"}");
            Assert.Equal("", LauncherSettings.Load(path).game_path);
        }

        [Fact]
        public void StartInfoBuildsTheCommandLine() {
            var exe = Stand.Game();
            var settings = new LauncherSettings { game_path = exe };
            var server = Servers()[1];
            server.mod = "bf2";
            var info = Game.StartInfo(settings, server, Stand.Folder(), new LoginCredentials { name = "Tester", password = "se\"cret" }, "203.0.113.10");
            Assert.Equal(exe, info.FileName);
            Assert.Equal(Path.GetDirectoryName(exe), info.WorkingDirectory);
            // A windowed start adds a fixed 1280×720 size. The quote inside the password is
            // escaped, and the join uses server b's address and port.
            Assert.Equal("+gamespy 203.0.113.10 +menu 1 +fullscreen 0 +modPath mods/bf2 +restart +szx 1280 +szy 720 +playerName \"Tester\" +playerPassword \"se\\\"cret\" +joinServer 203.0.113.20 +port 16568", info.Arguments);
            settings.fullscreen = true;
            // With no server and no login, the arguments end at +restart.
            Assert.Equal("+gamespy 203.0.113.10 +menu 1 +fullscreen 1 +modPath mods/bf2 +restart", Game.StartInfo(settings, null, Stand.Folder()).Arguments);
        }

        [Fact]
        public void StartInfoRefusesWhatCannotStart() {
            var exe = Stand.Game();
            var launcher = Stand.Folder();
            Assert.Equal("Unknown DALSAVO sign-in destination.", Assert.Throws<InvalidDataException>(() => Game.StartInfo(new LauncherSettings { game_path = exe }, null, launcher, null, "198.51.100.7")).Message);
            Assert.Contains("BF2.exe in Settings", Assert.Throws<InvalidDataException>(() => Game.StartInfo(new LauncherSettings { game_path = Path.GetDirectoryName(exe) + "/missing" }, null, launcher)).Message);
            Assert.Contains("AIX 2 is not installed", Assert.Throws<InvalidDataException>(() => Game.StartInfo(new LauncherSettings { game_path = exe }, Servers()[2], launcher)).Message);
            Assert.Equal("Unsupported game mod.", Assert.Throws<InvalidDataException>(() => Game.StartInfo(new LauncherSettings { game_path = exe, start_mod = "../../bf2" }, null, launcher)).Message);
        }

        [Fact]
        public void QuoteEscapesQuotesAndTrailingBackslashes() {
            Assert.Equal("\"a b\"", ClientSupport.Quote("a b"));
            Assert.Equal("\"a\\\"b\"", ClientSupport.Quote("a\"b"));
            // A trailing backslash is doubled so it does not escape the closing quote under
            // Windows command-line parsing.
            Assert.Equal("\"C:\\dir\\\\\"", ClientSupport.Quote("C:\\dir\\"));
            // A backslash just before a quote is doubled, and then the quote itself gets its own
            // escaping backslash.
            Assert.Equal("\"x\\\\\\\"\"", ClientSupport.Quote("x\\\""));
        }
    }
}
