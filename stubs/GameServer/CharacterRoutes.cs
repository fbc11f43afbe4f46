// Plain stand-in for the game server: the character, its creation draft and nation counts.
using System.Linq;
using Game.Contracts;
using Game.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public static class CharacterRoutes
    {
        public static void Map(WebApplication app)
        {
            var g = Auth.Game(app);

            // No character yet: an empty 2xx, which the client reads as null.
            g.MapGet("/character/me", (Caller me) =>
            {
                lock (me.State.Lock) return me.Player.Character == null ? Results.NoContent() : Results.Ok(me.Player.Character);
            });

            g.MapPost("/character", (Caller me, CreateCharacterRequest req) =>
            {
                var problem = Problem(req);
                if (problem != null) return Auth.Error(400, "invalid_character", problem);
                lock (me.State.Lock)
                {
                    if (me.Player.Character != null) return Auth.Error(409, "character_exists", "This player has already been created.");
                    me.Player.Character = Create(me.Account, req);
                    me.Player.Draft = null;
                    return Results.Ok(me.Player.Character);
                }
            });

            g.MapGet("/character/draft", (Caller me) =>
            {
                lock (me.State.Lock) return Results.Ok(me.Player.Draft ?? new DraftDto { exists = false });
            });

            g.MapPut("/character/draft", (Caller me, DraftDto draft) =>
            {
                lock (me.State.Lock) me.Player.Draft = draft;
                return Results.NoContent();
            });

            g.MapGet("/character/nations", (Caller me) =>
            {
                lock (me.State.Lock)
                {
                    var made = me.State.Accounts.SelectMany(a => a.Players).Where(p => p.Character != null).Select(p => p.Character.nationality).ToList();
                    return Results.Ok(new NationCountsDto
                    {
                        nations = Seed.Nations.Select(n => new NationCountDto { code = n.code, players = made.Count(c => c == n.code) }).ToArray(),
                    });
                }
            });
        }

        /// <summary>Why the request cannot make a player, or null.</summary>
        private static string Problem(CreateCharacterRequest r)
        {
            if (!CharacterRules.IsValidName(r.name)) return "Enter your player name (2-24 letters).";
            if (!CharacterRules.IsValidNickname(r.nickname)) return "Enter a nickname (2-16 characters).";
            if (!CharacterRules.IsValidGender(r.gender)) return "Choose a gender.";
            if (!CharacterRules.IsValidAge(r.age)) return "Age must be 18-40.";
            if (!Seed.Nations.Any(n => n.code == r.nationality)) return "Choose a nationality.";
            if (!CharacterRules.IsValidHeight(r.heightCm) || !CharacterRules.IsValidWeight(r.weightKg) || !CharacterRules.IsValidFoot(r.preferredFoot))
                return "Complete your physical information.";
            if (!CharacterRules.IsValidAppearance(r.skinTone, r.eyeColor, r.hairStyle, r.hairColor)) return "Choose your look.";
            var pos = Seed.Position(r.position);
            if (pos == null) return "Choose a position on the pitch.";
            if (!Seed.Backgrounds.Any(b => b.id == r.background)) return "Choose your football background.";
            if (!Seed.Personalities.Any(p => p.id == r.personality)) return "Choose your personality.";
            if (!pos.playstyles.Any(p => p.id == r.playstyle)) return "Choose your playstyle.";
            return null;
        }

        // The position's start stats with the body and foot traits applied, at the starting condition.
        // Public for the tests' shortcut to a made player.
        public static CharacterDto Create(Account a, CreateCharacterRequest r)
        {
            var pos = Seed.Position(r.position);
            string height = CharacterRules.HeightType(r.heightCm), weight = CharacterRules.WeightType(r.heightCm, r.weightKg);
            var stats = BodyRules.ApplyMods(pos.startStats, pos.maxStats, Seed.Stats.Select(s => s.key).ToArray(), new[]
            {
                Seed.Trait(Seed.Heights, height), Seed.Trait(Seed.Weights, weight), Seed.Trait(Seed.Feet, r.preferredFoot),
            });
            return new CharacterDto
            {
                accountId = a.Id,
                name = r.name.Trim(), nickname = r.nickname.Trim(), gender = r.gender, age = r.age, nationality = r.nationality,
                skinTone = r.skinTone, eyeColor = r.eyeColor, hairStyle = r.hairStyle, hairColor = r.hairColor, look = r.look,
                heightCm = r.heightCm, weightKg = r.weightKg, heightType = height, weightType = weight, preferredFoot = r.preferredFoot,
                position = pos.code,
                backgroundName = Seed.Trait(Seed.Backgrounds, r.background).name,
                personalityName = Seed.Trait(Seed.Personalities, r.personality).name,
                playstyleName = Seed.Trait(Seed.Playstyles, r.playstyle).name,
                stats = stats,
                statsExact = stats.Select(v => (float)v).ToArray(),
                overall = BodyRules.OverallFor(pos, stats.Select(v => (double)v).ToArray()),
                maxOverall = pos.maxOverall,
                proficiency = Seed.Positions.Select(p => p == pos ? 100f : p.group == pos.group ? 50f : 20f).ToArray(),
                proficiencyCaps = Seed.Positions.Select(p => p == pos ? 100 : 80).ToArray(),
                morale = PlayerCondition.StartMorale, fitness = PlayerCondition.StartFitness,
                fatigue = PlayerCondition.StartFatigue, stress = PlayerCondition.StartStress,
                form = PlayerCondition.StartForm, experience = PlayerCondition.StartExperience,
            };
        }
    }
}
