// Seasons, World Cup, Arena and leaderboards through the UI
// against the game-server stand-in.
using System;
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
    /// Joins the "Engine" collection that Harness defines, so these tests never run alongside
    /// others that drive the process-wide engine or listen on Harness.Url. xUnit builds a fresh
    /// instance for each test, which also means a fresh server and a fresh engine.
    /// </summary>
    [Collection("Engine")]
    public class CompetitionTests : IDisposable
    {
        /// <summary>
        /// This field initializer runs before the constructor body, so the server is already
        /// listening when Boot points the client at Harness.Url. StartServer also stops any server
        /// that an earlier failed constructor left running.
        /// </summary>
        private readonly WebApplication _server = StartServer("demo:password123", "bob:password123");
        /// <summary>
        /// The server's game state, taken from its services. The helpers and tests hold its Lock
        /// when they change it or read several values that must agree.
        /// </summary>
        private readonly State _state;

        public CompetitionTests()
        {
            // The order matters: the state comes from the running server, Boot starts the engine
            // and the game's boot methods, and ToLogin waits through the opening to the login form
            // that every test starts from.
            _state = _server.Services.GetRequiredService<State>();
            Boot();
            ToLogin();
        }

        /// <summary>
        /// Stop shuts the engine down first and then stops the server Harness last started,
        /// whatever is passed in.
        /// </summary>
        public void Dispose() => Stop(_server);

        // A club made straight in the server's state with the account as its captain.
        private Team Club(string name, string captain)
        {
            // Builds the team under the lock so that its sequence number and the Teams list change
            // together. The short name is the first three letters upper-cased, so "Demo Rovers"
            // gives "DEM" and a name under three characters throws. The club has one member, the
            // captain's first player, and is placed in no division.
            lock (_state.Lock)
            {
                var a = _state.FindAccount(captain);
                var t = new Team
                {
                    Id = "t" + _state.NextTeamSeq(), Name = name, ShortName = name.Substring(0, 3).ToUpperInvariant(),
                    Color1 = "#D7263D", Color2 = "#F7FAFF", CreatedAt = DateTime.UtcNow, CaptainId = a.Id,
                };
                t.Members.Add(new TeamMember { Account = a, Player = a.Players[0], JoinedAt = DateTime.UtcNow });
                _state.Teams.Add(t);
                return t;
            }
        }

        // Puts the club in the place of the division's busiest seeded club, there since the season began.
        private void InDivision(Team t, Division d)
        {
            lock (_state.Lock)
            {
                // Lists both sides of every fixture in league rounds 1 to 3 of the division, so
                // each club appears once for each match it plays there.
                var games = Enumerable.Range(1, 3).SelectMany(r => _state.LeagueRound(d, r)).SelectMany(f => new[] { f.Home, f.Away }).ToList();
                // Groups by team and takes the most frequent one. On a tie, the stable
                // OrderByDescending keeps the club met first. That club's slot index is reused for
                // the new club.
                t.Slot = Array.IndexOf(d.Slots, games.GroupBy(x => x).OrderByDescending(x => x.Count()).First().Key);
                // Only the slot array is overwritten; the displaced club's own fields are left as
                // they were.
                d.Slots[t.Slot] = t;
                t.Division = d;
                t.League = d.League.Key;
                t.PlacedAt = DateTime.MinValue;
            }
        }

        // Logs in with a made character and opens a dashboard section.
        private void Open(string user, string section)
        {
            // The character is written into the state before login, so the player picked at CHOOSE
            // YOUR PLAYER already has one. This instance Open shadows Harness.Open, which comes in
            // through the using static. Its section argument is a nav button clicked by name, with
            // only Click's short wait for the old section to leave.
            GiveCharacter(_server, user);
            ToDashboard(user);
            Click(section);
        }

        // Nominates the account's player as captain of his nation in the current World Cup.
        private void Nominate(string user)
        {
            lock (_state.Lock)
            {
                var a = _state.FindAccount(user);
                // Replaces the whole nominee list of the player's nation with this one account.
                // The nation comes from the character that Open gives, so this call must follow
                // Open.
                _state.WcCurrentEdition(DateTime.UtcNow).Nominees[a.Players[0].Character.nationality] = new System.Collections.Generic.List<string> { a.Id };
            }
        }

        // Moves the World Cup clock so the current edition is that many minutes old.
        private void WorldCupAt(double minutes)
        {
            // Moving the origin back ages the current edition. The tests use 12 minutes for the
            // captain vote, 25 for the group stage and 45 for played knockout matches.
            lock (_state.Lock) _state.WorldCupOrigin = DateTime.UtcNow.AddMinutes(-minutes);
        }

        // Waits until the screen no longer holds the text.
        private static void Gone(string text)
        {
            // Polls frames for 5 seconds, shorter than See's default of 15, and fails with the
            // whole screen text.
            Assert.True(RunUntil(() => !UiDriver.Screen().Contains(text), 5), "'" + text + "' still on screen:\n" + UiDriver.Screen());
        }

        // ---- seasons ----------------------------------------------------------------------

        [Fact]
        public void A_captain_enters_his_team_in_a_league_from_the_banner()
        {
            // The club is in no division yet, so the banner offers to join. The first check allows
            // only 3 seconds.
            var t = Club("Demo Rovers", "demo");
            Open("demo", "nav-seasons");
            See("JOIN ENG", 3);
            Click("LEAGUES");
            Click("Spain");
            Click("JOIN ESP");
            See("Demo Rovers joined the Spanish League, division IV.");
            See("\"ESP IV.");
            // Checks the server's own Team object, the one Club added, rather than the screen.
            Assert.Equal("ESP", t.Division.League.Key);
        }

        [Fact]
        public void A_league_full_in_tier_four_cannot_be_joined()
        {
            Club("Demo Rovers", "demo");
            // Fills every empty slot of the tier-four divisions of Leagues[1], which the test
            // expects to be Spain. The ??= keeps the clubs already seated, so each division ends
            // with 0 free.
            lock (_state.Lock)
                foreach (var d in _state.Leagues[1].Divisions.Where(d => d.Tier == 4))
                    for (int i = 0; i < d.Slots.Length; i++)
                        d.Slots[i] ??= new Team { Id = "full" + d.Index + "-" + i, Name = "Filler", ShortName = "FIL", PlacedAt = DateTime.UtcNow };
            Open("demo", "nav-seasons");
            Click("LEAGUES");
            See("0 free in IV");
            Click("Spain");
            See("Spain is full in Tier IV. Select another league below.");
            See("Button \"JOIN ESP\"");
            // The button is on screen but refuses the click. The direct UiDriver.Click returns
            // false at once, whereas Harness.Click would retry and then fail the test.
            Assert.False(UiDriver.Click("JOIN ESP"));
        }

        [Fact]
        public void Matches_browse_by_day_league_and_page_and_open_a_match()
        {
            Open("demo", "nav-seasons");
            int today;
            string live;
            // Today's fixtures and a live home team are read under the lock, so the count and the
            // status come from one moment. First throws if no fixture is live.
            lock (_state.Lock)
            {
                var now = DateTime.UtcNow;
                var day = _state.DayFixtures(_state.Today(now), now);
                today = day.Count;
                live = day.First(f => _state.Brief(f, null, now).status == "live").Home.Name;
            }
            See("TODAY  -  DAY 9");
            // Pages hold 24 matches, rounded up: 50 matches give (50 + 23) / 24 = 3 pages, shown
            // as "1 / 3   (50 matches)".
            See("1 / " + (today + 23) / 24 + "   (" + today + " matches)");
            Click(live);
            See("\"" + live.ToUpperInvariant() + "\"");
            Click("BACK TO SEASONS");
            // Expecting page 2 needs more than 24 fixtures today.
            Click("TODAY > >");
            See("2 / " + (today + 23) / 24);
            Click("ESP");
            See("(30 matches)");
            // After the ESP filter, the English division rows must leave the list.
            Gone("ENG  IV.");
            Click(">");
            // Today is day 9, so ">" steps the list to day 10.
            See("\"DAY 10\"");
            Click("TOURNAMENTS + CUPS");
            See("League stage 3");
        }

        [Fact]
        public void Leagues_show_the_pyramid_a_division_table_its_matchdays_and_players()
        {
            var t = Club("Demo Rovers", "demo");
            // Division index 7 of the first league is read without the lock; InDivision then seats
            // the club there.
            var d = _state.Leagues[0].Divisions[7];
            InDivision(t, d);
            // Any other seated club of that division, opened later from its table.
            string other = d.Slots.First(x => x != null && x != t).Name;
            Open("demo", "nav-seasons");
            Click("LEAGUES");
            See("TIER IV  -  DIVISION IV.1");
            Click("II.2");
            See("ENGLISH LEAGUE  II.2");
            Click("IV.1");
            Click(other);
            See("TEAM PAGE");
            Click("< BACK");
            Click("TABLE > MATCHES");
            // The matches view opens on matchday 3 of 30. Stepping back to matchday 2 gives a
            // finished match to open.
            See("MATCHDAY 3 / 30");
            Click("MATCHES > <");
            See("MATCHDAY 2 / 30");
            Click("Matchday 2");
            See("MATCH FINISHED");
            Click("BACK TO SEASONS");
            Click("PLAYERS");
            Click("Player demo");
            See("YOUR PUBLIC PROFILE");
        }

        [Fact]
        public void Tournaments_show_their_table_matches_players_and_teams()
        {
            Open("demo", "nav-seasons");
            Click("TOURNAMENTS");
            Click("EUROPA TOURNAMENT");
            See("The next clubs of Tier I");
            See("\"GD\"");
            Click("TABLE > MATCHES");
            See("LEAGUE STAGE 1  |  DAY 4");
            Click("FT");
            See("MATCH FINISHED");
            Click("BACK TO SEASONS");
            Click("PLAYERS");
            See("TOP SCORERS");
            Click("TEAMS");
            string entrant;
            // The first entrant of the europa competition is read under the lock and then clicked
            // by name in the TEAMS list.
            lock (_state.Lock) entrant = _state.Competitions.First(c => c.Key == "europa").Entrants[0].Name;
            Click(entrant);
            See("TEAM PAGE");
        }

        [Fact]
        public void Cups_show_their_bracket_players_and_teams()
        {
            Open("demo", "nav-seasons");
            Click("CUPS");
            See("ROUND OF 16  |  DAY 5");
            Click("SUPER CUP");
            See("QUARTER-FINALS  |  DAY 38");
            Click("CONTINENTAL CUP");
            Click("PLAYERS");
            See("TOP SCORERS");
            Click("TEAMS");
            See("English League, tier IV");
        }

        // ---- world cup --------------------------------------------------------------------

        [Fact]
        public void The_overview_shows_the_phase_my_nation_and_its_shortcuts()
        {
            Open("demo", "nav-worldcup");
            See("\"CAPTAIN NOMINATIONS\"");
            See("NOMINATIONS CLOSE IN");
            See("\"ENGLAND\"");
            See("Group D");
            Click("NOMINATE MYSELF AS CAPTAIN");
            // After the self-nomination, the overview shows that nominations are open.
            See("NOMINATIONS ARE OPEN");
            WorldCupAt(25);
            // With the clock moved to 25 minutes, clicking OVERVIEW again brings the group stage
            // onto the screen.
            Click("OVERVIEW");
            See("\"GROUP STAGE\"");
            Click("SEE THE MATCHES");
            See("GROUP MD 1");
        }

        [Fact]
        public void Nations_are_searched_filtered_and_open_their_history()
        {
            Open("demo", "nav-worldcup");
            Click("NATIONS");
            See("QUALIFICATION LINE");
            Click("NOT QUALIFIED");
            See("(8 nations)");
            Click("ALL");
            Set("Search a nation...", "germ");
            // The search narrows the list to Germany alone.
            See("(1 nations)");
            Click("Germany");
            See("World Cup 1: Champions");
            Click("OPEN TEAM PAGE");
            See("\"GERMANY\"");
            Click("< BACK");
            // Coming back from the team page keeps the search, so the list still holds one nation.
            See("(1 nations)");
        }

        [Fact]
        public void A_team_page_opens_after_the_squad_view_was_left_open()
        {
            // Leaving the squad selection open before switching tabs must not stop the team page
            // from opening.
            Open("demo", "nav-worldcup");
            Click("MY NATIONAL TEAM");
            Click("SQUAD SELECTION");
            Click("NATIONS");
            See("QUALIFICATION LINE");
            Set("Search a nation...", "germ");
            Click("Germany");
            Click("OPEN TEAM PAGE");
            See("\"GERMANY\"");
        }

        [Fact]
        public void A_player_nominates_himself_and_the_nation_votes()
        {
            Open("demo", "nav-worldcup");
            Click("CAPTAINS");
            Click("NOMINATE MYSELF");
            See("You are a candidate for captain of England.");
            See("NOMINEES  1 / 3");
            // At 12 minutes the edition is in its captain vote, so the overview offers voting.
            WorldCupAt(12);
            Click("OVERVIEW");
            Click("VOTE FOR YOUR CAPTAIN");
            Click("VOTE");
            See("Your vote for Player demo has been counted.");
            See("\"1 vote\"");
            See("\"VOTED\"");
            WorldCupAt(25);
            Click("CAPTAINS");
            // At 25 minutes the vote is over, and the single vote made demo England's captain.
            See("CAPTAIN: PLAYER DEMO");
        }

        [Fact]
        public void Nominations_close_for_a_nation_with_three_nominees()
        {
            Open("demo", "nav-worldcup");
            lock (_state.Lock)
                _state.WcCurrentEdition(DateTime.UtcNow).Nominees["ENG"] = new System.Collections.Generic.List<string> { "npc-ENG-1", "npc-ENG-2", "npc-ENG-3" };
            Click("CAPTAINS");
            See("There are 3 nominees already.");
            See("NOMINEES  3 / 3");
            Gone("NOMINATE MYSELF");
        }

        [Fact]
        public void The_captain_adds_and_removes_squad_players()
        {
            Open("demo", "nav-worldcup");
            // As sole nominee, demo is captain once the clock reaches 25 minutes, which is what
            // lets him edit the squad.
            Nominate("demo");
            WorldCupAt(25);
            Click("MY NATIONAL TEAM");
            Click("SQUAD SELECTION");
            // The squad starts at 21 of 26, so one removal gives 20 and one addition brings it
            // back to 21.
            See("SQUAD  21 / 26");
            See("As captain or vice-captain you choose up to 26 players of England.");
            Click("REMOVE");
            See("leaves the squad.");
            See("SQUAD  20 / 26");
            Click("ADD");
            See("joins the squad.");
            See("SQUAD  21 / 26");
        }

        [Fact]
        public void Groups_knockout_and_matches_show_the_tournament_and_open_its_matches()
        {
            Open("demo", "nav-worldcup");
            // At 45 minutes group and knockout matches have been played, so there are full-time
            // results to open.
            WorldCupAt(45);
            Click("GROUPS");
            See("Group A  -  MATCHES");
            Click("Group C");
            See("Group C  -  MATCHES");
            Click("KNOCKOUT");
            See("QUARTER-FINALS");
            See("SEMI-FINALS");
            Click("FULL TIME");
            See("MATCH FINISHED");
            Click("nav-worldcup");
            Click("MATCHES");
            Click("GROUP MD 2");
            See("Group A");
            // England plays in Group D, so the filter must drop Group A and keep Group D.
            Click("ONLY MY NATION");
            Gone("\"GROUP A\"");
            See("\"GROUP D\"");
            Click("England");
            See("MATCH FINISHED");
        }

        [Fact]
        public void Statistics_rank_players_and_nations()
        {
            Open("demo", "nav-worldcup");
            WorldCupAt(45);
            Click("STATISTICS");
            See("Top scorers");
            Click("Assists");
            See("\"Assists\"");
            Click("TEAMS");
            See("Goals scored");
            Click("Brazil");
            See("\"BRAZIL\"");
        }

        [Fact]
        public void History_shows_past_editions_the_hall_of_fame_and_the_locker_room()
        {
            Open("demo", "nav-worldcup");
            Click("HISTORY");
            See("WORLD CUP 1");
            See("CHAMPION CAPTAIN");
            Click("HALL OF FAME");
            See("All-time top scorers");
            Click("LOCKER ROOM");
            See("Biggest wins");
            See("\"WORLD CUP 1\"");
        }

        [Fact]
        public void A_tab_still_renders_when_the_background_poll_comes_while_it_loads()
        {
            Open("demo", "nav-worldcup");
            Click("HISTORY");
            See("CHAMPION CAPTAIN");
            Assert.True(UiDriver.Click("LOCKER ROOM"));
            // The editions leave in the frame that asks for the locker room; its reply comes in a later one.
            Assert.True(RunUntil(() => !UiDriver.Screen().Contains("CHAMPION CAPTAIN"), 5));
            // Finds the World Cup section element in whichever panel holds it. Q looks it up by
            // name, and First throws if no panel has it.
            var host = UiHost.Panels.Select(p => p.visualTree.Q("section-worldcup")).First(e => e != null);
            // The screen's 15-second poll comes due now.
            foreach (var item in Scheduler.Active.ToArray())
                if (item.element == host) item.RunIfDue(Scheduler.NowMs + 15000);
            // Each of the section's scheduled items was run as if 15 seconds had passed. That
            // fired its poll while the locker room reply was still pending, and the locker room
            // must still render.
            See("Biggest wins");
        }

        [Fact]
        public void A_player_of_the_national_team_is_written_to_from_the_world_cup()
        {
            // bob also gets an English character, which puts him in demo's national team list.
            GiveCharacter(_server, "bob");
            Open("demo", "nav-worldcup");
            Click("MY NATIONAL TEAM");
            Click("Player bob");
            Click("SEND EMAIL");
            See("NEW EMAIL");
            // The email form opens with bob's name already in its recipient field.
            See("TextField =Player bob");
        }

        // ---- arena ------------------------------------------------------------------------

        // A friendly of the club against a seeded club, played an hour ago.
        private void PlayedFriendly(Team home)
        {
            lock (_state.Lock)
            {
                // The away side is the first seated club of the first league's first division.
                var away = _state.Leagues[0].Divisions[0].Slots[0];
                var at = DateTime.UtcNow.AddHours(-1);
                // Expires equals the kickoff an hour ago, so the challenge is already past its
                // deadline. The challenge and its fixture share one Id.
                var c = new ArenaChallenge { Id = _state.NextArenaSeq(), Home = home, Away = away, At = at, Expires = at };
                // The fixture carries the "friendly" competition key and the day computed from its
                // kickoff time.
                c.Fixture = new Fixture { Id = c.Id, Comp = "friendly", Stage = "Friendly", Home = home, Away = away, Kickoff = at, Day = _state.Today(at) };
                _state.Challenges.Add(c);
            }
        }

        [Fact]
        public void A_captain_accepts_an_open_challenge()
        {
            Club("Demo Rovers", "demo");
            Open("demo", "nav-arena");
            See("DEMO ROVERS  |  CAPTAIN");
            // This is the existing open challenge the test accepts; once accepted, it must leave
            // the list.
            See("Looking for a test before the weekend.");
            Click("ACCEPT");
            See("Challenge accepted. The friendly is in your fixtures.");
            See("ARRANGED");
            Gone("Looking for a test before the weekend.");
            Click("FIXTURES");
            // The test expects the accepted friendly to be against Kingsmere United.
            See("Kingsmere United");
        }

        [Fact]
        public void A_captain_issues_a_challenge_for_a_day_and_cancels_it()
        {
            Club("Demo Rovers", "demo");
            Open("demo", "nav-arena");
            Click("ISSUE CHALLENGE");
            // Issuing with no day chosen is refused; clicking ar-slot then picks one.
            See("Pick a day for the friendly first.");
            Click("ar-slot");
            Set("A short message (optional)", "Who wants a game?");
            Click("ISSUE CHALLENGE");
            See("Challenge issued. It stays open for 5 hours.");
            See("YOUR CHALLENGE");
            See("Who wants a game?");
            // Issuing counts against the season's limit of 10 friendlies.
            See("Friendlies this season: 1 of 10");
            Click("CANCEL");
            See("Challenge withdrawn.");
            See("Nothing planned. Accept a challenge or issue your own.");
        }

        [Fact]
        public void A_played_friendly_is_in_the_results_and_opens_its_match()
        {
            PlayedFriendly(Club("Demo Rovers", "demo"));
            Open("demo", "nav-arena");
            Click("FIXTURES");
            Click("DETAILS");
            See("MATCH FINISHED");
        }

        [Fact]
        public void Rankings_list_players_and_teams_by_stat_and_scope()
        {
            PlayedFriendly(Club("Demo Rovers", "demo"));
            Open("demo", "nav-arena");
            Click("RANKINGS");
            // The single friendly from PlayedFriendly is counted here.
            See("1 friendlies");
            Click("FRIENDLIES");
            See("\"Player demo\"");
            Click("TEAMS");
            See("\"WINS\"");
            See("\"Ashford United\"");
            Click("THIS SEASON");
            See("\"Ashford United\"");
        }

        [Fact]
        public void Milestones_count_the_friendly_career()
        {
            PlayedFriendly(Club("Demo Rovers", "demo"));
            Open("demo", "nav-arena");
            Click("MILESTONES");
            See("YOUR FRIENDLY CAREER");
            See("\"Demo Rovers\"");
            // One friendly counts as 1 of the first milestone's 5.
            See("\"1 / 5\"");
        }

        [Fact]
        public void The_hall_of_fame_opens_the_record_match()
        {
            PlayedFriendly(Club("Demo Rovers", "demo"));
            Open("demo", "nav-arena");
            Click("HALL OF FAME");
            See("BIGGEST WIN");
            Click("BIGGEST WIN");
            See("MATCH FINISHED");
        }

        [Fact]
        public void Arena_chat_sends_a_message()
        {
            Open("demo", "nav-arena");
            Click("CHAT");
            See("Be the first to say something.");
            Set("Write a message", "Anyone for a friendly?");
            Click("SEND");
            See("\"Anyone for a friendly?\"");
            See("\"Player demo\"");

            // Two quick clicks on the tab poll twice from the same cursor: bob's line shows once.
            lock (_state.Lock)
                _state.ArenaChat.Add(new ArenaLine { Id = _state.NextArenaSeq(), Account = _state.FindAccount("bob"), Name = "bob", TeamShort = "", Text = "Friendly at eight?", At = DateTime.UtcNow });
            // Both clicks happen before any frame runs, so two polls leave with the same cursor.
            Assert.True(UiDriver.Click("CHAT") && UiDriver.Click("CHAT"));
            See("\"Friendly at eight?\"");
            // Runs frames for a full second so that both poll replies arrive before counting.
            RunUntil(() => false, 1);
            // Splitting on the text gives one more part than there are copies: one copy gives 2
            // parts, a duplicate gives 3.
            Assert.Equal(2, UiDriver.Screen().Split("Friendly at eight?").Length);
        }

        // ---- leaderboards -----------------------------------------------------------------

        [Fact]
        public void Leaderboards_list_players_and_teams_and_open_them()
        {
            GiveCharacter(_server, "bob");
            // Bob United joins no division, while Demo Rovers is seated in division 7 of the first
            // league, so the league filter must show only Demo Rovers.
            Club("Bob United", "bob");
            InDivision(Club("Demo Rovers", "demo"), _state.Leagues[0].Divisions[7]);
            Open("demo", "nav-rankings");
            See("TOP 15 PLAYERS  -  ALL SEASONS");
            Click("Player bob");
            See("PLAYER PROFILE");
            Click("nav-rankings");
            Click("SHOW > TEAMS");
            See("AVERAGE OVERALL");
            Click("Bob United");
            See("TEAM PAGE");
            Click("nav-rankings");
            Click("COMPETITION > LEAGUE");
            See("TOP 15 TEAMS  -  ALL SEASONS  -  LEAGUE");
            See("\"Demo Rovers\"");
            Gone("Bob United");
            Click("SHOW > PLAYERS");
            Click("APPEARANCES");
            See("\"Player demo\"");
            Click("COMPETITION > CUPS");
            See("TOP 15 PLAYERS  -  ALL SEASONS  -  CUP");
            // With the CUPS filter the player ranking must no longer list demo.
            Gone("\"Player demo\"");
        }
    }
}
