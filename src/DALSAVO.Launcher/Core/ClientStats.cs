using System;
using System.Collections.Generic;

namespace RalriFen.Launcher {
    public sealed class StatsSection {
        public string title { get; set; }
        public string[] columns { get; set; }
        public List<string[]> rows { get; set; }
    }
    public sealed class StatsPlayer {
        public string name { get; set; }
        public string rank { get; set; }
        public string country { get; set; }
        public long score { get; set; }
        public int kills { get; set; }
        public int deaths { get; set; }
        public long time { get; set; }
        public bool banned { get; set; }
        public List<StatsSection> sections { get; set; }
    }
    public sealed class StatsResponse {
        public List<StatsPlayer> players { get; set; }
        public StatsPlayer profile { get; set; }
    }
    public static class ClientStats {
        public static StatsResponse Load(string query, string name) {
            return Network.Request<StatsResponse>(name != null ? "stats?name=" + Uri.EscapeDataString(name) : "stats?query=" + Uri.EscapeDataString((query ?? "").Trim()), null);
        }
    }
}
