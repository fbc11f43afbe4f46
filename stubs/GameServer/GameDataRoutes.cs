// Plain stand-in for the game server: the game-data catalogue and the trait info, from the seed.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class GameDataRoutes
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/game-data", () => Results.Ok(Seed.GameData));
            Auth.Game(app).MapGet("/info", () => Results.Ok(Seed.Info));
        }
    }
}
