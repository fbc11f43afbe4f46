// Plain stand-in for the game server: the player's support tickets.
using System;
using System.Linq;
using Game.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class TicketRoutes
    {
        public static void Map(WebApplication app)
        {
            var g = Auth.Game(app);

            g.MapGet("/support/tickets", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var mine = Mine(me).OrderByDescending(t => t.Updated).ToList();
                    return Results.Ok(new TicketListDto { open = mine.Count(t => t.Status != "closed"), tickets = mine.Select(Brief).ToArray() });
                }
            });

            g.MapGet("/support/tickets/{id}", (Caller me, long id) =>
            {
                lock (me.State.Lock)
                {
                    var t = Mine(me).FirstOrDefault(x => x.Id == id);
                    if (t == null) return NotFound();
                    return Results.Ok(new TicketDto { ticket = Brief(t), messages = t.Messages.ToArray() });
                }
            });

            g.MapPost("/support/tickets", (Caller me, NewTicketRequest req) =>
            {
                var subject = (req.subject ?? "").Trim();
                var body = (req.body ?? "").Trim();
                if (string.IsNullOrEmpty(req.category)) return Auth.Error(400, "invalid_ticket", "Choose a category.");
                if (subject.Length == 0 || body.Length == 0) return Auth.Error(400, "invalid_ticket", "Write a subject and describe your question.");
                lock (me.State.Lock)
                {
                    if (TooMany(me)) return TooManyError();
                    var t = new SupportTicket { Id = me.State.Social.Tickets.Count + 1, Owner = me.Account, Category = req.category, Subject = subject };
                    Add(me, t, body);
                    me.State.Social.Tickets.Add(t);
                    return Results.Ok(SocialRoutes.Value("Ticket #" + t.Id + " created.", t.Id.ToString()));
                }
            });

            g.MapPost("/support/tickets/{id}/reply", (Caller me, long id, TicketReplyRequest req) =>
            {
                var body = (req.body ?? "").Trim();
                if (body.Length == 0) return Auth.Error(400, "invalid_ticket", "Write your reply first.");
                lock (me.State.Lock)
                {
                    var t = Mine(me).FirstOrDefault(x => x.Id == id);
                    if (t == null) return NotFound();
                    if (t.Status == "closed") return Auth.Error(409, "ticket_closed", "This ticket is closed. Reopen it first.");
                    Add(me, t, body);
                    t.Status = "open";
                    return Results.Ok(SocialRoutes.Value("Reply sent."));
                }
            });

            g.MapPost("/support/tickets/{id}/close", (Caller me, long id) =>
            {
                lock (me.State.Lock)
                {
                    var t = Mine(me).FirstOrDefault(x => x.Id == id);
                    if (t == null) return NotFound();
                    t.Status = "closed";
                    t.Updated = DateTime.UtcNow;
                    return Results.Ok(SocialRoutes.Value("Ticket #" + t.Id + " closed."));
                }
            });

            g.MapPost("/support/tickets/{id}/reopen", (Caller me, long id) =>
            {
                lock (me.State.Lock)
                {
                    var t = Mine(me).FirstOrDefault(x => x.Id == id);
                    if (t == null) return NotFound();
                    if (t.Status == "closed" && TooMany(me)) return TooManyError();
                    t.Status = "open";
                    t.Updated = DateTime.UtcNow;
                    return Results.Ok(SocialRoutes.Value("Ticket #" + t.Id + " reopened."));
                }
            });
        }

        private static System.Collections.Generic.IEnumerable<SupportTicket> Mine(Caller me)
        {
            return me.State.Social.Tickets.Where(t => t.Owner == me.Account);
        }

        private static bool TooMany(Caller me)
        {
            return Mine(me).Count(t => t.Status != "closed") >= Seed.Support.maxOpenTickets;
        }

        private static IResult TooManyError()
        {
            return Auth.Error(409, "too_many_tickets", "You can have up to " + Seed.Support.maxOpenTickets + " open tickets. Close one first.");
        }

        private static IResult NotFound()
        {
            return Auth.Error(404, "ticket_not_found", "That ticket does not exist.");
        }

        private static void Add(Caller me, SupportTicket t, string body)
        {
            t.Updated = DateTime.UtcNow;
            t.Messages.Add(new TicketMessageDto { author = "player", authorName = SocialRoutes.Name(me.Account), body = body, createdAt = State.Iso(t.Updated) });
        }

        private static TicketBriefDto Brief(SupportTicket t)
        {
            return new TicketBriefDto
            {
                id = t.Id, category = t.Category, subject = t.Subject, status = t.Status,
                updatedAt = State.Iso(t.Updated), messages = t.Messages.Count, lastBy = t.Messages.Last().author,
            };
        }
    }
}
