// Character creation through the UI against the game-server stand-in.
using GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine.UIElements;
using Xunit;
using static EVTATRO.Tests.Harness;

namespace EVTATRO.Tests
{
    [Collection("Engine")]
    public class CharacterTests : System.IDisposable
    {
        /// <summary>
        /// Each test instance starts its own server with the one account given here, and Dispose
        /// stops it. Field initializers run before the constructor body, so the server is up before
        /// Boot runs.
        /// </summary>
        private readonly WebApplication _server = StartServer("demo:password123");

        public CharacterTests()
        {
            Boot();
            ToLogin();
        }

        public void Dispose() => Stop(_server);

        /// <summary>
        /// Reads the first player of the demo account straight from the server's State, so
        /// assertions check what was saved rather than what the UI shows.
        /// </summary>
        private Player Demo => _server.Services.GetRequiredService<State>().FindAccount("demo").Players[0];

        private static void LogIn()
        {
            Set("login-identifier", "demo");
            Set("login-password", "password123");
            Click("btn-login");
            // Waits for the player-choice screen, so later clicks never race the login.
            See("CHOOSE YOUR PLAYER");
        }

        // Player information filled in, then on to the physical step.
        private static void PassStep0()
        {
            Click("CREATE");
            See("#page-0");
            Set("f-name", "Alex Morgan");
            Set("f-nick", "Lexi");
            Click("Choose nationality");
            // The nationality is picked by confederation and then by country. The first test
            // expects it stored as "NGA".
            Click("CAF");
            Click("Nigeria");
            Click("btn-next");
            See("#page-1");
        }

        // From the physical step to the overview: tall, left-footed centre back, Academy, Leader, Stopper.
        private static void PassSteps1To3()
        {
            Set("f-height", "192");
            Click("LEFT");
            Click("btn-next");
            Click("node-CB");
            See("#pos-badge \"CB\"");
            Click("btn-next");
            Click("ACADEMY");
            Click("LEADER");
            Click("STOPPER");
            Click("btn-next");
            See("#btn-next \"CREATE PLAYER\"");
        }

        [Fact]
        public void Five_steps_create_the_player_and_open_the_dashboard()
        {
            LogIn();
            PassStep0();
            PassSteps1To3();
            Click("btn-next");
            See("#success-name \"ALEX MORGAN\"");
            See("#nav-dashboard");
            var c = Demo.Character;
            // A tuple assertion compares all five saved fields in one step.
            Assert.Equal(("Alex Morgan", "NGA", 192, "left", "CB"), (c.name, c.nationality, c.heightCm, c.preferredFoot, c.position));
            Assert.Equal(("Academy", "Leader", "Stopper"), (c.backgroundName, c.personalityName, c.playstyleName));
        }

        [Fact]
        public void A_saved_draft_resumes_at_its_step_after_logging_in_again()
        {
            LogIn();
            PassStep0();
            Set("f-height", "192");
            See("#save-note \"Draft saved to your account\"");
            // Waits until the server-side draft holds the height, so logging out cannot overtake
            // the save.
            RunUntil(() => Demo.Draft?.data?.heightCm == 192, 3);
            Click("create-logout");
            Click("btn-play");
            See("#btn-login");
            LogIn();
            // After logging in again the slot still shows no player. CREATE then resumes on page 1
            // with the saved height, and Back shows the page-0 name restored.
            See("NOT CREATED YET");
            Click("CREATE");
            See("#page-1");
            See("#f-height =192");
            Click("btn-back");
            See("#f-name \"NAME\" =Alex Morgan");
        }

        [Fact]
        public void An_invalid_field_blocks_next_and_the_step_buttons()
        {
            LogIn();
            Click("CREATE");
            See("#page-0");
            // "A" has one letter, below the two-letter minimum named in the messages checked
            // below.
            Set("f-name", "A");
            Set("f-nick", "Lexi");
            // Jumping straight to step 3 is refused like Next. The test expects a general message
            // plus a message under the field.
            Click("step-3");
            See("#create-message \"Enter your player name (2-24 letters).\"");
            See("#e-name \"Enter a name with 2-24 letters.\"");
            Click("btn-next");
            // Works on the screen text, so it checks that the substring "#page-1" is absent.
            Assert.DoesNotContain("#page-1", UiDriver.Screen());
        }

        [Fact]
        public void A_details_popup_opens_without_choosing_its_tile()
        {
            LogIn();
            PassStep0();
            PassSteps1To3();
            Click("edit-3");
            // Exactly one "#page-" in the screen text splits it into two parts, so only the edited
            // page remains.
            Assert.True(RunUntil(() => UiDriver.Screen().Split("#page-").Length == 2, 2));   // the other pages slid away
            Click("i");   // the first tile's: STREET
            See("+  Tricky on the ball");
            Click("X");
            Click("btn-next");
            See("Academy (permanent)");
        }

        [Fact]
        public void A_player_made_meanwhile_is_opened_instead()
        {
            LogIn();
            PassStep0();
            PassSteps1To3();
            // Creates a character on the server while the UI still holds the draft. Pressing Next
            // then opens that player, shown as "PLAYER DEMO", instead of creating Alex Morgan.
            GiveCharacter(_server, "demo");
            Click("btn-next");
            See("#success-name \"PLAYER DEMO\"");
            See("#nav-dashboard");
        }
    }
}
