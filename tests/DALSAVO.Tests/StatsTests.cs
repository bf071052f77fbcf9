using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Linq;
using Xunit;

namespace RalriFen.Launcher.Tests {
    public class StatsTests {
        public StatsTests() { Assert.NotNull(Stand.Service); }

        [Fact]
        public void TopTwentyFiveInScoreOrder() {
            var top = ClientStats.Load("", null).players;
            Assert.Equal(25, top.Count);
            var all = new JavaScriptSerializer().Deserialize<List<StatsPlayer>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "players.json")));
            Assert.Equal(all.OrderByDescending(p => p.score).Take(25).Select(p => p.name), top.Select(p => p.name));
        }

        [Fact]
        public void SearchMatchesPartOfANameInAnyCase() {
            Assert.Equal(new[] { "SniperWolf" }, ClientStats.Load("WOLF", null).players.Select(p => p.name));
            Assert.Empty(ClientStats.Load("zzz", null).players);
        }

        [Fact]
        public void RecordHasItsSections() {
            var profile = ClientStats.Load(null, "bravo").profile;
            Assert.Equal("Bravo", profile.name);
            Assert.Equal(new[] { "Overview", "Kits", "Maps", "Awards" }, profile.sections.Select(s => s.title));
            Assert.Equal(new[] { "Kills / deaths", profile.kills + " / " + profile.deaths }, profile.sections[0].rows[1]);
            Assert.Empty(profile.sections[3].rows);
            Assert.True(ClientStats.Load(null, "Outlaw").profile.banned);
        }

        [Fact]
        public void UnknownNameIsRefused() {
            Assert.Equal("No player named Nobody has played on DALSAVO yet.", Assert.Throws<InvalidDataException>(() => ClientStats.Load(null, "Nobody")).Message);
        }
    }
}
