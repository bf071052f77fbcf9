using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RalriFen.Launcher.Tests {
    public class AccountTests {
        public AccountTests() { Assert.NotNull(Stand.Service); }

        static LoginCredentials NewAccount(string email) {
            // A random 10-hex-digit suffix keeps names unique against service state kept between
            // runs. The result is 11 characters, within the 3–32 name rule.
            var login = new LoginCredentials { name = "P" + Guid.NewGuid().ToString("N").Substring(0, 10), password = "first-pass-1" };
            var info = AccountSignup.Create(login, login.password, email, "GB");
            Assert.Equal(new[] { login.name, email, "GB" }, new[] { info.name, info.email, info.country });
            return login;
        }

        [Fact]
        public void SignUpThenSignIn() {
            var email = Guid.NewGuid().ToString("N") + "@example.invalid";
            var login = NewAccount(email);
            // Signing in with the lowercased name checks that name matching ignores case.
            Assert.Equal(email, ClientAccounts.SignIn(new LoginCredentials { name = login.name.ToLowerInvariant(), password = login.password }).email);
        }

        [Fact]
        public void WrongPasswordGetsTheServiceRefusal() {
            var login = NewAccount(Guid.NewGuid().ToString("N") + "@example.invalid");
            login.password = "not-the-password";
            Assert.Equal("The player name or password is wrong.", Assert.Throws<InvalidDataException>(() => ClientAccounts.SignIn(login)).Message);
        }

        [Fact]
        public void VaultKeepsTheSignInEncrypted() {
            var path = Path.Combine(Stand.Folder(), "account.json");
            CredentialVault.Save(path, new LoginCredentials { name = "Tester", password = "visible-secret" });
            Assert.DoesNotContain("visible-secret", File.ReadAllText(path));
            var loaded = CredentialVault.Load(path);
            Assert.Equal(new[] { "Tester", "visible-secret" }, new[] { loaded.name, loaded.password });
            Assert.Null(CredentialVault.Load(path + ".missing"));
        }

        [Fact]
        public void ResetChecksThePasswordAndWorksOnce() {
            var email = Guid.NewGuid().ToString("N") + "@example.invalid";
            var login = NewAccount(email);
            // The blank address must be refused in ClientAccounts. The service answers every
            // address with the same message and never refuses one.
            Assert.Contains("email address", Assert.Throws<InvalidDataException>(() => ClientAccounts.RequestRecovery(" ")).Message);
            ClientAccounts.RequestRecovery(email);
            var mail = File.ReadAllText(Directory.GetFiles(Path.Combine(Stand.Root, "state", "mail"), "*" + login.name + ".txt").Single());
            // The whole mail line holding the link is passed, so Reset must take the token out of
            // a full link.
            var link = mail.Split('\n').Single(line => line.Contains("token="));
            Assert.Contains("10–32", Assert.Throws<InvalidDataException>(() => ClientAccounts.Reset(link, "short", "short")).Message);
            // The service never receives the repeated password, so this mismatch can only be
            // caught in the client.
            Assert.Contains("not the same", Assert.Throws<InvalidDataException>(() => ClientAccounts.Reset(link, "new-password-1", "new-password-2")).Message);
            Assert.Contains("changed", ClientAccounts.Reset(link, "new-password-1", "new-password-1"));
            Assert.Equal(login.name, ClientAccounts.SignIn(new LoginCredentials { name = login.name, password = "new-password-1" }).name);
            // After the reset, the old password from NewAccount must no longer work.
            Assert.Throws<InvalidDataException>(() => ClientAccounts.SignIn(login));
        }
    }
}
