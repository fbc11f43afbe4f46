// Match viewing and the sandbox through the UI against the
// game-server stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using EVTATRO.Client.Audio;
using GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static EVTATRO.Tests.Harness;

namespace EVTATRO.Tests
{
    /// <summary>
    /// Each test gets a fresh instance of this class, so every test starts its own server with the
    /// demo account, boots the client and logs in to the dashboard. The "Engine" collection keeps
    /// these tests from running in parallel with the other classes that share the engine.
    /// </summary>
    [Collection("Engine")]
    public class MatchTests : IDisposable
    {
        private readonly WebApplication _server = StartServer("demo:password123");
        private readonly State _state;
        /// <summary>
        /// Clip names in the order they were played, filled from the static AudioSource.Played
        /// event. One test clears it part-way so that only later sounds count.
        /// </summary>
        private readonly List<string> _played = new List<string>();

        public MatchTests()
        {
            // The server's shared State is looked up once so tests can read and change it
            // directly; every read and write below takes _state.Lock, because the server uses the
            // same object from its own threads.
            _state = _server.Services.GetRequiredService<State>();
            GiveCharacter(_server, "demo");
            // Subscribed before Boot so that sounds played while booting and logging in are
            // recorded as well.
            AudioSource.Played += OnPlayed;
            Boot();
            ToLogin();
            ToDashboard("demo");
        }

        public void Dispose()
        {
            // Played is static, so the handler must be removed; otherwise this instance would keep
            // filling a dead list while later tests run.
            AudioSource.Played -= OnPlayed;
            // The audio switches are static and the sound test turns music and effects off, so all
            // three are switched back on for the next test.
            AudioManager.MusicOn = AudioManager.SfxOn = AudioManager.CrowdOn = true;
            Stop(_server);
        }

        private void OnPlayed(AudioSource src, AudioClip clip, float volume) => _played.Add(clip.name);

        // From the match centre: makes the simulation teams and starts Sim Rovers v Sim United,
        // then lets it run at this speed once the client has sent "play".
        private MatchRun StartSandbox(float speed)
        {
            Click("nav-match");
            Click("CREATE SIMULATION TEAMS");
            See("Sim Rovers  (");
            Click("START MATCH");
            See("SIM ROVERS");
            // Assigned inside the polled lambda, so after RunUntil it holds the last match found
            // under "sbx1".
            MatchRun run = null;
            Assert.True(RunUntil(() =>
            {
                lock (_state.Lock)
                {
                    run = _state.FindMatch("sbx1");
                    // The sandbox only counts as started once the server has the match and its
                    // state reports it unpaused.
                    return run != null && !run.State(DateTime.UtcNow, 0, 0, "").paused;
                }
            }));
            // Set under the lock after the unpaused check, so the client's "play" cannot overwrite
            // the speed chosen here.
            lock (_state.Lock) run.Control("speed", speed, DateTime.UtcNow);
            return run;
        }

        // Today's fixtures of the season, in kick-off order.
        private List<Fixture> Day(int offset)
        {
            // The offset counts days from the server's today: 0 gives today's fixtures and -1
            // gives yesterday's. The same `now` is used for both calls, so the day and the fixture
            // list agree.
            lock (_state.Lock)
            {
                var now = DateTime.UtcNow;
                return _state.DayFixtures(_state.Today(now) + offset, now);
            }
        }

        [Fact]
        public void A_sandbox_match_is_set_up_started_and_played_to_full_time()
        {
            // At speed 60 the whole match fits well inside the 30-second wait for FULL TIME below.
            StartSandbox(60f);
            See("1ST HALF");
            // Only a player on the pitch gets the command panel.
            Assert.DoesNotContain("YOUR PLAYER", UiDriver.Screen());
            See("FULL TIME", 30);
            Click("HIGHLIGHTS");
            See("Kick-off!");
            Click("TEAM STATS");
            See("POSSESSION");
        }

        [Fact]
        public void The_match_music_crowd_and_sounds_follow_the_feed()
        {
            StartSandbox(6f);
            // A slower speed leaves time to hear the kick-off sting and a kick effect; on failure
            // the message lists every clip that was played.
            Assert.True(RunUntil(() => _played.Contains("Sting.Kickoff") && _played.Any(n => n.StartsWith("Sfx.Kick"))), string.Join(",", _played));
            Assert.Contains("Music.Match", _played);
            Assert.Contains("CrowdBase", _played);

            Click("MUSIC");
            Click("FX");
            // Emptied only after the two toggles, so any clip still playing before the switch does
            // not count.
            _played.Clear();
            // RunUntil must time out after two seconds with nothing played: once MUSIC and FX are
            // clicked, no clip at all may start.
            Assert.False(RunUntil(() => _played.Count > 0, 2), string.Join(",", _played));
        }

        [Fact]
        public void A_live_season_match_is_watched_with_its_tabs()
        {
            var now = DateTime.UtcNow;
            // The latest of today's fixtures whose kick-off has already passed. Last throws if no
            // fixture today has kicked off yet.
            var f = Day(0).Last(x => x.Kickoff <= now);
            Click("nav-seasons");
            Click(f.Home.Name);
            // The match header shows the home team's name in capitals.
            See(f.Home.Name.ToUpperInvariant());
            See("BACK TO SEASONS");
            Click("LINEUPS");
            See(f.Home.Squad[0].Name);
            Click("PLAYER STATS");
            See("DISTANCE");
            Click("TEAM STATS");
            See("POSSESSION");
            Click("HIGHLIGHTS");
            See("Kick-off!");
            Click("COMMENTARY");
            See("Welcome to");
            Click("BACK TO SEASONS");
            See("Click a match to watch it live or to see its statistics.");
        }

        [Fact]
        public void A_finished_match_shows_its_result_and_one_not_started_tells_its_kickoff()
        {
            var now = DateTime.UtcNow;
            // Picked more than a minute ahead so the match is still unstarted by the time the test
            // clicks it.
            var next = Day(0).First(x => x.Kickoff > now.AddSeconds(60));
            int home = 0, away = 0;
            // A result other than 0-0, so the TEAM STATS headline can't match by chance.
            var done = Day(-1).First(x => { lock (_state.Lock) _state.Finished(x, now, out home, out away); return home + away > 0; });
            Click("nav-seasons");
            // Steps the seasons view back one day, to the same day Day(-1) read from.
            Click("<");
            Click(done.Home.Name);
            See("MATCH FINISHED");
            See("FULL TIME");
            Click("TEAM STATS");
            // The headline is built as "home - away", for example "2 - 1" for a 2-1 win.
            See(home + " - " + away);

            Click("BACK TO SEASONS");
            Click("TODAY");
            Click(next.Home.Name);
            See("This match has not started yet. It kicks off at");
        }

        [Fact]
        public void An_arena_friendly_is_watched_from_the_fixtures()
        {
            Fixture f;
            lock (_state.Lock)
            {
                var now = DateTime.UtcNow;
                // A friendly between the first slot of the first division in each of the first two
                // leagues. Dating it twenty seconds back puts the match under way as soon as it is
                // added.
                var c = new ArenaChallenge { Id = _state.NextArenaSeq(), Home = _state.Leagues[0].Divisions[0].Slots[0], Away = _state.Leagues[1].Divisions[0].Slots[0], At = now.AddSeconds(-20) };
                // The fixture shares the challenge's id and is dated on the server's today, so the
                // arena's fixture list shows it.
                c.Fixture = f = new Fixture { Id = c.Id, Comp = "friendly", Stage = "Friendly", Home = c.Home, Away = c.Away, Kickoff = c.At, Day = _state.Today(now) };
                _state.Challenges.Add(c);
            }
            Click("nav-arena");
            Click("FIXTURES");
            Click("WATCH");
            // The match header shows the away team's name in capitals.
            See(f.Away.Name.ToUpperInvariant());
            See("1ST HALF");
        }

        // Demo, England's only nominee, becomes its captain and starts its first World Cup match,
        // which kicked off ten seconds ago.
        private void PlayForEngland()
        {
            lock (_state.Lock)
            {
                var now = DateTime.UtcNow;
                // The origin is set twice under one lock. First the edition is looked up with the
                // origin fifteen minutes back and England's nominee list is written into it.
                _state.WorldCupOrigin = now.AddMinutes(-15);
                // Replaces England's whole nominee list with demo's account id, making demo the
                // only nominee.
                _state.WcCurrentEdition(now).Nominees["ENG"] = new List<string> { _state.FindAccount("demo").Id };
                // Then the origin moves back another five minutes and ten seconds, which is what
                // makes the match described in the helper's comment current.
                _state.WorldCupOrigin = now.AddMinutes(-20).AddSeconds(-10);
            }
            Click("nav-worldcup");
            Click("MATCHES");
            Click("England");
            See("ENGLAND");
        }

        [Fact]
        public void Your_player_takes_commands_in_a_live_world_cup_match()
        {
            PlayForEngland();
            See("YOUR PLAYER");
            Click("AUTO");
            See("Carried out");
            // The second AUTO comes straight after the first, so it is refused with "Too soon".
            Click("AUTO");
            See("Too soon");
        }

        [Fact]
        public void A_player_in_the_match_opens_his_profile_card_and_full_profile()
        {
            PlayForEngland();
            Click("LINEUPS");
            // In the lineups, demo's player is listed as "Player demo".
            Click("Player demo");
            See("PLAYER PROFILE");
            Click("VIEW FULL PROFILE");
            // The full profile opens in the team section of the client.
            See("#section-team");
        }
    }
}
