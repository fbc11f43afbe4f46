// Plain stand-in for the game server: a player's career and awards, read off the finished matches
// he started in.
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public sealed partial class State
    {
        /// <summary>Every registered match (season, arena, world cup and sandbox).</summary>
        public IEnumerable<MatchRun> Matches { get { return _matches.Values; } }
    }

    /// <summary>One player's line in one finished match.</summary>
    public sealed class Appearance
    {
        public string AccountId, Kind;
        public int Season;
        public DateTime Kickoff;
        public CareerRowDto Row;
    }

    public static class CareerRoutes
    {
        // Individual rankings of a season (awarded as league honours) that give awards to their top three.
        private static readonly (string Kind, string Title, Func<CareerRowDto, float> Value, string Unit)[] Boards =
        {
            ("top_scorer", "Top Scorer", r => r.goals, " goals"),
            ("top_assists", "Top Assists", r => r.assists, " assists"),
            ("best_form", "Best Average Form", r => r.avgRating, " average form"),
        };

        public static void Map(WebApplication app)
        {
            var g = Auth.Game(app);

            g.MapGet("/season/career/{accountId}", (Caller me, string accountId, int season = 0, string type = "all") =>
            {
                lock (me.State.Lock)
                {
                    var mine = Appearances(me.State, DateTime.UtcNow).Where(x => x.AccountId == accountId).ToList();
                    var shown = mine.Where(x => type == "all" || x.Kind == type).ToList();
                    return Results.Ok(new CareerDto
                    {
                        seasons = mine.Select(x => x.Season).Distinct().OrderBy(s => s).ToArray(),
                        stats = Sum(shown.Where(x => season == 0 || x.Season == season), season),
                        perSeason = shown.GroupBy(x => x.Season).OrderBy(x => x.Key).Select(x => Sum(x, x.Key)).ToArray(),
                    });
                }
            });

            g.MapGet("/season/awards/{accountId}", (Caller me, string accountId) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var owner = st.FindAccountById(accountId);
                    var awards = new List<AwardDto>();
                    foreach (var season in Appearances(st, DateTime.UtcNow).GroupBy(x => x.Season))
                    {
                        var totals = season.GroupBy(x => x.AccountId).ToDictionary(x => x.Key, x => Sum(x, season.Key));
                        if (!totals.TryGetValue(accountId, out var mine)) continue;
                        foreach (var b in Boards)
                        {
                            float v = b.Value(mine);
                            int rank = 1 + totals.Values.Count(r => b.Value(r) > v);
                            if (v <= 0 || rank > 3) continue;
                            awards.Add(new AwardDto
                            {
                                kind = b.Kind, rank = rank, season = season.Key, title = b.Title, competition = "league",
                                teamName = owner == null ? "" : st.TeamOf(owner)?.Name, value = v.ToString(b.Kind == "best_form" ? "0.00" : "0") + b.Unit,
                            });
                        }
                    }
                    return Results.Ok(new AwardListDto { awards = awards.ToArray() });
                }
            });
        }

        /// <summary>The lines of every player with an account who started a finished, non-sandbox match.</summary>
        public static List<Appearance> Appearances(State st, DateTime now)
        {
            // A fixture's match is registered when first needed: register the past ones of the players' clubs.
            foreach (var t in st.Teams.Where(t => !t.National).ToList())
                foreach (var f in st.TeamFixtures(t, now).Concat(st.Friendlies(t)).Where(f => f.Kickoff <= now).ToList()) st.Run(f);
            var list = new List<Appearance>();
            foreach (var run in st.Matches.Where(m => !m.Sandbox && m.Finished(now)))
            {
                var info = run.Info();
                var stats = run.Stats(now);
                int a = run.ScoreA(now), b = run.ScoreB(now);
                string kind = KindOf(st, run, now);
                foreach (var (players, gf, ga) in new[] { (info.teamA.players, a, b), (info.teamB.players, b, a) })
                    foreach (var pl in players.Where(x => x.starter && !string.IsNullOrEmpty(x.accountId)))
                    {
                        var q = stats.players[pl.pid];
                        list.Add(new Appearance
                        {
                            AccountId = pl.accountId, Kind = kind, Season = 1, Kickoff = run.KickoffUtc,
                            Row = new CareerRowDto
                            {
                                matches = 1, starts = 1, minutes = 90, wins = gf > ga ? 1 : 0, draws = gf == ga ? 1 : 0, losses = gf < ga ? 1 : 0,
                                avgRating = q.form, goals = q.goals, assists = q.assists, shots = q.shots, onTarget = q.onTarget,
                                passes = q.passes, passesOk = q.passesOk, keyPasses = q.keyPasses, tackles = q.tackles,
                                interceptions = q.interceptions, saves = q.saves, cleanSheets = ga == 0 ? 1 : 0, fouls = q.fouls,
                                yellow = q.yellow, red = q.red, distanceKm = q.distanceKm,
                            },
                        });
                    }
            }
            return list;
        }

        // Season matches are "s" + fixture id, friendlies "a" + id, World Cup matches the bare id.
        private static string KindOf(State st, MatchRun run, DateTime now)
        {
            if (run.Id.StartsWith("a")) return "friendly";
            if (!run.Id.StartsWith("s") || !long.TryParse(run.Id.Substring(1), out var id)) return "worldcup";
            var f = st.FindFixture(id, now);
            var c = f == null ? null : st.Competitions.FirstOrDefault(x => x.Key == f.Comp);
            return c == null ? "league" : c.Tournament ? "tournament" : "cup";
        }

        // Counts add up; the rating becomes the average over the matches.
        private static CareerRowDto Sum(IEnumerable<Appearance> rows, int season)
        {
            var total = new CareerRowDto();
            foreach (var r in rows)
                foreach (var f in typeof(CareerRowDto).GetFields())
                    f.SetValue(total, f.FieldType == typeof(int) ? (object)((int)f.GetValue(total) + (int)f.GetValue(r.Row)) : (float)f.GetValue(total) + (float)f.GetValue(r.Row));
            if (total.matches > 0) total.avgRating /= total.matches;
            total.season = season;
            return total;
        }
    }
}
