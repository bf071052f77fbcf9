using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace RalriFen.Launcher {
    public sealed class Server {
        public string id { get; set; }
        public string name { get; set; }
        public string address { get; set; }
        public int port { get; set; }
        public string mod { get; set; }
        public string map { get; set; }
        public string mode { get; set; }
        public int players { get; set; }
        public int max_players { get; set; }
        public bool online { get; set; }
        public string region_id { get; set; }
        public string region_name { get; set; }
        public string ModeLabel {
            get {
                var label = mode == "gpm_coop" ? "Co-op" : mode == "gpm_cq" ? "Conquest" : "";
                return label == "" ? Network.ModName(mod) : Network.ModName(mod) + " · " + label;
            }
        }
    }
    public sealed class ServerList {
        public List<Server> servers { get; set; }
        public bool heartbeat_available { get; set; }
    }
    public static class Network {
        public static Uri Service { get { return new Uri((Environment.GetEnvironmentVariable("DALSAVO_SERVICE") ?? "https://dalsavo.com").TrimEnd('/') + "/"); } }
        public static IEnumerable<string> Mods { get { return ModLibrary.Catalog.Select(m => m.Folder); } }
        public static string ModName(string mod) {
            var found = ModLibrary.Catalog.FirstOrDefault(m => string.Equals(m.Folder, mod, StringComparison.OrdinalIgnoreCase));
            return found == null ? mod : found.Name;
        }
        public static ServerList Download() {
            var list = Request<ServerList>("servers", null);
            list.servers = (list.servers ?? new List<Server>()).Where(server => {
                try { Validate(server); return true; }
                catch (InvalidDataException) { return false; }
            }).ToList();
            return list;
        }
        public static void Validate(Server server) {
            IPAddress ip;
            if (server == null || server.id == null || !Regex.IsMatch(server.id, "^[A-Za-z0-9_-]{1,64}$") || server.name == null || server.map == null ||
                server.address == null || !Regex.IsMatch(server.address, "^[0-9]{1,3}(\\.[0-9]{1,3}){3}$") || !IPAddress.TryParse(server.address, out ip) ||
                server.port < 1 || server.port > 65535 || !ModLibrary.SafeFolder(server.mod))
                throw new InvalidDataException("This server's listing cannot be joined safely.");
        }
        public static T Request<T>(string path, object body) {
            var serializer = new JavaScriptSerializer();
            var request = (HttpWebRequest)WebRequest.Create(new Uri(Service, path));
            request.Timeout = 15000;
            request.Accept = "application/json";
            try {
                if (body != null) {
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    var bytes = Encoding.UTF8.GetBytes(serializer.Serialize(body));
                    using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return serializer.Deserialize<T>(reader.ReadToEnd());
            }
            catch (WebException ex) {
                if (ex.Response == null) throw new InvalidDataException("The DALSAVO service could not be reached. Check your connection, then try again.", ex);
                string error = null;
                using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8)) {
                    try { error = serializer.Deserialize<Dictionary<string, string>>(reader.ReadToEnd())["error"]; } catch { }
                }
                throw new InvalidDataException(error ?? "The DALSAVO service is temporarily unavailable. Try again later.");
            }
        }
        public static void DownloadFile(string url, string path, long bytes, string sha256, CancellationToken token, IProgress<ModProgress> progress) {
            var temp = path + ".part";
            try {
                using (var response = WebRequest.Create(new Uri(Service, url)).GetResponse())
                using (var input = response.GetResponseStream())
                using (var output = File.Create(temp)) {
                    var buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                        token.ThrowIfCancellationRequested();
                        total += read;
                        if (total > bytes) throw new InvalidDataException("The download is larger than its published size. Nothing was changed.");
                        output.Write(buffer, 0, read);
                        if (progress != null) progress.Report(new ModProgress("Downloading", (int)(total * 100 / Math.Max(1, bytes))));
                    }
                    if (total != bytes) throw new InvalidDataException("The download is incomplete. Nothing was changed.");
                }
                if (!string.Equals(ClientSupport.Hash(temp), sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The download failed its SHA-256 check. Nothing was changed.");
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
    public static class ServiceNetwork {
        private static readonly string[] Addresses = { "203.0.113.10" };
        public static bool Owned(string address) { return Addresses.Contains(address); }
        public static string Resolve() {
            return Network.Request<Dictionary<string, string>>("signin", null)["address"];
        }
    }
    public static class WebsiteJoin {
        public static string Parse(string link) {
            var match = Regex.Match(link ?? "", "^dalsavo://join/([A-Za-z0-9_-]{1,64})/?$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new InvalidDataException("Invalid DALSAVO server link.");
            return match.Groups[1].Value;
        }
        public static void Register(string exePath) {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\dalsavo")) {
                key.SetValue("", "URL:DALSAVO server link");
                key.SetValue("URL Protocol", "");
                using (var command = key.CreateSubKey(@"shell\open\command")) command.SetValue("", ClientSupport.Quote(exePath) + " \"%1\"");
            }
        }
    }
}
