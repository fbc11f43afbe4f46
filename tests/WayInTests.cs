// The way in: log in, register with an access code, reset a password, through the UI
// against the game-server stand-in.
using System.Linq;
using GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine.UIElements;
using Xunit;
using static EVTATRO.Tests.Harness;

namespace EVTATRO.Tests
{
    /// <summary>
    /// Shares the "Engine" collection with other UI test classes, so they never drive the static UI
    /// at the same time.
    /// </summary>
    [Collection("Engine")]
    public class WayInTests : System.IDisposable
    {
        /// <summary>
        /// Each test gets a new server holding only the demo account with password123.
        /// </summary>
        private readonly WebApplication _server = StartServer("demo:password123");

        public WayInTests()
        {
            Boot();
            ToLogin();
        }

        public void Dispose() => Stop(_server);

        /// <summary>
        /// After a failed login the form stays on screen, so LogIn can be called again straight
        /// away with other values.
        /// </summary>
        private void LogIn(string id, string password)
        {
            Set("login-identifier", id);
            Set("login-password", password);
            Click("btn-login");
        }

        [Fact]
        public void Log_in_opens_player_select()
        {
            LogIn("demo", "password123");
            See("CHOOSE YOUR PLAYER");
            See("EMPTY PLACE");
        }

        [Fact]
        public void A_wrong_password_or_an_unknown_account_is_told()
        {
            LogIn("demo", "wrong-password");
            See("Incorrect password. Try again.");
            LogIn("nobody", "password123");
            See("No account found for \"nobody\"");
            Click("btn-goto-register");
            // The register form opens with the unknown identifier already filled in as the
            // username.
            Assert.Contains("#reg-username \"USERNAME\" =nobody", UiDriver.Screen());
        }

        [Fact]
        public void Register_needs_an_issued_access_code_and_shows_the_recovery_code_once()
        {
            Click("tab-register");
            Set("reg-username", "newbie");
            Set("reg-email", "newbie@example.com");
            Set("reg-password", "password123");
            Set("reg-code", "ABCD-EFGH-JKLM");
            Click("btn-register");
            // The code has not been issued yet, so registering fails with an error under the code
            // field and no recovery code is shown.
            See("#reg-code-err \"");
            Assert.DoesNotContain("SAVE YOUR RECOVERY CODE", UiDriver.Screen());

            // Once the code is issued, clicking again reuses the entries still in the form.
            ServerApp.IssueAccessCode("ABCD-EFGH-JKLM");
            Click("btn-register");
            See("SAVE YOUR RECOVERY CODE");
            // The recovery code is read from server state so the screen can be checked against the
            // exact value stored.
            var code = _server.Services.GetRequiredService<State>().FindAccount("newbie").RecoveryCode;
            See("#recovery-code \"" + code + "\"");
            Click("btn-recovery-continue");
            See("CHOOSE YOUR PLAYER");
        }

        [Fact]
        public void A_recovery_code_resets_the_password()
        {
            var account = _server.Services.GetRequiredService<State>().FindAccount("demo");
            string old = account.RecoveryCode;
            Click("btn-forgot");
            Set("reset-id", "demo");
            // The code is typed without dashes and in lower case, so the reset must accept that
            // form.
            Set("reset-code", old.Replace("-", "").ToLowerInvariant());
            Set("reset-password", "brand-new-pass");
            Click("btn-reset");
            See("PASSWORD CHANGED");
            // A reset replaces the recovery code, and the new one is the one displayed.
            Assert.NotEqual(old, account.RecoveryCode);
            See("#recovery-code \"" + account.RecoveryCode + "\"");
            Click("btn-recovery-continue");
            See("Password changed. Log in with your new password.");
            // The old password must now fail and only the new one opens player select.
            LogIn("demo", "password123");
            See("Incorrect password. Try again.");
            LogIn("demo", "brand-new-pass");
            See("CHOOSE YOUR PLAYER");
        }
    }
}
