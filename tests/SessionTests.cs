// The landing, settings and session: server status, help, settings,
// Discord, quit, logging out, a session the server ends and the player slots, through the UI against
// the game-server stand-in.
using EVTATRO.Client.Audio;
using EVTATRO.Client.UI;
using GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static EVTATRO.Tests.Harness;

namespace EVTATRO.Tests
{
    [Collection("Engine")]
    public class SessionTests : System.IDisposable
    {
        /// <summary>
        /// Two accounts and no characters. Tests that need a character call GiveCharacter
        /// themselves, and bob never gets one.
        /// </summary>
        private readonly WebApplication _server = StartServer("demo:password123", "bob:password123");

        public SessionTests()
        {
            // Each test starts on the login screen, not logged in.
            Boot();
            ToLogin();
        }

        public void Dispose()
        {
            Stop(_server);
            // The display choice is kept in a file; the next tests start from the default again.
            DisplayPrefs.Set(DisplayPrefs.Mode.Borderless, new Vector2Int(1920, 1080));
        }

        /// <summary>
        /// Reads the server's account object directly, without taking the state lock.
        /// </summary>
        private Account Account(string name) => _server.Services.GetRequiredService<State>().FindAccount(name);

        /// <summary>
        /// Logs in with the shared test password and waits for the player-select screen.
        /// </summary>
        private void LogIn(string id)
        {
            See("#btn-login");
            Set("login-identifier", id);
            Set("login-password", "password123");
            Click("btn-login");
            See("CHOOSE YOUR PLAYER");
        }

        private static void Gone(string text)
        {
            // Polls until the text is gone; on failure the message includes the whole screen.
            if (!RunUntil(() => !UiDriver.Screen().Contains(text)))
                Assert.Fail("'" + text + "' still on screen:\n" + UiDriver.Screen());
        }

        private static void OnLanding()
        {
            // The landing screen must be up and all three screens that follow login must be gone.
            See("#screen-landing");
            Gone("#screen-players");
            Gone("#screen-create");
            Gone("#screen-dashboard");
            // A person takes longer than this to log in again; the client empties the left screens meanwhile.
            RunUntil(() => false, 0.6);
        }

        [Fact]
        public void The_status_light_tells_online_and_offline()
        {
            // The light shows online while the server is running.
            See("SERVER ONLINE");
            // Off the engine's main thread, whose awaits resume only between frames.
            System.Threading.Tasks.Task.Run(() => _server.StopAsync()).GetAwaiter().GetResult();
            // Escape must be handled on the landing; the settings buttons are reached after it.
            Assert.True(UiDriver.Key("Escape"));
            Click("landing-settings");
            // Saving settings is the step after which the light is expected to read offline.
            Click("btn-settings-save");
            See("SERVER OFFLINE");
        }

        [Fact]
        public void Help_shows_the_servers_contacts_before_login()
        {
            // The help is reached from the landing, before any login.
            Assert.True(UiDriver.Key("Escape"));
            Click("landing-help");
            See("Player support:  support@evtatro.example");
            See("We usually answer within 48 hours.");
        }

        [Fact]
        public void Sound_settings_apply_at_once_are_saved_to_the_account_and_come_back_at_login()
        {
            LogIn("demo");
            Click("btn-settings");
            See("#set-volume");
            Set("set-volume", "0.5");
            // The master volume takes effect as soon as it is set, before anything is saved.
            Assert.Equal(0.5f, AudioListener.volume);
            Click("set-tab-sound");
            Set("set-music", "0.3");
            Set("set-sfx-on", "off");
            Assert.Equal(0.3f, AudioManager.MusicVolume);
            Assert.False(AudioManager.SfxOn);
            Click("btn-settings-save");
            See("Settings saved.");
            var saved = Account("demo");
            // The save reaches the server asynchronously, so the account's stored settings are
            // polled for.
            Assert.True(RunUntil(() => saved.Settings.volume == 0.5f && !saved.Settings.sfxOn), "settings not on the server");

            // Logged out, a change applies here only; the next login brings the account's back.
            Click("LOG OUT");
            // This also waits long enough that the client has emptied the screens left behind.
            OnLanding();
            Click("landing-settings");
            See("#set-volume");
            Set("set-volume", "0.2");
            Click("set-tab-sound");
            Set("set-sfx-on", "on");
            Click("btn-settings-save");
            // Saving while logged out leaves the account's stored volume at 0.5, not the 0.2 set
            // here.
            Assert.Equal(0.5f, saved.Settings.volume);
            Click("btn-play");
            LogIn("demo");
            // After logging in again, the account's 0.5 replaces the local 0.2, and effects go
            // back to off.
            Assert.Equal(0.5f, AudioListener.volume);
            Assert.False(AudioManager.SfxOn);
        }

        [Fact]
        public void The_display_choice_applies_at_once_and_at_the_next_start()
        {
            Assert.True(UiDriver.Key("Escape"));
            Click("btn-settings");
            Click("set-tab-display");
            Set("set-mode", "Full screen");
            Set("set-size", "1600 x 900");
            // The display mode and size change as soon as they are chosen, without a save.
            Assert.Equal(FullScreenMode.ExclusiveFullScreen, UnityEngine.Screen.fullScreenMode);
            Assert.Equal(1600, UnityEngine.Screen.width);

            EngineHost.Shutdown();
            // The screen is set to something else before booting again, so the checks below can
            // only pass if the saved choice is applied at start.
            UnityEngine.Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
            Boot();
            Assert.Equal(FullScreenMode.ExclusiveFullScreen, UnityEngine.Screen.fullScreenMode);
            Assert.Equal(900, UnityEngine.Screen.height);
        }

        [Fact]
        public void The_Discord_buttons_open_the_invite()
        {
            // The list of opened URLs is emptied first, so links opened by earlier tests do not
            // count.
            Application.OpenedUrls.Clear();
            Assert.True(UiDriver.Key("Escape"));
            Click("landing-discord");
            Click("btn-discord");
            // Both buttons open the same invite link, giving two entries.
            Assert.Equal(new[] { DiscordLink.Url, DiscordLink.Url }, Application.OpenedUrls);
        }

        [Fact]
        public void Quit_ends_the_game()
        {
            Assert.True(UiDriver.Key("Escape"));
            Click("landing-exit");
            // The engine host records the quit request instead of ending the process.
            Assert.True(EngineHost.QuitRequested);
        }

        [Fact]
        public void Log_out_from_player_select_creation_and_dashboard()
        {
            // bob has no character, so player select offers CREATE and the creation screen can be
            // reached.
            LogIn("bob");
            Click("LOG OUT");
            See("You have been logged out.");
            OnLanding();

            Click("btn-play");
            LogIn("bob");
            Click("CREATE");
            See("CREATE YOUR PLAYER");
            Click("create-logout");
            OnLanding();

            // demo gets a character in the middle of the test, so his login goes on to the
            // dashboard.
            GiveCharacter(_server, "demo");
            Click("btn-play");
            See("#btn-login");
            ToDashboard("demo");
            Click("btn-logout");
            OnLanding();
            See("You have been logged out.");
        }

        [Fact]
        public void A_session_the_server_ended_returns_to_the_landing()
        {
            LogIn("demo");
            var state = _server.Services.GetRequiredService<State>();
            // The server ends demo's sessions while the client still holds its tokens. The next
            // request, from the CREATE click, is then rejected.
            lock (state.Lock) state.EndSessions(Account("demo"));
            Click("CREATE");
            See("Your session ended. Please log in again.");
            OnLanding();
        }

        [Fact]
        public void A_disabled_account_is_sent_back_to_the_landing()
        {
            LogIn("demo");
            // The disabled flag is set straight on the account, without taking the lock.
            Account("demo").Disabled = true;
            Click("CREATE");
            See("Your session ended. Please log in again.");
            OnLanding();
        }

        [Fact]
        public void Play_a_player_and_switch_player_from_the_dashboard()
        {
            // The character is given before login, so player select shows its card.
            GiveCharacter(_server, "demo");
            LogIn("demo");
            See("Player demo");
            Click("PLAY");
            See("#nav-dashboard");
            Click("btn-switch-player");
            See("CHOOSE YOUR PLAYER");
            Gone("#nav-dashboard");
            Click("PLAY");
            See("#nav-dashboard");
        }

        [Fact]
        public void Create_in_the_empty_place_leaves_a_pending_card_and_a_kit_opens_the_next()
        {
            LogIn("demo");
            See("EMPTY PLACE");
            See("LOCKED PLACE");
            Click("CREATE");
            See("CREATE YOUR PLAYER");
            Set("f-name", "Robert");
            var demo = Account("demo");
            // The draft is saved while the player types, so the server's copy is polled until the
            // name arrives.
            Assert.True(RunUntil(() => demo.Players[0].Draft?.data?.name == "Robert"), "no draft saved");
            // Buying one kit unlocks one more place on the player-select screen.
            demo.KitsBought = 1;
            Click("create-back");
            See("NOT CREATED YET");
            See("Uses one Player Kit to create a new player.");
            Click("CREATE");
            // In the screen text, "=" marks a field's value: the draft's name was restored into
            // the form.
            See("#f-name \"NAME\" =Robert");
        }
    }
}
