// Plain stand-in for the game server: news, the inbox and mail, friends, profiles, world chat and rankings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class SocialRoutes
    {
        private const int WorldChatShown = 100;
        private const int WorldMax = 240, FriendMax = 300;

        // The announcements /news serves.
        private static readonly NewsItemDto[] News =
        {
            new NewsItemDto { tag = "BETA", title = "Welcome to the beta", body = "Create your player, train every day and find a team to play the season with." },
            new NewsItemDto { tag = "SEASON", title = "Leagues are open", body = "Teams with a registration licence can join a league from the Seasons screen." },
            new NewsItemDto { tag = "COMMUNITY", title = "Meet the Society", body = "The forum is open: introduce yourself, look for a team or share your ideas." },
        };

        // Inbox kind labels that are not just the key in capitals.
        private static readonly Dictionary<string, string> KindLabels = new Dictionary<string, string>
        {
            { "personal", "EMAIL" }, { "friend", "FRIENDS" }, { "achievement", "ACHIEVEMENTS" }, { "worldcup", "WORLD CUP" },
        };

        public static void Map(WebApplication app)
        {
            var g = Auth.Game(app);

            g.MapGet("/news", () => Results.Ok(new NewsListDto { items = News }));

            g.MapGet("/social/summary", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var s = me.Account.Social;
                    var thread = me.State.Social.Threads.Where(t => t.Posts[0].Author != null).OrderByDescending(t => t.Posts[0].At).FirstOrDefault();
                    return Results.Ok(new SocialSummaryDto
                    {
                        unreadMail = s.Mail.Count(m => !m.Read),
                        friendRequests = Incoming(me.State, me.Account).Count(),
                        friendMessages = FriendLines(me.State).Count(l => l.To == me.Account && !l.Read),
                        likes = s.LikedBy.Count,
                        news = thread == null ? new NewsItemDto[0] : new[]
                        {
                            new NewsItemDto { tag = "FORUM", title = thread.Title, body = thread.Posts[0].AuthorName + " started a thread in " + SocialStore.Categories.First(c => c.id == thread.Category).title + "." },
                        },
                        chat = WorldLines(me).TakeLast(5).Select(l => Line(l, me.Account, me.State.Social.World)).ToArray(),
                    });
                }
            });

            // ---- inbox and mail ----

            g.MapGet("/inbox", (Caller me, string search, string kind) =>
            {
                lock (me.State.Lock)
                {
                    var mail = me.Account.Social.Mail;
                    var q = (search ?? "").Trim();
                    kind = string.IsNullOrEmpty(kind) ? "all" : kind;
                    var items = mail.Where(m => kind == "all" || (kind == "unread" ? !m.Read : m.Kind == kind))
                        .Where(m => q.Length == 0 || Has(m.Subject, q) || Has(m.Body, q) || Has(m.FromName, q))
                        .OrderByDescending(m => m.At);
                    return Results.Ok(new InboxListDto
                    {
                        unread = mail.Count(m => !m.Read),
                        kinds = mail.Select(m => m.Kind).Distinct()
                            .Select(k => new InboxKindDto { key = k, label = KindLabels.TryGetValue(k, out var l) ? l : k.ToUpperInvariant() }).ToArray(),
                        items = items.Select(m => new InboxItemDto
                        {
                            id = m.Id, kind = m.Kind, title = m.Subject, senderName = m.FromName, createdAt = State.Iso(m.At), read = m.Read,
                            preview = m.Body.Length > 90 ? m.Body.Substring(0, 90) + "..." : m.Body,
                        }).ToArray(),
                    });
                }
            });

            g.MapGet("/inbox/{id}", (Caller me, string id) =>
            {
                lock (me.State.Lock)
                {
                    var m = me.Account.Social.Mail.FirstOrDefault(x => x.Id == id);
                    if (m == null) return Auth.Error(404, "message_not_found", "That message does not exist.");
                    return Results.Ok(new InboxMessageDto
                    {
                        kind = m.Kind, title = m.Subject, body = m.Body, createdAt = State.Iso(m.At), read = m.Read,
                        senderId = m.FromAccountId, senderName = m.FromName, report = m.Report,
                    });
                }
            });

            g.MapPost("/inbox/{id}/read", (Caller me, string id) =>
            {
                lock (me.State.Lock)
                {
                    var m = me.Account.Social.Mail.FirstOrDefault(x => x.Id == id);
                    if (m == null) return Auth.Error(404, "message_not_found", "That message does not exist.");
                    m.Read = true;
                    return Results.NoContent();
                }
            });

            // To an account id (a picked friend, a reply) or else to a typed player name or username.
            g.MapPost("/social/mail", (Caller me, SendMailRequest req) =>
            {
                var subject = (req.subject ?? "").Trim();
                var body = (req.body ?? "").Trim();
                if (subject.Length == 0 || body.Length == 0) return Auth.Error(400, "invalid_mail", "Write a subject and a message.");
                lock (me.State.Lock)
                {
                    var name = (req.toName ?? "").Trim();
                    var to = !string.IsNullOrEmpty(req.toAccountId) ? me.State.FindAccountById(req.toAccountId)
                        : me.State.Accounts.FirstOrDefault(a => string.Equals(Name(a), name, StringComparison.OrdinalIgnoreCase))
                          ?? me.State.Accounts.FirstOrDefault(a => string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase));
                    if (to == null) return Auth.Error(404, "player_not_found", "No player found with that name.");
                    if (to == me.Account) return Auth.Error(400, "mail_self", "You cannot email yourself.");
                    if (Blocked(me.Account, to)) return Auth.Error(403, "blocked", "You cannot email this player.");
                    me.State.DeliverMail(to, "personal", Name(me.Account), me.Account.Id, subject, body);
                    return Results.Ok(new SocialResultDto { message = "Email sent." });
                }
            });

            // ---- world chat ----

            g.MapGet("/social/chat", (Caller me) =>
            {
                lock (me.State.Lock)
                    return Results.Ok(new WorldChatDto { messages = WorldLines(me).TakeLast(WorldChatShown).Select(l => Line(l, me.Account, me.State.Social.World)).ToArray() });
            });

            g.MapPost("/social/chat", (Caller me, WorldSendRequest req) =>
            {
                var text = (req.text ?? "").Trim();
                if (text.Length == 0) return Auth.Error(400, "empty_message", "Write a message first.");
                if (text.Length > WorldMax) return Auth.Error(400, "message_too_long", "Messages are at most " + WorldMax + " characters.");
                lock (me.State.Lock)
                {
                    var world = me.State.Social.World;
                    world.Add(new SocialChatLine
                    {
                        Id = me.State.Social.NextId(), From = me.Account, Text = text, At = DateTime.UtcNow,
                        ReplyTo = world.Any(l => l.Id == req.replyTo) ? req.replyTo : 0,
                    });
                    return Results.Ok(new SocialResultDto());
                }
            });

            // Toggles the caller's reaction with that code.
            g.MapPost("/social/chat/{id}/react", (Caller me, long id, WorldReactRequest req) =>
            {
                if (string.IsNullOrEmpty(req.code)) return Auth.Error(400, "invalid_reaction", "Pick a reaction.");
                lock (me.State.Lock)
                {
                    var line = me.State.Social.World.FirstOrDefault(l => l.Id == id);
                    if (line == null) return Auth.Error(404, "message_not_found", "That message does not exist.");
                    var r = (req.code, me.Account.Id);
                    if (!line.Reactions.Remove(r)) line.Reactions.Add(r);
                    return Results.Ok(new SocialResultDto());
                }
            });

            // ---- friends ----

            g.MapGet("/social/friends", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var s = me.Account.Social;
                    var lines = FriendLines(me.State).Where(l => l.To == me.Account && !l.Read).ToList();
                    return Results.Ok(new FriendsDto
                    {
                        friends = s.Friends.Select(a => Friend(me.State, a, lines.Count(l => l.From == a))).OrderBy(f => f.name).ToArray(),
                        incoming = Incoming(me.State, me.Account).Select(a => Friend(me.State, a, 0)).ToArray(),
                        outgoing = s.Requested.Select(a => Friend(me.State, a, 0)).ToArray(),
                        blocked = s.Blocked.Select(a => Friend(me.State, a, 0)).ToArray(),
                    });
                }
            });

            g.MapPost("/social/friends/{id}/{action}", (Caller me, string id, string action) =>
            {
                lock (me.State.Lock)
                {
                    var other = me.State.FindAccountById(id);
                    if (other == null || other == me.Account) return Auth.Error(404, "player_not_found", "That player does not exist.");
                    var mine = me.Account.Social;
                    var theirs = other.Social;
                    var name = Name(other);
                    switch (action)
                    {
                        case "request":
                            if (Blocked(me.Account, other)) return Auth.Error(403, "blocked", "You cannot add this player.");
                            if (mine.Friends.Contains(other)) return Auth.Error(409, "already_friends", "You are already friends.");
                            if (theirs.Requested.Contains(me.Account)) { MakeFriends(me.Account, other); return Result("You and " + name + " are now friends."); }
                            if (!mine.Requested.Add(other)) return Auth.Error(409, "request_sent", "Your request is already waiting.");
                            var myName = Name(me.Account);
                            me.State.DeliverMail(other, "friend", myName, me.Account.Id, "Friend request from " + myName,
                                myName + " wants to be your friend. Open FRIENDS to accept or decline.");
                            return Result("Friend request sent to " + name + ".");
                        case "accept":
                            if (!theirs.Requested.Contains(me.Account)) return Auth.Error(404, "no_request", "There is no request from this player.");
                            MakeFriends(me.Account, other);
                            return Result("You and " + name + " are now friends.");
                        case "remove":
                            // Unfriend, cancel my request or decline theirs.
                            mine.Friends.Remove(other);
                            theirs.Friends.Remove(me.Account);
                            mine.Requested.Remove(other);
                            theirs.Requested.Remove(me.Account);
                            return Result("");
                        default:
                            return Auth.Error(404, "unknown_action", "Unknown friend action.");
                    }
                }
            });

            // Friend chat: today's lines only (the history goes at day end); reading marks them read.
            g.MapGet("/social/friends/{id}/chat", (Caller me, string id) =>
            {
                lock (me.State.Lock)
                {
                    var other = me.State.FindAccountById(id);
                    if (other == null) return Auth.Error(404, "player_not_found", "That player does not exist.");
                    var lines = FriendLines(me.State).Where(l => (l.From == me.Account && l.To == other) || (l.From == other && l.To == me.Account)).ToList();
                    foreach (var l in lines) if (l.To == me.Account) l.Read = true;
                    return Results.Ok(new WorldChatDto { messages = lines.Select(l => Line(l, me.Account, null)).ToArray() });
                }
            });

            g.MapPost("/social/friends/{id}/chat", (Caller me, string id, WorldSendRequest req) =>
            {
                var text = (req.text ?? "").Trim();
                if (text.Length == 0) return Auth.Error(400, "empty_message", "Write a message first.");
                if (text.Length > FriendMax) return Auth.Error(400, "message_too_long", "Messages are at most " + FriendMax + " characters.");
                lock (me.State.Lock)
                {
                    var other = me.State.FindAccountById(id);
                    if (other == null || !me.Account.Social.Friends.Contains(other)) return Auth.Error(403, "not_friends", "You can only chat with your friends.");
                    me.State.Social.FriendChat.Add(new SocialChatLine { Id = me.State.Social.NextId(), From = me.Account, To = other, Text = text, At = DateTime.UtcNow });
                    return Results.Ok(new SocialResultDto());
                }
            });

            // ---- profiles: social state, like and block ----

            g.MapGet("/social/profile/{id}", (Caller me, string id) =>
            {
                lock (me.State.Lock)
                {
                    var other = me.State.FindAccountById(id);
                    if (other == null) return Auth.Error(404, "player_not_found", "That player does not exist.");
                    var mine = me.Account.Social;
                    return Results.Ok(new ProfileSocialDto
                    {
                        self = other == me.Account,
                        likes = other.Social.LikedBy.Count,
                        liked = other.Social.LikedBy.Contains(me.Account),
                        friendStatus = mine.Friends.Contains(other) ? "friends" : mine.Requested.Contains(other) ? "request_sent"
                            : other.Social.Requested.Contains(me.Account) ? "request_received" : "none",
                        blocked = mine.Blocked.Contains(other),
                        blockedMe = other.Social.Blocked.Contains(me.Account),
                    });
                }
            });

            g.MapPost("/social/like/{id}", (Caller me, string id) => Act(me, id, (other, name) =>
            {
                if (Blocked(me.Account, other)) return Auth.Error(403, "blocked", "You cannot like this player.");
                other.Social.LikedBy.Add(me.Account);
                return Result("You liked " + name + ".");
            }));

            g.MapPost("/social/block/{id}", (Caller me, string id) => Act(me, id, (other, name) =>
            {
                me.Account.Social.Blocked.Add(other);
                me.Account.Social.Friends.Remove(other);
                other.Social.Friends.Remove(me.Account);
                me.Account.Social.Requested.Remove(other);
                other.Social.Requested.Remove(me.Account);
                return Result(name + " is blocked.");
            }));

            g.MapPost("/social/unblock/{id}", (Caller me, string id) => Act(me, id, (other, name) =>
            {
                me.Account.Social.Blocked.Remove(other);
                return Result(name + " is unblocked.");
            }));

            // ---- the public player card ----

            g.MapGet("/players/{accountId}", (Caller me, string accountId) =>
            {
                lock (me.State.Lock)
                {
                    var a = me.State.FindAccountById(accountId);
                    var c = a == null ? null : Character(a);
                    if (c == null) return Auth.Error(404, "player_not_found", "That player does not exist.");
                    bool isMe = a == me.Account;
                    var team = me.State.TeamOf(a);
                    var myTeam = me.State.TeamOf(me.Account);
                    return Results.Ok(new PublicProfileDto
                    {
                        accountId = a.Id, isMe = isMe, isTeammate = !isMe && team != null && team == myTeam,
                        name = c.name, nickname = c.nickname, position = c.position, nationality = c.nationality, age = c.age, gender = c.gender,
                        skinTone = c.skinTone, eyeColor = c.eyeColor, hairStyle = c.hairStyle, hairColor = c.hairColor, look = c.look,
                        heightCm = c.heightCm, weightKg = c.weightKg, heightType = c.heightType, weightType = c.weightType, preferredFoot = c.preferredFoot,
                        overall = c.overall, maxOverall = c.maxOverall,
                        // Other players see the stats rounded to fives.
                        exact = isMe,
                        stats = isMe ? c.stats : c.stats.Select(v => (int)Math.Round(v / 5.0) * 5).ToArray(),
                        proficiency = c.proficiency, proficiencyCaps = c.proficiencyCaps,
                        formBand = c.form >= 7f ? "excellent" : c.form >= 4f ? "good" : c.form >= 1f ? "steady" : "unproven",
                        moraleBand = c.morale, fitnessBand = c.fitness,
                        memberSince = State.Iso(a.Social.Since),
                        teamId = team?.Id, teamName = team?.Name, teamShort = team?.ShortName, teamColor1 = team?.Color1, teamColor2 = team?.Color2,
                        teamLogoShape = team?.LogoShape ?? 0, teamRole = team?.RoleOf(a.Id), jersey = team?.Member(a.Id)?.Jersey ?? 0,
                    });
                }
            });

            // ---- rankings ----

            // Boards from the players' characters and likes (teams: their members'); a competition
            // shows its match figures instead. One season so far: both scopes show the same.
            g.MapGet("/social/rankings", (Caller me, string kind, string scope, string comp) =>
            {
                lock (me.State.Lock)
                {
                    var players = me.State.Accounts.Where(a => Character(a) != null).ToList();
                    RankBoardDto[] boards;
                    if (kind == "teams")
                    {
                        var teams = players.GroupBy(a => me.State.TeamOf(a)).Where(t => t.Key != null).ToList();
                        RankRowDto TeamRow(IGrouping<Team, Account> t, string value) => new RankRowDto
                        {
                            id = t.Key.Id, name = t.Key.Name, shortName = t.Key.ShortName, color1 = t.Key.Color1, color2 = t.Key.Color2,
                            sub = t.Count() + (t.Count() == 1 ? " player" : " players"), value = value,
                        };
                        boards = new[]
                        {
                            Board("overall", "AVERAGE OVERALL", "Mean overall of the squad.",
                                teams.Select(t => (t.Average(a => (double)Character(a).overall), TeamRow(t, t.Average(a => Character(a).overall).ToString("0.0", CultureInfo.InvariantCulture))))),
                            Board("players", "BIGGEST SQUADS", "Players in the team.", teams.Select(t => ((double)t.Count(), TeamRow(t, t.Count().ToString())))),
                            Board("likes", "MOST LIKED", "Profile likes of all its players.",
                                teams.Where(t => t.Any(a => a.Social.LikedBy.Count > 0))
                                    .Select(t => ((double)t.Sum(a => a.Social.LikedBy.Count), TeamRow(t, t.Sum(a => a.Social.LikedBy.Count).ToString())))),
                        };
                        if (Comps.Contains(comp))
                        {
                            var res = teams.Select(t => (t, s: me.State.TeamStats(t.Key, comp, DateTime.UtcNow))).Where(x => x.s.played > 0).ToList();
                            boards = new[]
                            {
                                Board("wins", "WINS", "Matches won.", res.Select(x => ((double)x.s.wins, TeamRow(x.t, x.s.wins.ToString())))),
                                Board("goals", "GOALS", "Goals scored.", res.Select(x => ((double)x.s.goalsFor, TeamRow(x.t, x.s.goalsFor.ToString())))),
                            };
                        }
                    }
                    else
                    {
                        RankRowDto PlayerRow(Account a, string value)
                        {
                            var team = me.State.TeamOf(a);
                            return new RankRowDto
                            {
                                id = a.Id, name = Character(a).name, position = Character(a).position, value = value,
                                shortName = team?.ShortName ?? Character(a).nationality, color1 = team?.Color1, color2 = team?.Color2,
                                sub = team?.Name ?? Seed.Nations.FirstOrDefault(n => n.code == Character(a).nationality)?.name,
                            };
                        }
                        boards = new[]
                        {
                            Board("overall", "OVERALL", "Current overall rating.", players.Select(a => ((double)Character(a).overall, PlayerRow(a, Character(a).overall.ToString())))),
                            Board("potential", "POTENTIAL", "Highest overall the player can reach.", players.Select(a => ((double)Character(a).maxOverall, PlayerRow(a, Character(a).maxOverall.ToString())))),
                            Board("likes", "MOST LIKED", "Profile likes from other players.",
                                players.Where(a => a.Social.LikedBy.Count > 0).Select(a => ((double)a.Social.LikedBy.Count, PlayerRow(a, a.Social.LikedBy.Count.ToString())))),
                            Board("experience", "EXPERIENCE", "Experience earned in training and matches.",
                                players.Where(a => Character(a).experience > 0).Select(a => ((double)Character(a).experience, PlayerRow(a, Character(a).experience.ToString())))),
                        };
                        if (Comps.Contains(comp))
                        {
                            var lines = CareerRoutes.Appearances(me.State, DateTime.UtcNow).Where(x => x.Kind == comp).GroupBy(x => x.AccountId)
                                .Select(x => (a: players.FirstOrDefault(p => p.Id == x.Key), goals: x.Sum(y => y.Row.goals), assists: x.Sum(y => y.Row.assists), apps: x.Count()))
                                .Where(x => x.a != null).ToList();
                            boards = new[]
                            {
                                Board("goals", "GOALS", "Goals scored.", lines.Where(x => x.goals > 0).Select(x => ((double)x.goals, PlayerRow(x.a, x.goals.ToString())))),
                                Board("assists", "ASSISTS", "Goals set up.", lines.Where(x => x.assists > 0).Select(x => ((double)x.assists, PlayerRow(x.a, x.assists.ToString())))),
                                Board("apps", "APPEARANCES", "Matches started.", lines.Select(x => ((double)x.apps, PlayerRow(x.a, x.apps.ToString())))),
                            };
                        }
                    }
                    return Results.Ok(new RankingsDto { kind = kind == "teams" ? "teams" : "players", scope = scope, comp = comp, seasonNo = 1, boards = boards });
                }
            });

            ForumRoutes.Map(app);
            TicketRoutes.Map(app);
        }

        /// <summary>The name other players see: the character of the account's current slot, else the username.</summary>
        internal static string Name(Account a)
        {
            return Character(a)?.name ?? a.Username;
        }

        internal static CharacterDto Character(Account a)
        {
            return a.Players[a.ActiveSlot - 1].Character;
        }

        internal static SocialResultDto Value(string message, string value = null)
        {
            return new SocialResultDto { message = message, value = value };
        }

        private static IResult Result(string message)
        {
            return Results.Ok(Value(message));
        }

        private static bool Has(string text, string q)
        {
            return text != null && text.Contains(q, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Blocked(Account a, Account b)
        {
            return a.Social.Blocked.Contains(b) || b.Social.Blocked.Contains(a);
        }

        private static IEnumerable<Account> Incoming(State st, Account me)
        {
            return st.Accounts.Where(a => a.Social.Requested.Contains(me));
        }

        private static void MakeFriends(Account a, Account b)
        {
            a.Social.Friends.Add(b);
            b.Social.Friends.Add(a);
            a.Social.Requested.Remove(b);
            b.Social.Requested.Remove(a);
        }

        private static IResult Act(Caller me, string id, Func<Account, string, IResult> act)
        {
            lock (me.State.Lock)
            {
                var other = me.State.FindAccountById(id);
                if (other == null || other == me.Account) return Auth.Error(404, "player_not_found", "That player does not exist.");
                return act(other, Name(other));
            }
        }

        // World chat without the lines of players the caller blocked.
        private static IEnumerable<SocialChatLine> WorldLines(Caller me)
        {
            return me.State.Social.World.Where(l => !me.Account.Social.Blocked.Contains(l.From));
        }

        // Friend chat lines of today; older ones are dropped.
        private static List<SocialChatLine> FriendLines(State st)
        {
            st.Social.FriendChat.RemoveAll(l => l.At.Date < DateTime.UtcNow.Date);
            return st.Social.FriendChat;
        }

        private static WorldMessageDto Line(SocialChatLine l, Account me, List<SocialChatLine> thread)
        {
            var reply = l.ReplyTo > 0 ? thread?.FirstOrDefault(x => x.Id == l.ReplyTo) : null;
            return new WorldMessageDto
            {
                id = l.Id, accountId = l.From.Id, name = Name(l.From), text = l.Text, createdAt = State.Iso(l.At),
                replyTo = reply == null ? 0 : reply.Id, replyName = reply == null ? null : Name(reply.From), replyText = reply?.Text,
                reactions = l.Reactions.GroupBy(r => r.Code)
                    .Select(r => new WorldReactionDto { code = r.Key, count = r.Count(), mine = r.Any(x => x.AccountId == me.Id) }).ToArray(),
            };
        }

        private static FriendDto Friend(State st, Account a, int unread)
        {
            var c = Character(a);
            return new FriendDto { accountId = a.Id, name = Name(a), overall = c?.overall ?? 0, position = c?.position, teamName = st.TeamOf(a)?.Name, unread = unread };
        }

        // The top 15 by value, ranked from 1.
        // The competitions the leaderboards filter by (the match kinds of the careers).
        private static readonly string[] Comps = { "league", "cup", "tournament", "worldcup" };

        private static RankBoardDto Board(string key, string title, string note, IEnumerable<(double Sort, RankRowDto Row)> rows)
        {
            var top = rows.OrderByDescending(r => r.Sort).Take(15).Select(r => r.Row).ToArray();
            for (int i = 0; i < top.Length; i++) top[i].rank = i + 1;
            return new RankBoardDto { key = key, title = title, note = note, rows = top };
        }
    }
}
