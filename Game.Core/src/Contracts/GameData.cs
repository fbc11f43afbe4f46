/*
 * Serializable records for the static game catalogue and the trait descriptions. GameDataDto
 * gathers the option lists a player picks from, such as backgrounds, personalities, positions,
 * nations, stat definitions and tactics. InfoDto groups TraitDto entries by kind: backgrounds,
 * feet, heights, weights, personalities and playstyles. BodyRules uses two of these shapes:
 * ApplyMods adds the attributeMods of each TraitDto to a stat array, and OverallFor maps a stat
 * total onto a PositionDto's overall range.
 */
using System;

namespace Game.Contracts
{
    // The game-data catalogue and the trait/effect info.
    [Serializable]
    public class GameDataDto
    {
        public OptionDto[] backgrounds;
        public EmoteDto[] emotes;
        public LeagueDto[] leagues;
        public LookOptionsDto look;
        public NationDto[] nations;
        public OptionDto[] personalities;
        public PositionDto[] positions;
        public PositionZoneDto[] positionZones;
        public StartingConditionDto startingCondition;
        /// <summary>
        /// Each stat key is a plain string. ApplyMods locates a mod's stat with Array.IndexOf over
        /// the statKeys array it receives, which is an exact, case-sensitive match, and it skips
        /// any key it does not find.
        /// </summary>
        public StatDefDto[] stats;
        public TacticDto[] tactics;
        public TrainingCatalogDto training;
    }

    [Serializable]
    public class OptionDto
    {
        public string description;
        public string id;
        public string name;
    }

    [Serializable]
    public class EmoteDto
    {
        public string color;
        public string id;
        public string label;
    }

    [Serializable]
    public class LeagueDto
    {
        public string color;
        public string display;
        public string flag;
        public string full;
        public string key;
        /// <summary>
        /// The @ prefix lets the C# keyword short serve as a field name. The field's name is still
        /// short.
        /// </summary>
        public string @short;
    }

    [Serializable]
    public class LookOptionsDto
    {
        public int[] face;
        public int[] hair;
        public string[] palette;
    }

    [Serializable]
    public class NationDto
    {
        public string code;
        public string confed;
        public string name;
    }

    /// <summary>
    /// OverallFor sums startStats and maxStats and maps the sum of the given stats linearly onto
    /// the range from startOverall to maxOverall. For example, with a start sum of 300, a max sum
    /// of 700, a startOverall of 50, a maxOverall of 90 and a stat sum of 500, the result is 50 +
    /// 40 × 200 / 400 = 70. The rounded result is clamped to the range 0 to maxOverall.
    /// </summary>
    [Serializable]
    public class PositionDto
    {
        public string code;
        public string group;
        public int maxOverall;
        /// <summary>
        /// OverallFor reads this array at every index of startStats, so it needs at least as many
        /// entries as startStats.
        /// </summary>
        public int[] maxStats;
        public string name;
        public OptionDto[] playstyles;
        /// <summary>
        /// OverallFor returns this value unchanged when the max stats sum to no more than the start
        /// stats, and this check also keeps it from dividing by zero.
        /// </summary>
        public int startOverall;
        public int[] startStats;
        public string[] styles;
    }

    [Serializable]
    public class PositionZoneDto
    {
        public string code;
        public string label;
        public float maxX;
        public float maxY;
        public float minX;
        public float minY;
        public bool mirrored;
    }

    [Serializable]
    public class StartingConditionDto
    {
        public int experience;
        public float fatigue;
        public string fitness;
        public float form;
        public string morale;
        public float stress;
    }

    [Serializable]
    public class StatDefDto
    {
        public string group;
        public string key;
        public string label;
    }

    [Serializable]
    public class TacticDto
    {
        public string[] cons;
        public string description;
        public string key;
        public int line;
        public string motif;
        public string name;
        public int press;
        public string[] pros;
        public int risk;
        public int tempo;
        public int width;
    }

    [Serializable]
    public class InfoDto
    {
        public TraitDto[] backgrounds;
        public TraitDto[] feet;
        public TraitDto[] heights;
        public EffectKeyDto[] keys;
        public TraitDto[] personalities;
        public TraitDto[] playstyles;
        public InfoRuleDto[] rules;
        public TraitDto[] weights;
    }

    [Serializable]
    public class InfoRuleDto
    {
        public string text;
        public string title;
    }

    /// <summary>
    /// BodyRules reads only attributeMods from a trait. ApplyMods skips a null trait, and it also
    /// skips a trait whose attributeMods is null.
    /// </summary>
    [Serializable]
    public class TraitDto
    {
        public string[] advantages;
        public AttributeModDto[] attributeMods;
        public string[] disadvantages;
        public EffectDto[] effects;
        public string efficiencyLevel;
        public int efficiencyScore;
        public string id;
        public string identity;
        public string kind;
        public string name;
        public string[] positions;
        public string rarity;
        public string riskLevel;
        public int riskScore;
        public string scope;
        public SensitivityDto sensitivity;
        public TraitSituationDto[] situations;
        public string summary;
    }

    /// <summary>
    /// ApplyMods adds value to the matching stat and then caps it with Math.Min at the max stat.
    /// Only the upper cap applies, so a negative value lowers the stat with no floor. For example,
    /// a stat of 60 with a max of 70 becomes 70 with +15 and 55 with −5. When two mods target the
    /// same key, they apply in order and the cap is checked after each: +8 then +8 on 60 gives 68,
    /// then 70.
    /// </summary>
    [Serializable]
    public class AttributeModDto
    {
        public string key;
        public int value;
    }

    /// <summary>
    /// An effect has the same key and value shape as AttributeModDto but is a separate type, and
    /// BodyRules does not read effects.
    /// </summary>
    [Serializable]
    public class EffectDto
    {
        public string key;
        public int value;
    }

    [Serializable]
    public class EffectKeyDto
    {
        public string description;
        public string down;
        public string group;
        public string id;
        public string label;
        public bool lowerIsBetter;
        public string up;
    }

    [Serializable]
    public class SensitivityDto
    {
        public float fatigue;
        public float morale;
        public float stress;
    }

    [Serializable]
    public class TraitSituationDto
    {
        public string label;
        public string text;
    }
}
