using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace RalriFen.Launcher {
    public sealed class LoginCredentials {
        public string name { get; set; }
        public string password { get; set; }
        public void Validate() {
            if (name == null || !Regex.IsMatch(name, "^[A-Za-z0-9_.=\\[\\]-]{3,32}$")) throw new InvalidDataException("Enter your DALSAVO player name: 3–32 letters, digits or _ . = [ ] -.");
            if (password == null || !Regex.IsMatch(password, "^[!-~]{1,32}$")) throw new InvalidDataException("Enter your password: up to 32 visible characters, no spaces.");
        }
    }
    public sealed class ClientAccountInfo {
        public string name { get; set; }
        public string email { get; set; }
        public string country { get; set; }
    }
    public static class CredentialVault {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DALSAVO.Client");
        public static string DefaultPath { get { return Path.Combine(Path.GetDirectoryName(LauncherSettings.DefaultPath), "account.json"); } }
        public static LoginCredentials Load(string path) {
            try {
                var saved = new JavaScriptSerializer().Deserialize<LoginCredentials>(File.ReadAllText(path));
                saved.password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(saved.password), Entropy, DataProtectionScope.CurrentUser));
                saved.Validate();
                return saved;
            }
            catch { return null; }
        }
        public static void Save(string path, LoginCredentials login) {
            login.Validate();
            var stored = new LoginCredentials { name = login.name, password = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(login.password), Entropy, DataProtectionScope.CurrentUser)) };
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(stored), new UTF8Encoding(false));
        }
        public static void Clear() {
            if (File.Exists(DefaultPath)) File.Delete(DefaultPath);
        }
    }
    public static class ClientAccounts {
        public static ClientAccountInfo SignIn(LoginCredentials login) {
            login.Validate();
            return Network.Request<ClientAccountInfo>("accounts/signin", login);
        }
        public static string RequestRecovery(string email) {
            if (string.IsNullOrWhiteSpace(email)) throw new InvalidDataException("Enter the email address registered on your account.");
            return Network.Request<Dictionary<string, string>>("accounts/recovery", new { email = email.Trim() })["message"];
        }
        public static string Reset(string link, string password, string confirm) {
            var code = Regex.Match(link ?? "", "(?:token=)?([A-Za-z0-9]{32,128})\\s*$");
            if (!code.Success) throw new InvalidDataException("Paste the reset link or code from your email.");
            CheckNewPassword(password, confirm);
            return Network.Request<Dictionary<string, string>>("accounts/reset", new { token = code.Groups[1].Value, password })["message"];
        }
        internal static void CheckNewPassword(string password, string confirm) {
            if (password == null || !Regex.IsMatch(password, "^[!-~]{10,32}$")) throw new InvalidDataException("Choose a password of 10–32 visible characters, with no spaces.");
            if (password != confirm) throw new InvalidDataException("The two passwords are not the same.");
        }
    }
    public static class AccountSignup {
        public static List<KeyValuePair<string, string>> Countries() {
            return CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(culture => new RegionInfo(culture.Name)).Where(region => region.TwoLetterISORegionName.Length == 2)
                .GroupBy(region => region.TwoLetterISORegionName).Select(g => new KeyValuePair<string, string>(g.Key, g.First().EnglishName)).OrderBy(c => c.Value, StringComparer.CurrentCulture).ToList();
        }
        public static ClientAccountInfo Create(LoginCredentials login, string confirm, string email, string country) {
            login.Validate();
            ClientAccounts.CheckNewPassword(login.password, confirm);
            if (email == null || !Regex.IsMatch(email.Trim(), "^[^@\\s]{1,64}@[^@\\s]+\\.[^@\\s]+$")) throw new InvalidDataException("Enter a valid email address.");
            if (!Countries().Any(c => c.Key == country)) throw new InvalidDataException("Choose your country.");
            return Network.Request<ClientAccountInfo>("accounts/signup", new { login.name, login.password, email = email.Trim(), country });
        }
    }
}
