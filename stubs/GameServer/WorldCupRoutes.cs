// Plain stand-in for the game server: the World Cup routes (state, nations, captains, squads,
// groups, rounds, stats, history, hall of fame and locker).
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class WorldCupRoutes
    {
        public static void Map(WebApplication app)
        {
            var g = Auth.Game(app);

            g.MapGet("/worldcup/state", (Caller me) =>
            {
                lock (me.State.Lock) return Results.Ok(StateOf(me, DateTime.UtcNow));
            });

            g.MapGet("/worldcup/nations", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var ed = me.State.WcCurrentEdition(DateTime.UtcNow);
                    var mine = NationOf(me);
                    return Results.Ok(new WcNationsDto
                    {
                        cutoff = ed.Ranking.First(r => r.Code == ed.Qualified.Last()).Rank, locked = true,
                        rows = ed.Ranking.Select(r => new WcNationRowDto
                        {
                            code = r.Code, name = State.WcNationName(r.Code), rank = r.Rank, qualified = r.Status == "qualified", status = r.Status,
                            players = r.Players, avgOverall = r.Avg, group = ed.GroupOf.TryGetValue(r.Code, out var gr) ? gr : "", mine = r.Code == mine,
                        }).ToArray(),
                    });
                }
            });

            g.MapGet("/worldcup/nation/{code}", (Caller me, string code) =>
            {
                lock (me.State.Lock)
                {
                    if (State.WcNation(code) == null) return Auth.Error(404, "nation_not_found", "There is no such nation.");
                    return Results.Ok(NationLocker(me.State, code, DateTime.UtcNow));
                }
            });

            g.MapGet("/worldcup/captain", (Caller me, string nation = "") =>
            {
                lock (me.State.Lock) return Results.Ok(Captain(me, nation, DateTime.UtcNow));
            });

            g.MapPost("/worldcup/nominate", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var now = DateTime.UtcNow;
                    var c = Captain(me, "", now);
                    if (!c.canNominate) return Auth.Error(409, "cannot_nominate", c.reason.Length > 0 ? c.reason : "You cannot nominate yourself now.");
                    var ed = me.State.WcCurrentEdition(now);
                    var code = NationOf(me);
                    if (!ed.Nominees.TryGetValue(code, out var l)) ed.Nominees[code] = l = new List<string>();
                    l.Add(me.Account.Id);
                    return Results.Ok(new SocialResultDto { message = "You are a candidate for captain of " + State.WcNationName(code) + "." });
                }
            });

            g.MapPost("/worldcup/vote", (Caller me, WcSquadRequest req) =>
            {
                lock (me.State.Lock)
                {
                    var now = DateTime.UtcNow;
                    var c = Captain(me, "", now);
                    var n = c.nominees.FirstOrDefault(x => x.accountId == req.accountId);
                    if (!c.canVote) return Auth.Error(409, "cannot_vote", c.reason.Length > 0 ? c.reason : "Voting is not open.");
                    if (n == null) return Auth.Error(404, "not_nominee", "That player is not a nominee of your nation.");
                    me.State.WcCurrentEdition(now).Votes[me.Account.Id] = n.accountId;
                    return Results.Ok(new SocialResultDto { message = "Your vote for " + n.name + " has been counted." });
                }
            });

            g.MapGet("/worldcup/squad", (Caller me, string search = "") =>
            {
                lock (me.State.Lock) return Results.Ok(Squad(me, search, DateTime.UtcNow));
            });

            g.MapPost("/worldcup/squad/{action}", (Caller me, string action, WcSquadRequest req) =>
            {
                lock (me.State.Lock)
                {
                    var now = DateTime.UtcNow;
                    var d = Squad(me, "", now);
                    if (!d.canEdit) return Auth.Error(403, "not_allowed", "Only the captain and the vice-captain change the squad.");
                    var ed = me.State.WcCurrentEdition(now);
                    var squad = ed.Squads[NationOf(me)];
                    var p = d.players.FirstOrDefault(x => x.accountId == req.accountId);
                    if (p == null) return Auth.Error(404, "player_not_found", "That player does not play for your nation.");
                    if (action == "add")
                    {
                        if (p.inSquad) return Auth.Error(409, "in_squad", p.name + " is in the squad already.");
                        if (squad.Count >= State.WcSquadMax) return Auth.Error(409, "squad_full", "The squad is full (" + State.WcSquadMax + " players).");
                        squad.Add(p.accountId);
                        return Results.Ok(new SocialResultDto { message = p.name + " joins the squad." });
                    }
                    if (action != "remove") return Auth.Error(404, "unknown_action", "Add or remove a player.");
                    if (!p.inSquad) return Auth.Error(409, "not_in_squad", p.name + " is not in the squad.");
                    if (p.role == "captain") return Auth.Error(409, "captain", "The captain stays in the squad.");
                    if (squad.Count <= State.WcSquadMin) return Auth.Error(409, "squad_min", "The squad needs at least " + State.WcSquadMin + " players.");
                    squad.Remove(p.accountId);
                    return Results.Ok(new SocialResultDto { message = p.name + " leaves the squad." });
                }
            });

            g.MapGet("/worldcup/groups", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var ed = st.WcCurrentEdition(now);
                    var mine = NationOf(me);
                    var tables = ed.GroupOf.Values.Distinct().OrderBy(x => x).ToDictionary(gr => gr, gr => st.WcTable(ed, gr, now));
                    var groups = tables.Select(t => new WcGroupDto
                    {
                        name = "Group " + t.Key,
                        table = t.Value.Select((r, i) => Row(r, i + 1, mine)).ToArray(),
                        matches = ed.Fixtures.Where(f => f.Group == t.Key).Select(f => st.WcBrief(ed, f, mine, now)).ToArray(),
                    }).ToArray();
                    // The third-placed teams ranked; in this format none of them goes through.
                    var thirds = tables.Values.Select(t => t[2]).OrderByDescending(r => r.Points).ThenByDescending(r => r.For - r.Against)
                        .ThenByDescending(r => r.For).Select((r, i) => { var row = Row(r, i + 1, mine); row.zone = ""; return row; }).ToArray();
                    return Results.Ok(new WcGroupsDto { groups = groups, thirds = thirds });
                }
            });

            g.MapGet("/worldcup/rounds", (Caller me, bool knockout = false) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var ed = st.WcCurrentEdition(now);
                    var mine = NationOf(me);
                    return Results.Ok(new WcFixturesDto
                    {
                        rounds = ed.Fixtures.Where(f => !knockout || f.Round > 3).GroupBy(f => f.Round).OrderBy(x => x.Key).Select(x => new WcRoundDto
                        {
                            round = x.Key, name = RoundName(x.Key), matches = x.Select(f => st.WcBrief(ed, f, mine, now)).ToArray(),
                        }).ToArray(),
                    });
                }
            });

            g.MapGet("/worldcup/stats", (Caller me, string kind = "players", int edition = 0) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var ed = edition > 0 ? st.WcEditions(now).FirstOrDefault(e => e.No == edition) : st.WcCurrentEdition(now);
                    if (ed == null) return Auth.Error(404, "edition_not_found", "There is no such World Cup.");
                    var eds = new List<WcEdition> { ed };
                    return Results.Ok(new RankingsDto { kind = kind, boards = kind == "teams" ? TeamBoards(st, ed, now) : PlayerBoards(st, eds, now, false) });
                }
            });

            g.MapGet("/worldcup/history", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    return Results.Ok(new WcHistoryDto { editions = st.WcEditions(now).Select(e => Edition(st, e, now)).ToArray() });
                }
            });

            g.MapGet("/worldcup/hall", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var now = DateTime.UtcNow;
                    return Results.Ok(new RankingsDto { kind = "players", boards = PlayerBoards(me.State, me.State.WcEditions(now), now, true) });
                }
            });

            g.MapGet("/worldcup/locker", (Caller me) =>
            {
                lock (me.State.Lock) return Results.Ok(Locker(me.State, DateTime.UtcNow));
            });
        }

        private static string NationOf(Caller me) { return me.Player.Character?.nationality ?? ""; }

        private static string RoundName(int round)
        {
            return round <= 3 ? "Matchday " + round : round == 6 ? "Quarter-finals" : round == 7 ? "Semi-finals" : round == 8 ? "Third place" : "Final";
        }

        private static string When(DateTime utc) { return utc.ToString("dd MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " UTC"; }

        private static string Name(State st, WcEdition ed, string code, string id)
        {
            return id == null ? "" : st.WcFindPlayer(code, id, ed)?.Name ?? "";
        }

        // ---- state ---------------------------------------------------------------------

        private static WcStateDto StateOf(Caller me, DateTime now)
        {
            var st = me.State;
            var ed = st.WcCurrentEdition(now);
            var phase = st.WcPhase(ed, now);
            var mine = NationOf(me);
            var row = ed.Ranking.FirstOrDefault(r => r.Code == mine);
            var cap = Captain(me, "", now);
            bool decided = ed.Captain != null;
            var squad = decided && ed.Squads.TryGetValue(mine, out var sq) ? sq : new List<string>();
            var last = st.WcEditions(now).FirstOrDefault(e => st.WcPhase(e, now) == "finished");
            string champion = phase == "finished" ? Champion(st, ed, now) : "";
            var cc = State.WcColors(champion);
            var (next, nextText) = NextEvent(st, ed, phase, now);
            var d = new WcStateDto
            {
                serverNow = State.Iso(now), name = ed.Name, phase = phase, seasonA = ed.No * 2 - 1, seasonB = ed.No * 2,
                phaseTitle = PhaseTitle(phase), phaseText = PhaseText(phase, champion),
                nextEventAt = next == DateTime.MinValue ? "" : State.Iso(next), nextEventText = nextText,
                canNominate = cap.canNominate, canVote = cap.canVote,
                inSquad = squad.Contains(me.Account.Id), isCaptain = decided && ed.Captain.TryGetValue(mine, out var c) && c == me.Account.Id,
                isVice = decided && ed.Vice.TryGetValue(mine, out var v) && v == me.Account.Id,
                myNation = mine, myNationName = State.WcNationName(mine), myNationQualified = ed.Qualified.Contains(mine),
                myNationRank = row?.Rank ?? 0, myGroup = ed.GroupOf.TryGetValue(mine, out var gr) ? "Group " + gr : "",
                captainName = cap.captainName, qualifiedCount = ed.Qualified.Count, minPlayers = State.WcSquadMin,
                editionsPlayed = st.WcEditions(now).Count(e => st.WcPhase(e, now) == "finished"),
                lastChampionName = last == null ? "" : State.WcNationName(Champion(st, last, now)),
                championName = State.WcNationName(champion), championShort = champion, championColor1 = champion == "" ? "" : cc[0], championColor2 = champion == "" ? "" : cc[1],
            };
            var steps = new (string Title, string Text, DateTime From, DateTime To)[]
            {
                ("Qualification", ed.Qualified.Count + " nations qualified on their average overall.", ed.Start, ed.Start),
                ("Group draw", "Four groups of four nations.", ed.Start, ed.Start),
                ("Captain nominations", "The best players of each nation put themselves forward.", ed.Start, ed.NominationsEnd),
                ("Captain vote", "Every player of a nation votes for its captain.", ed.NominationsEnd, ed.VotingEnd),
                ("Group stage", "Three matchdays; the top two of each group go through.", ed.VotingEnd, ed.Start.AddMinutes(38)),
                ("Knockout stage", "Quarter-finals and semi-finals.", ed.Start.AddMinutes(38), ed.Start.AddMinutes(50)),
                ("Final", "The final and the match for third place.", ed.Start.AddMinutes(50), ed.Start.AddMinutes(50)),
            };
            int active = phase == "nominations" ? 2 : phase == "voting" ? 3 : phase == "group" ? 4 : phase == "knockout" ? (now < ed.Start.AddMinutes(50) ? 5 : 6) : 7;
            d.timeline = steps.Select((s, i) => new WcPhaseDto
            {
                title = s.Title, text = s.Text, when = When(s.From), status = i < active ? "done" : i == active ? "active" : "upcoming",
            }).ToArray();
            return d;
        }

        private static (DateTime, string) NextEvent(State st, WcEdition ed, string phase, DateTime now)
        {
            if (phase == "nominations") return (ed.NominationsEnd, "Nominations close in");
            if (phase == "voting") return (ed.VotingEnd, "Voting ends in");
            if (phase == "finished") return (ed.Start + State.WcCycle, "The next World Cup starts in");
            var next = ed.Fixtures.Select(f => f.Kickoff).Concat(new[] { 38, 44, 50 }.Select(m => ed.Start.AddMinutes(m)))
                .Where(t => t > now).DefaultIfEmpty(DateTime.MinValue).Min();
            return (next, next == DateTime.MinValue ? "" : "Next kick-off in");
        }

        private static string PhaseTitle(string phase)
        {
            return phase == "nominations" ? "Captain nominations" : phase == "voting" ? "Captain vote" : phase == "group" ? "Group stage"
                : phase == "knockout" ? "Knockout stage" : "Finished";
        }

        private static string PhaseText(string phase, string champion)
        {
            switch (phase)
            {
                case "nominations": return "The nations are drawn. Their best players can now nominate themselves as captain.";
                case "voting": return "Every player of a qualified nation votes for one of its nominees.";
                case "group": return "Four groups of four: the top two of each group reach the quarter-finals.";
                case "knockout": return "Quarter-finals, semi-finals, the match for third place and the final.";
                default: return State.WcNationName(champion) + " are world champions. The next World Cup starts soon.";
            }
        }

        private static string Champion(State st, WcEdition ed, DateTime now)
        {
            var f = ed.Fixtures.FirstOrDefault(x => x.Round == 9);
            return f != null && st.WcFinished(f, now) ? st.WcWinner(f, now) : "";
        }

        // ---- captain and squad ---------------------------------------------------------------

        private static WcCaptainDto Captain(Caller me, string nation, DateTime now)
        {
            var st = me.State;
            var ed = st.WcCurrentEdition(now);
            var phase = st.WcPhase(ed, now);
            var mine = NationOf(me);
            var code = string.IsNullOrEmpty(nation) ? mine : nation;
            var pool = code == "" ? new List<WcPlayer>() : st.WcPool(code, ed);
            var noms = ed.Nominees.TryGetValue(code, out var l) ? l : new List<string>();
            ed.Votes.TryGetValue(me.Account.Id, out var myVote);
            int myRank = pool.FindIndex(p => p.Id == me.Account.Id) + 1;
            bool qualified = ed.Qualified.Contains(code);
            var d = new WcCaptainDto
            {
                stage = phase == "nominations" ? "nominations" : phase == "voting" ? "voting" : "decided",
                nationName = State.WcNationName(code), topN = State.WcTopN, maxNominees = State.WcMaxNominees,
                windowOpensAt = State.Iso(ed.Start), windowClosesAt = State.Iso(ed.NominationsEnd), votingEndsAt = State.Iso(ed.VotingEnd),
                myNationRank = code == mine ? myRank : 0,
                voters = ed.Votes.Count(kv => noms.Contains(kv.Value)),
                captainName = ed.Captain != null && ed.Captain.TryGetValue(code, out var c) ? Name(st, ed, code, c) : "",
                nominees = noms.Select(id => pool.FirstOrDefault(p => p.Id == id)).Where(p => p != null).Select(p => new WcNomineeDto
                {
                    accountId = p.Id, name = p.Name, position = p.Position, overall = p.Overall,
                    votes = ed.Votes.Values.Count(v => v == p.Id), votedByMe = myVote == p.Id, mine = p.Id == me.Account.Id,
                }).OrderByDescending(n => n.votes).ToArray(),
                reason = "",
            };
            if (me.Player.Character == null) d.reason = "Create your player to take part.";
            else if (!qualified) d.reason = d.nationName + " did not qualify for " + ed.Name + ".";
            else if (code != mine) d.reason = "You can only take part in the election of your own nation.";
            else if (phase == "nominations" && myRank > State.WcTopN) d.reason = "Only the top " + State.WcTopN + " players of " + d.nationName + " can nominate themselves.";
            else if (phase == "nominations" && noms.Contains(me.Account.Id)) d.reason = "You are one of the nominees.";
            else if (phase == "nominations" && noms.Count >= State.WcMaxNominees) d.reason = "There are " + State.WcMaxNominees + " nominees already.";
            else if (phase == "voting" && noms.Count == 0) d.reason = "Nobody was nominated: the best player of the nation will be captain.";
            bool ok = d.reason == "" && code == mine;
            d.canNominate = ok && phase == "nominations";
            d.canVote = ok && phase == "voting";
            return d;
        }

        private static WcSquadDto Squad(Caller me, string search, DateTime now)
        {
            var st = me.State;
            var ed = st.WcCurrentEdition(now);
            var code = NationOf(me);
            var phase = st.WcPhase(ed, now);
            bool decided = ed.Captain != null && ed.Captain.ContainsKey(code);
            var squad = decided ? ed.Squads[code] : new List<string>();
            string cap = decided ? ed.Captain[code] : "", vice = decided ? ed.Vice[code] : "";
            var pool = code == "" ? new List<WcPlayer>() : st.WcPool(code, ed);
            var q = (search ?? "").Trim();
            return new WcSquadDto
            {
                count = squad.Count, max = State.WcSquadMax, min = State.WcSquadMin, nationName = State.WcNationName(code),
                canEdit = decided && phase != "finished" && (me.Account.Id == cap || me.Account.Id == vice),
                note = !ed.Qualified.Contains(code) ? "Your nation did not qualify for " + ed.Name + "."
                    : !decided ? "The squad is chosen when the captains are decided." : "Chosen by " + Name(st, ed, code, cap) + ".",
                players = pool.Where(p => q.Length == 0 || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).Select(p => new WcSquadPlayerDto
                {
                    accountId = p.Id, name = p.Name, position = p.Position, overall = p.Overall, inSquad = squad.Contains(p.Id),
                    role = p.Id == cap ? "captain" : p.Id == vice && vice != "" ? "vice" : "player",
                    clubName = p.Account == null ? "" : st.TeamOf(p.Account)?.Name ?? "",
                }).ToArray(),
            };
        }

        // ---- tables and boards -----------------------------------------------------------------

        private static StandingRowDto Row(WcTableRow r, int pos, string mine)
        {
            var c = State.WcColors(r.Code);
            return new StandingRowDto
            {
                pos = pos, teamId = r.Code, name = State.WcNationName(r.Code), shortName = r.Code, color1 = c[0], color2 = c[1],
                logoShape = Array.FindIndex(Seed.Nations, n => n.code == r.Code) % 6,
                played = r.Played, won = r.Won, drawn = r.Drawn, lost = r.Lost, goalsFor = r.For, goalsAgainst = r.Against,
                goalDiff = r.For - r.Against, points = r.Points, form = r.Form, zone = pos <= 2 ? "knockout" : "", mine = r.Code == mine,
            };
        }

        // Every started match of the editions as (player, nation, his line).
        private static List<(WcPlayer P, MatchPlayerLiveDto S, WcFixture F, WcEdition E)> Lines(State st, IEnumerable<WcEdition> eds, DateTime now)
        {
            var l = new List<(WcPlayer, MatchPlayerLiveDto, WcFixture, WcEdition)>();
            foreach (var ed in eds)
                foreach (var f in ed.Fixtures)
                {
                    var run = st.WcRun(ed, f, now);
                    if (run == null) continue;
                    var players = f.HomeSide.Concat(f.AwaySide).ToList();
                    foreach (var s in run.Stats(now).players)
                        if (s.status == 1) l.Add((players[s.pid], s, f, ed));
                }
            return l;
        }

        private static RankBoardDto Board(string key, string title, string note, IEnumerable<(WcPlayer P, int V)> rows, Func<int, string> value)
        {
            return new RankBoardDto
            {
                key = key, title = title, note = note,
                rows = rows.Where(r => r.V > 0).OrderByDescending(r => r.V).Take(15).Select((r, i) =>
                {
                    var c = State.WcColors(r.P.Nation);
                    return new RankRowDto
                    {
                        rank = i + 1, id = r.P.Account != null ? r.P.Id : "", name = r.P.Name, shortName = r.P.Nation, color1 = c[0], color2 = c[1],
                        position = r.P.Position, sub = State.WcNationName(r.P.Nation), value = value(r.V),
                    };
                }).ToArray(),
            };
        }

        private static RankBoardDto[] PlayerBoards(State st, List<WcEdition> eds, DateTime now, bool allTime)
        {
            var lines = Lines(st, eds, now);
            IEnumerable<(WcPlayer, int)> Sum(Func<MatchPlayerLiveDto, int> f) =>
                lines.GroupBy(x => x.P.Id).Select(x => (x.First().P, x.Sum(y => f(y.S))));
            string note = allTime ? "Every World Cup played" : eds[0].Name;
            var boards = new List<RankBoardDto>
            {
                Board("goals", allTime ? "All-time top scorers" : "Top scorers", note, Sum(s => s.goals), v => v.ToString()),
                Board("assists", "Assists", note, Sum(s => s.assists), v => v.ToString()),
                Board("saves", "Saves", note, Sum(s => s.saves), v => v.ToString()),
                Board("apps", "Appearances", note, Sum(_ => 1), v => v.ToString()),
            };
            if (allTime)
            {
                var titles = eds.Where(e => st.WcPhase(e, now) == "finished").SelectMany(e =>
                {
                    var f = e.Fixtures.First(x => x.Round == 9);
                    return st.WcWinner(f, now) == f.Home ? f.HomeSide : f.AwaySide;
                }).GroupBy(p => p.Id).Select(x => (x.First(), x.Count()));
                boards.Add(Board("titles", "World champions", "Titles won", titles, v => v + (v == 1 ? " title" : " titles")));
            }
            else boards.Add(Board("cards", "Yellow cards", note, Sum(s => s.yellow), v => v.ToString()));
            return boards.ToArray();
        }

        private static RankBoardDto[] TeamBoards(State st, WcEdition ed, DateTime now)
        {
            var rows = new Dictionary<string, WcTableRow>();
            var shots = new Dictionary<string, int>();
            var clean = new Dictionary<string, int>();
            foreach (var f in ed.Fixtures)
            {
                var run = st.WcRun(ed, f, now);
                if (run == null) continue;
                var s = run.Stats(now);
                shots[f.Home] = shots.GetValueOrDefault(f.Home) + s.teamA.shots;
                shots[f.Away] = shots.GetValueOrDefault(f.Away) + s.teamB.shots;
                if (!run.Finished(now)) continue;
                int a = run.ScoreA(now), b = run.ScoreB(now);
                clean[f.Home] = clean.GetValueOrDefault(f.Home) + (b == 0 ? 1 : 0);
                clean[f.Away] = clean.GetValueOrDefault(f.Away) + (a == 0 ? 1 : 0);
                (rows.TryGetValue(f.Home, out var h) ? h : rows[f.Home] = new WcTableRow { Code = f.Home }).Add(a, b);
                (rows.TryGetValue(f.Away, out var w) ? w : rows[f.Away] = new WcTableRow { Code = f.Away }).Add(b, a);
            }
            RankBoardDto B(string key, string title, IEnumerable<(string Code, int V)> list, bool fewest = false)
            {
                var sorted = fewest ? list.OrderBy(x => x.V) : list.Where(x => x.V > 0).OrderByDescending(x => x.V);
                return new RankBoardDto
                {
                    key = key, title = title, note = ed.Name,
                    rows = sorted.Take(15).Select((x, i) =>
                    {
                        var c = State.WcColors(x.Code);
                        return new RankRowDto { rank = i + 1, id = x.Code, name = State.WcNationName(x.Code), shortName = x.Code, color1 = c[0], color2 = c[1], sub = "Group " + ed.GroupOf[x.Code], value = x.V.ToString() };
                    }).ToArray(),
                };
            }
            var r = rows.Values.ToList();
            return new[]
            {
                B("goals", "Goals scored", r.Select(x => (x.Code, x.For))),
                B("conceded", "Fewest goals conceded", r.Select(x => (x.Code, x.Against)), true),
                B("wins", "Wins", r.Select(x => (x.Code, x.Won))),
                B("clean", "Clean sheets", clean.Select(x => (x.Key, x.Value))),
                B("shots", "Shots", shots.Select(x => (x.Key, x.Value))),
            };
        }

        // ---- history, locker, nations -------------------------------------------------------------

        private static string Score(State st, WcEdition ed, WcFixture f, DateTime now)
        {
            var b = st.WcBrief(ed, f, "", now);
            return f.Home + " " + b.homeGoals + "-" + b.awayGoals + " " + f.Away + (b.homePens >= 0 ? " (" + b.homePens + "-" + b.awayPens + " pens)" : "");
        }

        private static WcEditionDto Edition(State st, WcEdition ed, DateTime now)
        {
            var done = ed.Fixtures.Where(f => st.WcFinished(f, now)).ToList();
            var d = new WcEditionDto
            {
                name = ed.Name, seasonA = ed.No * 2 - 1, seasonB = ed.No * 2, finished = st.WcPhase(ed, now) == "finished",
                matches = done.Count, nations = ed.Qualified.Count,
                goals = done.Sum(f => st.FindMatch(f.Id.ToString()).ScoreA(now) + st.FindMatch(f.Id.ToString()).ScoreB(now)),
            };
            var lines = Lines(st, new[] { ed }, now);
            (WcPlayer P, int V) Best(Func<MatchPlayerLiveDto, int> f) =>
                lines.GroupBy(x => x.P.Id).Select(x => (x.First().P, x.Sum(y => f(y.S)))).OrderByDescending(x => x.Item2).FirstOrDefault();
            var awards = new List<WcAwardDto>();
            foreach (var (title, f, unit) in new (string, Func<MatchPlayerLiveDto, int>, string)[] { ("Top scorer", s => s.goals, "goals"), ("Most assists", s => s.assists, "assists"), ("Best goalkeeper", s => s.saves, "saves") })
            {
                var b = Best(f);
                if (b.P != null && b.V > 0) awards.Add(new WcAwardDto { title = title, name = b.P.Name + " (" + b.P.Nation + ")", value = b.V + " " + unit });
            }
            d.awards = awards.ToArray();
            var ms = new List<string>();
            var first = ed.Fixtures.SelectMany(f => st.FindMatch(f.Id.ToString())?.Events(now).Where(e => e.kind == "goal").Select(e => (f, e)) ?? Enumerable.Empty<(WcFixture, MatchEventDto)>())
                .OrderBy(x => x.f.Kickoff).ThenBy(x => x.e.tick).FirstOrDefault();
            if (first.f != null) ms.Add("First goal: " + (first.f.HomeSide.Concat(first.f.AwaySide).ElementAt(first.e.player).Name) + " (" + (first.e.team == 0 ? first.f.Home : first.f.Away) + "), " + first.e.minute);
            var big = done.OrderByDescending(f => Math.Abs(st.FindMatch(f.Id.ToString()).ScoreA(now) - st.FindMatch(f.Id.ToString()).ScoreB(now))).FirstOrDefault();
            if (big != null) ms.Add("Biggest win: " + Score(st, ed, big, now) + " (" + big.Stage + ")");
            d.milestones = ms.ToArray();
            if (!d.finished) return d;
            var final = ed.Fixtures.First(f => f.Round == 9);
            var third = ed.Fixtures.First(f => f.Round == 8);
            string champ = st.WcWinner(final, now), runner = champ == final.Home ? final.Away : final.Home;
            string th = st.WcWinner(third, now), fo = th == third.Home ? third.Away : third.Home;
            var c1 = State.WcColors(champ);
            var c2 = State.WcColors(runner);
            d.championName = State.WcNationName(champ); d.championShort = champ; d.championColor1 = c1[0]; d.championColor2 = c1[1];
            d.runnerUpName = State.WcNationName(runner); d.runnerUpShort = runner; d.runnerUpColor1 = c2[0]; d.runnerUpColor2 = c2[1];
            d.thirdName = State.WcNationName(th); d.fourthName = State.WcNationName(fo);
            d.finalScore = Score(st, ed, final, now);
            d.championCaptain = Name(st, ed, champ, ed.Captain[champ]);
            return d;
        }

        private static WcLockerDto Locker(State st, DateTime now)
        {
            var eds = st.WcEditions(now);
            var trophies = eds.Where(e => st.WcPhase(e, now) == "finished").Select(e =>
            {
                var d = Edition(st, e, now);
                return new WcTrophyDto
                {
                    name = e.Name, winnerName = d.championName, winnerShort = d.championShort, winnerColor1 = d.championColor1,
                    winnerColor2 = d.championColor2, captain = d.championCaptain, finalScore = d.finalScore,
                };
            }).ToArray();
            var wins = eds.SelectMany(e => e.Fixtures.Where(f => st.WcFinished(f, now)).Select(f => (e, f, st.FindMatch(f.Id.ToString()))))
                .Select(x => (x.e, x.f, Margin: x.Item3.ScoreA(now) - x.Item3.ScoreB(now))).Where(x => x.Margin != 0)
                .OrderByDescending(x => Math.Abs(x.Margin)).Take(10).ToList();
            var winRows = wins.Select((x, i) =>
            {
                var w = x.Margin > 0 ? x.f.Home : x.f.Away;
                var c = State.WcColors(w);
                return new RankRowDto { rank = i + 1, id = "", name = Score(st, x.e, x.f, now), shortName = w, color1 = c[0], color2 = c[1], sub = x.e.Name + "  |  " + x.f.Stage, value = "+" + Math.Abs(x.Margin) };
            }).ToArray();
            var lines = Lines(st, eds, now).Where(x => x.S.goals >= 2).OrderByDescending(x => x.S.goals).Take(10).ToList();
            var goalRows = lines.Select((x, i) =>
            {
                var c = State.WcColors(x.P.Nation);
                return new RankRowDto
                {
                    rank = i + 1, id = x.P.Account != null ? x.P.Id : "", name = x.P.Name, shortName = x.P.Nation, color1 = c[0], color2 = c[1],
                    position = x.P.Position, sub = x.F.Home + " v " + x.F.Away + "  |  " + x.E.Name, value = x.S.goals + " goals",
                };
            }).ToArray();
            return new WcLockerDto
            {
                trophies = trophies,
                records = new[]
                {
                    new RankBoardDto { key = "wins", title = "Biggest wins", note = "Every World Cup played", rows = winRows },
                    new RankBoardDto { key = "match_goals", title = "Most goals in one match", note = "Every World Cup played", rows = goalRows },
                },
            };
        }

        private static readonly string[] Places = { "still playing", "Champions", "Runners-up", "Third place", "Fourth place", "", "Quarter-finals", "Group stage" };

        private static WcNationLockerDto NationLocker(State st, string code, DateTime now)
        {
            var d = new WcNationLockerDto { nation = code, name = State.WcNationName(code), teamId = code, bestFinish = "-" };
            var lines = new List<string>();
            var honours = new List<WcAwardDto>();
            int best = 99;
            foreach (var ed in st.WcEditions(now).AsEnumerable().Reverse())
            {
                if (!ed.Qualified.Contains(code)) { lines.Add(ed.Name + ": did not qualify"); continue; }
                d.appearances++;
                foreach (var f in ed.Fixtures.Where(f => (f.Home == code || f.Away == code) && st.WcFinished(f, now)))
                {
                    var run = st.FindMatch(f.Id.ToString());
                    int us = f.Home == code ? run.ScoreA(now) : run.ScoreB(now), them = f.Home == code ? run.ScoreB(now) : run.ScoreA(now);
                    d.played++; d.goalsFor += us; d.goalsAgainst += them;
                    if (us > them) d.won++; else if (us == them) d.drawn++; else d.lost++;
                }
                // 1 champion, 2 runner-up, 3 third, 4 fourth, 6 quarter-finals, 7 group stage, 0 still playing
                var mine = ed.Fixtures.Where(f => f.Home == code || f.Away == code).OrderByDescending(f => f.Round).First();
                bool won = st.WcFinished(mine, now) && mine.Round > 3 && st.WcWinner(mine, now) == code;
                int place = !st.WcFinished(mine, now) ? 0 : mine.Round == 9 ? (won ? 1 : 2) : mine.Round == 8 ? (won ? 3 : 4)
                    : mine.Round == 7 ? 0 : mine.Round == 6 ? (won ? 0 : 6) : ed.Fixtures.Any(f => f.Round == 6) ? 7 : 0;
                if (place == 1) d.titles++;
                if (place == 1 || place == 2) d.finals++;
                lines.Add(ed.Name + ": " + Places[place]);
                if (place > 0) best = Math.Min(best, place);
                var e = Edition(st, ed, now);
                foreach (var a in e.awards.Where(a => a.name.EndsWith("(" + code + ")")))
                    honours.Add(new WcAwardDto { title = ed.Name + " " + a.title.ToLowerInvariant(), name = a.name.Substring(0, a.name.Length - code.Length - 3), value = a.value });
            }
            if (best < 99) d.bestFinish = Places[best];
            d.lines = lines.ToArray();
            d.honours = honours.ToArray();
            return d;
        }
    }
}
