// Stand-in for the DALSAVO service, which cannot be had here: the server list and sign-in address,
// accounts with recovery mail, player stats, mod packages and launcher releases, over HTTP on 127.0.0.1.
// It serves the data files in data/ beside it and keeps its state (servers.json, accounts,
// reset tokens, mail, packages) in the folder given on its command line.
// Usage: DalsavoService <port> <state folder> [<launcher version> <launcher exe>]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalsavoService {
    public sealed class Account {
        public string name { get; set; }
        public string email { get; set; }
        public string country { get; set; }
        public string salt { get; set; }
        public string hash { get; set; }
    }
    public sealed class ResetToken {
        public string token { get; set; }
        public string name { get; set; }
        public DateTime expires { get; set; }
        public bool used { get; set; }
    }
    public sealed class Player {
        public string name { get; set; }
        public string rank { get; set; }
        public string country { get; set; }
        public long score { get; set; }
        public int kills { get; set; }
        public int deaths { get; set; }
        public long time { get; set; }
        public bool banned { get; set; }
        public Dictionary<string, int> kits { get; set; }
        public Dictionary<string, int> maps { get; set; }
        public List<string> awards { get; set; }
    }
    public sealed class StandIn : IDisposable {
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly object gate = new object();
        private readonly string data, state;
        private readonly List<Dictionary<string, object>> packages = new List<Dictionary<string, object>>();
        private readonly Dictionary<string, object> release;
        private readonly string releaseExe;
        public string Address { get; private set; }

        public StandIn(int port, string stateFolder, string releaseVersion, string releaseFile) {
            data = AppDomain.CurrentDomain.BaseDirectory;
            state = Path.GetFullPath(stateFolder);
            Directory.CreateDirectory(Path.Combine(state, "packages"));
            if (!File.Exists(Path.Combine(state, "servers.json"))) File.Copy(Path.Combine(data, "data", "servers.json"), Path.Combine(state, "servers.json"));
            foreach (var folder in Directory.GetDirectories(Path.Combine(data, "data", "mods"))) {
                var name = Path.GetFileName(folder);
                var zip = Path.Combine(state, "packages", name + ".zip");
                if (File.Exists(zip)) File.Delete(zip);
                ZipFile.CreateFromDirectory(folder, zip);
                var version = Regex.Match(File.ReadAllText(Path.Combine(folder, "mod.desc")), "<version>([^<]*)</version>").Groups[1].Value;
                packages.Add(new Dictionary<string, object> { { "id", name }, { "folder", name }, { "version", version }, { "url", "mods/" + name + ".zip" }, { "sha256", Hash(zip) }, { "bytes", new FileInfo(zip).Length },
                    { "unpacked_bytes", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) } });
            }
            if (releaseVersion != null) {
                releaseExe = Path.GetFullPath(releaseFile);
                var bytes = new FileInfo(releaseExe).Length;
                var sha256 = Hash(releaseExe);
                var signed = releaseVersion + "\nlauncher/DALSAVO.exe\n" + bytes.ToString(CultureInfo.InvariantCulture) + "\n" + sha256;
                using (var rsa = RSA.Create()) {
                    rsa.FromXmlString(File.ReadAllText(Path.Combine(data, "release-key.xml")));
                    var signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                    release = new Dictionary<string, object> { { "version", releaseVersion }, { "url", "launcher/DALSAVO.exe" }, { "bytes", bytes }, { "sha256", sha256 }, { "signature", signature } };
                }
            }
            Address = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
            listener.Prefixes.Add(Address);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] arguments) {
            if (arguments.Length != 2 && arguments.Length != 4) { Console.Error.WriteLine("Usage: DalsavoService <port> <state folder> [<launcher version> <launcher exe>]"); Environment.Exit(2); }
            using (var service = new StandIn(int.Parse(arguments[0], CultureInfo.InvariantCulture), arguments[1], arguments.Length == 4 ? arguments[2] : null, arguments.Length == 4 ? arguments[3] : null)) {
                Console.WriteLine("DALSAVO service stand-in on " + service.Address + ", state in " + service.state);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose() { listener.Close(); }

        private void Listen() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; } catch (InvalidOperationException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context) {
            var response = context.Response;
            try {
                var path = context.Request.Url.AbsolutePath.Trim('/');
                var file = path == "launcher/DALSAVO.exe" && releaseExe != null ? releaseExe : path.StartsWith("mods/") && path.EndsWith(".zip") && packages.Any(p => (string)p["url"] == path) ? Path.Combine(state, "packages", path.Substring(5)) : null;
                if (file != null) {
                    using (var input = File.OpenRead(file)) { response.ContentLength64 = input.Length; input.CopyTo(response.OutputStream); }
                    response.Close();
                    return;
                }
                Dictionary<string, object> body = null;
                if (context.Request.HttpMethod == "POST")
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                object reply;
                lock (gate) reply = Route(path, context.Request.QueryString, body);
                if (reply == null) { Send(response, 404, new { error = "Not found." }); return; }
                Send(response, 200, reply);
            }
            catch (InvalidDataException refusal) { Send(response, 400, new { error = refusal.Message }); }
            catch (Exception error) { try { Send(response, 500, new { error = "The DALSAVO service failed: " + error.Message }); } catch { } }
        }

        private void Send(HttpListenerResponse response, int status, object reply) {
            var bytes = Encoding.UTF8.GetBytes(json.Serialize(reply));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private object Route(string path, System.Collections.Specialized.NameValueCollection query, Dictionary<string, object> body) {
            switch (path) {
                case "servers": return Load<Dictionary<string, object>>(Path.Combine(state, "servers.json"));
                case "signin": return new { address = (string)Load<Dictionary<string, object>>(Path.Combine(state, "servers.json"))["signin"] };
                case "accounts/signup": return Signup(Text(body, "name"), Text(body, "email"), Text(body, "password"), Text(body, "country"));
                case "accounts/signin": return Info(SignIn(Text(body, "name"), Text(body, "password")));
                case "accounts/recovery": return Recovery(Text(body, "email"));
                case "accounts/reset": return Reset(Text(body, "token"), Text(body, "password"));
                case "stats": return Stats(query["query"], query["name"]);
                case "mods/manifest": return new { version = 1, packages };
                case "launcher/release": return release;
                default: return null;
            }
        }

        private static string Text(Dictionary<string, object> body, string key) {
            object value;
            if (body == null || !body.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException("The request is missing its " + key + ".");
            return ((string)value).Trim();
        }

        private T Load<T>(string path) where T : new() {
            return File.Exists(path) ? json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)) : new T();
        }

        private void Save(string name, object value) {
            File.WriteAllText(Path.Combine(state, name), json.Serialize(value), new UTF8Encoding(false));
        }

        private static object Info(Account account) {
            return new { account.name, account.email, account.country };
        }

        private static string Hash(string path) {
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private static string Derive(string password, string salt) {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, Convert.FromBase64String(salt), 10000)) return Convert.ToBase64String(pbkdf2.GetBytes(32));
        }

        private static string Random(int bytes) {
            var value = new byte[bytes];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(value);
            return Convert.ToBase64String(value);
        }

        private static void CheckPassword(string password) {
            if (!Regex.IsMatch(password, "^[!-~]{10,32}$")) throw new InvalidDataException("Passwords have 10–32 visible characters and no spaces.");
        }

        private object Signup(string name, string email, string password, string country) {
            var accounts = Load<List<Account>>(Path.Combine(state, "accounts.json"));
            if (!Regex.IsMatch(name, "^[A-Za-z0-9_.=\\[\\]-]{3,32}$")) throw new InvalidDataException("Player names have 3–32 letters, digits or _ . = [ ] -.");
            if (!Regex.IsMatch(email, "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$")) throw new InvalidDataException("Enter a valid email address.");
            if (!Regex.IsMatch(country, "^[A-Z]{2}$")) throw new InvalidDataException("Choose your country.");
            CheckPassword(password);
            if (accounts.Any(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("That player name is taken. Choose another.");
            if (accounts.Any(a => string.Equals(a.email, email, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("An account already uses that email address. Use Password recovery to get back into it.");
            var account = new Account { name = name, email = email, country = country, salt = Random(16) };
            account.hash = Derive(password, account.salt);
            accounts.Add(account);
            Save("accounts.json", accounts);
            return Info(account);
        }

        private Account SignIn(string name, string password) {
            var account = Load<List<Account>>(Path.Combine(state, "accounts.json")).FirstOrDefault(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
            if (account == null || Derive(password, account.salt) != account.hash) throw new InvalidDataException("The player name or password is wrong.");
            return account;
        }

        private object Recovery(string email) {
            var account = Load<List<Account>>(Path.Combine(state, "accounts.json")).FirstOrDefault(a => string.Equals(a.email, email, StringComparison.OrdinalIgnoreCase));
            if (account != null) {
                var tokens = Load<List<ResetToken>>(Path.Combine(state, "tokens.json"));
                var token = new ResetToken { token = Regex.Replace(Random(24), "[^A-Za-z0-9]", "x"), name = account.name, expires = DateTime.UtcNow.AddMinutes(30) };
                tokens.Add(token);
                Save("tokens.json", tokens);
                Directory.CreateDirectory(Path.Combine(state, "mail"));
                File.WriteAllText(Path.Combine(state, "mail", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + account.name + ".txt"),
                    "To: " + account.email + "\nSubject: Reset your DALSAVO password\n\nHello " + account.name + ",\n\nPaste this link into the launcher's Password recovery, Set password tab:\n\n" + Address + "reset?token=" + token.token + "\n\nIt works once and expires after 30 minutes.\n", new UTF8Encoding(false));
            }
            return new { message = "If that address is registered, a reset email is on its way. Check your inbox." };
        }

        private object Reset(string code, string password) {
            var tokens = Load<List<ResetToken>>(Path.Combine(state, "tokens.json"));
            var token = tokens.FirstOrDefault(t => t.token == code);
            if (token == null || token.used || token.expires < DateTime.UtcNow) throw new InvalidDataException("This reset link is invalid, used or expired. Request a new email.");
            CheckPassword(password);
            var accounts = Load<List<Account>>(Path.Combine(state, "accounts.json"));
            var account = accounts.First(a => a.name == token.name);
            account.salt = Random(16);
            account.hash = Derive(password, account.salt);
            token.used = true;
            Save("accounts.json", accounts);
            Save("tokens.json", tokens);
            return new { message = "Your password has been changed. Sign in again with the new password." };
        }

        private object Stats(string search, string name) {
            var players = Load<List<Player>>(Path.Combine(data, "data", "players.json")).OrderByDescending(p => p.score).ToList();
            if (name != null) {
                var player = players.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));
                if (player == null) throw new InvalidDataException("No player named " + name + " has played on DALSAVO yet.");
                return new { profile = Record(player, true) };
            }
            var needle = (search ?? "").Trim();
            var found = needle == "" ? players.Take(25) : players.Where(p => p.name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);
            return new { players = found.Select(p => Record(p, false)).ToList() };
        }

        private static object Record(Player p, bool sections) {
            var time = TimeSpan.FromSeconds(p.time);
            return new {
                p.name, p.rank, p.country, p.score, p.kills, p.deaths, p.time, p.banned,
                sections = !sections ? null : new[] {
                    Section("Overview", new[] { "Statistic", "Value" }, new[] {
                        new[] { "Global score", p.score.ToString("N0", CultureInfo.InvariantCulture) },
                        new[] { "Kills / deaths", p.kills + " / " + p.deaths },
                        new[] { "Kill/death ratio", (p.kills / Math.Max(1.0, p.deaths)).ToString("0.00", CultureInfo.InvariantCulture) },
                        new[] { "Time played", ((int)time.TotalHours).ToString(CultureInfo.InvariantCulture) + time.ToString("\\:mm\\:ss", CultureInfo.InvariantCulture) } }),
                    Section("Kits", new[] { "Kit", "Kills" }, p.kits.OrderByDescending(k => k.Value).Select(k => new[] { k.Key, k.Value.ToString(CultureInfo.InvariantCulture) })),
                    Section("Maps", new[] { "Map", "Rounds" }, p.maps.OrderByDescending(m => m.Value).Select(m => new[] { m.Key, m.Value.ToString(CultureInfo.InvariantCulture) })),
                    Section("Awards", new[] { "Award" }, p.awards.Select(a => new[] { a })) }
            };
        }

        private static object Section(string title, string[] columns, IEnumerable<string[]> rows) {
            return new { title, columns, rows = rows.ToList() };
        }
    }
}
