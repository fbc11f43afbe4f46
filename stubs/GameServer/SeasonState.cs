// Plain stand-in for the game server: one season of seeded leagues, divisions, tournaments and cups.
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;

namespace GameServer
{
    public sealed class League
    {
        public int Index;
        public string Key, Short, Display, Full, Flag, Color;
        public readonly Division[] Divisions = new Division[15];   // tier I: 1, II: 2, III: 4, IV: 8
    }

    public sealed class Division
    {
        public League League;
        public int Index, Tier, Div;
        public readonly Team[] Slots = new Team[16];

        public string Name { get { return State.Roman(Tier) + "." + Div; } }
    }

    /// <summary>A tournament (a league stage of eight matchdays, semi-finals, final) or a knockout cup.</summary>
    public sealed class Competition
    {
        public int Index;
        public string Key, Name, Description;
        public bool Tournament;
        public int[] Days;   // the day of each round
        public readonly List<Team> Entrants = new List<Team>();
    }

    public sealed class Fixture
    {
        public long Id;
        public string Comp = "league", Stage;
        public bool Knockout;
        public int Day, Round;
        public Division Division;
        public Team Home, Away;
        public DateTime Kickoff;
    }

    /// <summary>
    /// The season: three leagues of seeded clubs and six competitions. A season day lasts a real
    /// day and the server starts an hour into <see cref="State.StartDay"/>; the matches of a day kick
    /// off in turn from 30 minutes into it, 150 seconds apart, so some are always live or over.
    /// </summary>
    public sealed class Season
    {
        public DateTime DayOne;
        public readonly List<League> Leagues = new List<League>();
        public readonly List<Competition> Comps = new List<Competition>();
        public readonly Dictionary<string, Team> Clubs = new Dictionary<string, Team>();

        private static readonly string[][] Towns =
        {
            new[] { "Ashford", "Bramley", "Carrow", "Dunmore", "Eastwick", "Fenwick", "Glenford", "Harrowby", "Ironbridge", "Kingsmere",
                    "Longdale", "Marlow", "Northam", "Oakridge", "Penbury", "Queensbury", "Redcliffe", "Stanton", "Thornbury", "Wexley" },
            new[] { "Alboria", "Belmonte", "Calvera", "Doradas", "Esparza", "Fuenmayor", "Galdora", "Herrera", "Iturbe", "Jarama",
                    "Lorcana", "Marsella", "Navarrete", "Olmedo", "Peñalba", "Quintana", "Riomar", "Sotillo", "Toralba", "Valdemar" },
            new[] { "Altdorf", "Bergheim", "Dornstadt", "Eichwald", "Falkenau", "Grünberg", "Hohenfeld", "Kirchau", "Lindenau", "Mühlbach",
                    "Neustein", "Oberhof", "Rotenburg", "Steinfeld", "Talheim", "Waldkirch", "Weissach", "Zellhausen", "Auenfels", "Brandholz" },
        };
        private static readonly string[][] Words =
        {
            new[] { "United", "City", "Town", "Rovers", "Athletic" },
            new[] { "Real", "Atlético", "Deportivo", "Racing", "Unión" },
            new[] { "FC", "SV", "TSV", "SC", "VfL" },
        };
        private static readonly string[] First = { "Alex", "Ben", "Carlos", "Dani", "Emil", "Felix", "Gabriel", "Hugo", "Ivan", "Jonas",
            "Kai", "Leo", "Marco", "Nico", "Oscar", "Pablo", "Rafa", "Sam", "Theo", "Victor", "Will", "Yannick", "Luca", "Mats" };
        private static readonly string[] Last = { "Adler", "Baker", "Castro", "Duval", "Evans", "Fischer", "Garcia", "Hansen", "Iglesias",
            "Jensen", "Keller", "Lopez", "Moreno", "Novak", "Ortega", "Price", "Quinn", "Romero", "Schmidt", "Torres", "Vidal", "Walker", "Young", "Ziegler" };
        private static readonly string[] SquadPositions = { "GK", "FB", "CB", "CB", "FB", "DM", "CM", "CM", "WM", "ST", "WF", "GK", "CB", "CM", "AM", "CF" };

        public static Season Make(DateTime now)
        {
            var s = new Season { DayOne = new DateTime(now.Ticks / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute, DateTimeKind.Utc).AddHours(-1).AddDays(1 - State.StartDay) };
            var rnd = new Random(7);
            var seeds = new[]
            {
                new League { Key = "ENG", Short = "ENG", Display = "England", Full = "English League", Flag = "ENG", Color = "#1E3FD9" },
                new League { Key = "ESP", Short = "ESP", Display = "Spain", Full = "Spanish League", Flag = "ESP", Color = "#D7263D" },
                new League { Key = "GER", Short = "GER", Display = "Germany", Full = "German League", Flag = "GER", Color = "#F4C20D" },
            };
            foreach (var l in seeds)
            {
                l.Index = s.Leagues.Count;
                s.Leagues.Add(l);
                int n = 0;
                for (int v = 0; v < 15; v++)
                {
                    int tier = v == 0 ? 1 : v < 3 ? 2 : v < 7 ? 3 : 4;
                    var d = l.Divisions[v] = new Division { League = l, Index = v, Tier = tier, Div = v - (1 << (tier - 1)) + 2 };
                    for (int slot = 0; slot < (tier == 4 ? 6 : 12 - 2 * tier); slot++)
                    {
                        var t = s.Club(l, n++, tier, rnd);
                        d.Slots[slot] = t;
                        t.Division = d;
                        t.Slot = slot;
                        t.PlacedAt = DateTime.MinValue;
                    }
                }
            }
            var tier1 = Enumerable.Range(0, 10).SelectMany(k => s.Leagues.Select(l => l.Divisions[0].Slots[k])).ToList();
            var tier2 = Enumerable.Range(0, 8).SelectMany(k => s.Leagues.SelectMany(l => new[] { l.Divisions[1].Slots[k], l.Divisions[2].Slots[k] })).ToList();
            var lower = Enumerable.Range(0, 4).SelectMany(k => s.Leagues.SelectMany(l => l.Divisions.Skip(3).Select(d => d.Slots[k]))).ToList();
            int[] tournament = { 4, 7, 10, 13, 16, 19, 22, 25, 28, 31 };
            s.Comp("champions", "Champions Tournament", "The best clubs of Tier I: a league stage of eight matchdays, then semi-finals and the final.", tournament, tier1.Take(8));
            s.Comp("europa", "Europa Tournament", "The next clubs of Tier I: a league stage of eight matchdays, then semi-finals and the final.", tournament, tier1.Skip(8).Take(8));
            s.Comp("conference", "Conference Tournament", "More clubs of Tier I: a league stage of eight matchdays, then semi-finals and the final.", tournament, tier1.Skip(16).Take(8));
            s.Comp("continental", "Continental Cup", "A knockout cup for clubs of Tiers III and IV.", new[] { 5, 8, 11, 14 }, lower.Take(16));
            s.Comp("super", "Super Cup", "A knockout cup for the strongest clubs left out of the tournaments.", new[] { 38, 41, 44 }, tier1.Skip(24).Concat(tier2).Take(8));
            s.Comp("club", "Club Cup", "A knockout cup for clubs of Tier II.", new[] { 38, 41, 44, 47 }, tier2.Skip(2).Take(16));
            return s;
        }

        private Team Club(League l, int n, int tier, Random rnd)
        {
            var town = Towns[l.Index][n % Towns[l.Index].Length];
            var word = Words[l.Index][n / Towns[l.Index].Length % Words[l.Index].Length];
            var colors = State.TeamColors[rnd.Next(State.TeamColors.Length)];
            var t = new Team
            {
                Id = "c" + l.Key + n, Name = l.Index == 0 ? town + " " + word : word + " " + town,
                ShortName = (town.Substring(0, 2) + word[0]).ToUpperInvariant(), Color1 = colors[0], Color2 = colors[1],
                LogoShape = rnd.Next(6), League = l.Key, CreatedAt = DayOne, Description = "A club of the " + l.Full + ".",
                Squad = new List<MatchPlayer>(),
            };
            for (int i = 0; i < SquadPositions.Length; i++)
                t.Squad.Add(new MatchPlayer
                {
                    AccountId = "", Name = First[rnd.Next(First.Length)] + " " + Last[rnd.Next(Last.Length)], Position = SquadPositions[i],
                    Number = i + 1, Overall = 78 - 6 * tier + rnd.Next(-3, 4),
                });
            Clubs[t.Id] = t;
            return t;
        }

        private void Comp(string key, string name, string description, int[] days, IEnumerable<Team> entrants)
        {
            var c = new Competition { Index = Comps.Count, Key = key, Name = name, Description = description, Days = days, Tournament = days.Length == 10 };
            c.Entrants.AddRange(entrants);
            Comps.Add(c);
        }
    }

    public sealed partial class State
    {
        public const int SeasonDays = 90, BreakDays = 10, StartDay = 9, Rounds = 30;

        private readonly Season _season = Season.Make(DateTime.UtcNow);
        private readonly Dictionary<int, Dictionary<long, int>> _turns = new Dictionary<int, Dictionary<long, int>>();

        public List<League> Leagues { get { return _season.Leagues; } }
        public List<Competition> Competitions { get { return _season.Comps; } }

        public static string Roman(int tier) { return tier switch { 1 => "I", 2 => "II", 3 => "III", _ => "IV" }; }

        public Team SeasonTeam(string id) { return id != null && _season.Clubs.TryGetValue(id, out var t) ? t : null; }

        public DateTime DayStart(int day) { return _season.DayOne.AddDays(day - 1); }

        public int Today(DateTime now) { return Math.Clamp((int)Math.Floor((now - _season.DayOne).TotalDays) + 1, 1, SeasonDays); }

        public int CurrentRound(DateTime now) { return Math.Clamp((Today(now) + 2) / 3, 1, Rounds); }

        private DateTime Kickoff(int day, double turn) { return DayStart(day).AddMinutes(30).AddSeconds(150 * turn); }

        // ---- places --------------------------------------------------------------

        /// <summary>A Tier IV division of the league with a free place, picked at random; null when full.</summary>
        public Division FreeDivision(string league)
        {
            var free = Leagues.Where(l => l.Key == league).SelectMany(l => l.Divisions)
                .Where(d => d.Tier == 4 && d.Slots.Any(s => s == null)).ToList();
            return free.Count == 0 ? null : free[Random.Shared.Next(free.Count)];
        }

        /// <summary>Puts a club in a free place; it plays the fixtures of that place that kick off later.</summary>
        public void Place(Team t, Division d, DateTime now)
        {
            var free = Enumerable.Range(0, 16).Where(i => d.Slots[i] == null).ToList();
            t.Slot = free[Random.Shared.Next(free.Count)];
            d.Slots[t.Slot] = t;
            t.Division = d;
            t.PlacedAt = now;
            t.League = d.League.Key;
            t.Log("league", t.Name + " entered the " + d.League.Full + ", division " + d.Name + ".", now);
        }

        // ---- fixtures ------------------------------------------------------------

        /// <summary>A league round: the circle method over the 16 places; a place without a club
        /// (at kick-off) leaves its opponent without a match.</summary>
        public IEnumerable<Fixture> LeagueRound(Division d, int r)
        {
            for (int p = 0; p < 8; p++)
            {
                var (a, b) = Pair(r, p);
                var f = new Fixture
                {
                    Id = 1_000_000 + d.League.Index * 100_000 + d.Index * 1000 + r * 10 + p, Day = 3 * r, Round = r, Division = d,
                    Stage = "Matchday " + r, Home = d.Slots[a], Away = d.Slots[b],
                };
                if (f.Home == null || f.Away == null) continue;
                f.Kickoff = Kickoff(3 * r, Turn(f, p));
                if (f.Home.PlacedAt < f.Kickoff && f.Away.PlacedAt < f.Kickoff) yield return f;
            }
        }

        // Round r's pair p of places; home and away alternate, and swap in the second half.
        private static (int, int) Pair(int r, int p)
        {
            int k = (r - 1) % 15;
            int a = p == 0 ? 15 : (k + p) % 15, b = (k + 15 - p) % 15;
            return ((k + p) % 2 == 1) ^ (r > 15) ? (b, a) : (a, b);
        }

        // A round's matches between seeded clubs kick off one after another; a match of a club that
        // joined later takes a turn by its place in the round.
        private double Turn(Fixture f, int p)
        {
            if (!_turns.TryGetValue(f.Round, out var turns))
            {
                _turns[f.Round] = turns = new Dictionary<long, int>();
                foreach (var x in Enumerable.Range(0, 8).SelectMany(q => Leagues.SelectMany(l => l.Divisions.Select(d => (q, d)))))
                {
                    var (a, b) = Pair(f.Round, x.q);
                    if (x.d.Slots[a]?.Squad != null && x.d.Slots[b]?.Squad != null)
                        turns[1_000_000 + x.d.League.Index * 100_000 + x.d.Index * 1000 + f.Round * 10 + x.q] = turns.Count;
                }
            }
            return turns.TryGetValue(f.Id, out int t) ? t : (p * 45 + f.Division.Index * 3 + f.Division.League.Index) * turns.Count / 360.0;
        }

        /// <summary>A competition round; a knockout round whose clubs are not decided yet has none.</summary>
        public List<Fixture> CompRound(Competition c, int r, DateTime now)
        {
            var pairs = new List<(Team, Team)>();
            if (c.Tournament && r <= 8)
            {
                int k = (r - 1) % 7;
                for (int p = 0; p < 4; p++)
                {
                    Team a = c.Entrants[p == 0 ? 7 : (k + p) % 7], b = c.Entrants[(k + 7 - p) % 7];
                    pairs.Add(((k + p) % 2 == 1) ^ (r == 8) ? (b, a) : (a, b));
                }
            }
            else
            {
                var teams = c.Tournament && r == 9 ? SemiFinalists(c, now) : r == 1 ? c.Entrants : Winners(CompRound(c, r - 1, now), now);
                if (teams == null) return new List<Fixture>();
                for (int p = 0; p + 1 < teams.Count; p += 2) pairs.Add((teams[p], teams[p + 1]));
            }
            int left = c.Days.Length - r;
            string stage = c.Tournament && r <= 8 ? "League stage " + r : left == 0 ? "Final" : left == 1 ? "Semi-finals" : left == 2 ? "Quarter-finals" : "Round of 16";
            return pairs.Select((x, p) => new Fixture
            {
                Id = 2_000_000 + c.Index * 10_000 + r * 100 + p, Comp = c.Key, Stage = stage, Knockout = !c.Tournament || r > 8,
                Day = c.Days[r - 1], Round = r, Home = x.Item1, Away = x.Item2, Kickoff = Kickoff(c.Days[r - 1], p * 6 + c.Index),
            }).ToList();
        }

        // The top four of the league stage once it is over, drawn 1 v 4 and 2 v 3.
        private List<Team> SemiFinalists(Competition c, DateTime now)
        {
            var stage = Enumerable.Range(1, 8).SelectMany(r => CompRound(c, r, now)).ToList();
            if (stage.Any(f => !Finished(f, now, out _, out _))) return null;
            var top = Table(c.Entrants, stage, null, now).Take(4).Select(row => c.Entrants.First(t => t.Id == row.teamId)).ToList();
            return new List<Team> { top[0], top[3], top[1], top[2] };
        }

        private List<Team> Winners(List<Fixture> round, DateTime now)
        {
            var w = round.Select(f => Winner(f, now)).ToList();
            return w.Count == 0 || w.Contains(null) ? null : w;
        }

        public Team Winner(Fixture f, DateTime now)
        {
            if (!Finished(f, now, out int hg, out int ag)) return null;
            if (hg != ag) return hg > ag ? f.Home : f.Away;
            Pens(f.Id, out int hp, out int ap);
            return hp > ap ? f.Home : f.Away;
        }

        // A drawn knockout match goes to penalties, by a rule on its id.
        private static void Pens(long id, out int home, out int away)
        {
            int a = 3 + (int)(id % 3);
            home = id % 2 == 0 ? a + 1 : a;
            away = id % 2 == 0 ? a : a + 1;
        }

        /// <summary>Every fixture of a season day (league rounds on every third day, the
        /// competitions in between), in kick-off order.</summary>
        public List<Fixture> DayFixtures(int day, DateTime now)
        {
            var list = new List<Fixture>();
            if (day % 3 == 0 && day / 3 <= Rounds)
                foreach (var l in Leagues) foreach (var d in l.Divisions) list.AddRange(LeagueRound(d, day / 3));
            foreach (var c in Competitions)
            {
                int r = Array.IndexOf(c.Days, day) + 1;
                if (r > 0) list.AddRange(CompRound(c, r, now));
            }
            return list.OrderBy(f => f.Kickoff).ThenBy(f => f.Id).ToList();
        }

        /// <summary>A club's league season and its competition rounds decided so far.</summary>
        public List<Fixture> TeamFixtures(Team t, DateTime now)
        {
            var list = new List<Fixture>();
            if (t.Division != null)
                for (int r = 1; r <= Rounds; r++) list.AddRange(LeagueRound(t.Division, r).Where(f => f.Home == t || f.Away == t));
            foreach (var c in Competitions.Where(c => c.Entrants.Contains(t)))
                for (int r = 1; r <= c.Days.Length; r++) list.AddRange(CompRound(c, r, now).Where(f => f.Home == t || f.Away == t));
            return list.OrderBy(f => f.Kickoff).ToList();
        }

        public Fixture FindFixture(long id, DateTime now)
        {
            if (id >= 2_000_000)
            {
                int c = (int)((id - 2_000_000) / 10_000), r = (int)(id % 10_000 / 100);
                if (c >= Competitions.Count || r < 1 || r > Competitions[c].Days.Length) return null;
                return CompRound(Competitions[c], r, now).FirstOrDefault(f => f.Id == id);
            }
            if (id < 1_000_000) return null;
            int li = (int)((id - 1_000_000) / 100_000), di = (int)(id % 100_000 / 1000), round = (int)(id % 1000 / 10);
            if (li >= Leagues.Count || di >= 15 || round < 1 || round > Rounds) return null;
            return LeagueRound(Leagues[li].Divisions[di], round).FirstOrDefault(f => f.Id == id);
        }

        /// <summary>The match of a fixture (a friendly's too), registered when it is first needed.</summary>
        public MatchRun Run(Fixture f)
        {
            var id = (f.Comp == "friendly" ? "a" : "s") + f.Id;
            return FindMatch(id) ?? Match(id, Side(f.Home), Side(f.Away), f.Kickoff);
        }

        /// <summary>Who started a fixture's match, with his figures so far and his club.</summary>
        public IEnumerable<(MatchPlayerInfoDto p, MatchPlayerLiveDto s, Team team)> Lines(Fixture f, DateTime now)
        {
            var run = Run(f);
            var stats = run.Stats(now).players;
            var info = run.Info();
            return info.teamA.players.Select(p => (p, f.Home)).Concat(info.teamB.players.Select(p => (p, f.Away)))
                .Where(x => x.p.starter).Select(x => (x.p, stats[x.p.pid], x.Item2));
        }

        public bool Finished(Fixture f, DateTime now, out int home, out int away)
        {
            home = away = -1;
            if (f.Kickoff > now) return false;
            var run = Run(f);
            home = run.ScoreA(now);
            away = run.ScoreB(now);
            return run.Finished(now);
        }

        // ---- answers -------------------------------------------------------------

        public FixtureBriefDto Brief(Fixture f, Team mine, DateTime now)
        {
            var b = new FixtureBriefDto
            {
                id = f.Id, status = "scheduled", clock = "", kickoffAt = Iso(f.Kickoff), competition = f.Comp, stage = f.Stage,
                leagueKey = f.Division?.League.Key ?? "", tier = f.Division?.Tier ?? 0, div = f.Division?.Div ?? 0, round = f.Round, day = f.Day,
                mine = mine != null && (f.Home == mine || f.Away == mine),
                homeId = f.Home.Id, homeName = f.Home.Name, homeShort = f.Home.ShortName, homeColor1 = f.Home.Color1, homeColor2 = f.Home.Color2,
                awayId = f.Away.Id, awayName = f.Away.Name, awayShort = f.Away.ShortName, awayColor1 = f.Away.Color1, awayColor2 = f.Away.Color2,
                homeGoals = -1, awayGoals = -1, homePens = -1, awayPens = -1,
            };
            if (f.Kickoff > now) return b;
            bool done = Finished(f, now, out b.homeGoals, out b.awayGoals);
            b.status = done ? "finished" : "live";
            b.clock = Run(f).ClockText(now);
            if (done && f.Knockout && b.homeGoals == b.awayGoals) Pens(f.Id, out b.homePens, out b.awayPens);
            return b;
        }

        /// <summary>Standings from the finished fixtures among these clubs.</summary>
        public List<StandingRowDto> Table(IEnumerable<Team> teams, IEnumerable<Fixture> fixtures, Team mine, DateTime now)
        {
            var rows = teams.ToDictionary(t => t, t => new StandingRowDto
            {
                teamId = t.Id, name = t.Name, shortName = t.ShortName, color1 = t.Color1, color2 = t.Color2, logoShape = t.LogoShape,
                mine = t == mine, form = "", zone = "",
            });
            foreach (var f in fixtures.OrderBy(f => f.Kickoff))
            {
                if (!rows.ContainsKey(f.Home) || !rows.ContainsKey(f.Away) || !Finished(f, now, out int hg, out int ag)) continue;
                Result(rows[f.Home], hg, ag);
                Result(rows[f.Away], ag, hg);
            }
            var list = rows.Values.OrderByDescending(r => r.points).ThenByDescending(r => r.goalDiff).ThenByDescending(r => r.goalsFor)
                .ThenBy(r => r.name, StringComparer.Ordinal).ToList();
            for (int i = 0; i < list.Count; i++) list[i].pos = i + 1;
            return list;
        }

        private static void Result(StandingRowDto r, int scored, int conceded)
        {
            r.played++;
            r.goalsFor += scored;
            r.goalsAgainst += conceded;
            r.goalDiff = r.goalsFor - r.goalsAgainst;
            char c = scored > conceded ? 'W' : scored == conceded ? 'D' : 'L';
            if (c == 'W') { r.won++; r.points += 3; }
            else if (c == 'D') { r.drawn++; r.points++; }
            else r.lost++;
            r.form = (r.form + c).Substring(Math.Max(0, r.form.Length - 4));
        }

        /// <summary>Player boards (goals, assists, rating) from the matches played so far.</summary>
        public RankingDto[] Rankings(IEnumerable<Fixture> fixtures, DateTime now)
        {
            var rows = new Dictionary<string, (RankingEntryDto e, int games, int goals, int assists, float rating)>();
            foreach (var (p, s, team) in fixtures.Where(f => f.Kickoff <= now).SelectMany(f => Lines(f, now)))
            {
                var key = p.accountId != "" ? p.accountId : team.Id + "/" + p.name;
                if (!rows.TryGetValue(key, out var x))
                    x.e = new RankingEntryDto { accountId = p.accountId, name = p.name, teamShort = team.ShortName, color1 = team.Color1, color2 = team.Color2 };
                rows[key] = (x.e, x.games + 1, x.goals + s.goals, x.assists + s.assists, x.rating + s.form);
            }
            RankingDto Board(string title, Func<(RankingEntryDto e, int games, int goals, int assists, float rating), double> value, string format)
            {
                var top = rows.Values.Where(x => value(x) > 0).OrderByDescending(value).ThenBy(x => x.e.name).Take(10).ToList();
                return new RankingDto
                {
                    title = title,
                    entries = top.Select((x, i) => new RankingEntryDto
                    {
                        rank = i + 1, accountId = x.e.accountId, name = x.e.name, teamShort = x.e.teamShort, color1 = x.e.color1, color2 = x.e.color2,
                        value = value(x).ToString(format, System.Globalization.CultureInfo.InvariantCulture),
                    }).ToArray(),
                };
            }
            return new[]
            {
                Board("TOP SCORERS", x => x.goals, "0"),
                Board("ASSISTS", x => x.assists, "0"),
                Board("BEST RATING", x => Math.Round(x.rating / x.games, 1), "0.0"),
            };
        }

        /// <summary>A club's calendar for the team screen: its season fixtures and friendlies.</summary>
        public IEnumerable<FixtureDto> Calendar(Team t, DateTime now)
        {
            var season = t.National ? new List<Fixture>() : TeamFixtures(t, now);
            return season.Select(f =>
                {
                    var c = Competitions.FirstOrDefault(x => x.Key == f.Comp);
                    return (f.Kickoff, new FixtureDto
                    {
                        date = Iso(f.Kickoff), home = f.Home.Name, away = f.Away.Name,
                        kind = c == null ? "league" : c.Tournament ? "tournament" : "cup", competition = c == null ? f.Division.League.Full : c.Name,
                    });
                })
                .Concat(Friendlies(t).Select(f => (f.Kickoff, new FixtureDto { date = Iso(f.Kickoff), home = f.Home.Name, away = f.Away.Name, kind = "friendly", competition = "Arena friendly" })))
                .OrderBy(x => x.Item1).Select(x => x.Item2);
        }

        /// <summary>Team figures from a club's finished matches of a kind (all, league, tournament,
        /// cup, friendly).</summary>
        public TeamStatsRowDto TeamStats(Team t, string type, DateTime now)
        {
            var runs = new List<(MatchRun run, bool home)>();
            if (type != "friendly" && type != "worldcup" && !t.National)
                foreach (var f in TeamFixtures(t, now).Where(f => f.Kickoff <= now))
                {
                    var c = Competitions.FirstOrDefault(x => x.Key == f.Comp);
                    string kind = c == null ? "league" : c.Tournament ? "tournament" : "cup";
                    if (type == "all" || type == kind || string.IsNullOrEmpty(type)) runs.Add((Run(f), f.Home == t));
                }
            if (type == "all" || type == "friendly" || string.IsNullOrEmpty(type))
                runs.AddRange(Friendlies(t).Where(f => f.Kickoff <= now).Select(f => (Run(f), f.Home == t)));
            var row = new TeamStatsRowDto { season = 1 };
            float possession = 0;
            foreach (var (run, home) in runs.Where(x => x.run.Finished(now)))
            {
                var s = run.Stats(now);
                var us = home ? s.teamA : s.teamB;
                var them = home ? s.teamB : s.teamA;
                row.played++;
                row.goalsFor += us.goals;
                row.goalsAgainst += them.goals;
                if (us.goals > them.goals) { row.wins++; row.points += 3; }
                else if (us.goals == them.goals) { row.draws++; row.points++; }
                else row.losses++;
                if (them.goals == 0) row.cleanSheets++;
                row.shots += us.shots; row.onTarget += us.onTarget; row.passes += us.passes; row.passesOk += us.passesOk;
                row.corners += us.corners; row.fouls += us.fouls; row.yellow += us.yellow; row.red += us.red;
                possession += us.possession;
            }
            row.avgPossession = row.played == 0 ? 0 : possession / row.played;
            return row;
        }
    }
}
