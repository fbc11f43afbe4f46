// Plain stand-in for the game server: a match played by a simple seeded rule, tick by tick.
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;

namespace GameServer
{
    /// <summary>One side of a match. Players: the starting eleven first, then the bench.</summary>
    public sealed class MatchSide
    {
        public string TeamId, Name, ShortName, Color1, Color2;
        public int Overall;
        public List<MatchPlayer> Players = new List<MatchPlayer>();
    }

    public sealed class MatchPlayer
    {
        public string AccountId, Name, Position;
        public int Number, Overall;
    }

    public sealed partial class State
    {
        private readonly Dictionary<string, MatchRun> _matches = new Dictionary<string, MatchRun>();

        /// <summary>Registers a match that plays from its kick-off, or returns the one already
        /// registered under that id.</summary>
        public MatchRun Match(string id, MatchSide a, MatchSide b, DateTime kickoffUtc)
        {
            if (_matches.TryGetValue(id, out var run)) return run;
            run = new MatchRun { Id = id, A = a, B = b, KickoffUtc = kickoffUtc };
            _matches[id] = run;
            return run;
        }

        public MatchRun FindMatch(string id)
        {
            return id != null && _matches.TryGetValue(id, out var run) ? run : null;
        }
    }

    /// <summary>
    /// A match as a script made once from a seed (the id): walk-out, kick-off, passes, shots,
    /// goals, fouls and cards, half time and full time, at <see cref="Rate"/> ticks a real second
    /// (one tick is three seconds of match clock in play), so a whole match takes under four real
    /// minutes. Every answer (frames, events, comments, stats, score) is read off that script at
    /// the tick the real clock has reached.
    /// </summary>
    public sealed class MatchRun
    {
        public const int Rate = 10;
        private const int SecPerTick = 3;
        private static readonly string[] Voices = { "Martin Hale", "Gary Brooks" };

        public string Id;
        public MatchSide A, B;
        public DateTime KickoffUtc;

        // A sandbox match counts its ticks from an anchor, so it can pause and change speed.
        private bool _sandbox, _paused, _stopped;
        private float _speed = 1f;
        private double _anchorTick;
        private DateTime _anchorUtc;
        private Script _s;
        private readonly Dictionary<string, YouState> _you = new Dictionary<string, YouState>();

        private Script S { get { return _s ??= new Gen(this).Build(); } }

        public bool Sandbox { get { return _sandbox; } }

        public bool Started(DateTime now) { return Tick(now) >= 0; }

        public bool Finished(DateTime now) { return _stopped || Tick(now) >= S.End; }

        public int Minute(DateTime now) { return Clock(T(now)) / 60; }

        public int ScoreA(DateTime now) { return Score(T(now), 0); }

        public int ScoreB(DateTime now) { return Score(T(now), 1); }

        /// <summary>"67'" while it is played, "HT" at half time, "FT" when it is over.</summary>
        public string ClockText(DateTime now)
        {
            int t = T(now);
            if (t < 0) return "";
            if (Finished(now) || t >= S.E2) return "FT";
            if (t >= S.E1 && t < S.K2) return "HT";
            return MinuteText(t);
        }

        /// <summary>A sandbox match: it waits paused at tick 0 for "play".</summary>
        public void MakeSandbox(DateTime now)
        {
            _sandbox = true;
            _paused = true;
            _anchorUtc = now;
            _anchorTick = 0;
        }

        /// <summary>play, pause, speed (ticks run at speed × the normal rate) or stop.</summary>
        public void Control(string action, float speed, DateTime now)
        {
            _anchorTick = Math.Max(0, Tick(now));
            _anchorUtc = now;
            if (action == "play") _paused = false;
            else if (action == "pause") _paused = true;
            else if (action == "speed" && speed > 0) _speed = Math.Min(speed, 300f);
            else if (action == "stop") _stopped = true;
        }

        private double Tick(DateTime now)
        {
            if (!_sandbox) return (now - KickoffUtc).TotalSeconds * Rate;
            return _anchorTick + (_paused || _stopped ? 0 : (now - _anchorUtc).TotalSeconds * Rate * _speed);
        }

        // The tick shown now: -1 before kick-off, at most the last one.
        private int T(DateTime now)
        {
            return (int)Math.Max(-1, Math.Min(S.End, Math.Floor(Tick(now))));
        }

        // ---- answers ---------------------------------------------------------

        public MatchInfoDto Info()
        {
            return new MatchInfoDto { id = Id, teamA = TeamInfo(0), teamB = TeamInfo(1) };
        }

        public MatchEventDto[] Events(DateTime now)
        {
            int t = T(now);
            return S.Events.Where(e => e.tick <= t).ToArray();
        }

        /// <summary>A season, arena or world cup fixture's detail: not started → no info.</summary>
        public FixtureDetailDto Detail(FixtureBriefDto fixture, DateTime now)
        {
            if (!Started(now)) return new FixtureDetailDto { fixture = fixture };
            return new FixtureDetailDto
            {
                fixture = fixture, live = !Finished(now), info = Info(), stats = Stats(now), events = Events(now),
            };
        }

        public MatchStatsDto Stats(DateTime now)
        {
            var s = S;
            int t = T(now);
            int n = s.Players.Length;
            var p = new MatchPlayerLiveDto[n];
            for (int i = 0; i < n; i++) p[i] = new MatchPlayerLiveDto { pid = i };
            foreach (var x in s.Tallies)
            {
                if (x.Tick > t) break;
                if (x.Pid < 0) continue;
                var q = p[x.Pid];
                switch (x.Stat)
                {
                    case "pass": q.passes++; q.passesOk++; break;
                    case "passFail": q.passes++; break;
                    case "shot": q.shots++; break;
                    case "onTarget": q.shots++; q.onTarget++; break;
                    case "goal": q.goals++; q.shots++; q.onTarget++; break;
                    case "assist": q.assists++; q.keyPasses++; break;
                    case "keyPass": q.keyPasses++; break;
                    case "save": q.saves++; break;
                    case "tackle": q.tackles++; break;
                    case "interception": q.interceptions++; break;
                    case "foul": q.fouls++; break;
                    case "fouled": q.foulsSuffered++; break;
                    case "yellow": q.yellow++; break;
                }
            }
            int minutes = Clock(t) / 60;
            int sa = Score(t, 0), sb = Score(t, 1);
            for (int i = 0; i < n; i++)
            {
                var q = p[i];
                int side = s.SideOf[i];
                int lead = side == 0 ? sa - sb : sb - sa;
                if (s.SlotOf[i] < 0)
                {
                    q.form = 6f; q.morale = 60f; q.fitness = 100f;
                    continue;
                }
                q.status = 1;
                bool keeper = s.SlotOf[i] % 11 == 0;
                q.distanceKm = (float)Math.Round(minutes * (keeper ? 0.055 : 0.1 + (i % 5) * 0.006), 1);
                q.fatigue = Math.Min(95f, 8f + minutes * 0.55f + (100 - s.Players[i].Overall) * 0.1f);
                q.fitness = 100f - q.fatigue * 0.6f;
                q.stress = Math.Min(100f, 20f + q.yellow * 15f + (lead < 0 ? 12f : 0f));
                q.morale = Math.Max(0f, Math.Min(100f, 60f + Math.Sign(lead) * 12f + q.goals * 8f));
                float form = 6f + q.goals + q.assists * 0.6f + q.saves * 0.3f + (q.tackles + q.interceptions) * 0.1f
                    + q.passesOk * 0.02f - (q.passes - q.passesOk) * 0.05f - q.yellow * 0.4f;
                q.form = (float)Math.Round(Math.Max(3f, Math.Min(10f, form)), 1);
            }
            return new MatchStatsDto { teamA = TeamStats(0, p, t), teamB = TeamStats(1, p, t), players = p };
        }

        /// <summary>The live state at this moment, with the events and comments after the cursors.</summary>
        public MatchStateDto State(DateTime now, int events, int comments, string accountId)
        {
            int t = Math.Max(0, T(now));
            var f = Frame(t);
            f.id = Id;
            f.speed = _speed;
            f.paused = _paused;
            f.finished = Finished(now);
            f.you = You(accountId, t, now);
            f.events = After(S.Events, events, t, e => e.tick, out f.eventCursor);
            f.comments = After(S.Comments, comments, t, c => c.tick, out f.commentCursor);
            return f;
        }

        /// <summary>The ticks after <paramref name="from"/> up to now (at most 50, the newest),
        /// and the events and comments after the cursors.</summary>
        public MatchFeedDto Feed(int from, int events, int comments, DateTime now, string accountId)
        {
            int t = T(now);
            int first = Math.Max(Math.Max(0, from + 1), t - 49);
            var frames = new List<MatchStateDto>();
            for (int i = first; i <= t; i++) frames.Add(Frame(i));
            var d = new MatchFeedDto
            {
                id = Id, speed = _speed, paused = _paused, finished = Finished(now), frames = frames.ToArray(),
                you = You(accountId, Math.Max(0, t), now),
            };
            d.events = After(S.Events, events, t, e => e.tick, out d.eventCursor);
            d.comments = After(S.Comments, comments, t, c => c.tick, out d.commentCursor);
            return d;
        }

        private static T2[] After<T2>(List<T2> list, int cursor, int t, Func<T2, int> tick, out int next)
        {
            int i = Math.Max(0, cursor);
            next = i;
            while (next < list.Count && tick(list[next]) <= t) next++;
            return i < next ? list.GetRange(i, next - i).ToArray() : new T2[0];
        }

        // ---- your own player ------------------------------------------------

        private sealed class YouState
        {
            public string Stance = "", Intent = "", Style = "";
            public int NoteSeq, NoteCode;
            public DateTime Last;
        }

        /// <summary>The caller's slot in the starting elevens, or -1.</summary>
        public int SlotOfAccount(string accountId)
        {
            if (string.IsNullOrEmpty(accountId)) return -1;
            var s = S;
            for (int i = 0; i < s.Players.Length; i++)
                if (s.SlotOf[i] >= 0 && s.Players[i].AccountId == accountId) return s.SlotOf[i];
            return -1;
        }

        // slot -1 when the caller has no player on the pitch: the client then draws no YOU marker.
        private MatchYouDto You(string accountId, int t, DateTime now)
        {
            int slot = Finished(now) ? -1 : SlotOfAccount(accountId);
            if (slot < 0) return new MatchYouDto { slot = -1 };
            var s = S;
            if (!_you.TryGetValue(accountId, out var y)) _you[accountId] = y = new YouState();
            int pid = s.SlotPid[slot];
            var live = Stats(now).players[pid];
            var a = s.ActAt(t);
            bool set = a.Kind == 'x' && a.Restart != "";
            return new MatchYouDto
            {
                slot = slot, position = s.Players[pid].Position, energy = (float)Math.Round(100f - live.fatigue),
                hasBall = Holder(a, t) == slot, performance = (float)Math.Round(live.form * 10f),
                restart = set ? a.Restart : "", taker = set && a.From == slot, restartMine = set && a.Team == slot / 11,
                waitLeft = set && a.From == slot ? (a.T1 - t) / (float)Rate : 0f,
                stance = y.Stance, intent = y.Intent, style = y.Style, noteSeq = y.NoteSeq, noteCode = y.NoteCode,
            };
        }

        /// <summary>Stores a command of the caller's player: the kind says which choice it sets
        /// (auto_* clears one). Note codes: 0 carried out, 2 too tired, 4 too soon.</summary>
        public MatchCommandResultDto Command(string accountId, MatchCommandDto c, string id, DateTime now)
        {
            if (!_you.TryGetValue(accountId, out var y)) _you[accountId] = y = new YouState();
            var energy = 100f - Stats(now).players[S.SlotPid[SlotOfAccount(accountId)]].fatigue;
            int code = (now - y.Last).TotalSeconds < 2 ? 4 : energy < 15 && (id == "press" || id == "run" || id == "dribble") ? 2 : 0;
            if (code == 0)
            {
                y.Last = now;
                if (id == "auto_off") y.Stance = "";
                else if (id == "auto_ball") y.Intent = "";
                else if (id == "auto_style") y.Style = "";
                else if (c.kind == "stance") y.Stance = id;
                else if (c.kind == "intent") y.Intent = id;
                else y.Style = id;
            }
            y.NoteSeq++;
            y.NoteCode = code;
            int t = Math.Max(0, T(now));
            return new MatchCommandResultDto
            {
                ok = code == 0, message = code == 0 ? "Carried out" : code == 2 ? "Too tired for that" : "Too soon",
                you = You(accountId, t, now),
            };
        }

        // ---- reading the script -----------------------------------------------

        private int Score(int t, int side)
        {
            int n = 0;
            foreach (var e in S.Events)
            {
                if (e.tick > t) break;
                if (e.kind == "goal" && e.team == side) n++;
            }
            return n;
        }

        // Match clock in seconds at tick t.
        private int Clock(int t)
        {
            var s = S;
            if (t < s.K1) return 0;
            if (t < s.E1) return (t - s.K1) * SecPerTick;
            if (t < s.K2) return (s.E1 - s.K1) * SecPerTick;
            if (t < s.E2) return 2700 + (t - s.K2) * SecPerTick;
            return 2700 + (s.E2 - s.K2) * SecPerTick;
        }

        // "23'", "45+2'", "90+1'".
        private string MinuteText(int t)
        {
            int c = Clock(t);
            bool second = t >= S.K2;
            int full = second ? 5400 : 2700;
            if (c >= full) return (full / 60) + "+" + ((c - full) / 60 + 1) + "'";
            return (c / 60 + 1) + "'";
        }

        private string Phase(int t)
        {
            var s = S;
            return t < s.K1 ? "prematch" : t < s.E1 ? "first_half" : t < s.K2 ? "half_time" : t < s.E2 ? "second_half" : "full_time";
        }

        private MatchStateDto Frame(int t)
        {
            var s = S;
            var a = s.ActAt(t);
            int clock = Clock(t);
            string phase = Phase(t);
            var snap = new float[100];
            for (int i = 0; i < 22; i++)
            {
                Pos(i, t, out var x, out var y);
                Pos(i, t + 1, out var x2, out var y2);
                snap[i * 4] = x; snap[i * 4 + 1] = y;
                snap[i * 4 + 2] = (x2 - x) * Rate; snap[i * 4 + 3] = (y2 - y) * Rate;
            }
            Ball(t, out var bx, out var by, out var bz);
            Ball(t + 1, out var bx2, out var by2, out var bz2);
            snap[88] = bx; snap[89] = by; snap[90] = bz;
            snap[91] = (bx2 - bx) * Rate; snap[92] = (by2 - by) * Rate; snap[93] = (bz2 - bz) * Rate;
            snap[94] = Math.Max(2f, Math.Min(103f, bx - 9f)); snap[95] = Math.Max(4f, Math.Min(64f, by + 7f));
            snap[96] = Math.Max(2f, Math.Min(60f, bx)); snap[98] = Math.Max(45f, Math.Min(103f, bx));
            for (int i = 0; i < 100; i++) snap[i] = (float)Math.Round(snap[i], 2);

            int holder = Holder(a, t);
            var flags = new int[22];
            for (int i = 0; i < 22; i++)
            {
                if (!s.Present[i]) { flags[i] = 2; continue; }
                if (i == holder) flags[i] |= 1;
                if (s.Booked.Any(b => b.Slot == i && b.Tick <= t)) flags[i] |= 8;
                float v = (float)Math.Sqrt(snap[i * 4 + 2] * snap[i * 4 + 2] + snap[i * 4 + 3] * snap[i * 4 + 3]);
                if (v > 14f) flags[i] |= 16;
            }
            var sig = s.Ref.LastOrDefault(r => r.Tick <= t && t < r.Tick + 20);
            var mood = s.Crowd.LastOrDefault(m => m.Tick <= t && t < m.Until);
            bool cd = a.Stage == "countdown" || a.Stage == "rest" || a.Stage == "settle";
            int added = phase == "first_half" && clock >= 2700 ? s.Added1 : phase == "second_half" && clock >= 5400 ? s.Added2 : 0;
            return new MatchStateDto
            {
                tick = t, clock = clock, clockText = (clock / 60).ToString("00") + ":" + (clock % 60).ToString("00"),
                phase = phase, stage = a.Stage, countdown = cd ? (a.T1 - t + Rate - 1) / Rate : 0,
                scoreA = Score(t, 0), scoreB = Score(t, 1), snap = snap, flags = flags, slotPart = (int[])s.SlotPid.Clone(),
                holder = holder, crowd = mood != null ? mood.Name + ":" + mood.Team : "calm:0",
                refIcon = sig != null ? sig.Icon : 0, refDir = sig != null ? sig.Dir : 0, addedMinutes = added,
                speed = _speed, paused = _paused,
            };
        }

        private static int Holder(Act a, int t)
        {
            if (a.Kind == 'c' || a.Kind == 'x') return a.From;
            if (a.Kind == 'p' && t >= a.T1 - 1) return a.To;
            return -1;
        }

        private void Ball(int t, out float x, out float y, out float z) { Ball(S.ActAt(t), t, out x, out y, out z); }

        private static void Ball(Act a, int t, out float x, out float y, out float z)
        {
            float k = a.K(t);
            x = a.X0 + (a.X1 - a.X0) * k;
            y = a.Y0 + (a.Y1 - a.Y0) * k;
            z = a.Z * 4f * k * (1f - k);
        }

        // Where a slot stands at tick t: as the act says, eased in from where the previous act
        // left him over its first ticks (a set-piece taker runs to the ball over half the wait).
        private void Pos(int slot, int t, out float x, out float y)
        {
            var s = S;
            if (!s.Present[slot]) { x = 52.5f; y = -8f; return; }
            int i = s.IndexAt(t);
            var a = s.Acts[i];
            At(a, slot, t, out x, out y);
            int ease = a.Kind == 'x' ? Math.Min(10, (a.T1 - a.T0) / 2) : Math.Min(4, a.T1 - a.T0);
            if (i <= 0 || t - a.T0 >= ease) return;
            var prev = s.Acts[i - 1];
            At(prev, slot, prev.T1, out var px, out var py);
            float e = (t - a.T0) / (float)ease;
            x = px + (x - px) * e; y = py + (y - py) * e;
        }

        private void At(Act a, int slot, int t, out float x, out float y)
        {
            float k = a.K(t);
            if (a.Kind == 'w')
            {
                float e = k * k * (3f - 2f * k);
                Pose(a.PoseA, slot, a, t, out var x0, out var y0);
                Pose(a.PoseB, slot, a, t, out var x1, out var y1);
                x = x0 + (x1 - x0) * e; y = y0 + (y1 - y0) * e;
                return;
            }
            Ball(a, t, out var bx, out var by, out _);
            if (a.Restart == "KickOff") Pose('k', slot, a, t, out x, out y);
            else Shape(slot, a.Half, bx, by, a.Team, t, out x, out y);
            int dir = Dir(slot / 11, a.Half);
            if (slot == a.From)
            {
                if (a.Kind == 'c' || a.Kind == 'x') { x = bx - dir * 0.8f; y = by; }
                else { x = a.X0 + (x - a.X0) * k; y = a.Y0 + (y - a.Y0) * k; }
            }
            else if (slot == a.To)
            {
                x += (a.X1 - x) * k; y += (a.Y1 - y) * k;
            }
        }

        // t: in the tunnel by the halfway line; k: the kick-off shape; f: the shape around the ball where the act starts.
        private void Pose(char pose, int slot, Act a, int t, out float x, out float y)
        {
            int side = slot / 11;
            if (pose == 't') { x = 52.5f + (side == 0 ? -1 : 1) * (1.2f + slot % 11 * 0.9f); y = -2.5f; return; }
            if (pose == 'f') { Shape(slot, a.Half, a.X0, a.Y0, a.Team, t, out x, out y); return; }
            Shape(slot, a.Half, 52.5f, 34f, a.Team, t, out x, out y);
            x = Dir(side, a.Half) > 0 ? Math.Min(x, 51f) : Math.Max(x, 54f);
        }

        private static int Dir(int side, int half) { return (side == 0) == (half == 1) ? 1 : -1; }

        // The team shape: lines by role, pushed up when the side has the ball and toward the ball.
        private void Shape(int slot, int half, float bx, float by, int poss, int t, out float x, out float y)
        {
            var s = S;
            int side = slot / 11;
            int dir = Dir(side, half);
            float p = dir > 0 ? bx / 105f : (105f - bx) / 105f;
            float u = s.U[slot];
            if (slot % 11 == 0) u = 0.03f + p * 0.1f;
            else u += poss == side ? (p - 0.35f) * 0.5f : (p - 0.6f) * 0.4f;
            u = Math.Max(0.02f, Math.Min(0.93f, u));
            float v = s.V[slot] + (by / 68f - 0.5f) * (slot % 11 == 0 ? 0.1f : 0.3f);
            x = (dir > 0 ? u * 105f : 105f - u * 105f) + (float)Math.Sin(t * 0.045 + slot * 1.9) * 1.2f;
            y = Math.Max(1f, Math.Min(67f, v * 68f + (float)Math.Cos(t * 0.038 + slot * 2.3) * 1.0f));
        }

        private MatchTeamInfoDto TeamInfo(int side)
        {
            var s = S;
            var m = side == 0 ? A : B;
            return new MatchTeamInfoDto
            {
                id = m.TeamId, name = m.Name, shortName = m.ShortName, color1 = m.Color1, color2 = m.Color2,
                overall = m.Overall, formation = s.Formation[side], tactic = "Balanced",
                players = Enumerable.Range(0, s.Players.Length).Where(i => s.SideOf[i] == side).Select(i => new MatchPlayerInfoDto
                {
                    pid = i, accountId = s.Players[i].AccountId ?? "", name = s.Players[i].Name, number = s.Players[i].Number,
                    position = s.Players[i].Position, overall = s.Players[i].Overall, starter = s.SlotOf[i] >= 0,
                }).ToArray(),
            };
        }

        private MatchTeamStatsDto TeamStats(int side, MatchPlayerLiveDto[] p, int t)
        {
            var s = S;
            var mine = p.Where(q => s.SideOf[q.pid] == side).ToList();
            int Team(string stat) { return s.Tallies.Count(x => x.Tick <= t && x.Pid == -1 - side && x.Stat == stat); }
            int[] ticks = new int[2];
            foreach (var a in s.Acts)
            {
                if (a.T0 > t) break;
                if (a.Team >= 0 && a.Stage == "play" && a.Kind != 'w') ticks[a.Team] += Math.Min(a.T1, t + 1) - a.T0;
            }
            return new MatchTeamStatsDto
            {
                goals = Score(t, side), shots = mine.Sum(q => q.shots), onTarget = mine.Sum(q => q.onTarget),
                passes = mine.Sum(q => q.passes), passesOk = mine.Sum(q => q.passesOk), tackles = mine.Sum(q => q.tackles),
                saves = mine.Sum(q => q.saves), fouls = mine.Sum(q => q.fouls), yellow = mine.Sum(q => q.yellow),
                distanceKm = (float)Math.Round(mine.Sum(q => q.distanceKm), 1),
                possession = ticks[0] + ticks[1] > 0 ? (float)Math.Round(100.0 * ticks[side] / (ticks[0] + ticks[1])) : 50f,
                corners = Team("corner"), freeKicks = Team("freeKick"), crosses = Team("cross"), offsides = Team("offside"),
            };
        }

        // ---- the script --------------------------------------------------------

        private sealed class Act
        {
            public int T0, T1, Half = 1, Team = -1, From = -1, To = -1;
            public char Kind;               // c carry, p pass or shot, x ball still, w players walk
            public char PoseA, PoseB;       // walk from, to
            public string Stage = "play", Restart = "";
            public float X0, Y0, X1, Y1, Z;

            public float K(int t) { return T1 > T0 ? Math.Max(0f, Math.Min(1f, (t - T0) / (float)(T1 - T0))) : 1f; }
        }

        private sealed class Tally { public int Tick, Pid; public string Stat; }
        private sealed class Signal { public int Tick, Icon, Dir; }
        private sealed class Mood { public int Tick, Until, Team; public string Name; }
        private sealed class Booking { public int Tick, Slot; }

        private sealed class Script
        {
            public readonly List<Act> Acts = new List<Act>();
            public readonly List<MatchEventDto> Events = new List<MatchEventDto>();
            public List<MatchCommentDto> Comments = new List<MatchCommentDto>();
            public readonly List<Tally> Tallies = new List<Tally>();
            public readonly List<Signal> Ref = new List<Signal>();
            public readonly List<Mood> Crowd = new List<Mood>();
            public readonly List<Booking> Booked = new List<Booking>();
            public int K1, E1, K2, E2, End, Added1, Added2;
            public MatchPlayer[] Players;      // by pid: side A's, then side B's
            public int[] SideOf, SlotOf;       // by pid (slot -1 = bench)
            public readonly int[] SlotPid = Enumerable.Repeat(-1, 22).ToArray();
            public readonly bool[] Present = new bool[22];
            public readonly float[] U = new float[22], V = new float[22];
            public readonly string[] Formation = new string[2];

            public Act ActAt(int t) { return Acts[IndexAt(t)]; }

            // The last act that has started by tick t (the first one before the match).
            public int IndexAt(int t)
            {
                int lo = 0, hi = Acts.Count - 1;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (Acts[mid].T0 <= t) lo = mid; else hi = mid - 1;
                }
                return lo;
            }
        }

        /// <summary>Writes the script: a possession game of carries and passes, with shots when a
        /// side gets near goal; the stronger side (overall) keeps the ball and scores a little more.</summary>
        private sealed class Gen
        {
            private readonly MatchRun _m;
            private readonly Script _sc = new Script();
            private readonly Random _rnd;
            private int _t, _half = 1, _poss, _holder, _lastPasser = -1, _lastComment;
            private float _bx = 52.5f, _by = 34f;
            private readonly int[] _score = new int[2];

            public Gen(MatchRun m)
            {
                _m = m;
                uint h = 2166136261;
                foreach (char c in m.Id ?? "") h = (h ^ c) * 16777619;
                _rnd = new Random((int)(h & 0x7fffffff));
            }

            public Script Build()
            {
                Lineups();
                _sc.Added1 = 1 + _rnd.Next(3);
                _sc.Added2 = 2 + _rnd.Next(4);
                Walk('t', 'k', 50, "walkout");
                Walk('k', 'k', 30, "countdown");
                _sc.K1 = _t;
                Event("kick_off", 0, -1, -1, "Kick-off! " + Name(0) + " get the match under way.");
                Say(0, "whistle", "Welcome to " + Name(0) + " against " + Name(1) + ". " + Name(0) + " kick us off.");
                Say(1, "general", Name(0) + " line up in a " + _sc.Formation[0] + ", " + Name(1) + " in a " + _sc.Formation[1] + ".", 30);
                PlayHalf(0, _sc.Added1);
                _sc.E1 = _t;
                Event("half_time", -1, -1, -1, "Half time: " + Name(0) + " " + _score[0] + "-" + _score[1] + " " + Name(1) + ".");
                Say(0, "whistle", "The referee blows for half time. " + Name(0) + " " + _score[0] + "-" + _score[1] + " " + Name(1) + ".");
                Say(1, "general", Leader() + " have seen more of the ball so far, but it is goals that count.", 40);
                Walk('f', 'f', 20, "whistle", true);
                Walk('f', 't', 30, "walk_off");
                _half = 2;
                _poss = 1;
                Walk('t', 't', 80, "rest");
                Walk('t', 'k', 30, "return");
                Walk('k', 'k', 20, "settle");
                _sc.K2 = _t;
                Event("second_half", 1, -1, -1, "The second half is under way, " + Name(1) + " kick off.");
                PlayHalf(1, _sc.Added2);
                _sc.E2 = _t;
                Event("full_time", -1, -1, -1, "Full time: " + Name(0) + " " + _score[0] + "-" + _score[1] + " " + Name(1) + ".");
                Say(0, "whistle", "That's it, full time! " + Name(0) + " " + _score[0] + "-" + _score[1] + " " + Name(1) + ".");
                Say(1, "general", _score[0] == _score[1] ? "A draw, and on the balance of play a fair one."
                    : Name(_score[0] > _score[1] ? 0 : 1) + " take the points. They were the better side when it mattered.", 30);
                Walk('f', 't', 40, "play", true);
                _sc.End = _t;
                _sc.Comments = _sc.Comments.OrderBy(c => c.tick).ToList();
                return _sc;
            }

            // ---- lineups --------------------------------------------------------

            private void Lineups()
            {
                var all = _m.A.Players.Concat(_m.B.Players).ToList();
                _sc.Players = all.ToArray();
                _sc.SideOf = all.Select((p, i) => i < _m.A.Players.Count ? 0 : 1).ToArray();
                _sc.SlotOf = Enumerable.Repeat(-1, all.Count).ToArray();
                for (int side = 0; side < 2; side++)
                {
                    int first = side == 0 ? 0 : _m.A.Players.Count;
                    var starters = Enumerable.Range(first, Math.Min(11, (side == 0 ? _m.A : _m.B).Players.Count)).ToList();
                    int keeper = starters.FirstOrDefault(i => Group(i) == "GK", starters.Count > 0 ? starters[0] : -1);
                    var ordered = starters.Where(i => i != keeper).OrderBy(i => Line(Group(i))).ToList();
                    if (keeper >= 0) ordered.Insert(0, keeper);
                    var lines = new Dictionary<string, List<int>>();
                    foreach (var i in ordered.Skip(1)) { var g = Group(i) == "GK" ? "DEF" : Group(i); (lines.TryGetValue(g, out var l) ? l : lines[g] = new List<int>()).Add(i); }
                    for (int k = 0; k < ordered.Count; k++)
                    {
                        int pid = ordered[k], slot = side * 11 + k;
                        _sc.SlotPid[slot] = pid; _sc.SlotOf[pid] = slot; _sc.Present[slot] = true;
                        if (_sc.Players[pid].Number == 0) _sc.Players[pid].Number = pid - first + 1;
                        if (k == 0) { _sc.U[slot] = 0.04f; _sc.V[slot] = 0.5f; continue; }
                        var g = Group(pid) == "GK" ? "DEF" : Group(pid);
                        var line = lines[g];
                        _sc.U[slot] = g == "DEF" ? 0.22f : g == "MID" ? 0.42f : 0.6f;
                        _sc.V[slot] = (line.IndexOf(pid) + 1f) / (line.Count + 1f);
                    }
                    int Count(string g) { return lines.TryGetValue(g, out var l) ? l.Count : 0; }
                    _sc.Formation[side] = Count("DEF") + "-" + Count("MID") + "-" + Count("FWD");
                }
            }

            private string Group(int pid) { return Seed.Position(_sc.Players[pid].Position)?.group ?? "MID"; }

            private static int Line(string g) { return g == "GK" ? 0 : g == "DEF" ? 1 : g == "MID" ? 2 : 3; }

            // ---- the play -------------------------------------------------------

            private void PlayHalf(int kicker, int added)
            {
                int start = _t, end = _t + (45 + added) * 60 / SecPerTick;
                bool told = false;
                _poss = kicker;
                KickOff();
                while (_t < end - 2)
                {
                    if (!told && _t - start >= 2640 / SecPerTick)
                    {
                        told = true;
                        Event("added_time", -1, -1, -1, "The fourth official shows " + added + " minutes of added time.", added);
                        Signal(14, 1);
                    }
                    if (_t - _lastComment > 150) General();
                    Step();
                }
            }

            private void Step()
            {
                float p = Prog(_poss, _bx);
                double adv = Adv(_poss);
                double r = _rnd.NextDouble();
                if (p > 0.7f && r < 0.25 + adv * 0.15) { Shot(false); return; }
                r = _rnd.NextDouble();
                if (r < 0.04) Foul();
                else if (r < 0.16 - adv * 0.06) Lose();
                else if (r < 0.19) Out();
                else if (r < 0.45) Carry();
                else Pass(false);
            }

            private void KickOff()
            {
                _bx = 52.5f; _by = 34f;
                _holder = Pick(_poss, "FWD", "MID");
                Still("KickOff", 8);
                Signal(1, Dir(_poss, _half));
                Pass(false, "MID", "DEF");
            }

            private void Carry()
            {
                int dir = Dir(_poss, _half);
                float x = Clamp(_bx + dir * (5f + (float)_rnd.NextDouble() * 6f), 3f, 102f);
                float y = Clamp(_by + ((float)_rnd.NextDouble() - 0.5f) * 8f, 3f, 65f);
                Add(new Act { Kind = 'c', From = _holder, X1 = x, Y1 = y }, 5 + _rnd.Next(4));
            }

            private void Pass(bool longBall, params string[] prefer)
            {
                int dir = Dir(_poss, _half);
                float p = Prog(_poss, _bx);
                var mates = Slots(_poss).Where(i => i != _holder && i % 11 != 0).ToList();
                if (prefer.Length > 0 && mates.Any(i => prefer.Contains(Group(_sc.SlotPid[i]))))
                    mates = mates.Where(i => prefer.Contains(Group(_sc.SlotPid[i]))).ToList();
                else if (!longBall)
                {
                    var near = mates.Where(i => { At(i, out var x, out _); float d = Prog(_poss, x) - p; return d > -0.12f && d < 0.25f; }).ToList();
                    if (near.Count > 0) mates = near;
                }
                int to = mates.Count > 0 ? mates[_rnd.Next(mates.Count)] : _holder;
                At(to, out var tx, out var ty);
                tx = Clamp(tx + dir * 2f, 2f, 103f);
                bool wide = _by < 12f || _by > 56f;
                if (p > 0.75f && wide && _rnd.NextDouble() < 0.5) { Cross(); return; }
                if (Group(_sc.SlotPid[to]) == "FWD" && Prog(_poss, tx) > 0.8f && _rnd.NextDouble() < 0.08) { Offside(to, tx, ty); return; }
                Tally(_holder, "pass");
                Move(to, tx, ty, longBall);
                _lastPasser = _sc.SlotPid[_holder];
                _holder = to;
            }

            // A ball from the _holder to slot `to` at (x, y); possession follows the receiver.
            private void Move(int to, float x, float y, bool lofted)
            {
                float d = (float)Math.Sqrt((x - _bx) * (x - _bx) + (y - _by) * (y - _by));
                Add(new Act { Kind = 'p', From = _holder, To = to, X1 = x, Y1 = y, Z = lofted || d > 28f ? d * 0.12f : 0f }, 4 + (int)(d / 7f));
                if (to >= 0) _poss = to / 11;
            }

            private void Lose()
            {
                int other = 1 - _poss;
                int who = Nearest(other, _bx, _by);
                _lastPasser = -1;
                if (_rnd.NextDouble() < 0.5)
                {
                    int dir = Dir(_poss, _half);
                    Add(new Act { Kind = 'c', From = _holder, To = who, X1 = Clamp(_bx + dir * 3f, 2f, 103f), Y1 = _by }, 4);
                    Tally(who, "tackle");
                }
                else
                {
                    At(who, out var x, out var y);
                    Tally(_holder, "passFail");
                    Tally(who, "interception");
                    Move(who, x, y, false);
                }
                _poss = other;
                _holder = who;
            }

            private void Foul()
            {
                int other = 1 - _poss;
                int who = Nearest(other, _bx, _by);
                Add(new Act { Kind = 'c', From = _holder, To = who, X1 = _bx, Y1 = _by }, 3);
                Tally(who, "foul");
                Tally(_holder, "fouled");
                Event("foul", other, _sc.SlotPid[who], _sc.SlotPid[_holder], "Foul by " + PName(who) + " on " + PName(_holder) + ".");
                Crowd("boo", _poss, 20);
                bool booked = _sc.Booked.Any(b => b.Slot == who);
                if (!booked && _rnd.NextDouble() < 0.22)
                {
                    _sc.Booked.Add(new Booking { Tick = _t, Slot = who });
                    Tally(who, "yellow");
                    Event("yellow", other, _sc.SlotPid[who], -1, PName(who) + " is shown a yellow card.");
                    Say(0, "card", PName(who) + " goes into the book. He will have to be careful now.");
                    Signal(2, Dir(_poss, _half));
                }
                else Signal(5, Dir(_poss, _half));
                TeamTally(_poss, "freeKick");
                Still("FreeKick", 16);
                if (Prog(_poss, _bx) > 0.72f && _rnd.NextDouble() < 0.35) Shot(false);
                else Pass(false);
            }

            private void Offside(int to, float x, float y)
            {
                Move(to, x, y, false);
                TeamTally(_poss, "offside");
                Event("offside", _poss, _sc.SlotPid[to], -1, PName(to) + " is caught offside.");
                Signal(4, Dir(1 - _poss, _half));
                _poss = 1 - _poss;
                _holder = Nearest(_poss, _bx, _by);
                Still("FreeKick", 14);
                Pass(true);
            }

            private void Out()
            {
                int dir = Dir(_poss, _half);
                float y = _by < 34f ? -0.4f : 68.4f;
                float x = Clamp(_bx + dir * (5f + (float)_rnd.NextDouble() * 10f), 3f, 102f);
                Tally(_holder, "passFail");
                int thrower = Nearest(1 - _poss, x, y);
                Move(-1, x, y, false);
                _poss = 1 - _poss;
                _holder = -1;
                Move(thrower, x, y < 0 ? 0f : 68f, false);
                _holder = thrower;
                Signal(6, Dir(_poss, _half));
                Still("ThrowIn", 12);
                Pass(false);
            }

            private void Cross()
            {
                int dir = Dir(_poss, _half);
                float gx = dir > 0 ? 105f : 0f;
                TeamTally(_poss, "cross");
                float x = gx - dir * (6f + (float)_rnd.NextDouble() * 5f), y = 34f + ((float)_rnd.NextDouble() - 0.5f) * 12f;
                if (_rnd.NextDouble() < 0.45)
                {
                    int to = Pick(_poss, "FWD", "DEF");
                    Tally(_holder, "pass");
                    _lastPasser = _sc.SlotPid[_holder];
                    Move(to, x, y, true);
                    _holder = to;
                    Shot(true);
                }
                else
                {
                    int to = Nearest(1 - _poss, x, y);
                    Tally(_holder, "passFail");
                    Tally(to, "interception");
                    Move(to, x, y, true);
                    _holder = to;
                    _lastPasser = -1;
                    Pass(true);
                }
            }

            private void Corner(int side)
            {
                int dir = Dir(side, _half);
                float gx = dir > 0 ? 105f : 0f;
                float y = _by < 34f ? 0.5f : 67.5f;
                int taker = Pick(side, "MID", "FWD");
                _holder = -1;
                Move(taker, gx, y, false);
                _holder = taker;
                TeamTally(side, "corner");
                Event("corner", side, _sc.SlotPid[_holder], -1, "Corner to " + Name(side) + ".");
                Signal(7, dir);
                Still("Corner", 18);
                Cross();
            }

            private void Shot(bool header)
            {
                int side = _poss, other = 1 - _poss, dir = Dir(side, _half);
                float gx = dir > 0 ? 105f : 0f;
                float dist = (float)Math.Sqrt((gx - _bx) * (gx - _bx) + (34f - _by) * (34f - _by));
                int shooter = _holder, keeper = other * 11;
                int sp = _sc.SlotPid[shooter];
                int assist = _lastPasser >= 0 && _sc.SideOf[_lastPasser] == side && _lastPasser != sp ? _lastPasser : -1;
                float sx = _bx, sy = _by;
                double adv = Adv(side);
                double goal = (header ? 0.1 : 0.11) + adv * 0.1 + (dist < 14f ? 0.06 : 0);
                double r = _rnd.NextDouble();
                int ticks = 4 + (int)(dist / 9f);
                _lastPasser = -1;
                if (r < goal)
                {
                    Add(new Act { Kind = 'p', From = shooter, X1 = gx + dir * 0.8f, Y1 = 34f + ((float)_rnd.NextDouble() - 0.5f) * 5f, Z = header ? 0.4f : 0.8f }, ticks);
                    Tally(shooter, "goal");
                    if (assist >= 0) Tally(_sc.SlotOf[assist], "assist");
                    _score[side]++;
                    string who = _sc.Players[sp].Name;
                    Event("goal", side, sp, assist, "GOAL! " + who + " scores for " + Name(side) + "." + (assist >= 0 ? " Assist: " + _sc.Players[assist].Name + "." : ""), 0, sx, sy);
                    Say(0, "goal", "GOAL! " + who + " puts it away for " + Name(side) + "! " + _score[0] + "-" + _score[1] + ".");
                    Say(1, "goal", assist >= 0 ? "Lovely ball from " + _sc.Players[assist].Name + ", and " + who + " made no mistake."
                        : who + " did that all on his own.", 25);
                    Signal(10, dir);
                    Crowd("roar", side, 60);
                    _poss = other;
                    Walk('f', 'k', 30, "reposition");
                    KickOff();
                    return;
                }
                if (r < goal + 0.25)
                {
                    Add(new Act { Kind = 'p', From = shooter, To = keeper, X1 = gx - dir * 1.2f, Y1 = 34f + ((float)_rnd.NextDouble() - 0.5f) * 5f }, ticks);
                    Tally(shooter, "onTarget");
                    Tally(keeper, "save");
                    Event("save", side, _sc.SlotPid[keeper], sp, "Save! " + PName(keeper) + " keeps out " + _sc.Players[sp].Name + "'s " + (header ? "header" : "shot") + ".", 0, sx, sy);
                    Say(0, "chance", "What a save from " + PName(keeper) + "! " + _sc.Players[sp].Name + " thought he had scored.");
                    Crowd("gasp", side, 20);
                    _poss = other; _holder = keeper;
                    if (_rnd.NextDouble() < 0.4) { Corner(side); return; }
                    Still("", 12);
                    Pass(true);
                    return;
                }
                Tally(shooter, "shot");
                if (r < goal + 0.28)
                {
                    Add(new Act { Kind = 'p', From = shooter, X1 = gx, Y1 = _by < 34f ? 30.5f : 37.5f, Z = 1.5f }, ticks);
                    Event("woodwork", side, sp, -1, "Off the woodwork! " + _sc.Players[sp].Name + " hits the frame of the goal.", 0, sx, sy);
                    Say(0, "chance", "Off the post! So close for " + Name(side) + ".");
                    Crowd("gasp", side, 20);
                    int who = Nearest(other, gx - dir * 10f, 34f);
                    At(who, out var wx, out var wy);
                    _holder = -1;
                    Move(who, wx, wy, false);
                    _holder = who;
                    Pass(true);
                    return;
                }
                if (r < goal + 0.45)
                {
                    int who = Nearest(other, sx, sy);
                    Add(new Act { Kind = 'p', From = shooter, To = who, X1 = sx + dir * 3f, Y1 = sy }, 3);
                    Event("block", side, sp, _sc.SlotPid[who], PName(who) + " blocks " + _sc.Players[sp].Name + "'s shot.", 0, sx, sy);
                    if (_rnd.NextDouble() < 0.45) { Corner(side); return; }
                    _poss = other; _holder = who;
                    Pass(true);
                    return;
                }
                Add(new Act { Kind = 'p', From = shooter, X1 = gx + dir * 1.5f, Y1 = 34f + (_by < 34f ? -1 : 1) * (5f + (float)_rnd.NextDouble() * 6f), Z = (float)_rnd.NextDouble() * 3f }, ticks);
                Event("miss", side, sp, -1, _sc.Players[sp].Name + (header ? " heads" : " shoots") + " wide.", 0, sx, sy);
                if (dist < 18f) { Crowd("gasp", side, 15); Say(0, "chance", _sc.Players[sp].Name + " should have done better there."); }
                _poss = other; _holder = -1;
                Signal(9, -dir);
                Add(new Act { Kind = 'p', To = keeper, X1 = gx - dir * 5.5f, Y1 = 34f + ((float)_rnd.NextDouble() - 0.5f) * 16f }, 8);
                _holder = keeper;
                Still("GoalKick", 15);
                Pass(true);
            }

            // ---- building blocks -----------------------------------------------------

            private void Add(Act a, int ticks)
            {
                a.X0 = _bx; a.Y0 = _by;
                a.T0 = _t; a.T1 = _t + ticks; a.Half = _half;
                if (a.Team < 0) a.Team = _poss;
                _sc.Acts.Add(a);
                _t = a.T1;
                _bx = a.X1; _by = a.Y1;
            }

            private void Still(string restart, int ticks)
            {
                Add(new Act { Kind = 'x', From = _holder, Restart = restart, X1 = _bx, Y1 = _by }, ticks);
            }

            // Players walk from one pose to another; the ball goes back to the centre spot unless it stays.
            private void Walk(char from, char to, int ticks, string stage, bool ballStays = false)
            {
                Add(new Act { Kind = 'w', PoseA = from, PoseB = to, Stage = stage, X1 = ballStays ? _bx : 52.5f, Y1 = ballStays ? _by : 34f }, ticks);
            }

            private void Event(string kind, int team, int player, int player2, string text, int value = 0, float x = 0, float y = 0)
            {
                _sc.Events.Add(new MatchEventDto
                {
                    tick = _t, clock = _m.ClockAt(_sc, _t), minute = _m.MinuteAt(_sc, _t, _half), kind = kind, team = Math.Max(0, team), player = player,
                    player2 = player2, scoreA = _score[0], scoreB = _score[1], text = text, value = value, x = x, y = y,
                });
            }

            private void Say(int speaker, string kind, string text, int delay = 0)
            {
                _sc.Comments.Add(new MatchCommentDto
                {
                    tick = _t + delay, minute = _m.MinuteAt(_sc, _t, _half), speaker = speaker, name = Voices[speaker], kind = kind, text = text,
                });
                _lastComment = _t;
            }

            private void General()
            {
                int side = _rnd.Next(2);
                int slot = Slots(side).Skip(1).OrderBy(_ => _rnd.Next()).FirstOrDefault();
                string[] lines =
                {
                    Name(side) + " are patient in possession, waiting for an opening.",
                    PName(slot) + " is seeing a lot of the ball for " + Name(side) + ".",
                    "Plenty of running from both sides in this spell.",
                    Name(side) + " look dangerous every time they get forward.",
                };
                Say(_rnd.Next(2), "general", lines[_rnd.Next(lines.Length)]);
            }

            private void Tally(int slot, string stat)
            {
                if (slot >= 0 && _sc.SlotPid[slot] >= 0) _sc.Tallies.Add(new Tally { Tick = _t, Pid = _sc.SlotPid[slot], Stat = stat });
            }

            // Team-only counts (corners, free kicks, crosses, offsides) under pid -1 - side.
            private void TeamTally(int side, string stat) { _sc.Tallies.Add(new Tally { Tick = _t, Pid = -1 - side, Stat = stat }); }

            private void Signal(int icon, int dir) { _sc.Ref.Add(new Signal { Tick = _t, Icon = icon, Dir = dir }); }

            private void Crowd(string mood, int team, int ticks) { _sc.Crowd.Add(new Mood { Tick = _t, Until = _t + ticks, Name = mood, Team = team }); }

            private IEnumerable<int> Slots(int side) { return Enumerable.Range(side * 11, 11).Where(i => _sc.Present[i]); }

            // A slot of the side from the first group that has one, else any outfield player.
            private int Pick(int side, params string[] groups)
            {
                foreach (var g in groups)
                {
                    var l = Slots(side).Where(i => i % 11 != 0 && Group(_sc.SlotPid[i]) == g).ToList();
                    if (l.Count > 0) return l[_rnd.Next(l.Count)];
                }
                var any = Slots(side).ToList();
                return any.Count > 1 ? any[1 + _rnd.Next(any.Count - 1)] : any.FirstOrDefault(side * 11);
            }

            private int Nearest(int side, float x, float y)
            {
                int best = side * 11; float bd = float.MaxValue;
                foreach (var i in Slots(side))
                {
                    At(i, out var px, out var py);
                    float d = (px - x) * (px - x) + (py - y) * (py - y);
                    if (d < bd) { bd = d; best = i; }
                }
                return best;
            }

            // Where a slot stands in the shape around the ball now.
            private void At(int slot, out float x, out float y) { _m.ShapeIn(_sc, slot, _half, _bx, _by, _poss, _t, out x, out y); }

            private float Prog(int side, float x) { return Dir(side, _half) > 0 ? x / 105f : (105f - x) / 105f; }

            private double Adv(int side)
            {
                double d = Math.Max(-0.5, Math.Min(0.5, (_m.A.Overall - _m.B.Overall) / 20.0));
                return side == 0 ? d : -d;
            }

            private string Name(int side) { return (side == 0 ? _m.A : _m.B).Name; }

            private string PName(int slot) { return _sc.SlotPid[slot] >= 0 ? _sc.Players[_sc.SlotPid[slot]].Name : ""; }

            private string Leader()
            {
                int a = _sc.Tallies.Count(x => x.Pid >= 0 && x.Stat == "pass" && _sc.SideOf[x.Pid] == 0);
                int b = _sc.Tallies.Count(x => x.Pid >= 0 && x.Stat == "pass" && _sc.SideOf[x.Pid] == 1);
                return Name(a >= b ? 0 : 1);
            }

            private static float Clamp(float v, float lo, float hi) { return Math.Max(lo, Math.Min(hi, v)); }
        }

        // The generator reads the shape and clock before the script is handed over.
        private void ShapeIn(Script s, int slot, int half, float bx, float by, int poss, int t, out float x, out float y)
        {
            var keep = _s;
            _s = s;
            Shape(slot, half, bx, by, poss, t, out x, out y);
            _s = keep;
        }

        private int ClockAt(Script s, int t)
        {
            if (s.K2 > 0) return 2700 + (t - s.K2) * SecPerTick;
            return s.K1 > 0 && t >= s.K1 ? (t - s.K1) * SecPerTick : 0;
        }

        private string MinuteAt(Script s, int t, int half)
        {
            int c = ClockAt(s, t), full = half == 2 ? 5400 : 2700;
            if (c >= full) return (full / 60) + "+" + ((c - full) / 60 + 1) + "'";
            return (c / 60 + 1) + "'";
        }
    }
}
