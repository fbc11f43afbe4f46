// Seasons, World Cup, Arena and leaderboards (jobs L1-L5, O1-O3, O5-O9, P1-P8, Q1) through the UI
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
    [Collection("Engine")]
    public class CompetitionTests : IDisposable
    {
        private readonly WebApplication _server = StartServer("demo:password123", "bob:password123");
        private readonly State _state;

        public CompetitionTests()
        {
            _state = _server.Services.GetRequiredService<State>();
            Boot();
            ToLogin();
        }

        public void Dispose() => Stop(_server);

        // A club made straight in the server's state with the account as its captain.
        private Team Club(string name, string captain)
        {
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

        // Logs in with a made character and opens a dashboard section.
        private void Open(string user, string section)
        {
            GiveCharacter(_server, user);
            ToDashboard(user);
            Click(section);
        }

        // Moves the World Cup clock so the current edition is that many minutes old.
        private void WorldCupAt(double minutes)
        {
            lock (_state.Lock) _state.WorldCupOrigin = DateTime.UtcNow.AddMinutes(-minutes);
        }

        // ---- seasons ----------------------------------------------------------------------

        [Fact]
        public void A_captain_enters_his_team_in_a_league_from_the_banner()
        {
            var t = Club("Demo Rovers", "demo");
            Open("demo", "nav-seasons");
            See("JOIN ENG");
            Click("LEAGUES");
            Click("Spain");
            Click("JOIN ESP");
            See("Demo Rovers joined the Spanish League, division IV.");
            See("\"ESP IV.");
            Assert.Equal("ESP", t.Division.League.Key);
        }

        [Fact]
        public void Matches_browse_by_day_league_and_page_and_open_a_match()
        {
            Open("demo", "nav-seasons");
            int today;
            lock (_state.Lock) today = _state.DayFixtures(_state.Today(DateTime.UtcNow), DateTime.UtcNow).Count;
            See("TODAY  -  DAY 9");
            See("1 / " + (today + 23) / 24 + "   (" + today + " matches)");
            Click("TODAY > >");
            See("2 / " + (today + 23) / 24);
            Click("ESP");
            See("(30 matches)");
            Assert.DoesNotContain("ENG  IV.", UiDriver.Screen());
            Click(">");
            See("\"DAY 10\"");
            Click("TOURNAMENTS + CUPS");
            See("CHAMPIONS TOURNAMENT");
            Click("League stage 3");
            See("BACK TO SEASONS");
        }

        [Fact]
        public void Leagues_show_the_pyramid_a_division_table_its_matchdays_and_players()
        {
            var t = Club("Demo Rovers", "demo");
            string other;
            lock (_state.Lock)
            {
                var d = _state.Leagues[0].Divisions[7];
                _state.Place(t, d, DateTime.MinValue);
                other = d.Slots.First(x => x != null && x != t).Name;
            }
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
            See("MATCHDAY 3 / 30");
            Click("MATCHES > <");
            See("MATCHDAY 2 / 30");
            Click("Demo Rovers");
            See("BACK TO SEASONS");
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
            See("BACK TO SEASONS");
            Click("BACK TO SEASONS");
            Click("PLAYERS");
            See("TOP SCORERS");
            Click("TEAMS");
            See("English League, tier I");
            Click("English League, tier I");
            See("XXXX", 3);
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
    }
}
