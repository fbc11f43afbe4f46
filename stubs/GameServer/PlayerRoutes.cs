// Plain stand-in for the game server: settings, the player slots and picking one.
using System.Linq;
using Game.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class PlayerRoutes
    {
        public static void Map(WebApplication app)
        {
            var g = Auth.Game(app);

            g.MapGet("/settings", (Caller me) =>
            {
                lock (me.State.Lock) return Results.Ok(me.Account.Settings);
            });

            g.MapPut("/settings", (Caller me, SettingsDto s) =>
            {
                lock (me.State.Lock) me.Account.Settings = s;
                return Results.NoContent();
            });

            g.MapGet("/players", (Caller me) =>
            {
                lock (me.State.Lock) return Results.Ok(Players(me.State, me.Account));
            });

            // The new access token carries the slot; the session's refresh token keeps it too.
            g.MapPost("/players/select", (Caller me, SelectPlayerRequest req) =>
            {
                if (req.slot < 1 || req.slot > State.SlotCount) return Auth.Error(400, "invalid_slot", "There is no such player place.");
                lock (me.State.Lock)
                {
                    if (!me.Account.IsUnlocked(req.slot))
                        return Auth.Error(403, "slot_locked", "Buy a Player Kit in the store to open this place.");
                    return Results.Ok(new SelectPlayerResponse
                    {
                        accessToken = me.State.SelectSlot(me.Session, req.slot),
                        expiresInSeconds = State.AccessSeconds,
                        hasCharacter = me.Account.Players[req.slot - 1].Character != null,
                    });
                }
            });
        }

        private static PlayersDto Players(State st, Account a)
        {
            return new PlayersDto
            {
                activeSlot = a.ActiveSlot,
                kitLimit = State.SlotCount - 1,
                kitsBought = a.KitsBought,
                kitsAvailable = a.KitsAvailable,
                slots = a.Players.Select(p => Slot(st, a, p)).ToArray(),
            };
        }

        private static PlayerSlotDto Slot(State st, Account a, Player p)
        {
            var c = p.Character;
            if (c == null)
                return new PlayerSlotDto { slot = p.Slot, state = !a.IsUnlocked(p.Slot) ? "locked" : p.Draft != null ? "pending" : "empty" };
            return new PlayerSlotDto
            {
                slot = p.Slot, state = "player", name = c.name, position = c.position, nationality = c.nationality,
                age = c.age, overall = c.overall, gender = c.gender, skinTone = c.skinTone, eyeColor = c.eyeColor,
                hairStyle = c.hairStyle, hairColor = c.hairColor, look = c.look, teamName = st.TeamOf(p)?.Name,
            };
        }
    }
}
