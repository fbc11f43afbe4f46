// Teams, profiles and team pages through the UI against the game-server stand-in.
using System;
using System.Globalization;
using System.Linq;
using Game.Contracts;
using GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine.UIElements;
using Xunit;
using static EVTATRO.Tests.Harness;

namespace EVTATRO.Tests
{
    [Collection("Engine")]
    public class TeamTests : IDisposable
    {
        /// <summary>
        /// Nine accounts and no characters. Give adds characters per test, and Club needs them.
        /// </summary>
        private readonly WebApplication _server = StartServer("demo:password123", "bob:password123", "carl:password123",
            "dave:password123", "gina:password123", "cody:password123", "cole:password123", "mia:password123", "max:password123");
        private readonly State _state;

        public TeamTests()
        {
            _state = _server.Services.GetRequiredService<State>();
            Boot();
            ToLogin();
        }

        public void Dispose() => Stop(_server);

        // Characters (USER or USER:POSITION) given straight in the server's state.
        private void Give(params string[] players)
        {
            foreach (var p in players)
            {
                // "bob:CB" splits into account and position, while a bare "demo" gets the position
                // "ST".
                var parts = p.Split(':');
                GiveCharacter(_server, parts[0], parts.Length > 1 ? parts[1] : "ST");
            }
        }

        // A club made straight in the server's state: the first account is its captain.
        private Team Club(string name, params string[] members)
        {
            // ShortName is the first three letters in capitals ("Zenith FC" gives "ZEN"), so
            // Substring throws for a name shorter than three characters.
            lock (_state.Lock)
            {
                var now = DateTime.UtcNow;
                var t = new Team
                {
                    Id = "t" + _state.NextTeamSeq(), Name = name, ShortName = name.Substring(0, 3).ToUpperInvariant(),
                    Color1 = "#D7263D", Color2 = "#F7FAFF", CreatedAt = now, CaptainId = _state.FindAccount(members[0]).Id,
                };
                foreach (var u in members)
                {
                    var a = _state.FindAccount(u);
                    t.Members.Add(new TeamMember { Account = a, Player = a.Players[0], JoinedAt = now });
                }
                _state.Teams.Add(t);
                return t;
            }
        }

        private void PlaceInLeague(Team t)
        {
            // Puts the team into a free English division, where it gets fixtures and a league
            // table.
            lock (_state.Lock) _state.Place(t, _state.FreeDivision("ENG"), DateTime.UtcNow);
        }

        private static void Before(string first, string second)
        {
            var screen = UiDriver.Screen();
            // IndexOf finds first occurrences: both texts must appear and the first one must come
            // earlier.
            int a = screen.IndexOf(first), b = screen.IndexOf(second);
            Assert.True(a >= 0 && b > a, "'" + first + "' not before '" + second + "':\n" + screen);
        }

        [Fact]
        public void Creating_a_team_needs_the_license_bought_in_the_store()
        {
            Give("demo", "carl");
            // carl's club takes the name "Riverside Rovers" first, so demo's attempt to use it is
            // refused below.
            Club("Riverside Rovers", "carl");
            ToDashboard("demo");
            Click("nav-team");
            See("\"LICENSE REQUIRED\"");
            // The button that reads LICENSE REQUIRED cannot be clicked.
            Assert.False(UiDriver.Click("LICENSE REQUIRED"));

            Click("nav-locker");
            Click("STORE");
            Click("sec-items");
            Click("Team Registration License > BUY");
            See("\"LICENSE HELD\"");
            Click("nav-team");
            Click("CREATE A TEAM");
            Set("e.g. Riverside Rovers", "Riverside Rovers");
            Set("e.g. RRV", "rvk");
            Set("A short slogan", "Never give up");
            Click("CREATE TEAM");
            See("That team name is taken.");
            Set("e.g. Riverside Rovers", "River Kings");
            Click("CREATE TEAM");
            See("\"RIVER KINGS\"");
            See("\"CAPTAIN\"");
            // The license's price has been taken from demo's player's coins, leaving 400.
            Assert.Equal(400, _state.FindAccount("demo").Players[0].Coins);
        }

        [Fact]
        public void Browse_filters_and_sorts_teams_and_a_join_request_can_be_cancelled()
        {
            Give("bob:CB", "carl", "dave", "gina:GK");
            var zen = Club("Zenith FC", "carl", "gina");
            var alp = Club("Alpine Athletic", "dave");
            // The leagues are set directly on the team objects so the league filter has something
            // to tell apart.
            zen.League = "ESP";
            alp.League = "GER";
            ToDashboard("bob");
            Click("nav-team");
            See("2 TEAMS ARE LOOKING FOR PLAYERS");
            Before("Zenith FC", "Alpine Athletic");
            Click("NAME");
            // Sorting by name puts Alpine before Zenith.
            Before("Alpine Athletic", "Zenith FC");
            Click("ESP");
            See("Zenith FC");
            Assert.DoesNotContain("Alpine Athletic", UiDriver.Screen());
            Click("ALL LEAGUES");
            // "alp" matches Alpine Athletic only.
            Set("Search by name or nickname", "alp");
            See("Alpine Athletic");
            Assert.DoesNotContain("Zenith FC", UiDriver.Screen());

            Click("REQUEST TO JOIN");
            See("\"REQUEST SENT  -  CANCEL\"");
            // The request is stored on the server, and cancelling removes it again.
            Assert.Single(alp.Requests);
            Click("REQUEST SENT  -  CANCEL");
            See("\"REQUEST TO JOIN\"");
            Assert.Empty(alp.Requests);
        }

        [Fact]
        public void The_captain_answers_join_requests_and_appoints_a_vice_captain()
        {
            Give("demo", "bob:CB", "carl");
            var t = Club("Riverside Rovers", "demo");
            lock (_state.Lock)
                foreach (var u in new[] { "bob", "carl" })
                {
                    var a = _state.FindAccount(u);
                    // Two join requests are added directly, with ids taken from the team sequence
                    // and an empty message.
                    t.Requests.Add(new JoinRequest { Id = _state.NextTeamSeq().ToString(), Account = a, Player = a.Players[0], Message = "", CreatedAt = DateTime.UtcNow });
                }
            ToDashboard("demo");
            Click("nav-team");
            Click("REQUESTS");
            See("2 WAITING");
            Click("Player carl > REJECT");
            See("1 WAITING");
            Click("Player bob > ACCEPT");
            See("NOTHING WAITING");
            // Accepting bob gives two members, demo and bob; the rejected carl does not join.
            Assert.Equal(2, t.Members.Count);

            Click("DETAILS");
            Click("MAKE VC");
            See("Player bob is the new vice-captain.");
            See("\"REMOVE VC\"");
            Assert.Equal(_state.FindAccount("bob").Id, t.ViceId);
        }

        [Fact]
        public void Staff_set_jersey_numbers_and_save_an_auto_picked_lineup()
        {
            Give("demo", "gina:GK", "bob:CB", "cody:CB", "cole:CB", "mia:CM", "max:CM");
            var t = Club("Riverside Rovers", "demo", "gina", "bob", "cody", "cole", "mia", "max");
            // The jersey field edits the team's top player: highest overall first, then name.
            var first = t.Members.OrderByDescending(m => m.Player.Character.overall).ThenBy(m => m.Player.Character.name).First();
            // Another member wears number 7, so giving 7 to the top player clashes.
            t.Members.First(m => m != first).Jersey = 7;
            ToDashboard("demo");
            Click("nav-team");
            Click("LINEUP");
            See("Place at least 7 players.");
            Set("ln-jersey", "7");
            See("is worn by");
            // The clashing number is refused and the top player's jersey stays 0.
            Assert.Equal(0, first.Jersey);
            Set("ln-jersey", "9");
            // Number 9 is free; the server's copy is polled until it changes.
            RunUntil(() => first.Jersey == 9, 5);
            Assert.Equal(9, first.Jersey);

            Click("AUTO PICK");
            // Auto pick places seven players in a 3-2-1 shape, filling 7 of 11 places.
            See("\"3-2-1   7/11\"");
            Click("RESET");
            See("Place at least 7 players.");
            Click("AUTO PICK");
            Click("SAVE LINEUP");
            See("Lineup saved.");
            // The saved lineup has exactly seven starters.
            Assert.Equal(7, t.Starters.Length);
        }

        [Fact]
        public void Staff_set_the_team_tactic()
        {
            Give("demo");
            var t = Club("Riverside Rovers", "demo");
            ToDashboard("demo");
            Click("nav-team");
            Click("TACTICS");
            Click("COUNTER");
            Click("SET AS TEAM TACTIC");
            See("\"CURRENT TACTIC\"");
            // The chosen tactic is stored on the team in lower case.
            Assert.Equal("counter", t.Tactic);
        }

        [Fact]
        public void The_calendar_shows_the_league_fixtures_month_by_month()
        {
            Give("demo");
            var t = Club("Riverside Rovers", "demo");
            PlaceInLeague(t);
            FixtureDto next;
            // The team's earliest calendar fixture, which should appear in the current month.
            lock (_state.Lock) next = _state.Calendar(t, DateTime.UtcNow).OrderBy(f => f.date).First();
            ToDashboard("demo");
            Click("nav-team");
            Click("CALENDAR");
            // The first day of the current month. Its "MMMM yyyy" text in capitals is the
            // calendar's heading, and one step forward shows the next month.
            var month = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
            See("\"" + month.ToString("MMMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant() + "\"");
            See(next.home + "  vs  " + next.away);
            Click(">");
            See("\"" + month.AddMonths(1).ToString("MMMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant() + "\"");
        }

        [Fact]
        public void Team_chat_takes_messages_emotes_reactions_replies_and_a_team_mail()
        {
            Give("demo", "bob:CB");
            var t = Club("Riverside Rovers", "demo", "bob");
            ToDashboard("demo");
            Click("nav-team");
            Click("CHAT");
            Set("Write a message...", "Hello team!");
            Click("SEND");
            See("\"Hello team!\"");
            Click("EMOTES");
            Click("GG");
            See("\"GG\"");
            Click("+ REACT");
            Click("CLAP");
            See("\"CLAP  1\"");
            Click("REPLY");
            See("Replying to Player demo: Hello team!");
            Set("Write a message...", "See you Sunday");
            Click("SEND");
            See("\"See you Sunday\"");
            // The reply keeps the text of the message it answers.
            Assert.Equal("Hello team!", t.Chat.Last().ReplyToText);

            Set("e.g. Training at 8", "Training at 8");
            Set("chat-mail-body", "Bring boots.");
            Click("SEND TO ALL");
            See("Player demo sent a team mail to everyone: Training at 8");
            // The team mail lands in bob's mailbox with the subject as its title.
            Assert.Contains(_state.FindAccount("bob").Social.Mail, m => m.Subject == "Training at 8");
        }

        [Fact]
        public void The_teams_directory_sorts_and_opens_a_team_page()
        {
            Give("demo", "carl", "dave", "gina:GK");
            Club("Riverside Rovers", "demo");
            Club("Alpine Athletic", "carl");
            Club("Zenith FC", "dave", "gina");
            ToDashboard("demo");
            Click("nav-team");
            Click("TEAMS");
            See("OTHER TEAMS");
            Click("PLAYERS");
            // Sorted by players, Zenith (two members) comes before Alpine (one).
            Before("Zenith FC", "Alpine Athletic");
            Click("NAME");
            Before("Alpine Athletic", "Zenith FC");
            // demo's own team is left out of the "other teams" list.
            Assert.DoesNotContain("\"Riverside Rovers\"", UiDriver.Screen());

            Click("Zenith FC");
            See("\"TEAM PAGE\"");
            See("\"ZENITH FC\"");
            Click("TEAM PAGE > LINEUP");
            See("This team has not set a lineup yet.");
            Click("< BACK");
            RunUntil(() => !UiDriver.Screen().Contains("TEAM PAGE"), 5);
            See("ALL TEAMS");
        }

        [Fact]
        public void A_season_clubs_page_opens_from_the_league_table()
        {
            Give("demo");
            var t = Club("Riverside Rovers", "demo");
            PlaceInLeague(t);
            // The first occupied slot in the team's division that has a squad.
            var club = t.Division.Slots.First(s => s != null && s.Squad != null);
            ToDashboard("demo");
            Click("nav-seasons");
            Click("LEAGUES");
            See("LEAGUE  " + t.Division.Name + "\"");
            Click(club.Name);
            See("\"TEAM PAGE\"");
            Click("TEAM PAGE > LINEUP");
            See("This team has not set a lineup yet.");
            Click("< BACK");
            See("#section-seasons");
        }

        [Fact]
        public void Locker_and_chemistry_tabs_show_the_team()
        {
            Give("demo", "bob:CB");
            Club("Riverside Rovers", "demo", "bob");
            ToDashboard("demo");
            Click("nav-team");
            Click("LOCKER");
            See("LOCKER ROOM");
            See("SEASON BY SEASON");
            Click("CHEMISTRY");
            See("TEAM CHEMISTRY");
            // The chemistry tab lists the pair as "bob - demo".
            See("bob  -  demo");
        }

        [Fact]
        public void A_player_has_no_staff_tabs_and_can_leave_the_team()
        {
            Give("demo", "bob:CB");
            var t = Club("Riverside Rovers", "demo", "bob");
            ToDashboard("bob");
            Click("nav-team");
            See("\"PLAYER\"");
            // For a plain player, the staff tabs cannot be clicked.
            Assert.False(UiDriver.Click("TACTICS"));
            Assert.False(UiDriver.Click("REQUESTS"));
            Click("LEAVE TEAM");
            // Leaving takes two clicks: the second asks to confirm.
            Click("CLICK AGAIN TO LEAVE");
            See("FIND A TEAM");
            // Only the captain, demo, is left.
            Assert.Single(t.Members);
        }

        [Fact]
        public void A_profile_card_offers_social_actions_the_full_profile_and_email()
        {
            Give("demo", "bob:CB");
            Club("Riverside Rovers", "demo", "bob");
            ToDashboard("demo");
            Click("nav-team");
            Click("Player bob");
            See("\"TEAMMATE\"");
            Click("LIKE  0");
            See("\"LIKED  1\"");
            Click("ADD FRIEND");
            See("\"REQUEST SENT\"");
            Click("BLOCK");
            See("\"UNBLOCK\"");
            Click("UNBLOCK");
            See("\"BLOCK\"");
            Click("VIEW FULL PROFILE");
            // bob's CB position reads as CENTRE BACK on his full profile.
            See("CENTRE BACK  |  ENGLAND  |  AGE 22");
            Click("< BACK");
            Click("Player bob");
            Click("SEND EMAIL");
            // SEND EMAIL opens the inbox with the recipient already filled in.
            See("=Player bob");
            See("#section-inbox");
        }

        [Fact]
        public void A_profile_opens_from_the_rankings_and_closes_back_to_them()
        {
            Give("demo", "bob:CB");
            ToDashboard("demo");
            Click("nav-rankings");
            Click("Player bob");
            See("\"PLAYER PROFILE\"");
            Click("CLOSE");
            // Closing the profile leaves the team section.
            RunUntil(() => !UiDriver.Screen().Contains("#section-team"), 5);
            See("#section-rankings");
        }

        [Fact]
        public void The_national_team_hub_runs_on_the_world_cup_routes()
        {
            Give("demo", "bob:CB");
            ToDashboard("demo");
            Click("nav-worldcup");
            Click("MY NATIONAL TEAM");
            See("\"NATIONAL TEAM\"");
            Click("CHAT");
            Set("Write a message...", "Come on England");
            Click("SEND");
            See("\"Come on England\"");
            lock (_state.Lock)
                Assert.Contains(_state.NationalTeam("ENG", DateTime.UtcNow).Chat, m => m.Text == "Come on England");
        }
    }
}
