// Plain stand-in for the game server: the small catalogue it serves (game data, trait info, support).
using System;
using System.Linq;
using Game.Contracts;
using Game.Core;

namespace GameServer
{
    /// <summary>
    /// The seed. A route group that serves more of the catalogue (training, tactics, leagues,
    /// emotes, zones) fills its part of <see cref="GameData"/> in its own Map.
    /// </summary>
    public static class Seed
    {
        public static readonly StatDefDto[] Stats = Group("physical",
                "speed agility strength kick_power jumping balance stamina endurance")
            .Concat(Group("technical",
                "attacking_awareness finishing shooting volleys heading ball_control dribbling possession playmaking " +
                "low_passing lofted_passing set_piece crossing defensive_awareness tackling marking intercept pressing blocking " +
                "gk_awareness gk_catching gk_parrying gk_reflexes gk_reach gk_aerial_defense gk_punching"))
            .Concat(Group("cognitive",
                "positioning vision anticipation concentration creativity teamplay adaptability aggression"))
            .ToArray();

        public static readonly NationDto[] Nations =
        {
            N("ENG", "England", "UEFA"), N("FRA", "France", "UEFA"), N("GER", "Germany", "UEFA"), N("ESP", "Spain", "UEFA"),
            N("ITA", "Italy", "UEFA"), N("NED", "Netherlands", "UEFA"), N("POR", "Portugal", "UEFA"), N("CRO", "Croatia", "UEFA"),
            N("BRA", "Brazil", "CONMEBOL"), N("ARG", "Argentina", "CONMEBOL"), N("URU", "Uruguay", "CONMEBOL"), N("COL", "Colombia", "CONMEBOL"),
            N("NGA", "Nigeria", "CAF"), N("SEN", "Senegal", "CAF"), N("MAR", "Morocco", "CAF"), N("GHA", "Ghana", "CAF"),
            N("JPN", "Japan", "AFC"), N("KOR", "Korea Republic", "AFC"), N("AUS", "Australia", "AFC"), N("KSA", "Saudi Arabia", "AFC"),
            N("USA", "United States", "CONCACAF"), N("MEX", "Mexico", "CONCACAF"), N("CAN", "Canada", "CONCACAF"),
            N("NZL", "New Zealand", "OFC"),
        };

        public static readonly EffectKeyDto[] Keys =
        {
            K("pace", "Pace", "player", "Top speed in open play.", "Runs {0}% faster in open play", "Runs {0}% slower in open play"),
            K("shot_quality", "Shot quality", "player", "How clean his shots are.", "Shots are {0}% more accurate", "Shots are {0}% less accurate"),
            K("pass_quality", "Pass quality", "player", "How well his passes find a teammate.", "Passes are {0}% more accurate", "Passes are {0}% less accurate"),
            K("duels", "Duels", "player", "Physical one-on-one battles.", "Wins {0}% more duels", "Wins {0}% fewer duels"),
            K("aerial", "Aerial play", "player", "Headers and high balls.", "Wins {0}% more headers", "Wins {0}% fewer headers"),
            K("fatigue_rate", "Fatigue", "condition", "How fast he tires.", "Tires {0}% faster", "Tires {0}% slower", true),
            K("stress_rate", "Stress", "condition", "How fast pressure builds up.", "Builds stress {0}% faster", "Builds stress {0}% slower", true),
            K("injury_risk", "Injury risk", "condition", "Chance of getting hurt.", "{0}% more likely to get injured", "{0}% less likely to get injured", true),
            K("risk_taking", "Risk taking", "game", "How often he tries the difficult option.", "Tries {0}% more risky actions", "Tries {0}% fewer risky actions"),
            K("composure", "Composure", "game", "Decisions under pressure.", "Keeps calm {0}% better under pressure", "Loses calm {0}% more under pressure"),
            K("teamwork", "Teamwork", "team", "How he fits into the side.", "Lifts team chemistry by {0}%", "Lowers team chemistry by {0}%"),
            K("leadership", "Leadership", "team", "His pull on teammates' morale.", "Teammates' morale rises {0}% faster", "Teammates' morale rises {0}% slower"),
        };

        public static readonly TraitDto[] Heights =
        {
            T("height", "Short", "Short", "Low centre of gravity: quick turns, weak in the air.",
                "Quick feet|Sharp turns|Hard to knock off the ball", "Loses headers|Short reach", "pace:5 aerial:-12", "agility:4 balance:3 heading:-4 jumping:-4"),
            T("height", "Normal", "Normal", "Balanced build with no clear strength or weakness.",
                "Balanced|Fits every role", "No special edge", "duels:2", ""),
            T("height", "Tall", "Tall", "Dominant in the air, slower to turn.",
                "Wins headers|Long reach|Strong in duels", "Slower turns|Less agile", "aerial:14 pace:-4", "heading:4 jumping:4 strength:2 agility:-4"),
        };

        public static readonly TraitDto[] Weights =
        {
            T("weight", "Slim", "Slim", "Light and fast, easier to push off the ball.",
                "Fast|Stays fresh", "Loses duels|Knocked off the ball", "pace:6 fatigue_rate:-5 duels:-8", "speed:3 stamina:2 strength:-4"),
            T("weight", "Average", "Average", "A normal build for a footballer.",
                "Balanced", "No special edge", "composure:2", ""),
            T("weight", "Athletic", "Athletic", "Strong and fit: the ideal footballer's build.",
                "Strong|Fit|Good in duels", "Needs more recovery", "duels:6 fatigue_rate:3", "strength:3 stamina:2"),
            T("weight", "Stocky", "Stocky", "Heavy and hard to move, slower over distance.",
                "Hard to move|Wins duels", "Slow|Tires quickly", "duels:10 pace:-6 fatigue_rate:6", "strength:5 balance:2 speed:-4 agility:-3"),
        };

        public static readonly TraitDto[] Feet =
        {
            T("foot", "right", "Right", "Strong right foot, like most players.",
                "Reliable right foot", "Predictable", "pass_quality:2", "low_passing:1"),
            T("foot", "left", "Left", "Left-footed: rare, and a natural on the left side.",
                "Natural crosser from the left|Surprises defenders", "Weaker on the right", "pass_quality:3 risk_taking:2", "crossing:3 set_piece:2"),
            T("foot", "both", "Both", "Two good feet: he can go either way.",
                "Uses both feet|Hard to read", "Neither foot is elite", "shot_quality:3 composure:2", "shooting:2 ball_control:2 set_piece:-2"),
        };

        public static readonly TraitDto[] Backgrounds =
        {
            T("background", "Street", "Street", "Learned the game on concrete: tricks, nerve and no fear.",
                "Tricky on the ball|Brave|Creative", "Loose with tactics|Picks up cards|Rough touch under pressure",
                "risk_taking:10 shot_quality:4 teamwork:-4"),
            T("background", "Academy", "Academy", "Raised in a club academy: disciplined and tactically sharp.",
                "Tactically sound|Good habits|Reliable passing", "Plays it safe|Little flair|Rattled by chaos",
                "pass_quality:6 teamwork:5 risk_taking:-6"),
            T("background", "College", "College", "Came through college football: fit, smart and a late bloomer.",
                "Very fit|Reads the game|Coachable", "Less raw talent|Late to the pro game|Weaker technique",
                "fatigue_rate:-8 composure:4 shot_quality:-3"),
            T("background", "Prodigy", "Prodigy", "Tipped for greatness since childhood, and he knows it.",
                "Natural talent|Big-game player|Quick learner", "Ego|Struggles with setbacks|Media pressure",
                "shot_quality:6 stress_rate:8 composure:-3"),
        };

        public static readonly TraitDto[] Personalities =
        {
            P(T("personality", "Calm", "Calm", "Nothing shakes him: steady, safe and reliable.",
                "Keeps his head|Rarely booked|Steady form", "Lacks a killer instinct|Quiet in the dressing room", "composure:10 stress_rate:-10 risk_taking:-6"),
                "common", 2, "Low", 5, "Steady", 0.9f, 1.0f, 0.7f,
                "A late penalty|He takes it as if it were a training drill.", "Going a goal down|He keeps playing the same calm game."),
            P(T("personality", "Ambition", "Ambition", "Wants to be the best and pushes himself every day.",
                "Trains hard|Wants the ball in big moments|Improves fast", "Frustrated when benched|Takes on too much", "shot_quality:5 risk_taking:6 stress_rate:5"),
                "uncommon", 5, "Medium", 7, "High", 1.0f, 1.1f, 1.1f,
                "A big match|He raises his game and demands the ball.", "A bad run of form|He gets restless and tries too hard."),
            P(T("personality", "Leader", "Leader", "Organises, encourages and carries the team.",
                "Lifts teammates|Organises the shape|Calm voice in a crisis", "Takes the blame|Carries extra stress", "leadership:12 teamwork:6 stress_rate:4"),
                "uncommon", 4, "Medium", 6, "Good", 1.0f, 0.9f, 1.1f,
                "Going a goal down|He gathers the team and sets the tone.", "A teammate's mistake|He covers for him and moves on."),
            P(T("personality", "Hot-Headed", "Hot-Headed", "Plays on the edge: brilliant one moment, booked the next.",
                "Fierce in duels|Never gives up|Can turn a game", "Picks up cards|Loses his temper|Unpredictable", "duels:10 risk_taking:12 composure:-10 stress_rate:10"),
                "rare", 8, "High", 8, "Explosive", 1.1f, 1.3f, 1.2f,
                "A hard foul against him|He wants revenge and may see red.", "A goal behind late on|He throws everything forward."),
        };

        public static readonly TraitDto[] Playstyles =
        {
            S("Poacher", "Poacher", "common", "shared", "ST CF SS", "Lives in the box and finishes whatever falls to him.",
                "Clinical finisher|Smart runs", "Little build-up play", "shot_quality:10 teamwork:-3"),
            S("TargetMan", "Target Man", "uncommon", "shared", "ST CF", "Holds the ball up and wins everything in the air.",
                "Wins headers|Holds up play", "Slow on the turn", "aerial:12 duels:6 pace:-4"),
            S("InsideForward", "Inside Forward", "uncommon", "shared", "WF WM", "Starts wide and cuts inside to shoot.",
                "Dangerous shots|Beats defenders", "Rarely crosses", "shot_quality:6 risk_taking:6"),
            S("FalseNine", "False Nine", "rare", "unique", "CF", "Drops deep to pull defenders out and create space.",
                "Creates space|Links the attack", "Few goals of his own", "pass_quality:10 shot_quality:-4 teamwork:5"),
            S("BoxToBox", "Box-to-Box", "common", "shared", "CM DM LI-M", "Covers every blade of grass, defending and attacking.",
                "Tireless|Helps at both ends", "Master of none", "fatigue_rate:-6 teamwork:4"),
            S("Playmaker", "Playmaker", "uncommon", "shared", "AM CM LI-M", "Dictates the tempo and plays the final pass.",
                "Vision|Pass quality", "Avoids tackles", "pass_quality:12 duels:-4"),
            S("Anchor", "Anchor", "common", "shared", "DM LI-M LI-D", "Sits in front of the defence and breaks up play.",
                "Shields the defence|Wins the ball", "Rarely joins attacks", "duels:8 risk_taking:-6"),
            S("Stopper", "Stopper", "common", "shared", "CB LI-D", "Steps out to meet the striker and wins it back.",
                "Strong tackles|Aerial duels", "Can be dragged out of position", "duels:10 aerial:6 composure:-3"),
            S("OverlappingBack", "Overlapping Back", "common", "shared", "FB WB", "Bombs forward on the flank to overlap the winger.",
                "Width in attack|Crosses", "Leaves space behind", "pace:6 pass_quality:4 fatigue_rate:4"),
            S("BallPlayingDefender", "Ball-Playing Defender", "uncommon", "shared", "CB LI-D FB", "Starts attacks from the back with line-breaking passes.",
                "Breaks lines|Calm on the ball", "Risky passes", "pass_quality:8 risk_taking:5"),
            S("ShotStopper", "Shot Stopper", "common", "unique", "GK", "Stays on his line and saves what others cannot.",
                "Reflex saves|Reliable", "Stays on his line", "composure:8"),
            S("SweeperKeeper", "Sweeper Keeper", "uncommon", "unique", "GK", "Rushes out to sweep behind the defence and starts play.",
                "Covers space|Good distribution", "Can be lobbed", "pass_quality:8 risk_taking:8"),
        };

        public static readonly InfoRuleDto[] Rules =
        {
            new InfoRuleDto { title = "Your player", text = "Position, body and foot set his start stats. Every stat can grow up to his position's maximum." },
            new InfoRuleDto { title = "Condition", text = "Fatigue and stress rise with training and matches; morale and fitness move with results and rest." },
            new InfoRuleDto { title = "Training", text = "Pick modules for a session: earlier slots work better, harder modules tire him more." },
            new InfoRuleDto { title = "Traits", text = "Background, personality, playstyle, height, weight and foot each change how he plays in a match." },
        };

        public static readonly PositionDto[] Positions =
        {
            Pos(0, "ST", "Striker", "FWD", "Finisher|Penalty box", "finishing shooting attacking_awareness heading volleys positioning speed kick_power"),
            Pos(1, "WF", "Wide Forward", "FWD", "Pace|Cuts inside", "speed agility dribbling crossing finishing ball_control attacking_awareness"),
            Pos(2, "SS", "Second Striker", "FWD", "Link play|Late runs", "attacking_awareness finishing playmaking dribbling vision ball_control low_passing"),
            Pos(3, "CF", "Centre Forward", "FWD", "Target|Hold-up play", "strength heading jumping finishing ball_control positioning possession"),
            Pos(4, "DM", "Defensive Midfielder", "MID", "Screen|Ball winner", "tackling intercept defensive_awareness marking stamina low_passing positioning"),
            Pos(5, "CM", "Central Midfielder", "MID", "Engine|Distribution", "low_passing lofted_passing stamina endurance possession vision teamplay"),
            Pos(6, "AM", "Attacking Midfielder", "MID", "Creator|Final pass", "playmaking vision creativity dribbling low_passing shooting ball_control"),
            Pos(7, "WM", "Wide Midfielder", "MID", "Width|Delivery", "crossing speed stamina dribbling low_passing endurance"),
            Pos(8, "LI-M", "Midfield Libero", "MID", "Free role|Tempo", "playmaking lofted_passing intercept vision anticipation possession adaptability"),
            Pos(9, "CB", "Centre Back", "DEF", "Stopper|Aerial", "defensive_awareness marking tackling heading strength jumping blocking"),
            Pos(10, "FB", "Full Back", "DEF", "Overlap|One-on-one", "tackling speed stamina crossing marking pressing"),
            Pos(11, "WB", "Wing Back", "DEF", "Up and down|Crossing", "stamina endurance speed crossing tackling dribbling"),
            Pos(12, "LI-D", "Libero", "DEF", "Sweeper|Build-up", "defensive_awareness intercept anticipation lofted_passing low_passing positioning concentration"),
            Pos(13, "GK", "Goalkeeper", "GK", "", "gk_awareness gk_catching gk_parrying gk_reflexes gk_reach gk_aerial_defense gk_punching"),
        };

        public static readonly GameDataDto GameData = new GameDataDto
        {
            positions = Positions,
            stats = Stats,
            nations = Nations,
            backgrounds = Backgrounds.Select(Option).ToArray(),
            personalities = Personalities.Select(Option).ToArray(),
            startingCondition = new StartingConditionDto
            {
                morale = PlayerCondition.StartMorale, fitness = PlayerCondition.StartFitness,
                fatigue = PlayerCondition.StartFatigue, stress = PlayerCondition.StartStress,
                form = PlayerCondition.StartForm, experience = PlayerCondition.StartExperience,
            },
            look = new LookOptionsDto
            {
                hair = new[] { 0, 1, 2, 3 },
                face = new[] { 1, 2, 3 },
                palette = new[]
                {
                    "#1E3FD9", "#121218", "#F7FAFF", "#D7263D", "#00A85A", "#F4C20D", "#14213D", "#7B4FD0",
                    "#FF8A00", "#E86FA8", "#2EC4F1", "#8B8FA3", "#7A0019", "#0B6E4F", "#B8860B", "#5A3A22",
                },
            },
        };

        public static readonly InfoDto Info = new InfoDto
        {
            keys = Keys, rules = Rules, heights = Heights, weights = Weights, feet = Feet,
            backgrounds = Backgrounds, personalities = Personalities, playstyles = Playstyles,
        };

        public static readonly SupportInfoDto Support = new SupportInfoDto
        {
            contacts = new[]
            {
                new SupportContactDto { label = "Player support", email = "support@evtatro.example", note = "Account, login and payment questions." },
                new SupportContactDto { label = "Bug reports", email = "bugs@evtatro.example", note = "Tell us what happened and when." },
            },
            responseTime = "We usually answer within 48 hours.",
            maxOpenTickets = 3,
            categories = new[]
            {
                new SupportCategoryDto { id = "account", title = "Account", hint = "Login, password or recovery code." },
                new SupportCategoryDto { id = "bug", title = "Bug", hint = "Something does not work as it should." },
                new SupportCategoryDto { id = "game", title = "Gameplay", hint = "Questions about training, matches or teams." },
                new SupportCategoryDto { id = "other", title = "Other", hint = "Anything else." },
            },
            faq = new[]
            {
                new FaqEntryDto { question = "I forgot my password.", answer = "Use FORGOT PASSWORD on the login form with the recovery code you saved when you registered." },
                new FaqEntryDto { question = "How do I open another player slot?", answer = "Buy a Player Kit in the store with any of your players." },
                new FaqEntryDto { question = "How do I join a team?", answer = "Open TEAM, find a team and send a request to join." },
            },
        };

        /// <summary>A trait by id or name, ignoring case (as the client finds them).</summary>
        public static TraitDto Trait(TraitDto[] list, string key)
        {
            return list.FirstOrDefault(t => string.Equals(t.id, key, StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(t.name, key, StringComparison.OrdinalIgnoreCase));
        }

        public static PositionDto Position(string code)
        {
            return Positions.FirstOrDefault(p => p.code == code);
        }

        // ---- builders --------------------------------------------------------

        private static StatDefDto[] Group(string group, string keys)
        {
            return keys.Split(' ').Select(k => new StatDefDto { key = k, group = group, label = Label(k) }).ToArray();
        }

        // "gk_aerial_defense" → "GK Aerial Defense"
        private static string Label(string key)
        {
            return string.Join(" ", key.Split('_').Select(w => w == "gk" ? "GK" : char.ToUpperInvariant(w[0]) + w.Substring(1)));
        }

        private static NationDto N(string code, string name, string confed)
        {
            return new NationDto { code = code, name = name, confed = confed };
        }

        private static EffectKeyDto K(string id, string label, string group, string description, string up, string down, bool lowerIsBetter = false)
        {
            return new EffectKeyDto { id = id, label = label, group = group, description = description, up = up, down = down, lowerIsBetter = lowerIsBetter };
        }

        // Pros and cons are '|'-separated; effects and mods are "key:value" pairs.
        private static TraitDto T(string kind, string id, string name, string summary, string pros, string cons, string effects, string mods = "")
        {
            return new TraitDto
            {
                kind = kind, id = id, name = name, summary = summary, identity = "",
                advantages = pros.Split('|'), disadvantages = cons.Split('|'),
                effects = Pairs(effects).Select(p => new EffectDto { key = p.Key, value = p.Value }).ToArray(),
                attributeMods = Pairs(mods).Select(p => new AttributeModDto { key = p.Key, value = p.Value }).ToArray(),
            };
        }

        private static (string Key, int Value)[] Pairs(string text)
        {
            return text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(':')).Select(p => (p[0], int.Parse(p[1]))).ToArray();
        }

        private static TraitDto P(TraitDto t, string rarity, int risk, string riskLevel, int efficiency, string efficiencyLevel,
            float fatigue, float stress, float morale, string situation1, string situation2)
        {
            t.rarity = rarity;
            t.riskScore = risk;
            t.riskLevel = riskLevel;
            t.efficiencyScore = efficiency;
            t.efficiencyLevel = efficiencyLevel;
            t.sensitivity = new SensitivityDto { fatigue = fatigue, stress = stress, morale = morale };
            t.situations = new[] { situation1, situation2 }
                .Select(s => s.Split('|')).Select(s => new TraitSituationDto { label = s[0], text = s[1] }).ToArray();
            return t;
        }

        private static TraitDto S(string id, string name, string rarity, string scope, string positions, string summary,
            string pros, string cons, string effects)
        {
            var t = T("playstyle", id, name, summary, pros, cons, effects);
            t.rarity = rarity;
            t.scope = scope;
            t.positions = positions.Split(' ');
            return t;
        }

        private static OptionDto Option(TraitDto t)
        {
            return new OptionDto { id = t.id, name = t.name, description = t.summary };
        }

        // Start and max stats by a simple rule: the position's key stats start highest and grow
        // furthest; goalkeeping stays low for outfield players and outfield technique for keepers.
        // Its overalls are the key stats' start and max values.
        private static PositionDto Pos(int index, string code, string name, string group, string styles, string keyStats)
        {
            var keys = keyStats.Split(' ');
            int keyStart = 50 + index % 4, keyMax = 86 + index % 5;
            var start = new int[Stats.Length];
            var max = new int[Stats.Length];
            for (int i = 0; i < Stats.Length; i++)
            {
                var s = Stats[i];
                bool gkStat = s.key.StartsWith("gk_");
                if (keys.Contains(s.key)) { start[i] = keyStart; max[i] = keyMax; }
                else if (s.group != "technical") { start[i] = 40; max[i] = 78; }
                else if (gkStat == (group == "GK")) { start[i] = 34; max[i] = 68; }
                else if (gkStat) { start[i] = 10; max[i] = 25; }
                else { start[i] = 20; max[i] = 50; }
            }
            return new PositionDto
            {
                code = code, name = name, group = group,
                styles = styles.Length == 0 ? new string[0] : styles.Split('|'),
                startStats = start, maxStats = max, startOverall = keyStart, maxOverall = keyMax,
                playstyles = Playstyles.Where(p => p.positions.Contains(code)).Select(Option).ToArray(),
            };
        }
    }
}
