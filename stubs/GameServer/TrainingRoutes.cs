// Plain stand-in for the game server: the training catalogue, sessions that run for a short real
// time and then change the player, their reports, and the dev switch to the next game day.
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using Game.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class TrainingRoutes
    {
        public const int SessionsPerDay = 3;
        public const int FocusMinutes = 90;
        public const double SecondsPerMinute = 1.0 / 3;   // a 90-minute session runs 30 real seconds
        // What a whole-session proficiency or playstyle focus does to the condition.
        public const float FocusFatigue = 6f, FocusStress = 2f, FocusMorale = 1f, FocusFitness = 1f, FocusExp = 15f;

        private static readonly TrainingCategoryDto[] Categories =
        {
            new TrainingCategoryDto { id = "PHYSICAL", label = "Physical", color = "#FF8A5B" },
            new TrainingCategoryDto { id = "TECHNICAL", label = "Technical", color = "#00E676" },
            new TrainingCategoryDto { id = "DEFENDING", label = "Defending", color = "#F5C451" },
            new TrainingCategoryDto { id = "GOALKEEPING", label = "Goalkeeping", color = "#B58CFF" },
            new TrainingCategoryDto { id = "TACTICAL", label = "Tactical", color = "#3DA5FF" },
            new TrainingCategoryDto { id = "RECOVERY", label = "Recovery", color = "#2EC4F1", special = true },
        };

        public static readonly TrainingCatalogDto Catalog = new TrainingCatalogDto
        {
            categories = Categories,
            modulesPerSession = 5,
            slotEfficiency = new[] { 1f, 0.9f, 0.8f, 0.7f, 0.6f },
            modules = new[]
            {
                M("PHYSICAL", "SPRINT_INTERVALS", "Sprint Intervals", "streak", "SEMI_PRO", "HARD", 20, "speed:0.5 agility:0.3 stamina:0.2", "Short flat-out sprints with little rest."),
                M("PHYSICAL", "STRENGTH_CIRCUIT", "Strength Circuit", "weights", "SEMI_PRO", "MEDIUM", 25, "strength:0.5 balance:0.3 jumping:0.2", "A gym circuit for power in duels."),
                M("PHYSICAL", "ENDURANCE_RUN", "Endurance Run", "wave", "AMATEUR", "EASY", 25, "stamina:0.5 endurance:0.5", "A long steady run to last the ninety minutes."),
                M("PHYSICAL", "AGILITY_LADDER", "Agility Ladder", "ladder", "AMATEUR", "MEDIUM", 15, "agility:0.6 balance:0.4", "Quick feet through the ladder and around cones."),
                M("PHYSICAL", "PLYOMETRICS", "Plyometrics", "jump", "PRO", "HARD", 20, "jumping:0.5 kick_power:0.3 speed:0.2", "Explosive jumps and bounds."),
                M("TECHNICAL", "FINISHING", "Finishing Drill", "goal", "SEMI_PRO", "MEDIUM", 20, "finishing:0.5 shooting:0.3 volleys:0.2", "Shots from every angle against a keeper."),
                M("TECHNICAL", "PASSING", "Passing Triangles", "link", "AMATEUR", "EASY", 20, "low_passing:0.5 lofted_passing:0.3 playmaking:0.2", "One- and two-touch passing in triangles."),
                M("TECHNICAL", "DRIBBLING", "Dribbling Slalom", "zigzag", "AMATEUR", "MEDIUM", 15, "dribbling:0.5 ball_control:0.4 possession:0.1", "Close control through a slalom of poles."),
                M("TECHNICAL", "CROSSING", "Crossing and Heading", "cross", "SEMI_PRO", "MEDIUM", 20, "crossing:0.5 heading:0.4 attacking_awareness:0.1", "Deliveries from the flank and attacking them in the box."),
                M("TECHNICAL", "SET_PIECES", "Set Pieces", "arc", "PRO", "EASY", 15, "set_piece:0.6 kick_power:0.2 shooting:0.2", "Free kicks and corners until they curl in."),
                M("DEFENDING", "TACKLING", "Tackling Duels", "shield", "SEMI_PRO", "HARD", 20, "tackling:0.5 marking:0.3 defensive_awareness:0.2", "One-on-one duels to win the ball cleanly."),
                M("DEFENDING", "PRESSING", "Pressing Game", "press", "SEMI_PRO", "HARD", 20, "pressing:0.5 intercept:0.3 stamina:0.2", "Hunting the ball in packs as soon as it is lost."),
                M("DEFENDING", "BLOCKING", "Blocking Wall", "box", "AMATEUR", "MEDIUM", 15, "blocking:0.6 positioning:0.4", "Getting in the way of shots and crosses."),
                M("GOALKEEPING", "SHOT_STOPPING", "Shot Stopping", "goal", "SEMI_PRO", "MEDIUM", 20, "gk_reflexes:0.4 gk_parrying:0.3 gk_catching:0.3", "Rapid-fire shots from close range."),
                M("GOALKEEPING", "AERIAL_COMMAND", "Aerial Command", "jump", "PRO", "MEDIUM", 20, "gk_aerial_defense:0.4 gk_reach:0.3 gk_punching:0.3", "Claiming crosses in a crowded box."),
                M("GOALKEEPING", "GK_POSITIONING", "Keeper Positioning", "box", "AMATEUR", "EASY", 15, "gk_awareness:0.6 concentration:0.4", "Angles, steps and where to stand."),
                M("TACTICAL", "VIDEO_ANALYSIS", "Video Analysis", "chat", "AMATEUR", "EASY", 20, "vision:0.3 anticipation:0.4 positioning:0.3", "Studying matches to read the game sooner."),
                M("TACTICAL", "SMALL_SIDED", "Small-Sided Game", "pulse", "SEMI_PRO", "MEDIUM", 25, "teamplay:0.4 creativity:0.3 adaptability:0.3", "Tight games with few players and many touches."),
                M("TACTICAL", "CONCENTRATION", "Concentration Work", "balance", "AMATEUR", "EASY", 15, "concentration:0.6 anticipation:0.2 aggression:0.2", "Staying switched on when nothing happens."),
                R("ACTIVE_RECOVERY", "Active Recovery", "wave", 60, -20, -6, 1, 2, "Light jogging, stretching and an ice bath: fatigue drops fast."),
                R("SPA", "Spa and Massage", "moon", 60, -12, -18, 4, 0, "Massage and sauna: the best cure for stress."),
                R("FULL_REST", "Full Rest", "moon", 90, -30, -10, 2, -1, "A whole session off: the deepest recovery, at a small cost in fitness."),
            },
        };

        public static void Map(WebApplication app)
        {
            Seed.GameData.training = Catalog;
            // Dev mode (the next-day button) is on unless the server is started with --dev false.
            bool dev = app.Configuration["dev"] != "false";
            var g = Auth.Game(app);

            g.MapGet("/training/state", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    if (me.Player.Character == null) return NoCharacter();
                    var now = DateTime.UtcNow;
                    Bring(me, now);
                    return Results.Ok(StateOf(me, now, dev));
                }
            });

            g.MapPost("/training/preview", (Caller me, TrainingRequest req) =>
            {
                lock (me.State.Lock)
                {
                    if (me.Player.Character == null) return NoCharacter();
                    Bring(me, DateTime.UtcNow);
                    var o = Plan(me.Player, req.modules, false, out var problem);
                    return problem != null ? Auth.Error(400, "invalid_session", problem) : Results.Ok(o.Report);
                }
            });

            g.MapPost("/training/start", (Caller me, TrainingRequest req) =>
            {
                lock (me.State.Lock)
                {
                    if (me.Player.Character == null) return NoCharacter();
                    var now = DateTime.UtcNow;
                    Bring(me, now);
                    var t = me.Player.Training;
                    if (t.Running != null) return Auth.Error(409, "session_running", "A session is already running.");
                    if (t.SessionsUsed >= SessionsPerDay) return Auth.Error(409, "no_sessions_left", UsedUp);
                    var o = Plan(me.Player, req.modules, true, out var problem);
                    if (problem != null) return Auth.Error(400, "invalid_session", problem);
                    t.SessionsUsed++;
                    t.Running = new TrainingRun
                    {
                        Id = Guid.NewGuid().ToString("N"), Modules = req.modules, Start = now,
                        End = now.AddSeconds(o.Report.totalMinutes * SecondsPerMinute), Outcome = o,
                    };
                    return Results.Ok(StateOf(me, now, dev));
                }
            });

            g.MapPost("/dev/advance-day", (Caller me) =>
            {
                if (!dev) return Auth.Error(403, "dev_mode_off", "Dev mode is off on this server.");
                lock (me.State.Lock) me.State.DevDays++;
                return Results.NoContent();
            });

            // The rest of the group: progression and locker, store and restroom, career and awards.
            ProgressionRoutes.Map(app);
            StoreRoutes.Map(app);
            CareerRoutes.Map(app);
        }

        private const string Injured = "You are injured. Only recovery regimes are available.";
        private static readonly string UsedUp = "All " + SessionsPerDay + " sessions are used today. Recovery happens overnight.";

        public static IResult NoCharacter()
        {
            return Auth.Error(404, "no_character", "Create your player first.");
        }

        /// <summary>
        /// Brings the caller's player up to now: finishes a session whose time is up, then lets
        /// each game day that began since pass (sessions reset, recovery overnight, personality).
        /// Every route that reads the player's training, locker or store state calls it first.
        /// </summary>
        public static void Bring(Caller me, DateTime now)
        {
            var p = me.Player;
            var t = p.Training;
            var c = p.Character;
            if (c == null) return;
            if (t.Day == 0)
            {
                t.Day = me.State.Day(now);
                t.Styles.Add(Seed.Trait(Seed.Playstyles, c.playstyleName).id);
                t.Axes = ProgressionRoutes.Profile(c.personalityName).ToArray();
            }
            if (t.Running != null && now >= t.Running.End) Finish(me);
            for (int day = me.State.Day(now); t.Day < day; t.Day++)
            {
                t.SessionsUsed = 0;
                c.injuryDays = Math.Max(0, c.injuryDays - 1);
                c.fatigue = Math.Max(0f, c.fatigue - 20f);
                c.stress = Math.Max(0f, c.stress - 10f);
                t.Fitness = Math.Min(100f, t.Fitness + 2f);
                c.fitness = PlayerCondition.FitnessFromPoints(t.Fitness);
                ProgressionRoutes.DayPassed(me.State, p, now);
            }
        }

        private static TrainingStateDto StateOf(Caller me, DateTime now, bool dev)
        {
            var t = me.Player.Training;
            var run = t.Running;
            var d = new TrainingStateDto
            {
                serverNow = State.Iso(now), day = me.State.Day(now), devMode = dev,
                canTrain = run == null && t.SessionsUsed < SessionsPerDay,
                reason = run != null ? "A session is running. Wait for it to finish." : t.SessionsUsed >= SessionsPerDay ? UsedUp : "",
                justCompleted = t.JustCompleted,
                unreadMessages = me.Account.Social.Mail.Count(m => !m.Read),
                injuryDays = me.Player.Character.injuryDays,
                sessionsMax = SessionsPerDay, sessionsUsed = t.SessionsUsed,
                running = run == null ? null : new TrainingSessionDto { id = run.Id, modules = run.Modules, startedAt = State.Iso(run.Start), endsAt = State.Iso(run.End) },
                character = me.Player.Character,
            };
            t.JustCompleted = false;
            return d;
        }

        /// <summary>
        /// What a session of these modules does to the player now, or null with the problem.
        /// With <paramref name="roll"/> the injury chance is rolled (a start); a preview only shows it.
        /// </summary>
        private static TrainingOutcome Plan(Player p, string[] ids, bool roll, out string problem)
        {
            var c = p.Character;
            var t = p.Training;
            problem = null;
            if (ids == null || ids.Length == 0) { problem = "Pick at least one module."; return null; }
            var o = new TrainingOutcome
            {
                Stats = c.statsExact.ToArray(), Proficiency = c.proficiency.ToArray(), Axes = new float[ProgressionRoutes.Axes.Length],
                Fatigue = c.fatigue, Stress = c.stress, Morale = t.Morale, Fitness = t.Fitness, Experience = t.Experience,
            };
            var r = o.Report = new TrainingReportDto { warnings = new string[0], statChanges = new StatDeltaDto[0], overallBefore = c.overall };
            var pos = Seed.Position(c.position);
            float quality = Math.Clamp(1f - c.fatigue / 150f - c.stress / 300f, 0.3f, 1f);
            var warnings = new List<string>();

            if (ids.Length == 1 && (ids[0].StartsWith("PROF:") || ids[0].StartsWith("STYLE:")))
            {
                if (c.injuryDays > 0) { problem = Injured; return null; }
                string color;
                if (ids[0].StartsWith("PROF:"))
                {
                    var e = ProgressionRoutes.Proficiency(c).FirstOrDefault(x => "PROF:" + x.code == ids[0]);
                    if (e == null) { problem = "Unknown position."; return null; }
                    if (!e.trainable) { problem = e.name + ": " + (e.isPrimary ? "you are already fully proficient." : "you reached your limit at your position."); return null; }
                    int i = Array.FindIndex(Seed.Positions, x => x.code == e.code);
                    o.Proficiency[i] = Math.Min(e.cap, e.value + 6f * quality);
                    r.focusKind = "proficiency"; r.focusName = e.name; r.focusBefore = e.value; r.focusAfter = o.Proficiency[i]; r.focusLimit = e.cap;
                    color = "#F5C451";
                }
                else
                {
                    var e = ProgressionRoutes.Styles(p).FirstOrDefault(x => "STYLE:" + x.id == ids[0]);
                    if (e == null || e.status == "owned" || e.status == "active") { problem = "This playstyle cannot be trained."; return null; }
                    if (!e.trainable) { problem = e.name + ": " + e.reason; return null; }
                    o.StyleId = e.id;
                    o.StyleProgress = Math.Min(100f, e.progress + ProgressionRoutes.StyleGain(e.rarity) * quality);
                    r.focusKind = "playstyle"; r.focusName = e.name; r.focusBefore = e.progress; r.focusAfter = o.StyleProgress; r.focusLimit = 100f;
                    r.focusUnlocked = o.StyleProgress >= 100f;
                    color = "#B58CFF";
                }
                r.totalMinutes = FocusMinutes;
                r.modules = new[] { new ModuleReportDto { name = r.focusName, color = color, efficiencyPercent = (int)Math.Round(quality * 100f), gains = new StatDeltaDto[0] } };
                Condition(o, FocusFatigue, FocusStress, FocusMorale, FocusFitness, FocusExp);
                Nudge(o, ProgressionRoutes.NudgeOf("FOCUS"));
            }
            else
            {
                var mods = ids.Select(id => Catalog.modules.FirstOrDefault(m => m.id == id)).ToArray();
                if (mods.Any(m => m == null)) problem = "Unknown training module.";
                else if (mods.Length > Catalog.modulesPerSession) problem = "A session has at most " + Catalog.modulesPerSession + " modules.";
                else if (mods.Length > 1 && mods.Any(m => m.special)) problem = "A recovery regime takes the whole session on its own.";
                else if (c.injuryDays > 0 && !mods[0].special) problem = Injured;
                if (problem != null) return null;

                r.injuryChance = (float)Math.Min(0.9, mods.Sum(m => Risk(m)) * (1f + c.fatigue / 50f));
                int hurt = roll && Random.Shared.NextDouble() < r.injuryChance ? Random.Shared.Next(mods.Length) : -1;
                var reports = new List<ModuleReportDto>();
                bool capped = false;
                for (int i = 0; i < mods.Length; i++)
                {
                    var m = mods[i];
                    bool skipped = hurt >= 0 && i > hurt;
                    float eff = (m.special ? 1f : Catalog.slotEfficiency[i]) * quality;
                    var gains = new List<StatDeltaDto>();
                    if (!skipped)
                    {
                        foreach (var a in m.attributes)
                        {
                            int k = Array.FindIndex(Seed.Stats, s => s.key == a.key);
                            float before = o.Stats[k], after = Math.Min(pos.maxStats[k], before + LevelGain(m.level) * a.weight * eff);
                            if (after <= before) { capped = true; continue; }
                            gains.Add(new StatDeltaDto { label = Seed.Stats[k].label, before = before, after = after, delta = after - before });
                            o.Stats[k] = after;
                        }
                        Condition(o, m.fatigue, m.stress, m.morale, m.fitness, m.exp);
                        Nudge(o, ProgressionRoutes.NudgeOf(m.special ? "RECOVERY" : m.intensity));
                    }
                    reports.Add(new ModuleReportDto { name = m.displayName, color = m.color, skipped = skipped, efficiencyPercent = (int)Math.Round(eff * 100f), gains = gains.ToArray() });
                }
                r.modules = reports.ToArray();
                r.special = mods[0].special;
                r.totalMinutes = mods.Sum(m => m.duration);
                r.statChanges = Enumerable.Range(0, o.Stats.Length).Where(k => o.Stats[k] > c.statsExact[k])
                    .Select(k => new StatDeltaDto { label = Seed.Stats[k].label, before = c.statsExact[k], after = o.Stats[k], delta = o.Stats[k] - c.statsExact[k] })
                    .OrderByDescending(s => s.delta).ToArray();
                if (capped) warnings.Add("Some of these stats are already at your position's limit.");
                if (hurt >= 0)
                {
                    r.injured = true;
                    r.injuryModule = mods[hurt].displayName;
                    r.injuryDays = 1 + Random.Shared.Next(3);
                }
            }

            if (o.Fatigue >= 70f) warnings.Add("Fatigue will be high: training quality drops and the injury risk rises. Plan a recovery regime.");
            if (o.Stress >= 70f) warnings.Add("Stress will be high: a spa session brings it down.");
            r.warnings = warnings.ToArray();
            r.condition = new[]
            {
                Change("Fatigue", c.fatigue, o.Fatigue), Change("Stress", c.stress, o.Stress), Change("Morale", t.Morale, o.Morale),
                Change("Fitness", t.Fitness, o.Fitness), Change("Experience", t.Experience, o.Experience),
            };
            r.overallAfter = BodyRules.OverallFor(pos, o.Stats.Select(v => (double)v).ToArray());
            o.AxesText = string.Join(", ", ProgressionRoutes.Axes.Select((a, i) => (a, d: o.Axes[i])).Where(x => x.d != 0f)
                .Select(x => x.a.name + " " + (x.d > 0 ? "+" : "") + x.d.ToString("0.0")));
            return o;
        }

        /// <summary>Applies the finished session to the player and mails its report.</summary>
        private static void Finish(Caller me)
        {
            var p = me.Player;
            var c = p.Character;
            var t = p.Training;
            var o = t.Running.Outcome;
            var r = o.Report;
            c.statsExact = o.Stats;
            c.stats = o.Stats.Select(v => (int)v).ToArray();
            c.overall = r.overallAfter;
            c.proficiency = o.Proficiency;
            c.fatigue = o.Fatigue;
            c.stress = o.Stress;
            t.Morale = o.Morale;
            t.Fitness = o.Fitness;
            t.Experience = o.Experience;
            c.morale = PlayerCondition.MoraleFromPoints(t.Morale);
            c.fitness = PlayerCondition.FitnessFromPoints(t.Fitness);
            c.experience = (int)t.Experience;
            if (r.injured) c.injuryDays = Math.Max(c.injuryDays, r.injuryDays);
            if (o.StyleId != null)
            {
                t.StyleProgress[o.StyleId] = o.StyleProgress;
                if (r.focusUnlocked) t.Styles.Add(o.StyleId);
            }
            ProgressionRoutes.Nudged(t, o.Axes, "training", "Session: " + o.AxesText);
            t.Running = null;
            t.JustCompleted = true;

            string what = r.focusKind == "proficiency" ? "Proficiency: " + r.focusName
                : r.focusKind == "playstyle" ? "Playstyle: " + r.focusName : r.special ? "Recovery session" : "Training session";
            string body = what + ", " + r.totalMinutes + " minutes. Overall " + r.overallBefore + " > " + r.overallAfter + "."
                + (r.injured ? " You got injured in " + r.injuryModule + " and are out for " + r.injuryDays + " day(s)." : "")
                + (r.focusUnlocked ? " " + r.focusName + " is unlocked: choose it in the Locker." : "");
            me.State.DeliverMail(me.Account, "training", "Training Staff", "", "Training report - day " + t.Day, body, r);
        }

        private static void Condition(TrainingOutcome o, float fatigue, float stress, float morale, float fitness, float exp)
        {
            o.Fatigue = Math.Clamp(o.Fatigue + fatigue, 0f, 100f);
            o.Stress = Math.Clamp(o.Stress + stress, 0f, 100f);
            o.Morale = Math.Clamp(o.Morale + morale, 0f, 100f);
            o.Fitness = Math.Clamp(o.Fitness + fitness, 0f, 100f);
            o.Experience += exp;
        }

        private static void Nudge(TrainingOutcome o, float[] delta)
        {
            for (int i = 0; i < delta.Length; i++) o.Axes[i] += delta[i];
        }

        private static ConditionChangeDto Change(string name, float before, float after)
        {
            before = (float)Math.Round(before, 1);
            after = (float)Math.Round(after, 1);
            return new ConditionChangeDto { name = name, before = before, after = after, delta = after - before };
        }

        private static float LevelGain(string level)
        {
            return level == "PRO" ? 5f : level == "SEMI_PRO" ? 4f : 3f;
        }

        private static double Risk(TrainingModuleDto m)
        {
            return m.special ? 0 : m.intensity == "HARD" ? 0.012 : m.intensity == "MEDIUM" ? 0.005 : 0.002;
        }

        // A drill: its attributes are "key:weight" pairs; its condition cost follows its intensity
        // and its experience its level.
        private static TrainingModuleDto M(string category, string id, string name, string motif, string level, string intensity,
            int minutes, string attributes, string description)
        {
            int step = intensity == "HARD" ? 2 : intensity == "MEDIUM" ? 1 : 0;
            return new TrainingModuleDto
            {
                id = id, category = category, kind = "DRILL", displayName = name, shortName = name, fullName = name, motif = motif,
                color = Categories.First(c => c.id == category).color, level = level, intensity = intensity, description = description,
                duration = minutes, fatigue = new[] { 4f, 7f, 11f }[step], stress = new[] { 1f, 2f, 3f }[step],
                morale = new[] { 0.5f, 0.5f, 0f }[step], fitness = new[] { 0.5f, 1f, 1.5f }[step],
                exp = level == "PRO" ? 16f : level == "SEMI_PRO" ? 12f : 8f,
                attributes = attributes.Split(' ').Select(a => a.Split(':'))
                    .Select(a => new TrainingAttributeDto { key = a[0], weight = float.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) }).ToArray(),
            };
        }

        // A recovery regime: it takes the whole session and restores condition instead of skills.
        private static TrainingModuleDto R(string id, string name, string motif, int minutes, float fatigue, float stress, float morale, float fitness, string description)
        {
            return new TrainingModuleDto
            {
                id = id, category = "RECOVERY", kind = "RECOVERY", special = true, displayName = name, shortName = name, fullName = name,
                motif = motif, color = "#2EC4F1", level = "AMATEUR", intensity = "EASY", description = description, duration = minutes,
                fatigue = fatigue, stress = stress, morale = morale, fitness = fitness, exp = 2f, attributes = new TrainingAttributeDto[0],
            };
        }
    }
}
