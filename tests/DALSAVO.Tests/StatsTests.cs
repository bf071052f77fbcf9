using System.Linq;
using Xunit;

namespace RalriFen.Launcher.Tests {
    public class StatsTests {
        public StatsTests() { Assert.NotNull(Stand.Service); }

        [Fact]
        public void ListsPlayersAndOpensARecordWithItsSections() {
            Assert.Equal(25, ClientStats.Load("", null).players.Count);
            var profile = ClientStats.Load(null, "bravo").profile;
            Assert.Equal("Bravo", profile.name);
            Assert.Equal(new[] { "Overview", "Kits", "Maps", "Awards" }, profile.sections.Select(s => s.title));
        }
    }
}
