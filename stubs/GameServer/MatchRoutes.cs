// Plain stand-in for the game server: the match lab (simulation teams, sandbox matches) and every
// match's live feed, state, stats and player commands.
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class MatchRoutes
    {
        public static void Map(WebApplication app)
        {
            var g = Auth.Game(app);

            // The simulation teams and every club with eleven players.
            g.MapGet("/match/teams", (Caller me) =>
            {
                lock (me.State.Lock)
                    return Results.Ok(new SimTeamListDto
                    {
                        teams = me.State.SimTeams.Select(t => new SimTeamOptionDto { id = t.TeamId, name = t.Name, overall = t.Overall, isSim = true, hasLineup = true })
                            .Concat(Clubs(me.State).Select(t => new SimTeamOptionDto { id = t.Id, name = t.Name, overall = State.Side(t).Overall, hasLineup = t.Starters.Length > 0 }))
                            .ToArray(),
                    });
            });

            // Each call adds the next two simulation teams of 15 players (11 starters, 4 on the bench).
            g.MapPost("/dev/sim/seed", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    if (st.SimTeams.Count >= SimClubs.Length) return Auth.Error(409, "already_seeded", "All simulation teams exist already.");
                    for (int i = 0; i < 2; i++) st.SimTeams.Add(SimTeam(st.SimTeams.Count));
                    return Results.NoContent();
                }
            });

            // A sandbox match between two of those teams: it waits paused for "play".
            g.MapPost("/match/", (Caller me, CreateMatchRequest req) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    if (req.teamA == req.teamB) return Auth.Error(400, "same_team", "Choose two different teams.");
                    var a = SideOf(st, req.teamA);
                    var b = SideOf(st, req.teamB);
                    if (a == null || b == null) return Auth.Error(404, "team_not_found", "Pick two teams with eleven players.");
                    var now = DateTime.UtcNow;
                    var run = st.Match("sbx" + (++st.SandboxCount), a, b, now);
                    run.MakeSandbox(now);
                    if (req.speed > 0) run.Control("speed", req.speed, now);
                    return Results.Ok(run.Info());
                }
            });

            g.MapPost("/match/{id}/control", (Caller me, string id, MatchControlRequest req) =>
            {
                lock (me.State.Lock)
                {
                    var run = me.State.FindMatch(id);
                    if (run == null) return NotFound();
                    if (!run.Sandbox) return Auth.Error(403, "not_sandbox", "Only a sandbox match can be controlled.");
                    var now = DateTime.UtcNow;
                    run.Control(req.action, req.speed, now);
                    return Results.Ok(run.State(now, int.MaxValue, int.MaxValue, me.Account.Id));
                }
            });

            g.MapGet("/match/{id}/feed", (Caller me, string id, int from = -1, int events = 0, int comments = 0) =>
            {
                lock (me.State.Lock)
                {
                    var run = me.State.FindMatch(id);
                    return run == null ? NotFound() : Results.Ok(run.Feed(from, events, comments, DateTime.UtcNow, me.Account.Id));
                }
            });

            g.MapGet("/match/{id}/state", (Caller me, string id, int events = 0, int comments = 0) =>
            {
                lock (me.State.Lock)
                {
                    var run = me.State.FindMatch(id);
                    return run == null ? NotFound() : Results.Ok(run.State(DateTime.UtcNow, events, comments, me.Account.Id));
                }
            });

            g.MapGet("/match/{id}/stats", (Caller me, string id) =>
            {
                lock (me.State.Lock)
                {
                    var run = me.State.FindMatch(id);
                    return run == null ? NotFound() : Results.Ok(run.Stats(DateTime.UtcNow));
                }
            });

            g.MapGet("/match/{id}/info", (Caller me, string id) =>
            {
                lock (me.State.Lock)
                {
                    var run = me.State.FindMatch(id);
                    return run == null ? NotFound() : Results.Ok(run.Info());
                }
            });

            g.MapGet("/match/commands", (Caller me) => Results.Ok(new MatchCommandsDto { commands = Commands }));

            // A command for the caller's own player, who must be on the pitch of a live match.
            g.MapPost("/match/{id}/command", (Caller me, string id, MatchCommandRequest req) =>
            {
                lock (me.State.Lock)
                {
                    var run = me.State.FindMatch(id);
                    if (run == null) return NotFound();
                    var now = DateTime.UtcNow;
                    if (!run.Started(now) || run.Finished(now)) return Auth.Error(409, "not_live", "The match is not being played.");
                    if (run.SlotOfAccount(me.Account.Id) < 0) return Auth.Error(403, "not_playing", "You have no player on the pitch.");
                    var c = Commands.FirstOrDefault(x => x.id == req.id);
                    if (c == null && !(req.id ?? "").StartsWith("auto_")) return Auth.Error(400, "unknown_command", "There is no such command.");
                    return Results.Ok(run.Command(me.Account.Id, c ?? new MatchCommandDto { id = req.id }, req.id, now));
                }
            });
        }

        private static IResult NotFound() { return Auth.Error(404, "match_not_found", "That match does not exist."); }

        private static IEnumerable<Team> Clubs(State st) { return st.Teams.Where(t => !t.National && t.Members.Count >= 11); }

        private static MatchSide SideOf(State st, string id)
        {
            var club = Clubs(st).FirstOrDefault(t => t.Id == id);
            return st.SimTeams.FirstOrDefault(t => t.TeamId == id) ?? (club == null ? null : State.Side(club));
        }

        // ---- simulation teams ---------------------------------------------------

        private static readonly (string Name, string Short, string Color1, string Color2)[] SimClubs =
        {
            ("Sim Rovers", "SRV", "#1E3FD9", "#F7FAFF"), ("Sim United", "SUN", "#D7263D", "#121218"),
            ("Sim Athletic", "SAT", "#00A85A", "#F7FAFF"), ("Sim City", "SCI", "#2EC4F1", "#14213D"),
            ("Sim Wanderers", "SWA", "#F4C20D", "#121218"), ("Sim Albion", "SAL", "#7B4FD0", "#F7FAFF"),
        };

        private static readonly string[] SimPositions = { "GK", "CB", "CB", "FB", "FB", "DM", "CM", "AM", "WF", "WF", "ST", "GK", "CB", "CM", "ST" };

        internal static readonly string[] FirstNames =
        {
            "Leo", "Marco", "Jonas", "Theo", "Luka", "Mateo", "Yusuf", "Kenji", "Diego", "Omar", "Felix", "Ivan",
            "Samuel", "Hugo", "Nico", "Tariq", "Arjun", "Pablo", "Erik", "Malik", "Rafael", "Tomas", "Kwame", "Daniel",
        };

        internal static readonly string[] LastNames =
        {
            "Silva", "Novak", "Becker", "Moreau", "Rossi", "Okafor", "Tanaka", "Jensen", "Costa", "Haddad", "Kowalski", "Murphy",
            "Fischer", "Duarte", "Mensah", "Ivanov", "Lindqvist", "Sato", "Ortega", "Diallo", "Petrov", "Herrera", "Keller", "Quinn",
        };

        // The n-th simulation team, its players made by a seeded rule.
        private static MatchSide SimTeam(int n)
        {
            var c = SimClubs[n];
            var r = new Random(1000 + n);
            var side = new MatchSide { TeamId = "sim-" + (n + 1), Name = c.Name, ShortName = c.Short, Color1 = c.Color1, Color2 = c.Color2 };
            for (int i = 0; i < SimPositions.Length; i++)
                side.Players.Add(new MatchPlayer
                {
                    AccountId = "", Name = FirstNames[r.Next(FirstNames.Length)] + " " + LastNames[r.Next(LastNames.Length)],
                    Position = SimPositions[i], Number = i + 1, Overall = 58 + r.Next(25),
                });
            side.Overall = (int)Math.Round(side.Players.Take(11).Average(p => p.Overall));
            return side;
        }

        // ---- commands -------------------------------------------------------------

        private static readonly string[] All = Seed.Positions.Select(p => p.code).ToArray();
        private static readonly string[] Outfield = All.Where(p => p != "GK").ToArray();
        private static readonly string[] Keeper = { "GK" };

        private static MatchCommandDto C(string when, string kind, string id, string label, string hint, string[] positions, string restart = "")
        {
            return new MatchCommandDto { when = when, kind = kind, id = id, label = label, hint = hint, positions = positions, restart = restart };
        }

        private static readonly MatchCommandDto[] Commands =
        {
            C("off", "stance", "press", "PRESS", "Close down the man on the ball.", Outfield),
            C("off", "stance", "hold", "HOLD POSITION", "Keep your place in the shape.", Outfield),
            C("off", "stance", "run", "MAKE A RUN", "Run in behind the defence.", Outfield),
            C("off", "stance", "drop", "DROP DEEP", "Come short to help the build-up.", Outfield),
            C("off", "stance", "mark", "MARK TIGHT", "Stay close to your opponent.", Outfield),
            C("off", "stance", "sweep", "SWEEP", "Come off the line behind the defence.", Keeper),
            C("off", "stance", "line", "STAY ON LINE", "Guard the goal line.", Keeper),
            C("ball", "intent", "shoot", "SHOOT", "Have a go at goal.", Outfield),
            C("ball", "intent", "pass_short", "SHORT PASS", "Keep it simple.", All),
            C("ball", "intent", "pass_long", "LONG BALL", "Look for a runner up front.", All),
            C("ball", "intent", "dribble", "DRIBBLE", "Take your man on.", Outfield),
            C("ball", "intent", "cross", "CROSS", "Put it into the box.", Outfield),
            C("ball", "intent", "shield", "SHIELD THE BALL", "Hold it up and wait for support.", Outfield),
            C("set", "take", "fk_shoot", "SHOOT", "Go for goal from the free kick.", All, "FreeKick"),
            C("set", "take", "fk_cross", "CROSS IT IN", "Float it into the box.", All, "FreeKick"),
            C("set", "take", "fk_short", "PLAY IT SHORT", "A quick pass to a teammate.", All, "FreeKick"),
            C("set", "take", "corner_near", "NEAR POST", "Whip it to the near post.", All, "Corner"),
            C("set", "take", "corner_far", "FAR POST", "Hang it up at the far post.", All, "Corner"),
            C("set", "take", "corner_short", "SHORT CORNER", "Play it short and work an angle.", All, "Corner"),
            C("set", "take", "throw_short", "SHORT THROW", "Throw it to the nearest teammate.", All, "ThrowIn"),
            C("set", "take", "throw_long", "LONG THROW", "Hurl it toward the box.", All, "ThrowIn"),
            C("set", "style", "gk_short", "BUILD FROM THE BACK", "Short goal kicks to the defenders.", All),
            C("set", "style", "gk_long", "GO LONG", "Kick it long to the forwards.", All),
            C("set", "taker", "call", "CALL FOR IT", "Ask the taker for the ball.", Outfield, "FreeKick,Corner,ThrowIn"),
            C("set", "taker", "near_run", "NEAR POST RUN", "Attack the near post.", Outfield, "FreeKick,Corner"),
            C("set", "taker", "far_run", "FAR POST RUN", "Drift to the far post.", Outfield, "FreeKick,Corner"),
        };
    }

    public sealed partial class State
    {
        public readonly List<MatchSide> SimTeams = new List<MatchSide>();
        public int SandboxCount;
    }
}
