// The player locker, the player guide and the public calls no screen makes,
// through the UI against the game-server stand-in.
using System;
using System.Linq;
using EVTATRO.Client.Net;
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
    /// <summary>
    /// The class joins the engine collection because the engine and the server address are shared
    /// by the whole process.
    /// </summary>
    [Collection("Engine")]
    public class LockerTests : IDisposable
    {
        /// <summary>
        /// One account is enough here; every test acts on demo's first player.
        /// </summary>
        private readonly WebApplication _server = StartServer("demo:password123");
        private readonly State _state;
        private readonly Account _account;
        private readonly Player _player;

        /// <summary>
        /// GiveCharacter runs before the state is read, so _player is the live Player holding the
        /// made character. Tests change its Training fields before logging in, and the client picks
        /// those changes up when it loads.
        /// </summary>
        public LockerTests()
        {
            GiveCharacter(_server, "demo");
            _state = _server.Services.GetRequiredService<State>();
            _account = _state.FindAccount("demo");
            _player = _account.Players[0];
            Boot();
            ToLogin();
        }

        public void Dispose() => Stop(_server);

        // Logs in and opens one of the locker's tabs.
        private static void OpenLocker(string tab = "LOCKER")
        {
            // Waiting for "POSITION KITS" makes sure the locker has loaded before the tab is
            // clicked; the default "LOCKER" tab is clicked too.
            ToDashboard("demo");
            Open("nav-locker", "locker");
            See("POSITION KITS");
            Click(tab);
        }

        // A match that finished an hour ago with demo in the starting eleven: an "a…" id is a
        // friendly, a bare id a World Cup match.
        private void PlayedMatch(string id)
        {
            // Builds eleven players: index 0 is GK, 1 to 4 CB, 5 to 8 CM, and 9 and 10 ST. Only
            // index 10 carries the account id, so demo starts as a striker on the Alpha side and
            // Beta has no account at all. The short name is the first three letters upper-cased,
            // so "Alpha" gives "ALP".
            MatchSide Side(string name, string accountId) => new MatchSide
            {
                TeamId = name, Name = name, ShortName = name.Substring(0, 3).ToUpperInvariant(), Color1 = "#FFFFFF", Color2 = "#000000", Overall = 60,
                Players = Enumerable.Range(0, 11).Select(i => new MatchPlayer
                {
                    AccountId = i == 10 ? accountId : "", Name = name + " " + i, Overall = 60,
                    Position = i == 0 ? "GK" : i < 5 ? "CB" : i < 9 ? "CM" : "ST",
                }).ToList(),
            };
            // The match is dated an hour back, so it counts as finished for career figures and
            // awards.
            lock (_state.Lock) _state.Match(id, Side("Alpha", _account.Id), Side("Beta", ""), DateTime.UtcNow.AddHours(-1));
        }

        // The player's figures on My Player and on Home.
        private static AvatarView[] Figures()
        {
            // Picks the panel whose tree holds the My Player stage. Both figures sit in that same
            // tree, so their looks can be checked together.
            var root = UiHost.Panels.Select(p => p.visualTree).First(t => t.Q("dash-avatar-stage") != null);
            return new[] { root.Q("dash-avatar-stage").Q<AvatarView>(), root.Q("home-avatar").Q<AvatarView>() };
        }

        /// <summary>
        /// Pumps engine frames while waiting, since the client's calls only move on as frames run.
        /// It fails after 20 seconds, otherwise it returns the call's result.
        /// </summary>
        private static T Run<T>(Awaitable<T> call)
        {
            var awaiter = call.GetAwaiter();
            Assert.True(RunUntil(() => awaiter.IsCompleted, 20), "call did not finish");
            return awaiter.GetResult();
        }

        [Fact]
        public void An_owned_playstyle_is_put_to_use()
        {
            // GiveCharacter picked playstyles[0], so the second striker playstyle is a different
            // one; adding its id to Styles makes it owned, which brings up a USE button.
            var other = Seed.Position("ST").playstyles[1];
            _player.Training.Styles.Add(other.id);
            OpenLocker();
            Click("USE");
            See("Playstyle changed.");
            // The new playstyle name must reach the character in the server's state, not only the
            // screen.
            Assert.Equal(other.name, _player.Character.playstyleName);
            Open("nav-player", "myplayer");
            See("\"" + other.name + "\"");
        }

        [Fact]
        public void A_position_kit_changes_the_position_after_a_confirm()
        {
            // With exactly one kit the button reads "(1 KIT)"; the change needs a second click to
            // confirm.
            _player.Training.PositionKits = 1;
            OpenLocker();
            Click("CM");
            See("Central Midfielder");
            Click("CHANGE POSITION (1 KIT)");
            Click("CLICK AGAIN TO CONFIRM");
            See("Position changed.");
            Assert.Equal("CM", _player.Character.position);
            // The change used up the only kit.
            Assert.Equal(0, _player.Training.PositionKits);
        }

        [Fact]
        public void No_position_change_while_a_session_runs()
        {
            _player.Training.PositionKits = 1;
            ToDashboard("demo");
            Open("nav-training", "training");
            Click("Endurance Run");
            Click("START SESSION");
            // Waits until the server has recorded the running session before the locker is opened.
            RunUntil(() => _player.Training.Running != null, 5);
            Open("nav-locker", "locker");
            Click("CM");
            See("Wait for your training session to finish first.");
            // While the session runs, the change button cannot be clicked, and the position stays
            // ST, the GiveCharacter default.
            Assert.False(UiDriver.Click("CHANGE POSITION (1 KIT)"));
            Assert.Equal("ST", _player.Character.position);
        }

        [Fact]
        public void A_visa_kit_changes_the_nationality_everywhere()
        {
            _player.Training.VisaKits = 1;
            OpenLocker();
            See("CHOOSE ANOTHER NATION");
            Click("CHANGE");
            Click("France");
            Click("CHANGE NATIONALITY (1 KIT)");
            Click("CLICK AGAIN TO CONFIRM");
            See("Nationality changed.");
            // The nationality is stored as the three-letter code that GiveCharacter also used
            // ("ENG").
            Assert.Equal("FRA", _player.Character.nationality);
            Open("nav-player", "myplayer");
            See("FRA  FRANCE");
        }

        [Fact]
        public void The_playstyle_catalogue_tells_what_unlocks_one()
        {
            OpenLocker("PLAYSTYLES");
            // The character is a striker by GiveCharacter's default, so the catalogue is headed
            // for that position.
            See("Playstyles that fit your position (Striker)");
            Click("Target Man");
            See("TARGET MAN");
            See("HOW TO UNLOCK");
            See("Proficiency at ");
        }

        [Fact]
        public void Personality_shows_the_closest_other_and_compares_on_click()
        {
            OpenLocker("PERSONALITY");
            See("Closest: Leader");
            Click("Leader");
            See("Label \"LEADER\"");
        }

        [Fact]
        public void Career_statistics_follow_the_competition_and_season_filters()
        {
            // "a9001" is a friendly and "9002" a World Cup match. ALL counts 2 starts, FRIENDLIES
            // 1, LEAGUES 0 because neither is a league match, and SEASON 1 holds both.
            PlayedMatch("a9001");
            PlayedMatch("9002");
            OpenLocker("CAREER");
            See("2 starts");
            Click("FRIENDLIES");
            See("1 starts");
            Click("LEAGUES");
            See("0 starts");
            See("No matches played yet.");
            Click("ALL");
            Click("SEASON 1");
            See("2 starts");
        }

        [Fact]
        public void Awards_are_filtered_by_kind()
        {
            // A single friendly is enough for an individual award, but not for any tournament or
            // cup award.
            PlayedMatch("a9001");
            OpenLocker("AWARDS");
            See("Best Average Form");
            Click("TOURNAMENTS AND CUPS");
            See("NO AWARDS YET");
            Click("INDIVIDUAL");
            See("Best Average Form");
        }

        [Fact]
        public void The_store_takes_coins_and_refuses_what_they_do_not_cover()
        {
            OpenLocker("STORE");
            Click("sec-items");
            Click("Position Kit > BUY");
            See("Position Kit bought.");
            See("\"700\"");
            See("OWNED 1");
            // The bought kit is stored on the player in the server's state.
            Assert.Equal(1, _player.Training.PositionKits);

            // Spent elsewhere meanwhile: the card still offers the kit, the server refuses it.
            lock (_state.Lock) _player.Coins = 100;
            // The client still shows the earlier balance and offers the kit; the server checks 100
            // against the 400 price and refuses it.
            Click("Visa Kit > BUY");
            See("Not enough coins: Visa Kit costs 400.");
            Assert.Equal(0, _player.Training.VisaKits);
        }

        [Fact]
        public void A_purchase_counts_at_once_in_the_slot_header()
        {
            OpenLocker("STORE");
            Click("sec-outfit");
            Click("SOCKS");
            See("0 OF 2 OWNED");
            Click("Black Socks > BUY");
            See("Black Socks bought.");
            // The short wait requires the slot header to update straight after the purchase.
            See("1 OF 2 OWNED", 3);
        }

        [Fact]
        public void An_owned_item_is_worn_from_the_restroom()
        {
            // Owning the item is enough for it to be listed in the socks slot.
            _player.Training.Items.Add("socks_black");
            OpenLocker("RESTROOM");
            Click("slot-socks");
            Click("Black Socks");
            RunUntil(() => _player.Training.Worn.ContainsKey("socks"), 5);
            Assert.Equal("socks_black", _player.Training.Worn["socks"]);
            // Wearing the item writes its colour into the character's look text.
            Assert.Contains("socks=#121218", _player.Character.look);
            // Both figures must redraw from the updated look text.
            Assert.True(RunUntil(() => Figures().All(f => f.Look.Raw == _player.Character.look), 5));
        }

        [Fact]
        public void An_item_bought_in_the_store_shows_in_the_open_restroom_slot()
        {
            // The slot stays open while the store is used, so after the purchase it lists the new
            // item without being reopened.
            OpenLocker("RESTROOM");
            Click("slot-socks");
            Click("STORE");
            Click("sec-outfit");
            Click("SOCKS");
            Click("Black Socks > BUY");
            RunUntil(() => _player.Training.Items.Contains("socks_black"), 5);
            Click("RESTROOM");
            See("1 OF 2 OWNED");
            Click("Black Socks");
            RunUntil(() => _player.Training.Worn.ContainsKey("socks"), 5);
            Assert.Equal("socks_black", _player.Training.Worn["socks"]);
        }

        [Fact]
        public void A_makeup_kit_changes_the_colours_once()
        {
            // The skin tone is kept first so the change can be proved.
            int skin = _player.Character.skinTone;
            _player.Training.MakeupKits = 1;
            OpenLocker("RESTROOM");
            // With a kit in hand the swatches are offered at once, and there is no "CHOOSE NEW
            // COLOURS" button to click.
            Assert.False(UiDriver.Click("CHOOSE NEW COLOURS"));
            Click("rr-swatch-on > rr-swatch");
            Click("APPLY (USES 1 KIT)");
            See("Your new look is applied.");
            Assert.NotEqual(skin, _player.Character.skinTone);
            Assert.Equal(0, _player.Training.MakeupKits);
            Assert.True(RunUntil(() => Figures().All(f => f.Skin == _player.Character.skinTone), 5));
            // Once the only kit is used, the restroom goes back to explaining what a kit does.
            See("A Makeup Kit lets you change");
        }

        [Fact]
        public void The_player_guide_reads_its_tabs_from_the_server()
        {
            ToDashboard("demo");
            Open("nav-info", "info");
            See("EFFECT GUIDE");
            Click("BACKGROUNDS");
            See("Raised in a club academy");
            Click("PERSONALITIES");
            See("HOT-HEADED");
            Click("BODY & FOOT");
            See("PREFERRED FOOT");
        }

        /// <summary>
        /// These calls go straight through the client's API classes, with no screen involved; a
        /// fresh ApiClient logs in first.
        /// </summary>
        [Fact]
        public void The_public_buy_and_match_info_calls_answer()
        {
            PlayedMatch("a9001");
            var api = new ApiClient();
            Assert.True(Run(new AuthService(api).LoginAsync("demo", "password123")).Ok);
            var game = new GameApi(api);
            // Buying team_kit leaves 400 coins; player_kit is then refused with an error code, and
            // the balance stays 400.
            Assert.Equal(400, Run(game.BuyStoreItemAsync("team_kit")).Data.coins);
            var refused = Run(game.BuyStoreItemAsync("player_kit"));
            Assert.Equal("not_enough_coins", refused.ErrorCode);
            Assert.Equal(400, _player.Coins);
            // Match info for the friendly names the Alpha side as team A, as PlayedMatch built it.
            Assert.Equal("Alpha", Run(game.GetMatchInfoAsync("a9001")).Data.teamA.name);
        }
    }
}
