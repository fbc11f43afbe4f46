// Plain stand-in for the game server: the club routes (/team*, /teams*) and the national side's (/worldcup/team*).
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace GameServer
{
    public static class TeamRoutes
    {
        private static readonly TacticDto[] Tactics =
        {
            Tactic("balanced", "Balanced", "balanced", 50, 50, 50, 50, 40, "Solid in every phase of the game.", "Adapts to any opponent|Keeps the shape", "No special edge"),
            Tactic("defensive", "Defensive", "defensive", 25, 35, 35, 40, 20, "A low block that gives nothing away in the middle.", "Hard to break down|Fresh legs late on", "Few chances|Invites pressure"),
            Tactic("attacking", "Attacking", "attacking", 70, 60, 65, 65, 75, "Everyone pushes up to pin the opponent back.", "Many chances|Wins the ball high", "Space behind the defence"),
            Tactic("counter", "Counter", "counter", 30, 45, 80, 55, 55, "Wins the ball deep and breaks at speed.", "Deadly on the break|Punishes open teams", "Little of the ball"),
            Tactic("high_press", "High Press", "press", 75, 90, 70, 55, 70, "Hunts the ball in the opponent's half.", "Forces mistakes|Short way to goal", "Tiring|Long balls over the top"),
            Tactic("possession", "Possession", "possession", 60, 55, 35, 50, 35, "Short passes in triangles until the gap opens.", "Controls the game|Tires the opponent", "Slow against a low block"),
            Tactic("wing_play", "Wing Play", "wings", 50, 50, 60, 90, 50, "Wide play and crosses for the forwards.", "Stretches the defence|Many crosses", "Thin in the middle"),
            Tactic("direct", "Direct", "direct", 45, 40, 85, 60, 65, "Long balls from the back straight to the forwards.", "Quick to goal|Beats a high line", "Gives the ball away"),
        };

        private static readonly EmoteDto[] Emotes =
        {
            new EmoteDto { id = "gg", label = "GG", color = "#00E676" }, new EmoteDto { id = "goal", label = "GOAL!", color = "#F5C451" },
            new EmoteDto { id = "fire", label = "ON FIRE", color = "#FF7A59" }, new EmoteDto { id = "clap", label = "CLAP", color = "#3DA5FF" },
            new EmoteDto { id = "go", label = "LET'S GO", color = "#B58CFF" }, new EmoteDto { id = "haha", label = "HAHA", color = "#4DD0E1" },
            new EmoteDto { id = "oops", label = "OOPS", color = "#FF5C6E" }, new EmoteDto { id = "cup", label = "TROPHY", color = "#F78FB3" },
        };

        // Percent of the pitch, attacking up; a mirrored zone also stands on the other flank.
        private static readonly PositionZoneDto[] Zones =
        {
            Zone("GK", 38, 62, 90, 98), Zone("LI-D", 35, 65, 80, 90), Zone("CB", 28, 72, 68, 84), Zone("FB", 4, 24, 60, 84, true),
            Zone("WB", 3, 20, 44, 74, true), Zone("DM", 28, 72, 56, 70), Zone("LI-M", 30, 70, 48, 62), Zone("CM", 25, 75, 40, 60),
            Zone("WM", 4, 24, 30, 56, true), Zone("AM", 30, 70, 26, 42), Zone("WF", 5, 26, 8, 30, true), Zone("SS", 32, 68, 16, 32),
            Zone("CF", 35, 65, 6, 22), Zone("ST", 30, 70, 4, 20),
        };

        public static void Map(WebApplication app)
        {
            Seed.GameData.tactics = Tactics;
            Seed.GameData.emotes = Emotes;
            Seed.GameData.positionZones = Zones;
            var g = Auth.Game(app);
            MapSide(g, "/team", false);
            MapSide(g, "/worldcup/team", true);

            g.MapPost("/team", (Caller me, CreateTeamRequest req) =>
            {
                var name = (req.name ?? "").Trim();
                var shortName = (req.shortName ?? "").Trim().ToUpperInvariant();
                if (name.Length < 3 || name.Length > 24) return Auth.Error(400, "invalid_name", "The team name needs 3 to 24 characters.");
                if (shortName.Length != 3 || !shortName.All(char.IsLetter)) return Auth.Error(400, "invalid_short_name", "The nickname must be exactly 3 letters.");
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = Touch(me);
                    if (me.Player.Character == null) return Auth.Error(403, "no_character", "Create your player first.");
                    if (!me.Player.HasTeamLicense) return Auth.Error(403, "no_license", "You need a Team Registration License.");
                    if (st.TeamOf(me.Player) != null) return Auth.Error(409, "already_in_team", "Leave your team first.");
                    if (st.Teams.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
                        return Auth.Error(409, "name_taken", "That team name is taken.");
                    int i = (int)st.NextTeamSeq();
                    var colors = State.TeamColors[i % State.TeamColors.Length];
                    var team = new Team
                    {
                        Id = "t" + i, Name = name, ShortName = shortName, Description = (req.description ?? "").Trim(), Motto = (req.motto ?? "").Trim(),
                        CreatedAt = now, LogoShape = i % 6, Color1 = colors[0], Color2 = colors[1], CaptainId = me.Account.Id,
                    };
                    team.Members.Add(new TeamMember { Account = me.Account, Player = me.Player, JoinedAt = now });
                    st.Teams.Add(team);
                    foreach (var t in st.Teams) t.Requests.RemoveAll(r => r.Player == me.Player);
                    team.Log("created", me.Player.Character.name + " created the team.", now);
                    st.AddChat(team, "system", null, "The team was created. Welcome to " + name + "!", "", null, now);
                    // A full league leaves the team without one; it can join later in Seasons.
                    var div = string.IsNullOrEmpty(req.league) ? null : st.FreeDivision(req.league);
                    if (div != null) st.Place(team, div, now);
                    return Results.Ok(StateOf(me, false, now));
                }
            });

            g.MapPost("/team/join", (Caller me, JoinTeamRequest req) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = Touch(me);
                    var c = me.Player.Character;
                    if (c == null) return Auth.Error(403, "no_character", "Create your player first.");
                    if (st.TeamOf(me.Player) != null) return Auth.Error(409, "already_in_team", "Leave your team first.");
                    var t = st.Teams.FirstOrDefault(x => x.Id == req.teamId);
                    if (t == null) return Auth.Error(404, "team_not_found", "That team does not exist.");
                    if (t.Members.Count >= State.MaxPlayers) return Auth.Error(409, "team_full", "This team is full.");
                    if (t.Member(me.Account.Id) != null) return Auth.Error(409, "account_in_team", "Another of your players is in this team.");
                    if (t.Requests.Any(r => r.Player == me.Player)) return Auth.Error(409, "already_requested", "You already asked to join this team.");
                    t.Requests.Add(new JoinRequest { Id = st.NextTeamSeq().ToString(), Account = me.Account, Player = me.Player, Message = (req.message ?? "").Trim(), CreatedAt = now });
                    foreach (var m in t.Members.Where(m => t.RoleOf(m.Account.Id) != "player"))
                        st.DeliverMail(m.Account, "team", c.name, me.Account.Id, "Join request from " + c.name,
                            c.name + " (" + c.position + ", overall " + c.overall + ") asks to join " + t.Name + ". Answer in TEAM > REQUESTS.");
                    return Results.Ok(StateOf(me, false, now));
                }
            });

            g.MapPost("/team/join/cancel", (Caller me, JoinTeamRequest req) =>
            {
                lock (me.State.Lock)
                {
                    var now = Touch(me);
                    var t = me.State.Teams.FirstOrDefault(x => x.Id == req.teamId);
                    if (t == null || t.Requests.RemoveAll(r => r.Player == me.Player) == 0)
                        return Auth.Error(404, "no_request", "You have no request to that team.");
                    return Results.Ok(StateOf(me, false, now));
                }
            });

            g.MapPost("/team/leave", (Caller me) => OnTeam(me, false, false, (t, now) =>
            {
                var m = t.Member(me.Account.Id);
                var name = m.Player.Character.name;
                me.State.RemoveMember(t, m, now);
                t.Log("left", name + " left the team.", now);
                me.State.AddChat(t, "system", null, name + " left the team.", "", null, now);
                return Results.Ok(StateOf(me, false, now));
            }));

            g.MapGet("/team/requests", (Caller me) => OnTeam(me, false, true, (t, now) => Results.Ok(Requests(t))));

            g.MapPost("/team/requests/decide", (Caller me, DecideRequestBody req) => OnTeam(me, false, true, (t, now) =>
            {
                var st = me.State;
                var r = t.Requests.FirstOrDefault(x => x.Id == req.requestId);
                if (r == null) return Auth.Error(404, "request_not_found", "That request is no longer open.");
                var name = r.Player.Character.name;
                if (!req.accept)
                {
                    t.Requests.Remove(r);
                    st.DeliverMail(r.Account, "team", t.Name, me.Account.Id, "Your request to " + t.Name, t.Name + " declined your request to join.");
                    return Results.Ok(Requests(t));
                }
                if (st.TeamOf(r.Player) != null) { t.Requests.Remove(r); return Auth.Error(409, "already_in_team", name + " has joined another team."); }
                if (t.Members.Count >= State.MaxPlayers) return Auth.Error(409, "team_full", "Your team is full.");
                foreach (var x in st.Teams) x.Requests.RemoveAll(q => q.Player == r.Player);
                t.Members.Add(new TeamMember { Account = r.Account, Player = r.Player, JoinedAt = now });
                t.Log("joined", name + " joined the team.", now);
                st.AddChat(t, "system", null, name + " joined the team.", "", null, now);
                st.DeliverMail(r.Account, "team", t.Name, me.Account.Id, "Welcome to " + t.Name, "Your request was accepted: you play for " + t.Name + " now.");
                return Results.Ok(Requests(t));
            }));

            g.MapGet("/teams", (Caller me, string search, string league, string sort, int? limit) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var q = (search ?? "").Trim();
                    var items = st.Teams.Where(t => q.Length == 0 || t.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || t.ShortName.Contains(q, StringComparison.OrdinalIgnoreCase))
                        .Where(t => string.IsNullOrEmpty(league) || league == "ALL" || t.League == league)
                        .Select(t => st.ListItem(t, me.Player)).ToList();
                    var sorted = sort == "overall" ? items.OrderByDescending(t => t.teamOverall)
                        : sort == "name" ? items.OrderBy(t => t.name, StringComparer.OrdinalIgnoreCase)
                        : sort == "newest" ? items.OrderByDescending(t => t.createdAt, StringComparer.Ordinal)
                        : items.OrderByDescending(t => t.playerCount).ThenBy(t => t.name, StringComparer.OrdinalIgnoreCase);
                    return Results.Ok(new TeamListDto { total = items.Count, teams = sorted.Take(limit ?? 60).ToArray() });
                }
            });

            g.MapGet("/teams/{id}", (Caller me, string id) =>
            {
                lock (me.State.Lock)
                {
                    // A match between nations links its sides by nation code.
                    var t = me.State.FindTeam(id) ?? me.State.NationalTeam(id, DateTime.UtcNow);
                    return t == null ? Auth.Error(404, "team_not_found", "That team does not exist.") : Results.Ok(me.State.TeamView(t, me.Account, DateTime.UtcNow));
                }
            });

            g.MapGet("/worldcup/teams/{code}", (Caller me, string code) =>
            {
                lock (me.State.Lock)
                {
                    var now = DateTime.UtcNow;
                    var t = me.State.NationalTeam(code, now);
                    return t == null ? Auth.Error(404, "team_not_found", "There is no such nation.") : Results.Ok(me.State.TeamView(t, me.Account, now));
                }
            });

            g.MapGet("/team/chemistry", (Caller me) => OnTeam(me, false, false, (t, now) => Results.Ok(Chemistry(t, now))));
        }

        /// <summary>The routes a club and a national side share: state, lineup, jersey, vice,
        /// tactic, chat, team mail, activity and fixtures.</summary>
        private static void MapSide(RouteGroupBuilder g, string b, bool national)
        {
            g.MapGet(b + "/me", (Caller me) =>
            {
                lock (me.State.Lock) return Results.Ok(StateOf(me, national, Touch(me)));
            });

            g.MapPut(b + "/lineup", (Caller me, SaveLineupRequest req) => OnTeam(me, national, true, (t, now) =>
            {
                var starters = req.starters ?? new LineupSlotDto[0];
                var subs = req.subs ?? new string[0];
                var ids = starters.Select(s => s.accountId).Concat(subs).ToList();
                string problem = ids.Distinct().Count() != ids.Count || ids.Any(id => t.Member(id) == null) ? "Every player may stand once and must be in the team."
                    : starters.Length < 7 || starters.Length > 11 ? "Place 7 to 11 starters."
                    : subs.Length > 5 ? "At most 5 substitutes." : null;
                var groups = problem != null ? null : starters.Select(s => Seed.Position(t.Member(s.accountId).Player.Character.position).group).ToList();
                int Count(string group) => groups.Count(x => x == group);
                problem ??= Count("GK") != 1 ? "You need exactly 1 goalkeeper." : Count("DEF") < 3 ? "You need at least 3 defenders."
                    : Count("MID") < 2 ? "You need at least 2 midfielders." : Count("FWD") < 1 ? "You need at least 1 forward." : null;
                if (problem != null) return Auth.Error(400, "invalid_lineup", problem);
                t.Starters = starters.Select(s => new LineupSlotDto { accountId = s.accountId, x = Math.Clamp(s.x, 0f, 100f), y = Math.Clamp(s.y, 0f, 100f) }).ToArray();
                t.Subs = subs.ToArray();
                t.Log("lineup", Name(me) + " saved a lineup: " + Count("DEF") + "-" + Count("MID") + "-" + Count("FWD") + ".", now);
                return Results.Ok(StateOf(me, national, now));
            }));

            g.MapPut(b + "/jersey", (Caller me, JerseyRequest req) => OnTeam(me, national, true, (t, now) =>
            {
                var m = t.Member(req.accountId);
                if (m == null) return Auth.Error(404, "not_member", "That player is not in the team.");
                if (req.number < 0 || req.number > 99) return Auth.Error(400, "invalid_number", "Jersey numbers go from 1 to 99.");
                var other = t.Members.FirstOrDefault(x => x != m && req.number > 0 && x.Jersey == req.number);
                if (other != null) return Auth.Error(409, "jersey_taken", "Number " + req.number + " is worn by " + other.Player.Character.name + ".");
                m.Jersey = req.number;
                return Results.Ok(StateOf(me, national, now));
            }));

            g.MapPut(b + "/vice", (Caller me, RoleRequest req) => OnTeam(me, national, true, (t, now) =>
            {
                if (t.CaptainId != me.Account.Id) return Auth.Error(403, "not_captain", "Only the captain can appoint the vice-captain.");
                var id = req.accountId ?? "";
                var m = t.Member(id);
                if (id != "" && (m == null || id == t.CaptainId)) return Auth.Error(400, "invalid_member", "Pick another player of the team.");
                t.ViceId = id;
                t.Log("vice", m == null ? "The team has no vice-captain now." : m.Player.Character.name + " is the new vice-captain.", now);
                if (m != null) me.State.DeliverMail(m.Account, "team", t.Name, me.Account.Id, "You are vice-captain", Name(me) + " made you the vice-captain of " + t.Name + ".");
                return Results.Ok(StateOf(me, national, now));
            }));

            g.MapPut(b + "/tactic", (Caller me, TacticRequest req) => OnTeam(me, national, true, (t, now) =>
            {
                var tactic = Tactics.FirstOrDefault(x => x.key == req.key);
                if (tactic == null) return Auth.Error(400, "unknown_tactic", "There is no such tactic.");
                t.Tactic = tactic.key;
                t.Log("tactic", Name(me) + " set the tactic to " + tactic.name + ".", now);
                return Results.Ok(StateOf(me, national, now));
            }));

            g.MapGet(b + "/chat", (Caller me) => OnTeam(me, national, false, (t, now) => Results.Ok(me.State.ChatView(t, me.Account, now))));

            g.MapPost(b + "/chat", (Caller me, SendChatRequest req) => OnTeam(me, national, false, (t, now) =>
            {
                var text = (req.text ?? "").Trim();
                var emote = req.emote ?? "";
                if (text.Length > 300) return Auth.Error(400, "too_long", "A message has at most 300 characters.");
                if (emote != "" && !Emotes.Any(e => e.id == emote)) return Auth.Error(400, "unknown_emote", "There is no such emote.");
                if (text.Length == 0 && emote == "") return Auth.Error(400, "empty_message", "Write a message first.");
                var reply = t.Chat.FirstOrDefault(m => m.Id == req.replyTo && m.Kind == "");
                me.State.AddChat(t, "", t.Member(me.Account.Id), text, emote, reply, now);
                return Results.Ok(me.State.ChatView(t, me.Account, now));
            }));

            g.MapPost(b + "/chat/react", (Caller me, ReactRequest req) => OnTeam(me, national, false, (t, now) =>
            {
                var msg = t.Chat.FirstOrDefault(m => m.Id == req.messageId);
                if (msg == null) return Auth.Error(404, "message_not_found", "That message is gone.");
                if (!Emotes.Any(e => e.id == req.emote)) return Auth.Error(400, "unknown_emote", "There is no such emote.");
                if (!msg.Reactions.TryGetValue(req.emote, out var who)) msg.Reactions[req.emote] = who = new HashSet<string>();
                if (!who.Remove(me.Account.Id)) who.Add(me.Account.Id);
                return Results.Ok(me.State.ChatView(t, me.Account, now));
            }));

            g.MapPost(b + "/broadcast", (Caller me, BroadcastRequest req) => OnTeam(me, national, true, (t, now) =>
            {
                var subject = (req.subject ?? "").Trim();
                var body = (req.body ?? "").Trim();
                if (subject.Length == 0 || body.Length == 0) return Auth.Error(400, "empty_mail", "Write a subject and a message.");
                foreach (var m in t.Members) me.State.DeliverMail(m.Account, "team", t.Name, me.Account.Id, subject, body);
                t.Log("mail", Name(me) + " sent a team mail: " + subject, now);
                me.State.AddChat(t, "system", null, Name(me) + " sent a team mail to everyone: " + subject, "", null, now);
                return Results.Ok(me.State.ChatView(t, me.Account, now));
            }));

            g.MapGet(b + "/activity", (Caller me) => OnTeam(me, national, false, (t, now) =>
                Results.Ok(new TeamActivityListDto { items = t.Activity.ToArray() })));

            g.MapGet(b + "/fixtures", (Caller me) => OnTeam(me, national, false, (t, now) =>
                Results.Ok(new FixtureListDto { fixtures = me.State.Calendar(t, now).ToArray() })));
        }

        // ---- helpers --------------------------------------------------------------

        private static DateTime Touch(Caller me)
        {
            var now = DateTime.UtcNow;
            me.Account.LastSeen = now;
            return now;
        }

        private static string Name(Caller me) { return State.NameOf(me.Player, me.Account); }

        /// <summary>Runs act on the caller's team under the lock; staff: the captain or the vice only.</summary>
        private static IResult OnTeam(Caller me, bool national, bool staff, Func<Team, DateTime, IResult> act)
        {
            lock (me.State.Lock)
            {
                var now = Touch(me);
                var t = me.State.TeamFor(me, national, now);
                if (t == null) return Auth.Error(404, "no_team", national ? "Your nation has no team yet." : "You are not in a team.");
                if (staff && t.RoleOf(me.Account.Id) == "player") return Auth.Error(403, "not_staff", "Only the captain or the vice-captain can do that.");
                return act(t, now);
            }
        }

        private static TeamStateDto StateOf(Caller me, bool national, DateTime now)
        {
            var st = me.State;
            var t = st.TeamFor(me, national, now);
            return new TeamStateDto
            {
                hasLicense = !national && me.Player.HasTeamLicense, serverNowUtc = State.Iso(now),
                team = t == null ? null : st.TeamView(t, me.Account, now),
                teams = t != null || national ? new TeamListItemDto[0] : st.Teams.Select(x => st.ListItem(x, me.Player)).ToArray(),
            };
        }

        private static JoinRequestListDto Requests(Team t)
        {
            return new JoinRequestListDto
            {
                requests = t.Requests.Select(r => new JoinRequestDto
                {
                    id = r.Id, accountId = r.Account.Id, name = r.Player.Character.name, nationality = r.Player.Character.nationality,
                    position = r.Player.Character.position, overall = r.Player.Character.overall, message = r.Message, createdAt = State.Iso(r.CreatedAt),
                }).ToArray(),
            };
        }

        /// <summary>How well the eleven get on, by a simple rule: days together, a shared nation and
        /// standing in the same or a neighbouring line.</summary>
        private static ChemistryDto Chemistry(Team t, DateTime now)
        {
            bool hasLineup = t.Starters.Length > 0;
            var slots = hasLineup ? t.Starters.ToList()
                : t.Members.OrderByDescending(m => m.Player.Character.overall).Take(11).Select(m =>
                {
                    var z = Zones.First(q => q.code == m.Player.Character.position);
                    return new LineupSlotDto { accountId = m.Account.Id, x = (z.minX + z.maxX) / 2, y = (z.minY + z.maxY) / 2 };
                }).ToList();
            var ms = slots.Select(s => t.Member(s.accountId)).ToList();
            int n = ms.Count;
            int Line(int i) { var g = Seed.Position(ms[i].Player.Character.position).group; return g == "GK" ? 0 : g == "DEF" ? 1 : g == "MID" ? 2 : 3; }
            double Days(int i, int j) { return (now - (ms[i].JoinedAt > ms[j].JoinedAt ? ms[i].JoinedAt : ms[j].JoinedAt)).TotalDays; }
            bool Nation(int i, int j) { return ms[i].Player.Character.nationality == ms[j].Player.Character.nationality; }
            var matrix = new float[n * n];
            var links = new List<ChemistryLinkDto>();
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    if (i == j) { matrix[i * n + j] = 100f; continue; }
                    int gap = Math.Abs(Line(i) - Line(j));
                    float v = (float)Math.Min(95, 30 + Math.Min(30, Days(i, j) * 5) + (Nation(i, j) ? 20 : 0) + (gap == 0 ? 15 : gap == 1 ? 8 : 0));
                    matrix[i * n + j] = v;
                    if (i < j)
                        links.Add(new ChemistryLinkDto
                        {
                            a = i, b = j, value = v,
                            reason = string.Join(", ", new[] { Nation(i, j) ? "same nation" : null, gap == 0 ? "same line" : gap == 1 ? "next line" : null,
                                Days(i, j) >= 1 ? (int)Days(i, j) + " days together" : "new together" }.Where(x => x != null)),
                        });
                }
            float Share(Func<ChemistryLinkDto, bool> f) { return links.Count == 0 ? 0f : 100f * links.Count(f) / links.Count; }
            float value = links.Count == 0 ? 0f : (float)Math.Round(links.Average(l => l.value), 1);
            return new ChemistryDto
            {
                hasLineup = hasLineup, teamValue = value, matrix = matrix,
                label = value >= 75 ? "Strong" : value >= 50 ? "Building" : "Weak",
                summary = n < 2 ? "A team needs at least two players to build chemistry." : "Chemistry grows with every day the players spend together.",
                players = ms.Select((m, i) => new ChemistryPlayerDto
                {
                    id = m.Account.Id, name = m.Player.Character.name, position = m.Player.Character.position, overall = m.Player.Character.overall,
                    x = slots[i].x, y = slots[i].y, average = n < 2 ? 0f : (float)Math.Round(Enumerable.Range(0, n).Where(j => j != i).Average(j => matrix[i * n + j]), 1),
                }).ToArray(),
                strongest = links.OrderByDescending(l => l.value).Take(3).ToArray(),
                weakest = links.OrderBy(l => l.value).Take(3).ToArray(),
                factors = new[]
                {
                    new ChemistryFactorDto { name = "Time together", text = "Days the players have spent in the same team.", value = links.Count == 0 ? 0f : (float)links.Average(l => Math.Min(30, Days(l.a, l.b) * 5) / 0.3) },
                    new ChemistryFactorDto { name = "Shared nation", text = "Pairs of players from the same nation.", value = Share(l => Nation(l.a, l.b)) },
                    new ChemistryFactorDto { name = "Lines", text = "Pairs in the same or a neighbouring line.", value = Share(l => Math.Abs(Line(l.a) - Line(l.b)) <= 1) },
                    new ChemistryFactorDto { name = "Lineup", text = "A saved lineup lets the eleven settle.", value = hasLineup ? 100f : 40f },
                },
            };
        }

        private static TacticDto Tactic(string key, string name, string motif, int line, int press, int tempo, int width, int risk,
            string description, string pros, string cons)
        {
            return new TacticDto
            {
                key = key, name = name, motif = motif, line = line, press = press, tempo = tempo, width = width, risk = risk,
                description = description, pros = pros.Split('|'), cons = cons.Split('|'),
            };
        }

        private static PositionZoneDto Zone(string code, float minX, float maxX, float minY, float maxY, bool mirrored = false)
        {
            return new PositionZoneDto
            {
                code = code, label = Seed.Position(code).name, minX = minX, maxX = maxX, minY = minY, maxY = maxY, mirrored = mirrored,
            };
        }
    }
}
