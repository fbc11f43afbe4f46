// Plain stand-in for the game server: the arena routes (challenges, friendlies, rankings, milestones, hall, chat).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class ArenaRoutes
    {
        public static void Map(WebApplication app)
        {
            var g = Auth.Game(app);

            g.MapGet("/arena/state", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = me.Account.LastSeen = DateTime.UtcNow;
                    var open = st.OpenChallenges(now);
                    var t = st.TeamOf(me.Player);
                    var role = t?.RoleOf(me.Account.Id) ?? "";
                    bool manage = t != null && role != "player";
                    return Results.Ok(new ArenaStateDto
                    {
                        hasTeam = t != null, teamId = t?.Id ?? "", teamName = t?.Name ?? "", role = role, canManage = manage,
                        usedThisSeason = t == null ? 0 : st.ChallengesOf(t, now).Count(), maxPerSeason = State.FriendliesPerSeason,
                        challengeHours = State.ChallengeHours,
                        slots = st.ArenaSlots(now).Select(at =>
                        {
                            var why = t == null ? "Join a team first." : st.ArenaBusy(t, at, now);
                            return new ArenaSlotDto { at = State.Iso(at), ok = why == null, reason = why ?? "" };
                        }).ToArray(),
                        board = open.Select(c =>
                        {
                            var why = t == null ? "Join a team first." : !manage ? "Only a captain or a vice captain can accept." : st.ArenaBusy(t, c.At, now);
                            return Challenge(c, t, c.Home != t && why == null, c.Home == t ? "" : why ?? "");
                        }).ToArray(),
                        mine = t == null ? new ArenaChallengeDto[0]
                            : st.ChallengesOf(t, now).Where(c => c.Fixture == null || !st.Run(c.Fixture).Finished(now)).OrderBy(c => c.At)
                                .Select(c => Challenge(c, t, false, "")).ToArray(),
                    });
                }
            });

            g.MapPost("/arena/challenge", (Caller me, ArenaIssueRequest req) => OnManager(me, (st, t, now) =>
            {
                var at = st.ArenaSlots(now).FirstOrDefault(s => State.Iso(s) == req.scheduledAt);
                if (at == default) return Auth.Error(400, "invalid_slot", "Pick one of the offered days.");
                var why = st.ArenaBusy(t, at, now);
                if (why != null) return Auth.Error(409, "not_available", why);
                var message = (req.message ?? "").Trim();
                if (message.Length > 80) return Auth.Error(400, "too_long", "The message has at most 80 characters.");
                var hours = now.AddHours(State.ChallengeHours);
                st.Challenges.Add(new ArenaChallenge { Id = st.NextArenaSeq(), Home = t, At = at, Expires = hours < at ? hours : at, Message = message });
                return Results.Ok(new ArenaResultDto());
            }));

            g.MapPost("/arena/challenge/{id}/accept", (Caller me, long id) => OnManager(me, (st, t, now) =>
            {
                var c = st.OpenChallenges(now).FirstOrDefault(x => x.Id == id);
                if (c == null) return Auth.Error(404, "challenge_not_found", "That challenge is no longer open.");
                if (c.Home == t) return Auth.Error(409, "own_challenge", "Your team issued this challenge.");
                var why = st.ArenaBusy(t, c.At, now);
                if (why != null) return Auth.Error(409, "not_available", why);
                c.Away = t;
                c.Fixture = new Fixture { Id = c.Id, Comp = "friendly", Stage = "Friendly", Home = c.Home, Away = t, Kickoff = c.At, Day = st.Today(c.At) };
                foreach (var x in new[] { c.Home, t })
                {
                    x.Log("friendly", "Friendly arranged: " + c.Home.Name + " v " + t.Name + ".", now);
                    foreach (var m in x.Members.Where(m => x.RoleOf(m.Account.Id) != "player"))
                        st.DeliverMail(m.Account, "team", "Arena", "", "Friendly arranged",
                            c.Home.Name + " v " + t.Name + " kicks off on " + c.At.ToString("ddd d MMM, HH:mm", CultureInfo.InvariantCulture) + " UTC.");
                }
                return Results.Ok(new ArenaResultDto());
            }));

            g.MapPost("/arena/challenge/{id}/cancel", (Caller me, long id) => OnManager(me, (st, t, now) =>
            {
                var c = st.OpenChallenges(now).FirstOrDefault(x => x.Id == id && x.Home == t);
                if (c == null) return Auth.Error(404, "challenge_not_found", "Your team has no such open challenge.");
                st.Challenges.Remove(c);
                return Results.Ok(new ArenaResultDto());
            }));

            g.MapGet("/arena/fixtures", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var mine = st.TeamOf(me.Player);
                    var all = st.Challenges.Where(c => c.Fixture != null).Select(c => st.Brief(c.Fixture, mine, now)).Select(b => new ArenaMatchDto
                    {
                        id = b.id, status = b.status, mine = b.mine, scheduledAt = b.kickoffAt, homeGoals = b.homeGoals, awayGoals = b.awayGoals,
                        homeName = b.homeName, homeShort = b.homeShort, homeColor1 = b.homeColor1, homeColor2 = b.homeColor2,
                        awayName = b.awayName, awayShort = b.awayShort, awayColor1 = b.awayColor1, awayColor2 = b.awayColor2,
                    }).ToList();
                    return Results.Ok(new ArenaFixturesDto
                    {
                        live = all.Where(m => m.status == "live").ToArray(),
                        upcoming = all.Where(m => m.status == "scheduled").OrderBy(m => m.scheduledAt, StringComparer.Ordinal).ToArray(),
                        recent = all.Where(m => m.status == "finished").OrderByDescending(m => m.scheduledAt, StringComparer.Ordinal).ToArray(),
                    });
                }
            });

            g.MapGet("/arena/match/{id}", (Caller me, long id) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var f = st.Challenges.FirstOrDefault(c => c.Id == id)?.Fixture;
                    if (f == null) return Auth.Error(404, "match_not_found", "That friendly does not exist.");
                    var brief = st.Brief(f, st.TeamOf(me.Player), now);
                    return Results.Ok(f.Kickoff > now ? new FixtureDetailDto { fixture = brief } : st.Run(f).Detail(brief, now));
                }
            });

            g.MapGet("/arena/rankings", (Caller me, string kind, string stat) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var played = Played(st, now);
                    var myTeam = st.TeamOf(me.Player);
                    var rows = new List<(string name, string sub, string c1, string c2, bool mine, int matches, double value, string text)>();
                    ArenaStatOptionDto[] stats;
                    if (kind == "team")
                    {
                        stats = Options("wins:Wins|goals:Goals|cleansheets:Clean sheets|matches:Friendlies");
                        stat = stats.Any(s => s.id == stat) ? stat : stats[0].id;
                        foreach (var t in played.SelectMany(f => new[] { f.Home, f.Away }).Distinct())
                        {
                            var games = played.Where(f => f.Home == t || f.Away == t).Select(f => Score(st, f, t, now)).ToList();
                            double v = stat == "wins" ? games.Count(x => x.us > x.them) : stat == "goals" ? games.Sum(x => x.us)
                                : stat == "cleansheets" ? games.Count(x => x.them == 0) : games.Count;
                            rows.Add((t.Name, t.ShortName, t.Color1, t.Color2, t == myTeam, games.Count, v, v.ToString("0", CultureInfo.InvariantCulture)));
                        }
                    }
                    else
                    {
                        stats = Options("goals:Goals|assists:Assists|rating:Rating|matches:Friendlies");
                        stat = stats.Any(s => s.id == stat) ? stat : stats[0].id;
                        foreach (var p in played.SelectMany(f => st.Lines(f, now)).GroupBy(x => x.p.accountId != "" ? x.p.accountId : x.team.Id + "/" + x.p.name))
                        {
                            var x = p.First();
                            double v = stat == "goals" ? p.Sum(y => y.s.goals) : stat == "assists" ? p.Sum(y => y.s.assists)
                                : stat == "rating" ? Math.Round(p.Average(y => y.s.form), 1) : p.Count();
                            rows.Add((x.p.name, x.team.ShortName, x.team.Color1, x.team.Color2, x.p.accountId == me.Account.Id, p.Count(), v,
                                v.ToString(stat == "rating" ? "0.0" : "0", CultureInfo.InvariantCulture)));
                        }
                    }
                    return Results.Ok(new ArenaRankingDto
                    {
                        stat = stat, stats = stats,
                        rows = rows.Where(r => r.value > 0).OrderByDescending(r => r.value).ThenBy(r => r.name).Take(20).Select((r, i) => new ArenaRankRowDto
                        {
                            rank = i + 1, name = r.name, sub = r.sub, color1 = r.c1, color2 = r.c2, mine = r.mine, matches = r.matches,
                            value = (float)r.value, valueText = r.text,
                        }).ToArray(),
                    });
                }
            });

            g.MapGet("/arena/milestones", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var played = Played(st, now);
                    var mine = played.SelectMany(f => st.Lines(f, now).Where(x => x.p.accountId == me.Account.Id)
                        .Select(x => (x.s, game: Score(st, f, x.team, now)))).ToList();
                    var t = st.TeamOf(me.Player);
                    var team = t == null ? new List<(int us, int them)>() : played.Where(f => f.Home == t || f.Away == t).Select(f => Score(st, f, t, now)).ToList();
                    int wins = mine.Count(x => x.game.us > x.game.them), goals = mine.Sum(x => x.s.goals), assists = mine.Sum(x => x.s.assists);
                    return Results.Ok(new ArenaMilestonesDto
                    {
                        matches = mine.Count, wins = wins, draws = mine.Count(x => x.game.us == x.game.them), losses = mine.Count(x => x.game.us < x.game.them),
                        goals = goals, assists = assists, cleanSheets = mine.Count(x => x.game.them == 0),
                        avgRating = mine.Count == 0 ? 0f : (float)Math.Round(mine.Average(x => x.s.form), 1), teamName = t?.Name ?? "",
                        player = new[]
                        {
                            Milestone("Friendlies played", mine.Count, 1, 5, 10, 25, 50), Milestone("Goals", goals, 1, 5, 15, 30, 60),
                            Milestone("Assists", assists, 1, 5, 15, 30, 60), Milestone("Wins", wins, 1, 5, 10, 25, 50),
                        },
                        team = new[]
                        {
                            Milestone("Friendlies played", team.Count, 1, 5, 10, 25, 50), Milestone("Wins", team.Count(x => x.us > x.them), 1, 5, 10, 25, 50),
                            Milestone("Goals", team.Sum(x => x.us), 1, 10, 25, 50, 100), Milestone("Clean sheets", team.Count(x => x.them == 0), 1, 3, 10, 20, 40),
                        },
                        playerAchievements = new[]
                        {
                            Achievement("Debut", "Play a friendly.", Math.Min(1, mine.Count)),
                            Achievement("On the scoresheet", "Score in a friendly.", mine.Count(x => x.s.goals > 0)),
                            Achievement("Hat-trick", "Score three goals in a friendly.", mine.Count(x => x.s.goals >= 3)),
                            Achievement("Playmaker", "Give two assists in a friendly.", mine.Count(x => x.s.assists >= 2)),
                        },
                        teamAchievements = new[]
                        {
                            Achievement("First win", "Win a friendly.", Math.Min(1, team.Count(x => x.us > x.them))),
                            Achievement("Clean sheet", "Concede no goal in a friendly.", team.Count(x => x.them == 0)),
                            Achievement("Big win", "Win a friendly by three goals.", team.Count(x => x.us - x.them >= 3)),
                            Achievement("Goal fest", "Score five goals in a friendly.", team.Count(x => x.us >= 5)),
                        },
                    });
                }
            });

            g.MapGet("/arena/hall", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var st = me.State;
                    var now = DateTime.UtcNow;
                    var played = Played(st, now);
                    var lines = played.SelectMany(f => st.Lines(f, now).Select(x => (x.p, x.s, x.team, f))).ToList();
                    var players = new List<ArenaRecordDto>();
                    void Best(string title, Func<MatchPlayerLiveDto, double> value, string unit)
                    {
                        var top = lines.OrderByDescending(x => value(x.s)).FirstOrDefault();
                        if (top.p != null && value(top.s) > 0)
                            players.Add(new ArenaRecordDto
                            {
                                title = title, holder = top.p.name, sub = top.team.Name, at = State.Iso(top.f.Kickoff), matchId = top.f.Id,
                                valueText = value(top.s).ToString(unit == "" ? "0.0" : "0", CultureInfo.InvariantCulture) + unit,
                            });
                    }
                    Best("Most goals in a friendly", s => s.goals, " goals");
                    Best("Most assists in a friendly", s => s.assists, " assists");
                    Best("Best rating in a friendly", s => s.form, "");
                    var results = played.Select(f => (f, home: Score(st, f, f.Home, now))).ToList();
                    var teams = new List<ArenaRecordDto>();
                    var win = results.OrderByDescending(x => Math.Abs(x.home.us - x.home.them)).FirstOrDefault();
                    if (win.f != null && win.home.us != win.home.them)
                    {
                        var (w, l) = win.home.us > win.home.them ? (win.f.Home, win.f.Away) : (win.f.Away, win.f.Home);
                        teams.Add(new ArenaRecordDto
                        {
                            title = "Biggest win", holder = w.Name, sub = Math.Max(win.home.us, win.home.them) + "-" + Math.Min(win.home.us, win.home.them) + " against " + l.Name,
                            at = State.Iso(win.f.Kickoff), matchId = win.f.Id, valueText = "+" + Math.Abs(win.home.us - win.home.them),
                        });
                    }
                    var most = results.SelectMany(x => new[] { (x.f, t: x.f.Home, n: x.home.us), (x.f, t: x.f.Away, n: x.home.them) }).OrderByDescending(x => x.n).FirstOrDefault();
                    if (most.f != null && most.n > 0)
                        teams.Add(new ArenaRecordDto
                        {
                            title = "Most goals in a friendly", holder = most.t.Name, sub = most.f.Home.Name + " v " + most.f.Away.Name,
                            at = State.Iso(most.f.Kickoff), matchId = most.f.Id, valueText = most.n + " goals",
                        });
                    return Results.Ok(new ArenaHallDto { players = players.ToArray(), teams = teams.ToArray() });
                }
            });

            g.MapGet("/arena/chat", (Caller me, long? after) =>
            {
                lock (me.State.Lock)
                {
                    var lines = me.State.ArenaChat.Where(l => l.Id > (after ?? 0)).ToList();
                    return Results.Ok(new ArenaChatDto
                    {
                        lastId = lines.Count == 0 ? after ?? 0 : lines[lines.Count - 1].Id,
                        messages = lines.Skip(Math.Max(0, lines.Count - 60)).Select(l => new ArenaChatMessageDto
                        {
                            name = l.Name, teamShort = l.TeamShort, at = State.Iso(l.At), text = l.Text, mine = l.Account == me.Account,
                        }).ToArray(),
                    });
                }
            });

            g.MapPost("/arena/chat", (Caller me, ArenaChatPostRequest req) =>
            {
                var text = (req.text ?? "").Trim();
                if (text.Length == 0) return Auth.Error(400, "empty_message", "Write a message first.");
                if (text.Length > 160) return Auth.Error(400, "too_long", "A message has at most 160 characters.");
                lock (me.State.Lock)
                {
                    var st = me.State;
                    st.ArenaChat.Add(new ArenaLine
                    {
                        Id = st.NextArenaSeq(), Account = me.Account, Name = State.NameOf(me.Player, me.Account),
                        TeamShort = st.TeamOf(me.Player)?.ShortName ?? "", Text = text, At = DateTime.UtcNow,
                    });
                    if (st.ArenaChat.Count > 500) st.ArenaChat.RemoveAt(0);
                    return Results.Ok(new ArenaResultDto());
                }
            });
        }

        /// <summary>Runs act for the captain or vice of the caller's club, under the lock.</summary>
        private static IResult OnManager(Caller me, Func<State, Team, DateTime, IResult> act)
        {
            lock (me.State.Lock)
            {
                var now = DateTime.UtcNow;
                var t = me.State.TeamOf(me.Player);
                if (t == null) return Auth.Error(404, "no_team", "Join a team first.");
                if (t.RoleOf(me.Account.Id) == "player") return Auth.Error(403, "not_staff", "Only a captain or a vice captain can do that.");
                return act(me.State, t, now);
            }
        }

        private static ArenaChallengeDto Challenge(ArenaChallenge c, Team mine, bool canAccept, string reason)
        {
            return new ArenaChallengeDto
            {
                id = c.Id, teamId = c.Home.Id, teamName = c.Home.Name, teamShort = c.Home.ShortName, color1 = c.Home.Color1, color2 = c.Home.Color2,
                overall = State.TeamOverall(c.Home), scheduledAt = State.Iso(c.At), expiresAt = State.Iso(c.Expires), message = c.Message,
                mine = mine != null && (c.Home == mine || c.Away == mine), canAccept = canAccept, reason = reason,
                status = c.Fixture == null ? "open" : "accepted", acceptedName = c.Away?.Name ?? "",
            };
        }

        // The friendlies played to the end.
        private static List<Fixture> Played(State st, DateTime now)
        {
            return st.Challenges.Where(c => c.Fixture != null && c.At <= now && st.Run(c.Fixture).Finished(now)).Select(c => c.Fixture).ToList();
        }

        private static (int us, int them) Score(State st, Fixture f, Team t, DateTime now)
        {
            var run = st.Run(f);
            int home = run.ScoreA(now), away = run.ScoreB(now);
            return f.Home == t ? (home, away) : (away, home);
        }

        private static ArenaStatOptionDto[] Options(string pairs)
        {
            return pairs.Split('|').Select(p => p.Split(':')).Select(p => new ArenaStatOptionDto { id = p[0], label = p[1] }).ToArray();
        }

        private static ArenaMilestoneDto Milestone(string name, int value, params int[] tiers)
        {
            int tier = tiers.Count(x => x <= value);
            return new ArenaMilestoneDto
            {
                name = name, tiers = tiers.Length, tier = tier, current = value,
                previous = tier == 0 ? 0 : tiers[tier - 1], next = tier == tiers.Length ? 0 : tiers[tier],
            };
        }

        private static ArenaAchievementDto Achievement(string name, string desc, int times)
        {
            return new ArenaAchievementDto { name = name, desc = desc, times = times, unlocked = times > 0 };
        }
    }
}
