// Plain stand-in for the game server: who is calling (Bearer token) and the error replies.
using System.Threading.Tasks;
using Game.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace GameServer
{
    /// <summary>
    /// The caller of a game route: a handler parameter <c>Caller me</c> is bound from the
    /// Authorization header. Routes mapped on <see cref="Auth.Game"/> never see a null caller.
    /// </summary>
    public sealed class Caller
    {
        public State State;
        public Session Session;
        public Account Account;
        public Player Player;   // the selected player slot

        public static ValueTask<Caller> BindAsync(HttpContext ctx)
        {
            return ValueTask.FromResult(Auth.Find(ctx));
        }
    }

    public static class Auth
    {
        /// <summary>The caller behind "Authorization: Bearer &lt;access token&gt;", or null.</summary>
        public static Caller Find(HttpContext ctx)
        {
            string header = ctx.Request.Headers.Authorization;
            if (header == null || !header.StartsWith("Bearer ")) return null;
            var state = ctx.RequestServices.GetRequiredService<State>();
            lock (state.Lock)
            {
                var s = state.FindAccess(header.Substring(7).Trim());
                if (s == null) return null;
                return new Caller { State = state, Session = s, Account = s.Account, Player = s.Account.Players[s.Slot - 1] };
            }
        }

        /// <summary>Routes that need a signed-in caller: 401 without a valid access token.</summary>
        public static RouteGroupBuilder Game(WebApplication app)
        {
            var group = app.MapGroup("");
            group.AddEndpointFilter(async (c, next) =>
            {
                var me = Find(c.HttpContext);
                if (me == null) return Error(401, "unauthorized", "Please log in.");
                return me.Account.Disabled ? Error(403, "account_disabled", "This account has been disabled.") : await next(c);
            });
            return group;
        }

        /// <summary>A non-2xx reply the client reads as ErrorResponse { code, message }.</summary>
        public static IResult Error(int status, string code, string message)
        {
            return Results.Json(new ErrorResponse { code = code, message = message }, statusCode: status);
        }
    }
}
