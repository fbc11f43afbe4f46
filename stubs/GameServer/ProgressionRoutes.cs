// Plain stand-in for the game server: progression (proficiency, playstyles), the locker's changes of
// playstyle, position and nationality, the playstyle hub and the personality drift.
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using Game.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class ProgressionRoutes
    {
        // Personality drift: a candidate closer than Reach leads; leading for HoldDays day ends,
        // with MatchesNeeded matches played since the last change, switches to it.
        private const float Reach = 15f;
        private const int HoldDays = 5, MatchesNeeded = 3, CooldownDays = 7;

        public static readonly PersonalityAxisDto[] Axes =
        {
            new PersonalityAxisDto { name = "Composure", low = "Nervous", high = "Calm", info = "How steady he stays under pressure." },
            new PersonalityAxisDto { name = "Drive", low = "Content", high = "Driven", info = "How hard he pushes to get better and win." },
            new PersonalityAxisDto { name = "Leadership", low = "Follower", high = "Leader", info = "How much he takes charge of the others." },
            new PersonalityAxisDto { name = "Temper", low = "Cool", high = "Fiery", info = "How quickly his emotions boil over." },
            new PersonalityAxisDto { name = "Teamwork", low = "Soloist", high = "Team player", info = "How much he plays for the side." },
        };

        // Each personality's place on the axes above.
        private static readonly Dictionary<string, float[]> Profiles = new Dictionary<string, float[]>
        {
            ["Calm"] = new[] { 72f, 45f, 50f, 30f, 55f },
            ["Ambition"] = new[] { 50f, 72f, 50f, 48f, 45f },
            ["Leader"] = new[] { 60f, 58f, 72f, 40f, 65f },
            ["Hot-Headed"] = new[] { 38f, 62f, 50f, 72f, 45f },
        };

        public static void Map(WebApplication app)
        {
            var g = Auth.Game(app);

            g.MapGet("/progression", (Caller me) => Locked(me, () => Results.Ok(Progression(me.Player))));

            g.MapPost("/locker/playstyle", (Caller me, LockerActionRequest req) => Locked(me, () =>
            {
                var c = me.Player.Character;
                var s = Seed.Playstyles.FirstOrDefault(x => x.id == req.id);
                if (s == null || !me.Player.Training.Styles.Contains(s.id)) return Auth.Error(400, "not_owned", "Train this playstyle to 100% first.");
                if (!s.positions.Contains(c.position)) return Auth.Error(400, "not_for_position", s.name + " cannot be used at your position.");
                c.playstyleName = s.name;
                return Results.Ok(Progression(me.Player));
            }));

            g.MapPost("/locker/position", (Caller me, LockerActionRequest req) => Locked(me, () =>
            {
                var p = me.Player;
                var c = p.Character;
                var pos = Seed.Position(req.id);
                if (pos == null) return Auth.Error(400, "invalid_position", "Choose a position on the pitch.");
                if (pos.code == c.position) return Auth.Error(400, "same_position", "You already play there.");
                if (p.Training.Running != null) return Auth.Error(409, "session_running", "Wait for your training session to finish first.");
                if (p.Training.PositionKits <= 0) return Auth.Error(400, "no_kit", "You need a Position Kit. Buy one in the store.");
                p.Training.PositionKits--;
                // The new position is the 100% one and caps every other; skills above its maximum come down.
                c.position = pos.code;
                c.proficiencyCaps = Seed.Positions.Select(x => x == pos ? 100 : 80).ToArray();
                c.proficiency = Seed.Positions.Select((x, i) => x == pos ? 100f : Math.Min(c.proficiency[i], 80f)).ToArray();
                c.statsExact = c.statsExact.Select((v, i) => Math.Min(v, pos.maxStats[i])).ToArray();
                c.stats = c.statsExact.Select(v => (int)v).ToArray();
                c.overall = BodyRules.OverallFor(pos, c.statsExact.Select(v => (double)v).ToArray());
                c.maxOverall = pos.maxOverall;
                return Results.Ok(Progression(p));
            }));

            g.MapPost("/locker/nationality", (Caller me, LockerActionRequest req) => Locked(me, () =>
            {
                var p = me.Player;
                if (!Seed.Nations.Any(n => n.code == req.id)) return Auth.Error(400, "invalid_nation", "Choose a nation.");
                if (req.id == p.Character.nationality) return Auth.Error(400, "same_nation", "You already represent this nation.");
                if (p.Training.VisaKits <= 0) return Auth.Error(400, "no_kit", "You need a Visa Kit. Buy one in the store.");
                p.Training.VisaKits--;
                p.Character.nationality = req.id;
                return Results.Ok(Progression(p));
            }));

            g.MapGet("/playstyles", (Caller me) => Locked(me, () =>
            {
                var c = me.Player.Character;
                var pos = Seed.Position(c.position);
                return Results.Ok(new PlaystyleHubDto
                {
                    position = pos.code, positionName = pos.name, activePlaystyle = Seed.Trait(Seed.Playstyles, c.playstyleName)?.id,
                    playstyles = Styles(me.Player).Where(e => e.fitsPosition).Select(e =>
                    {
                        var s = Seed.Trait(Seed.Playstyles, e.id);
                        var req = Requirements(c, s);
                        int met = req.Count(q => q.met);
                        return new PlaystyleUnlockDto
                        {
                            id = s.id, name = s.name, rarity = s.rarity, scope = s.scope, positions = s.positions,
                            tier = Array.IndexOf(new[] { "common", "uncommon", "rare" }, s.rarity) * 2 + 1 + (s.scope == "unique" && s.rarity != "rare" ? 1 : 0),
                            status = e.status == "training" ? "unlocked" : e.status, progress = e.progress,
                            requirements = req, metCount = met, total = req.Length, completion = (float)met / req.Length,
                            sessionsToUnlock = e.sessionsLeft,
                        };
                    }).ToArray(),
                });
            }));

            g.MapGet("/personality", (Caller me) => Locked(me, () =>
            {
                var c = me.Player.Character;
                var t = me.Player.Training;
                var mine = Seed.Trait(Seed.Personalities, c.personalityName);
                var anchor = Profile(c.personalityName);
                var lead = Leading(c, t);
                int matches = MatchesSince(me.State, c.accountId, t.SwitchedAt);
                var cands = Seed.Personalities.Where(x => x != mine).Select(x =>
                {
                    float d = Distance(t.Axes, Profile(x.id));
                    return new PersonalityCandidateDto
                    {
                        id = x.id, name = x.name, rarity = x.rarity, profile = Profile(x.id), distance = d, reach = Reach, inReach = d < Reach,
                        closeness = Math.Clamp((1f - d / 40f) * 100f, 0f, 100f), leading = x == lead,
                        held = x == lead && lead.id == t.Leading ? t.Held : 0, holdDays = HoldDays,
                    };
                }).OrderBy(x => x.distance).ToArray();
                string status = t.Cooldown > 0 ? "cooldown" : lead != null ? "drifting" : "stable";
                return Results.Ok(new PersonalityStateDto
                {
                    personality = mine.id, personalityName = mine.name, rarity = mine.rarity, status = status,
                    statusText = status == "cooldown" ? "You changed recently: your new personality settles in for " + t.Cooldown + " more day(s)."
                        : status == "drifting" ? "You are drifting towards " + lead.name + ". Stay close to it for " + HoldDays + " days and play " + MatchesNeeded + " matches to change."
                        : "Your personality is stable.",
                    hold = t.Held, stability = Math.Clamp(100f - Distance(t.Axes, anchor) * 2f, 0f, 100f),
                    matchesSinceSwitch = matches, matchesNeeded = MatchesNeeded, cooldownLeft = t.Cooldown, leadingId = lead?.id ?? "",
                    axes = Axes.Select((a, i) => new PersonalityAxisDto
                    {
                        name = a.name, low = a.low, high = a.high, info = a.info, value = t.Axes[i], anchor = anchor[i],
                        change7 = t.Nudges.Where(n => n.Day > t.Day - 7).Sum(n => n.Delta[i]),
                    }).ToArray(),
                    candidates = cands,
                    log = Enumerable.Reverse(t.Nudges).Take(6).Select(n => new PersonalityLogDto { source = n.Source, text = n.Text }).ToArray(),
                    switches = t.Switches.ToArray(),
                });
            }));
        }

        /// <summary>Runs a locker route for a caller with a player, brought up to now, under the lock.</summary>
        public static IResult Locked(Caller me, Func<IResult> body)
        {
            lock (me.State.Lock)
            {
                if (me.Player.Character == null) return TrainingRoutes.NoCharacter();
                TrainingRoutes.Bring(me, DateTime.UtcNow);
                return body();
            }
        }

        public static ProgressionStateDto Progression(Player p)
        {
            var t = p.Training;
            return new ProgressionStateDto
            {
                coins = p.Coins, positionKits = t.PositionKits, visaKits = t.VisaKits, position = p.Character.position,
                trainingRunning = t.Running != null, sessionMinutes = TrainingRoutes.FocusMinutes,
                focusFatigue = TrainingRoutes.FocusFatigue, focusStress = TrainingRoutes.FocusStress, focusMorale = TrainingRoutes.FocusMorale,
                focusFitness = TrainingRoutes.FocusFitness, focusExp = TrainingRoutes.FocusExp,
                proficiency = Proficiency(p.Character), playstyles = Styles(p),
            };
        }

        public static ProficiencyEntryDto[] Proficiency(CharacterDto c)
        {
            return Seed.Positions.Select((x, i) => new ProficiencyEntryDto
            {
                code = x.code, name = x.name, group = x.group, value = c.proficiency[i], cap = c.proficiencyCaps[i],
                isPrimary = x.code == c.position, trainable = x.code != c.position && c.proficiency[i] < c.proficiencyCaps[i],
            }).ToArray();
        }

        /// <summary>The playstyles owned or fitting the position: active, owned, training (its
        /// requirements met) or locked.</summary>
        public static PlaystyleEntryDto[] Styles(Player p)
        {
            var c = p.Character;
            var t = p.Training;
            return Seed.Playstyles.Where(s => t.Styles.Contains(s.id) || s.positions.Contains(c.position)).Select(s =>
            {
                var open = Requirements(c, s).Where(q => !q.met).ToList();
                bool owned = t.Styles.Contains(s.id);
                float progress = owned ? 100f : t.StyleProgress.GetValueOrDefault(s.id);
                string status = s.name == c.playstyleName ? "active" : owned ? "owned" : open.Count == 0 ? "training" : "locked";
                return new PlaystyleEntryDto
                {
                    id = s.id, name = s.name, rarity = s.rarity, scope = s.scope, status = status, progress = progress,
                    trainable = status == "training", fitsPosition = s.positions.Contains(c.position),
                    reason = open.Count == 0 ? "" : "needs " + string.Join(" and ", open.Select(q => q.label + " " + q.required)) + ".",
                    sessionsLeft = (int)Math.Ceiling((100f - progress) / StyleGain(s.rarity)),
                };
            }).ToArray();
        }

        /// <summary>Playstyle progress a full-quality session adds.</summary>
        public static float StyleGain(string rarity)
        {
            return rarity == "rare" ? 12f : rarity == "uncommon" ? 18f : 25f;
        }

        // Unlocking: an overall and a proficiency at one of its positions, both by rarity.
        private static PlaystyleRequirementDto[] Requirements(CharacterDto c, TraitDto s)
        {
            int r = Math.Max(0, Array.IndexOf(new[] { "common", "uncommon", "rare" }, s.rarity));
            float prof = s.positions.Max(code => c.proficiency[Array.FindIndex(Seed.Positions, x => x.code == code)]);
            return new[]
            {
                Requirement("Overall", c.overall, new[] { 50, 53, 58 }[r], "Train the skills of your position to raise your overall."),
                Requirement("Proficiency at " + string.Join("/", s.positions), (float)Math.Round(prof, 1), new[] { 60, 75, 90 }[r],
                    "Train proficiency at one of these positions in Training > Proficiency."),
            };
        }

        private static PlaystyleRequirementDto Requirement(string label, float current, float required, string hint)
        {
            return new PlaystyleRequirementDto { label = label, current = current, required = required, met = current >= required, hint = hint };
        }

        // ---- personality ------------------------------------------------------

        public static float[] Profile(string personality)
        {
            var x = Seed.Trait(Seed.Personalities, personality);
            return Profiles[x?.id ?? "Calm"];
        }

        /// <summary>How each kind of module moves the axes.</summary>
        public static float[] NudgeOf(string kind)
        {
            switch (kind)
            {
                case "EASY": return new[] { 0.3f, 0f, 0f, -0.2f, 0f };
                case "MEDIUM": return new[] { 0f, 0.1f, 0.2f, 0f, 0.3f };
                case "HARD": return new[] { -0.1f, 0.4f, 0f, 0.3f, 0f };
                case "RECOVERY": return new[] { 0.6f, -0.2f, 0f, -0.4f, 0f };
                default: return new[] { 0f, 0.8f, 0f, 0f, 0f };   // a focus session
            }
        }

        public static void Nudged(PlayerTraining t, float[] delta, string source, string text)
        {
            for (int i = 0; i < delta.Length; i++) t.Axes[i] = Math.Clamp(t.Axes[i] + delta[i], 0f, 100f);
            t.Nudges.Add((t.Day, delta, source, text));
        }

        /// <summary>A day's end: the leading candidate holds on, and after long enough takes over.</summary>
        public static void DayPassed(State st, Player p, DateTime now)
        {
            var c = p.Character;
            var t = p.Training;
            if (t.Cooldown > 0) { t.Cooldown--; return; }
            var lead = Leading(c, t);
            t.Held = lead != null && lead.id == t.Leading ? t.Held + 1 : lead != null ? 1 : 0;
            t.Leading = lead?.id;
            if (lead == null || t.Held < HoldDays || MatchesSince(st, c.accountId, t.SwitchedAt) < MatchesNeeded) return;
            t.Switches.Insert(0, new PersonalitySwitchDto { at = State.Iso(now), fromName = c.personalityName, toName = lead.name });
            Nudged(t, new float[Axes.Length], "switch", "Your personality changed from " + c.personalityName + " to " + lead.name + ".");
            c.personalityName = lead.name;
            t.Leading = null;
            t.Held = 0;
            t.Cooldown = CooldownDays;
            t.SwitchedAt = now;
        }

        // The closest other personality in reach, or null.
        private static TraitDto Leading(CharacterDto c, PlayerTraining t)
        {
            return Seed.Personalities.Where(x => x.name != c.personalityName)
                .Select(x => (x, d: Distance(t.Axes, Profile(x.id)))).Where(x => x.d < Reach).OrderBy(x => x.d).Select(x => x.x).FirstOrDefault();
        }

        private static float Distance(float[] a, float[] b)
        {
            return (float)Math.Sqrt(a.Select((v, i) => (v - b[i]) * (v - b[i])).Sum());
        }

        private static int MatchesSince(State st, string accountId, DateTime since)
        {
            return CareerRoutes.Appearances(st, DateTime.UtcNow).Count(x => x.AccountId == accountId && x.Kickoff >= since);
        }
    }
}
