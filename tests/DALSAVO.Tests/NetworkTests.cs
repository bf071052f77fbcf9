using System.IO;
using System.Linq;
using Xunit;

namespace RalriFen.Launcher.Tests {
    public class NetworkTests {
        public NetworkTests() { Assert.NotNull(Stand.Service); }

        [Fact]
        public void DownloadListsTheServiceServersAndDropsUnsafeOnes() {
            var state = Path.Combine(Stand.Root, "state", "servers.json");
            var original = File.ReadAllText(state);
            var list = Network.Download();
            Assert.True(list.heartbeat_available);
            Assert.Equal(7, list.servers.Count);
            Assert.Contains(list.servers, s => s.id == "us-poe-cq" && !s.online && s.ModeLabel == "Point of Existence 2 · Conquest");
            try {
                // After the port becomes 0, Download must drop de-cq-karkand and still return the
                // rest of the list.
                File.WriteAllText(state, original.Replace("\"port\": 16567", "\"port\": 0"));
                Assert.DoesNotContain(Network.Download().servers, s => s.id == "de-cq-karkand");
            }
            finally { File.WriteAllText(state, original); }
        }

        [Fact]
        public void ValidateRefusesWhatCannotGoOnTheCommandLine() {
            // A local function gives each array slot its own instance, so spoiling one field never
            // affects the others.
            Server Good() { return new Server { id = "de-1", name = "x", map = "y", address = "203.0.113.10", port = 16567, mod = "bf2" }; }
            Network.Validate(Good());
            var bad = new[] { Good(), Good(), Good(), Good(), Good(), Good() };
            // Each copy breaks exactly one field, so each throw checks one rule.
            bad[0].id = "a b"; bad[1].address = "203.0.113.10 +restart"; bad[2].address = "1"; bad[3].port = 70000; bad[4].mod = "../bf2"; bad[5].map = null;
            foreach (var server in bad) Assert.Throws<InvalidDataException>(() => Network.Validate(server));
        }

        [Fact]
        public void WebsiteLinksGiveTheServerId() {
            Assert.Equal("de-cq-karkand", WebsiteJoin.Parse("dalsavo://join/de-cq-karkand"));
            // The scheme is matched without regard to case, and a trailing slash is accepted.
            Assert.Equal("x_1", WebsiteJoin.Parse("DALSAVO://join/x_1/"));
            foreach (var link in new[] { "dalsavo://join/", "dalsavo://join/../x", "https://join/x", "dalsavo://join/a b", null })
                Assert.Equal("Invalid DALSAVO server link.", Assert.Throws<InvalidDataException>(() => WebsiteJoin.Parse(link)).Message);
        }

        [Fact]
        public void SignInAddressComesFromTheServiceAndMustBeOwned() {
            Assert.Equal("203.0.113.10", ServiceNetwork.Resolve());
            Assert.True(ServiceNetwork.Owned(ServiceNetwork.Resolve()));
            Assert.False(ServiceNetwork.Owned("203.0.113.20"));
            Assert.False(ServiceNetwork.Owned(null));
        }
    }
}
