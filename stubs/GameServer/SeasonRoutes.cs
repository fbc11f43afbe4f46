// Plain stand-in for the game server: the season routes (state, leagues, divisions, matches, competitions, joining).
using System;
using System.Linq;
using Game.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace GameServer
{
    public static class SeasonRoutes
    {
        // The zone of the top two of a division, by tier.
        private static readonly string[] TopZone = { "", "champions", "europa", "conference", "continental" };

        public static void Map(WebApplication app)
        {
            Seed.GameData.leagues = app.Services.GetRequiredService<State>().Leagues.Select(l => new LeagueDto
            {
                key = l.Key, @short = l.Short, display = l.Display, full = l.Full, flag = l.Flag, color = l.Color,
            }).ToArray();
            var g = Auth.Game(app);

            g.MapGet("/season/state", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = me.Account.LastSeen = DateTime.UtcNow;
                    int day = st.Today(now);
                    var today = st.DayFixtures(day, now);
                    var next = Enumerable.Range(day, 4).SelectMany(d => st.DayFixtures(d, now)).FirstOrDefault(f => f.Kickoff > now);
                    var t = st.TeamOf(me.Player);
                    var d = t?.Division;
                    bool canJoin = t != null && d == null && t.CaptainId == me.Account.Id;
                    return Results.Ok(new SeasonStateDto
                    {
                        serverNow = State.Iso(now), seasonNo = 1, phase = "active", day = day, daysTotal = State.SeasonDays,
                        breakDays = State.BreakDays, seasonStartsAt = State.Iso(st.DayStart(1)), phaseEndsAt = State.Iso(st.DayStart(State.SeasonDays + 1)),
                        nextKickoffAt = next == null ? "" : State.Iso(next.Kickoff), matchesToday = today.Count,
                        liveNow = today.Count(f => f.Kickoff <= now && !st.Run(f).Finished(now)), tournamentsActive = true,
                        myTeamId = t?.Id ?? "", myLeagueKey = d?.League.Key ?? "", myTier = d?.Tier ?? 0, myDiv = d?.Div ?? 0,
                        myPlace = d == null ? "" : d.League.Short + " " + d.Name, canJoin = canJoin,
                        joinNote = t == null ? "Join or create a team to play in a league." : d != null ? ""
                            : canJoin ? "Pick a league: your team starts in a random Tier IV division." : "Only your captain can enter the team in a league.",
                    });
                }
            });

            g.MapGet("/season/leagues", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    return Results.Ok(new LeagueListDto
                    {
                        leagues = me.State.Leagues.Select(l => new LeagueBriefDto
                        {
                            key = l.Key, shortName = l.Short, display = l.Display, flag = l.Flag, color = l.Color,
                            teams = l.Divisions.Sum(d => d.Slots.Count(s => s != null)),
                            freeTier4 = l.Divisions.Where(d => d.Tier == 4).Sum(d => d.Slots.Count(s => s == null)),
                            divisions = l.Divisions.Select(d => new DivisionBriefDto
                            {
                                tier = d.Tier, div = d.Div, name = d.Name, teams = d.Slots.Count(s => s != null), capacity = d.Slots.Length,
                            }).ToArray(),
                        }).ToArray(),
                    });
                }
            });

            g.MapGet("/season/division", (Caller me, string league, int? tier, int? div, string view, int? round) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var d = st.Leagues.FirstOrDefault(l => l.Key == league)?.Divisions.FirstOrDefault(x => x.Tier == tier && x.Div == div);
                    if (d == null) return Auth.Error(404, "division_not_found", "There is no such division.");
                    var mine = st.TeamOf(me.Player);
                    int cur = st.CurrentRound(now);
                    var played = Enumerable.Range(1, cur).SelectMany(r => st.LeagueRound(d, r)).ToList();
                    var dto = new DivisionDto { leagueName = d.League.Full, name = d.Name, emptySlots = d.Slots.Count(s => s == null), currentRound = cur };
                    if (view != "fixtures" && view != "players")
                    {
                        var rows = st.Table(d.Slots.Where(s => s != null), played, mine, now);
                        foreach (var r in rows)
                            r.zone = r.pos <= 2 ? TopZone[d.Tier] : d.Tier < 4 && rows.Count >= 6 && r.pos > rows.Count - 2 ? "relegated" : "";
                        dto.table = rows.ToArray();
                    }
                    if (view == "fixtures" || view == "all")
                        dto.fixtures = st.LeagueRound(d, round > 0 ? Math.Min(round.Value, State.Rounds) : cur).Select(f => st.Brief(f, mine, now)).ToArray();
                    if (view == "players" || view == "all") dto.rankings = st.Rankings(played, now);
                    return Results.Ok(dto);
                }
            });

            g.MapGet("/season/competition/{key}", (Caller me, string key) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var c = st.Competitions.FirstOrDefault(x => x.Key == key);
                    if (c == null) return Auth.Error(404, "competition_not_found", "There is no such competition.");
                    var mine = st.TeamOf(me.Player);
                    var fixtures = Enumerable.Range(1, c.Days.Length).SelectMany(r => st.CompRound(c, r, now)).ToList();
                    var final = fixtures.FirstOrDefault(f => f.Round == c.Days.Length);
                    var winner = final == null ? null : st.Winner(final, now);
                    int begun = c.Days.Count(x => x <= st.Today(now));
                    var stage = fixtures.FirstOrDefault(f => f.Round == begun)?.Stage;
                    var table = c.Tournament ? st.Table(c.Entrants, fixtures.Where(f => f.Round <= 8), mine, now) : new System.Collections.Generic.List<StandingRowDto>();
                    foreach (var r in table) r.zone = r.pos <= 4 ? "knockout" : "";
                    return Results.Ok(new CompetitionDto
                    {
                        name = c.Name, description = c.Description, winnerName = winner?.Name ?? "",
                        status = winner != null ? "Finished" : begun == 0 ? "Starts on day " + c.Days[0]
                            : stage != null ? stage + "  -  day " + c.Days[begun - 1] : "Next round on day " + c.Days[Math.Min(begun, c.Days.Length - 1)],
                        table = table.ToArray(), rankings = st.Rankings(fixtures, now),
                        entrants = c.Entrants.Select(t => new CompetitionEntrantDto
                        {
                            teamId = t.Id, name = t.Name, shortName = t.ShortName, color1 = t.Color1, color2 = t.Color2,
                            source = t.Division.League.Full + ", tier " + State.Roman(t.Division.Tier),
                        }).ToArray(),
                        fixtures = fixtures.Select(f => st.Brief(f, mine, now)).ToArray(),
                    });
                }
            });

            g.MapGet("/season/live", (Caller me, int? day, string league, int? limit) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var mine = st.TeamOf(me.Player);
                    int d = day > 0 ? Math.Min(day.Value, State.SeasonDays) : st.Today(now);
                    var list = st.DayFixtures(d, now)
                        .Where(f => string.IsNullOrEmpty(league) || league == "ALL" || (league == "OTHER" ? f.Comp != "league" : f.Division?.League.Key == league))
                        .Select(f => st.Brief(f, mine, now)).OrderBy(b => b.status == "live" ? 0 : b.status == "scheduled" ? 1 : 2);
                    return Results.Ok(new LiveListDto { matches = list.Take(limit ?? 150).ToArray() });
                }
            });

            g.MapGet("/season/team/{teamId}/fixtures", (Caller me, string teamId) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var t = st.FindTeam(teamId);
                    if (t == null) return Auth.Error(404, "team_not_found", "That team does not exist.");
                    var mine = st.TeamOf(me.Player);
                    return Results.Ok(new LiveListDto { matches = st.TeamFixtures(t, now).Select(f => st.Brief(f, mine, now)).ToArray() });
                }
            });

            // One season so far: every season filter shows its figures.
            g.MapGet("/season/team/{teamId}/locker", (Caller me, string teamId, string type) =>
            {
                lock (me.State.Lock)
                {
                    var now = DateTime.UtcNow;
                    var t = me.State.FindTeam(teamId) ?? me.State.NationalTeam(teamId, now);
                    if (t == null) return Auth.Error(404, "team_not_found", "That team does not exist.");
                    var row = me.State.TeamStats(t, type, now);
                    return Results.Ok(new TeamLockerDto { seasons = new[] { 1 }, stats = row, perSeason = new[] { row }, awards = new AwardDto[0] });
                }
            });

            g.MapGet("/season/fixture/{id}", (Caller me, long id) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var f = st.FindFixture(id, now);
                    // The match screen opens World Cup fixtures by this route too.
                    var wc = f == null ? st.WcFixtureDetail(id, me.Player.Character?.nationality ?? "", now) : null;
                    if (wc != null) return Results.Ok(wc);
                    if (f == null) return Auth.Error(404, "fixture_not_found", "That match does not exist.");
                    var brief = st.Brief(f, st.TeamOf(me.Player), now);
                    return Results.Ok(f.Kickoff > now ? new FixtureDetailDto { fixture = brief } : st.Run(f).Detail(brief, now));
                }
            });

            g.MapPost("/season/join", (Caller me, SeasonJoinRequest req) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var t = st.TeamOf(me.Player);
                    if (t == null) return Auth.Error(404, "no_team", "Join or create a team first.");
                    if (t.CaptainId != me.Account.Id) return Auth.Error(403, "not_captain", "Only the captain can enter the team in a league.");
                    if (t.Division != null) return Auth.Error(409, "already_in_league", "Your team already plays in " + t.Division.League.Full + ".");
                    var league = st.Leagues.FirstOrDefault(l => l.Key == req.league);
                    if (league == null) return Auth.Error(404, "unknown_league", "There is no such league.");
                    var d = st.FreeDivision(league.Key);
                    if (d == null) return Auth.Error(409, "league_full", league.Full + " is full in Tier IV. Choose another league.");
                    st.Place(t, d, now);
                    var first = st.TeamFixtures(t, now).FirstOrDefault(f => f.Kickoff > now && f.Comp == "league");
                    return Results.Ok(new SeasonJoinResult
                    {
                        message = t.Name + " joined the " + league.Full + ", division " + d.Name + "."
                            + (first == null ? "" : " First match: day " + first.Day + " against " + (first.Home == t ? first.Away : first.Home).Name + "."),
                    });
                }
            });
        }
    }
}
