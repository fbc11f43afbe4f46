// Plain stand-in for the game server: the World Cup of nations — editions on a fixed hourly cycle,
// the draw, captain elections, squads and fixtures played through the match runs.
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;

namespace GameServer
{
    /// <summary>A player of a nation: a seeded one, or the active character of an account.</summary>
    public sealed class WcPlayer
    {
        public string Id, Name, Position, Nation;
        public int Overall;
        public Account Account;
    }

    public sealed class WcNationRow
    {
        public string Code, Status;
        public int Rank, Players;
        public float Avg;
    }

    public sealed class WcFixture
    {
        public long Id;
        public int Round;                  // 1-3 group matchdays, 6 quarter-finals, 7 semi-finals, 8 third place, 9 final
        public string Group = "", Stage, Home, Away;
        public DateTime Kickoff;
        public List<WcPlayer> HomeSide, AwaySide;   // the players in match order, fixed at kick-off
    }

    /// <summary>
    /// One edition. Offsets from its start: captain nominations for 10 minutes, the vote for 10
    /// more, group matchdays at 20, 26 and 32 minutes, quarter-finals at 38, semi-finals at 44,
    /// third place and final at 50; the next edition starts an hour after this one.
    /// </summary>
    public sealed class WcEdition
    {
        public int No;
        public DateTime Start;
        public List<WcNationRow> Ranking;                       // frozen at the draw
        public List<string> Qualified;                          // by rank
        public readonly Dictionary<string, string> GroupOf = new Dictionary<string, string>();
        public readonly List<WcFixture> Fixtures = new List<WcFixture>();
        public readonly Dictionary<string, List<string>> Nominees = new Dictionary<string, List<string>>();
        public readonly Dictionary<string, string> Votes = new Dictionary<string, string>();     // voter → nominee
        public Dictionary<string, string> Captain, Vice;        // nation → player id, set when the vote ends
        public readonly Dictionary<string, List<string>> Squads = new Dictionary<string, List<string>>();

        public string Name { get { return "World Cup " + No; } }
        public DateTime NominationsEnd { get { return Start.AddMinutes(10); } }
        public DateTime VotingEnd { get { return Start.AddMinutes(20); } }
    }

    public sealed partial class State
    {
        public const int WcQualified = 16, WcTopN = 26, WcMaxNominees = 3, WcSquadMin = 11, WcSquadMax = 26;
        public static readonly TimeSpan WcCycle = TimeSpan.FromMinutes(60);
        private static readonly int[] WcMinutes = { 20, 26, 32, 0, 0, 38, 44, 50, 50 };   // kick-off by round

        /// <summary>Edition 2 opens its nominations here; edition 1 was played the hour before. Every
        /// edition's times follow it (moving it moves the phases).</summary>
        public DateTime WorldCupOrigin = DateTime.UtcNow;
        private readonly List<WcEdition> _editions = new List<WcEdition>();

        /// <summary>The edition under way now (made, with every one before it, on first use).</summary>
        public WcEdition WcCurrentEdition(DateTime now)
        {
            int no = 2 + (int)Math.Floor((now - WorldCupOrigin).TotalMinutes / WcCycle.TotalMinutes);
            while (_editions.Count < no) _editions.Add(WcNewEdition(_editions.Count + 1));
            var ed = _editions[no - 1];
            WcAdvance(ed, now);
            return ed;
        }

        /// <summary>Every edition that has started, newest first.</summary>
        public List<WcEdition> WcEditions(DateTime now)
        {
            WcCurrentEdition(now);
            foreach (var e in _editions) WcAdvance(e, now);
            return _editions.AsEnumerable().Reverse().ToList();
        }

        public string WcPhase(WcEdition ed, DateTime now)
        {
            if (now < ed.NominationsEnd) return "nominations";
            if (now < ed.VotingEnd) return "voting";
            if (ed.Fixtures.Where(f => f.Round <= 3).Any(f => !WcFinished(f, now))) return "group";
            var final = ed.Fixtures.FirstOrDefault(f => f.Round == 9);
            return final != null && WcFinished(final, now) ? "finished" : "knockout";
        }

        // ---- nations and their players ------------------------------------------------

        private static readonly string[] WcPositions =
            { "GK", "CB", "CB", "FB", "FB", "DM", "CM", "CM", "AM", "WM", "WF", "ST", "GK", "CB", "CF", "WB", "CM", "WF", "LI-D", "SS", "GK", "ST", "DM", "FB" };

        // Seeded strength (base overall) and number of seeded players of every nation, in Seed.Nations order.
        private static readonly (int Base, int Count)[] WcStrength =
        {
            (70, 20), (72, 21), (71, 20), (72, 21), (69, 19), (68, 18), (69, 19), (66, 16),
            (73, 22), (72, 21), (65, 15), (63, 14), (62, 14), (63, 14), (64, 15), (60, 12),
            (63, 15), (62, 14), (60, 12), (57, 11), (62, 14), (63, 15), (58, 10), (52, 8),
        };

        private static readonly Dictionary<string, List<WcPlayer>> _wcSeeded = new Dictionary<string, List<WcPlayer>>();

        private static List<WcPlayer> WcSeeded(string code)
        {
            lock (_wcSeeded)
            {
                if (_wcSeeded.TryGetValue(code, out var l)) return l;
                int i = Array.FindIndex(Seed.Nations, n => n.code == code);
                var r = new Random(500 + i);
                var s = WcStrength[i];
                l = Enumerable.Range(0, s.Count).Select(k => new WcPlayer
                {
                    Id = "npc-" + code + "-" + (k + 1), Nation = code, Position = WcPositions[k],
                    Name = MatchRoutes.FirstNames[r.Next(MatchRoutes.FirstNames.Length)] + " " + MatchRoutes.LastNames[r.Next(MatchRoutes.LastNames.Length)],
                    Overall = s.Base + r.Next(-7, 8),
                }).ToList();
                return _wcSeeded[code] = l;
            }
        }

        /// <summary>A nation's players: the seeded ones and, from edition 2 on, every account whose
        /// active character has that nationality.</summary>
        public List<WcPlayer> WcPool(string code, WcEdition ed)
        {
            var l = WcSeeded(code).ToList();
            if (ed.Start >= WorldCupOrigin)
                foreach (var a in Accounts)
                {
                    var c = ActivePlayer(a).Character;
                    if (c != null && c.nationality == code)
                        l.Add(new WcPlayer { Id = a.Id, Name = c.name, Position = c.position, Overall = c.overall, Nation = code, Account = a });
                }
            return l.OrderByDescending(p => p.Overall).ToList();
        }

        public WcPlayer WcFindPlayer(string code, string id, WcEdition ed)
        {
            return WcPool(code, ed).FirstOrDefault(p => p.Id == id);
        }

        public static NationDto WcNation(string code) { return Seed.Nations.FirstOrDefault(n => n.code == code); }

        public static string WcNationName(string code) { return WcNation(code)?.name ?? ""; }

        /// <summary>A nation's kit colours, as its national team has them.</summary>
        public static string[] WcColors(string code)
        {
            int i = Math.Max(0, Array.FindIndex(Seed.Nations, n => n.code == code));
            return TeamColors[i % TeamColors.Length];
        }

        // ---- the edition's course -----------------------------------------------------

        // The draw: nations with 11 players or more ranked by average overall, the best 16 in
        // four groups (pots by rank), and the group matches.
        private WcEdition WcNewEdition(int no)
        {
            var ed = new WcEdition { No = no, Start = WorldCupOrigin + WcCycle * (no - 2) };
            var rows = Seed.Nations.Select(n => { var p = WcPool(n.code, ed); return new WcNationRow { Code = n.code, Players = p.Count, Avg = (float)Math.Round(p.Average(x => x.Overall), 2) }; })
                .OrderByDescending(r => r.Avg).ToList();
            for (int i = 0; i < rows.Count; i++) rows[i].Rank = i + 1;
            ed.Qualified = rows.Where(r => r.Players >= WcSquadMin).Take(WcQualified).Select(r => r.Code).ToList();
            foreach (var r in rows) r.Status = ed.Qualified.Contains(r.Code) ? "qualified" : r.Players >= WcSquadMin ? "eligible" : "other";
            ed.Ranking = rows;
            var groups = new List<string>[4];
            for (int g = 0; g < 4; g++) groups[g] = new List<string>();
            for (int i = 0; i < ed.Qualified.Count; i++)
            {
                int pot = i / 4, j = i % 4;
                groups[pot % 2 == 0 ? j : 3 - j].Add(ed.Qualified[i]);
            }
            int[][] pairs = { new[] { 0, 1, 2, 3 }, new[] { 0, 2, 3, 1 }, new[] { 3, 0, 1, 2 } };
            for (int md = 1; md <= 3; md++)
                for (int g = 0; g < 4; g++)
                {
                    var t = groups[g];
                    var p = pairs[md - 1];
                    string letter = ((char)('A' + g)).ToString();
                    foreach (var t0 in t) ed.GroupOf[t0] = letter;
                    WcAddFixture(ed, md, "Group " + letter, t[p[0]], t[p[1]], letter);
                    WcAddFixture(ed, md, "Group " + letter, t[p[2]], t[p[3]], letter);
                }
            return ed;
        }

        private static void WcAddFixture(WcEdition ed, int round, string stage, string home, string away, string group = "")
        {
            ed.Fixtures.Add(new WcFixture
            {
                Id = 9000000L + ed.No * 100 + ed.Fixtures.Count, Round = round, Stage = stage, Home = home, Away = away, Group = group,
                Kickoff = ed.Start.AddMinutes(WcMinutes[round - 1]),
            });
        }

        // Keeps the edition on the clock of WorldCupOrigin (matches not yet kicked off move with it),
        // decides the captains when the vote ends and draws each knockout round once the one before it is over.
        private void WcAdvance(WcEdition ed, DateTime now)
        {
            ed.Start = WorldCupOrigin + WcCycle * (ed.No - 2);
            foreach (var f in ed.Fixtures)
                if (FindMatch(f.Id.ToString()) == null) f.Kickoff = ed.Start.AddMinutes(WcMinutes[f.Round - 1]);
            if (ed.Captain == null && now >= ed.VotingEnd) WcDecideCaptains(ed, now);
            if (now < ed.VotingEnd) return;
            var groupsDone = ed.Fixtures.Where(f => f.Round <= 3).All(f => WcFinished(f, now));
            if (groupsDone && !ed.Fixtures.Any(f => f.Round == 6))
            {
                var first = new Dictionary<string, string>();
                var second = new Dictionary<string, string>();
                foreach (var g in "ABCD")
                {
                    var table = WcTable(ed, g.ToString(), now);
                    first[g.ToString()] = table[0].Code;
                    second[g.ToString()] = table[1].Code;
                }
                WcAddFixture(ed, 6, "Quarter-final", first["A"], second["B"]);
                WcAddFixture(ed, 6, "Quarter-final", first["C"], second["D"]);
                WcAddFixture(ed, 6, "Quarter-final", first["B"], second["A"]);
                WcAddFixture(ed, 6, "Quarter-final", first["D"], second["C"]);
            }
            WcNextRound(ed, 6, 7, now, (w, l) => new[] { ("Semi-final", w[0], w[1], 7), ("Semi-final", w[2], w[3], 7) });
            WcNextRound(ed, 7, 9, now, (w, l) => new[] { ("Third place", l[0], l[1], 8), ("Final", w[0], w[1], 9) });
        }

        private void WcNextRound(WcEdition ed, int from, int to, DateTime now, Func<List<string>, List<string>, (string, string, string, int)[]> make)
        {
            var done = ed.Fixtures.Where(f => f.Round == from).ToList();
            if (done.Count == 0 || ed.Fixtures.Any(f => f.Round == to) || !done.All(f => WcFinished(f, now))) return;
            var w = done.Select(f => WcWinner(f, now)).ToList();
            var l = done.Select(f => WcWinner(f, now) == f.Home ? f.Away : f.Home).ToList();
            foreach (var (stage, home, away, round) in make(w, l)) WcAddFixture(ed, round, stage, home, away);
        }

        private void WcDecideCaptains(WcEdition ed, DateTime now)
        {
            ed.Captain = new Dictionary<string, string>();
            ed.Vice = new Dictionary<string, string>();
            foreach (var code in ed.Qualified)
            {
                var pool = WcPool(code, ed);
                var noms = (ed.Nominees.TryGetValue(code, out var n) ? n : new List<string>())
                    .Select(id => pool.FirstOrDefault(p => p.Id == id)).Where(p => p != null)
                    .OrderByDescending(p => ed.Votes.Values.Count(v => v == p.Id)).ThenByDescending(p => p.Overall).ToList();
                var order = noms.Concat(pool.Where(p => !noms.Contains(p))).ToList();
                ed.Captain[code] = order[0].Id;
                ed.Vice[code] = order.Count > 1 ? order[1].Id : "";
                var squad = new List<string> { order[0].Id };
                if (order.Count > 1) squad.Add(order[1].Id);
                squad.AddRange(pool.Select(p => p.Id).Where(id => !squad.Contains(id)).Take(WcSquadMax - squad.Count));
                ed.Squads[code] = squad;
                // The national team follows the vote when its captain or vice is a player.
                var team = NationalTeam(code, now);
                if (order[0].Account != null) team.CaptainId = order[0].Id;
                if (order.Count > 1 && order[1].Account != null) team.ViceId = order[1].Id;
            }
        }

        // ---- fixtures and their matches ---------------------------------------------------------

        /// <summary>The fixture's match, registered at kick-off with the squads of that moment; null before.</summary>
        public MatchRun WcRun(WcEdition ed, WcFixture f, DateTime now)
        {
            if (now < f.Kickoff) return null;
            var run = FindMatch(f.Id.ToString());
            if (run != null) return run;
            f.HomeSide = WcLineup(ed, f.Home);
            f.AwaySide = WcLineup(ed, f.Away);
            return Match(f.Id.ToString(), WcSide(f.Home, f.HomeSide), WcSide(f.Away, f.AwaySide), f.Kickoff);
        }

        public bool WcFinished(WcFixture f, DateTime now)
        {
            var ed = _editions.First(e => e.Fixtures.Contains(f));
            var run = WcRun(ed, f, now);
            return run != null && run.Finished(now);
        }

        /// <summary>The winner of a finished knockout match: on goals, else on the shoot-out.</summary>
        public string WcWinner(WcFixture f, DateTime now)
        {
            var run = FindMatch(f.Id.ToString());
            int a = run.ScoreA(now), b = run.ScoreB(now);
            if (a == b) { WcPens(f, out a, out b); }
            return a > b ? f.Home : f.Away;
        }

        // A drawn knockout match goes to penalties, decided by a seeded rule.
        private static void WcPens(WcFixture f, out int home, out int away)
        {
            int h = (int)(f.Id % 7);
            home = 3 + h % 3;
            away = home + (h % 2 == 0 ? 1 : -1);
        }

        // The squad's best eleven (a keeper, four defenders, three midfielders, three forwards,
        // filled from the best left; the squad lists its captain and vice first, so they start),
        // then five on the bench.
        private List<WcPlayer> WcLineup(WcEdition ed, string code)
        {
            var pool = WcPool(code, ed);
            var squad = ed.Squads.TryGetValue(code, out var s) ? s.Select(id => pool.FirstOrDefault(p => p.Id == id)).Where(p => p != null).ToList() : pool.Take(WcSquadMax).ToList();
            var xi = new List<WcPlayer>();
            foreach (var (g, n) in new[] { ("GK", 1), ("DEF", 4), ("MID", 3), ("FWD", 3) })
                xi.AddRange(squad.Where(p => !xi.Contains(p) && (Seed.Position(p.Position)?.group ?? "MID") == g).Take(n));
            xi.AddRange(squad.Where(p => !xi.Contains(p)).Take(11 - xi.Count));
            return xi.Concat(squad.Where(p => !xi.Contains(p)).Take(5)).ToList();
        }

        private static MatchSide WcSide(string code, List<WcPlayer> players)
        {
            var c = WcColors(code);
            return new MatchSide
            {
                TeamId = code, Name = WcNationName(code), ShortName = code, Color1 = c[0], Color2 = c[1],
                Overall = (int)Math.Round(players.Take(11).Average(p => p.Overall)),
                Players = players.Select((p, i) => new MatchPlayer { AccountId = p.Account?.Id ?? "", Name = p.Name, Position = p.Position, Number = i + 1, Overall = p.Overall }).ToList(),
            };
        }

        public FixtureBriefDto WcBrief(WcEdition ed, WcFixture f, string myNation, DateTime now)
        {
            var run = WcRun(ed, f, now);
            bool done = run != null && run.Finished(now);
            int hp = -1, ap = -1;
            if (done && f.Round > 3 && run.ScoreA(now) == run.ScoreB(now)) WcPens(f, out hp, out ap);
            var hc = WcColors(f.Home);
            var ac = WcColors(f.Away);
            return new FixtureBriefDto
            {
                id = f.Id, status = run == null ? "scheduled" : done ? "finished" : "live", clock = run?.ClockText(now) ?? "",
                kickoffAt = Iso(f.Kickoff), competition = "worldcup", stage = f.Stage, round = f.Round,
                mine = f.Home == myNation || f.Away == myNation,
                homeId = f.Home, homeName = WcNationName(f.Home), homeShort = f.Home, homeColor1 = hc[0], homeColor2 = hc[1],
                awayId = f.Away, awayName = WcNationName(f.Away), awayShort = f.Away, awayColor1 = ac[0], awayColor2 = ac[1],
                homeGoals = run == null ? -1 : run.ScoreA(now), awayGoals = run == null ? -1 : run.ScoreB(now), homePens = hp, awayPens = ap,
            };
        }

        /// <summary>A World Cup fixture's detail for the match screen, or null when the id is no World Cup fixture.</summary>
        public FixtureDetailDto WcFixtureDetail(long id, string myNation, DateTime now)
        {
            foreach (var ed in WcEditions(now))
            {
                var f = ed.Fixtures.FirstOrDefault(x => x.Id == id);
                if (f == null) continue;
                var brief = WcBrief(ed, f, myNation, now);
                var run = WcRun(ed, f, now);
                return run == null ? new FixtureDetailDto { fixture = brief } : run.Detail(brief, now);
            }
            return null;
        }

        /// <summary>A group's table from its finished matches: points, goal difference, goals, rank.</summary>
        public List<WcTableRow> WcTable(WcEdition ed, string group, DateTime now)
        {
            var rows = ed.GroupOf.Where(kv => kv.Value == group).Select(kv => new WcTableRow { Code = kv.Key }).ToList();
            foreach (var f in ed.Fixtures.Where(x => x.Group == group && WcFinished(x, now)))
            {
                var run = FindMatch(f.Id.ToString());
                int a = run.ScoreA(now), b = run.ScoreB(now);
                rows.First(r => r.Code == f.Home).Add(a, b);
                rows.First(r => r.Code == f.Away).Add(b, a);
            }
            return rows.OrderByDescending(r => r.Points).ThenByDescending(r => r.For - r.Against).ThenByDescending(r => r.For)
                .ThenBy(r => ed.Ranking.First(x => x.Code == r.Code).Rank).ToList();
        }
    }

    public sealed class WcTableRow
    {
        public string Code, Form = "";
        public int Played, Won, Drawn, Lost, For, Against;
        public int Points { get { return Won * 3 + Drawn; } }

        public void Add(int scored, int conceded)
        {
            Played++; For += scored; Against += conceded;
            if (scored > conceded) { Won++; Form += "W"; }
            else if (scored == conceded) { Drawn++; Form += "D"; }
            else { Lost++; Form += "L"; }
        }
    }
}
