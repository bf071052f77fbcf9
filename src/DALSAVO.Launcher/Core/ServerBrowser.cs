using System;
using System.Collections.Generic;
using System.Linq;

namespace RalriFen.Launcher {
    public sealed class ServerBrowser {
        public ServerSort SortBy { get; private set; }
        public bool Descending { get; private set; }
        public ServerBrowser() { SortBy = ServerSort.Players; Descending = true; }
        public void Sort(ServerSort column) { Descending = column == SortBy ? !Descending : column == ServerSort.Players || column == ServerSort.Status; SortBy = column; }
        public static string Location(Server server) {
            if (!string.IsNullOrEmpty(server.region_id)) return server.region_id;
            if (server.address == "203.0.113.10") return "DE";
            if (server.address == "203.0.113.20") return "US";
            return "";
        }
        public static string LocationName(Server server) {
            if (!string.IsNullOrEmpty(server.region_name)) return server.region_name;
            if (server.address == "203.0.113.10") return "Germany";
            if (server.address == "203.0.113.20") return "US Central";
            return "Unknown location";
        }
        public static List<KeyValuePair<string, string>> Locations(IEnumerable<Server> source) {
            var values = new[] { new KeyValuePair<string, string>("", "All locations") };
            var rows = source.GroupBy(Location).Where(g => g.Key != "").Select(g => new KeyValuePair<string, string>(g.Key, LocationName(g.First()))).OrderBy(r => r.Value, StringComparer.OrdinalIgnoreCase);
            return values.Concat(rows).ToList();
        }
        public static List<KeyValuePair<string, string>> GameFilters(IEnumerable<Server> source) {
            var servers = source.ToList();
            var result = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("", "All servers"), new KeyValuePair<string, string>("mode:cq", "Conquest"), new KeyValuePair<string, string>("mode:coop", "Co-op") };
            foreach (var mod in Network.Mods.Concat(servers.Select(s => s.mod)).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(Network.ModName, StringComparer.OrdinalIgnoreCase)) {
                var server = servers.FirstOrDefault(s => string.Equals(s.mod, mod, StringComparison.OrdinalIgnoreCase));
                result.Add(new KeyValuePair<string, string>("mod:" + mod.ToLowerInvariant(), server == null ? Network.ModName(mod) : server.ModeLabel));
            }
            return result;
        }
        public List<Server> Apply(IEnumerable<Server> source, int gameKind, string location, string search) {
            var keys = new[] { "", "mode:cq", "mode:coop", "mod:xpack", "mod:bf2all64", "mod:64coop20ya", "mod:aix2", "mod:poe2", "mod:bf2sp64" };
            return Apply(source, gameKind > 0 && gameKind < keys.Length ? keys[gameKind] : "", location, search);
        }
        public List<Server> Apply(IEnumerable<Server> source, string gameKey, string location, string search) {
            var needle = (search ?? "").Trim();
            var rows = source.Where(server =>
                (string.IsNullOrEmpty(gameKey) ||
                    (gameKey == "mode:cq" && (server.mode == "gpm_cq" || (server.mod == "bf2" && server.mode != "gpm_coop"))) ||
                    (gameKey == "mode:coop" && (string.Equals(server.mod, "bf2all64", StringComparison.OrdinalIgnoreCase) || server.mode == "gpm_coop")) ||
                    (gameKey.StartsWith("mod:", StringComparison.Ordinal) && string.Equals(server.mod, gameKey.Substring(4), StringComparison.OrdinalIgnoreCase))) &&
                (string.IsNullOrEmpty(location) || Location(server) == location) &&
                (needle == "" || ((server.name + " " + server.map.Replace('_', ' ') + " " + server.ModeLabel).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)));
            var list = rows.ToList();
            list.Sort((left, right) => {
                int c;
                switch (SortBy) {
                    case ServerSort.Server: c = StringComparer.OrdinalIgnoreCase.Compare(left.name, right.name); break;
                    case ServerSort.Location: c = StringComparer.OrdinalIgnoreCase.Compare(LocationName(left), LocationName(right)); break;
                    case ServerSort.Map: c = StringComparer.OrdinalIgnoreCase.Compare(left.map.Replace('_', ' '), right.map.Replace('_', ' ')); break;
                    case ServerSort.Game: c = StringComparer.OrdinalIgnoreCase.Compare(left.ModeLabel, right.ModeLabel); break;
                    case ServerSort.Status: c = left.online.CompareTo(right.online); break;
                    default: c = left.players.CompareTo(right.players); break;
                }
                if (c != 0) return Descending ? -c : c;
                c = StringComparer.OrdinalIgnoreCase.Compare(left.name, right.name);
                return c != 0 ? c : StringComparer.Ordinal.Compare(left.id, right.id);
            });
            return list;
        }
    }
}
