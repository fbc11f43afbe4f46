// Plain stand-in for the game server: support contacts, categories and FAQ.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class SupportRoutes
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/support/info", () => Results.Ok(Seed.Support));
        }
    }
}
