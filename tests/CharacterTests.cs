// Character creation (jobs D1-D5) through the UI against the game-server stand-in.
using Microsoft.AspNetCore.Builder;
using Xunit;
using static EVTATRO.Tests.Harness;

namespace EVTATRO.Tests
{
    [Collection("Engine")]
    public class CharacterTests : System.IDisposable
    {
        private readonly WebApplication _server = StartServer("demo:password123");

        public CharacterTests()
        {
            Boot();
            ToLogin();
        }

        public void Dispose() => Stop(_server);

        [Fact]
        public void Scratch_helper()
        {
            GiveCharacter(_server, "demo");
            ToDashboard("demo");
            See("Player demo");
        }
    }
}
