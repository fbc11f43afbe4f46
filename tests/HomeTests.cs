// The dashboard shell, Home and My Player through the UI against the
// game-server stand-in.
using System;
using GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine.UIElements;
using Xunit;
using static EVTATRO.Tests.Harness;

namespace EVTATRO.Tests
{
    /// <summary>
    /// The class joins the "Engine" collection so no other engine test runs beside it: StartServer,
    /// Boot and Stop all act on the process-wide engine and the server on Harness.Url.
    /// </summary>
    [Collection("Engine")]
    public class HomeTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the server is already listening
        /// when _state is read from its services. Both accounts use the password that ToDashboard
        /// assumes by default.
        /// </summary>
        private readonly WebApplication _server = StartServer("demo:password123", "bob:password123");
        private readonly State _state;

        /// <summary>
        /// Characters are written into the server's state before the client boots, so player select
        /// already lists a made player for each account; every test then starts at the login form.
        /// </summary>
        public HomeTests()
        {
            _state = _server.Services.GetRequiredService<State>();
            GiveCharacter(_server, "demo");
            GiveCharacter(_server, "bob");
            Boot();
            ToLogin();
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own server and engine,
        /// and this tears both down.
        /// </summary>
        public void Dispose() => Stop(_server);

        // Makes demo the captain of a new club placed in an English Tier IV division.
        private void GiveTeam()
        {
            // Request handlers read the same State while the engine runs, so the team is built and
            // placed under its lock.
            lock (_state.Lock)
            {
                var demo = _state.FindAccount("demo");
                // Setting CaptainId to demo's id and adding demo's first player as a member is
                // what makes demo the captain on Home and My Player.
                var team = new Team { Id = "t900", Name = "Demo United", ShortName = "DMU", Color1 = "#1E3FD9", Color2 = "#FFFFFF", CaptainId = demo.Id };
                team.Members.Add(new TeamMember { Account = demo, Player = demo.Players[0], JoinedAt = DateTime.UtcNow });
                _state.Teams.Add(team);
                _state.Place(team, _state.FreeDivision("ENG"), DateTime.UtcNow);
            }
        }

        /// <summary>
        /// The screen text must hold exactly one section marker and it must be this one. Splitting
        /// on "#section-" gives 2 parts for a single marker, but 3 while the old section is still
        /// sliding out.
        /// </summary>
        private static bool Shows(string section) =>
            UiDriver.Screen().Contains("#section-" + section) && UiDriver.Screen().Split("#section-").Length == 2;

        [Fact]
        public void Every_nav_button_opens_its_section()
        {
            ToDashboard("demo");
            // The list ends on nav-dashboard, so the loop finishes back on Home; every section
            // gets 5 seconds to show alone.
            var nav = new[]
            {
                ("nav-player", "myplayer"), ("nav-training", "training"), ("nav-inbox", "inbox"), ("nav-team", "team"),
                ("nav-seasons", "seasons"), ("nav-worldcup", "worldcup"), ("nav-arena", "arena"), ("nav-match", "match"),
                ("nav-rankings", "rankings"), ("nav-locker", "locker"), ("nav-society", "society"), ("nav-info", "info"),
                ("nav-support", "support"), ("nav-dashboard", "home"),
            };
            foreach (var (button, section) in nav)
            {
                Click(button);
                Assert.True(RunUntil(() => Shows(section), 5), button + " did not open " + section + ":\n" + UiDriver.Screen());
            }
        }

        [Fact]
        public void The_unread_badge_follows_the_inbox()
        {
            // The mail is delivered before login, so the first dashboard load already counts it as
            // unread.
            lock (_state.Lock)
                _state.DeliverMail(_state.FindAccount("demo"), "personal", "Player bob", _state.FindAccount("bob").Id, "Hello", "Fancy a match?");
            ToDashboard("demo");
            See("#inbox-badge \"1\"");
            Click("nav-inbox");
            Click("Hello");
            // Once the only mail has been read, the badge is removed rather than showing 0.
            Assert.True(RunUntil(() => !UiDriver.Screen().Contains("#inbox-badge")), UiDriver.Screen());
        }

        [Fact]
        public void The_account_chip_opens_settings()
        {
            ToDashboard("demo");
            Click("account-chip");
            See("#modal-settings");
        }

        [Fact]
        public void Switch_player_goes_back_to_player_select()
        {
            ToDashboard("demo");
            Click("btn-switch-player");
            See("CHOOSE YOUR PLAYER");
            Click("PLAY");
            See("#nav-dashboard");
        }

        [Fact]
        public void The_sections_not_built_yet_say_so()
        {
            ToDashboard("demo");
            Click("nav-fixtures");
            See("#toast \"This section unlocks in a future update.\"");
            // The button opens no section, so Home must still be the only one on screen.
            Assert.True(Shows("home"));
        }

        [Fact]
        public void Home_shows_the_day_at_a_glance()
        {
            GiveTeam();
            ToDashboard("demo");
            // Each check matches a prefix of a label, because the screen text is searched for
            // substrings: "DAY " passes whatever day number follows. Three of three sessions left
            // means nothing has been trained today.
            See("#home-train-text \"3 of 3 sessions left today.");
            See("#home-season-chip \"DAY ");
            See("\"ENG IV.");
            See("\"Demo United\"");
            See("MATCH DETAILS");
            // Zero wins, draws and losses, because the team has only just been placed.
            See(" pts  (0W 0D 0L)\"");
            See("\"Welcome to the beta\"");
        }

        [Fact]
        public void Home_shortcuts_open_their_sections()
        {
            ToDashboard("demo");
            Click("home-view-player");
            Assert.True(RunUntil(() => Shows("myplayer"), 5));
            Click("nav-dashboard");
            Assert.True(RunUntil(() => Shows("home"), 5));
            Click("FRIENDS");
            // The FRIENDS shortcut on Home has to open Messages with its live chat shown.
            Assert.True(RunUntil(() => Shows("inbox") && UiDriver.Screen().Contains("\"LIVE CHAT\""), 5), UiDriver.Screen());
        }

        [Fact]
        public void World_chat_reads_sends_replies_reacts_and_opens_a_profile()
        {
            // Bob's line goes into world chat before login, so it is listed first; REPLY below
            // relies on that.
            lock (_state.Lock)
                _state.Social.World.Add(new SocialChatLine { Id = _state.Social.NextId(), From = _state.FindAccount("bob"), Text = "Anyone up for a friendly?", At = DateTime.UtcNow });
            ToDashboard("demo");
            Click("EXPAND");
            See("\"Anyone up for a friendly?\"");
            Set("wc-input", "Hi world");
            // Return in the chat input sends, just as the SEND button does further down.
            UiDriver.Key("Return");
            See("\"Hi world\"");
            Click("REPLY");                      // the first line: bob's
            Set("wc-input", "Me!");
            Click("SEND");
            // The reply shows the quoted line prefixed with its sender's name.
            See("\"Player bob: Anyone up for a friendly?\"");
            // "+" opens the reactions, and one FIRE raises its count to 1.
            Click("+");
            Click("FIRE");
            See("\"FIRE 1\"");
            Click("Player bob");
            See("PLAYER PROFILE");
        }

        [Fact]
        public void My_player_shows_team_stats_and_the_proficiency_switch()
        {
            GiveTeam();
            ToDashboard("demo");
            Click("nav-player");
            See("\"Demo United  (Captain)\"");
            See("\"Not assigned\"");
            See("StatsPanel");
            See("RadarChart");
            // PROFICIENCY replaces the radar chart with the pitch, so the chart must be gone
            // afterwards.
            Click("PROFICIENCY");
            See("ProficiencyPitch");
            Assert.DoesNotContain("RadarChart", UiDriver.Screen());
        }
    }
}
