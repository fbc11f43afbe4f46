// Training: plan a session by click and drag, its preview, a session running to its end
// with the report in the inbox, the dev day advance, and the injured-only-recovery rule, through the UI
// against the game-server stand-in.
using System.Linq;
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
    /// xUnit never runs classes of the same collection in parallel, so test classes marked "Engine"
    /// take turns at the harness's static UI calls.
    /// </summary>
    [Collection("Engine")]
    public class TrainingTests : System.IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, and xUnit makes a new instance
        /// per fact, so every test gets its own server holding the demo account.
        /// </summary>
        private readonly WebApplication _server = StartServer("demo:password123");
        private readonly Player _player;

        /// <summary>
        /// The character is given before the client boots, so Players[0] exists when it is looked
        /// up, and every test begins on the dashboard.
        /// </summary>
        public TrainingTests()
        {
            GiveCharacter(_server, "demo");
            // _player is the server's own object; tests change it directly, under the state's
            // lock, to set up limits the UI must then show.
            _player = _server.Services.GetRequiredService<State>().FindAccount("demo").Players[0];
            Boot();
            ToLogin();
            ToDashboard("demo");
        }

        public void Dispose() => Stop(_server);

        /// <summary>
        /// The expected text ends in an open quote, so it matches the sub-header for any day number
        /// and waits until the training screen is drawn.
        /// </summary>
        private static void OpenTraining()
        {
            Click("nav-training");
            See("#trn-sub \"DAY ");
        }

        /// <summary>
        /// Agility Ladder is 15 min and Endurance Run 25 min, as their card lines show in the next
        /// test, so two picks give a 40 min session.
        /// </summary>
        [Fact]
        public void Clicked_modules_fill_the_slots_in_order_and_the_preview_follows()
        {
            OpenTraining();
            Click("Agility Ladder");
            Click("Endurance Run");
            See("\"40 min\"");
            See("EXPECTED SKILL GAINS");
            See("\"Stamina\"");
            Click("X");                          // the first slot's remove
            // Removing the first slot takes away the 15 min module, leaving 40 - 15 = 25.
            See("\"25 min\"");
            Assert.DoesNotContain("AMATEUR  |  MEDIUM  |  15 MIN", UiDriver.Screen());
            Click("trn-clear");
            See("#trn-start \"PICK MODULES\"");
            See("Choose modules to see what this session will do");
        }

        [Fact]
        public void A_card_dragged_onto_a_filled_slot_replaces_its_module()
        {
            OpenTraining();
            Click("Agility Ladder");
            See("AMATEUR  |  MEDIUM  |  15 MIN");
            // The panel is found by the one whose tree holds the slot row, and the drag is faked
            // as down, move and up events at the card and slot centres.
            var root = UiHost.Panels.Select(p => p.visualTree).First(t => t.Q("trn-slots") != null);
            var card = root.Query(className: "mod-card").ToList().First(c => c.Q<Label>(className: "mod-title").text == "Endurance Run");
            var slot = root.Q(className: "trn-slot");
            Vector3 from = card.worldBound.center, to = slot.worldBound.center;
            EventDispatch.Send(card, new PointerDownEvent { position = from });
            EventDispatch.Send(card, new PointerMoveEvent { position = to });
            EventDispatch.Send(card, new PointerUpEvent { position = to });
            // A total of 25 min rather than 15 + 25 = 40 shows the drop replaced the slot's module
            // instead of adding a second one.
            See("AMATEUR  |  EASY  |  25 MIN");
            Assert.DoesNotContain("AMATEUR  |  MEDIUM  |  15 MIN", UiDriver.Screen());
            See("\"25 min\"");
        }

        [Fact]
        public void A_started_session_runs_to_its_end_and_mails_its_report()
        {
            OpenTraining();
            Click("Agility Ladder");
            See("#trn-start \"START SESSION\"");
            // Starting the session marks it as the first of three; the report later lands in the
            // inbox titled for day 1.
            Click("trn-start");
            See("SESSION 1 OF 3 RUNNING");
            See("#trn-timer-sub \"remaining\"");
            See("Session complete. Your training report is in the inbox.", 15);
            See("NEXT: SESSION 2 OF 3");
            Click("nav-inbox");
            Click("Training report - day 1");
            See("SKILL CHANGES");
            See("\"Agility\"");
        }

        [Fact]
        public void Used_up_sessions_refuse_a_pick_until_the_dev_day_advance()
        {
            // Filling the used count up to the per-day limit makes the screen open already
            // exhausted.
            lock (_server.Services.GetRequiredService<State>().Lock) _player.Training.SessionsUsed = TrainingRoutes.SessionsPerDay;
            OpenTraining();
            See("ALL 3 SESSIONS USED");
            Click("Agility Ladder");
            See("#toast \"All 3 sessions are used today.");
            // The start button still asking for modules shows the pick was refused, not just the
            // toast raised.
            Assert.Contains("#trn-start \"PICK MODULES\"", UiDriver.Screen());
            // The dev button moves to day 2, and the used count starts again at session 1.
            Click("trn-dev-next");
            See("#trn-sub \"DAY 2\"");
            See("NEXT: SESSION 1 OF 3");
            Click("Agility Ladder");
            See("#trn-start \"START SESSION\"");
        }

        [Fact]
        public void An_injured_player_may_pick_only_a_recovery_regime()
        {
            // Two injury days show up as "2 DAY(S) LEFT" and lock out normal modules.
            lock (_server.Services.GetRequiredService<State>().Lock) _player.Character.injuryDays = 2;
            OpenTraining();
            See("INJURED: 2 DAY(S) LEFT");
            Click("Agility Ladder");
            See("#toast \"You are injured. Only recovery regimes are available.\"");
            Assert.Contains("#trn-start \"PICK MODULES\"", UiDriver.Screen());
            // Switching to the RECOVERY regime first is what makes Full Rest pickable, and the
            // start button then names a recovery session.
            Click("RECOVERY");
            Click("Full Rest");
            See("#trn-start \"START RECOVERY SESSION\"");
        }
    }
}
