/*
 * Serializable records for player progression. They cover the progression state with its coins,
 * kit counts, focus values and training flag, together with per-position proficiency entries and
 * playstyle entries. They also cover the playstyle hub with its unlock requirements, and the
 * personality state with its axes, candidates, log and past switches. Requirements nest in three
 * levels: PlaystyleUnlockDto, then PlaystyleRequirementDto, then PlaystyleRequirementPartDto, and
 * every level carries its own current, required and met values. No class here holds logic, so
 * every count and flag arrives exactly as sent.
 */
using System;

namespace Game.Contracts
{
    // Proficiency, playstyles and personality.
    [Serializable]
    public class ProgressionStateDto
    {
        public int coins;
        public float focusExp;
        public float focusFatigue;
        public float focusFitness;
        public float focusMorale;
        public float focusStress;
        public PlaystyleEntryDto[] playstyles;
        public string position;
        public int positionKits;
        public ProficiencyEntryDto[] proficiency;
        public int sessionMinutes;
        public bool trainingRunning;
        public int visaKits;
    }

    /// <summary>
    /// Each entry pairs a float value with an int cap, which is the same float and int split as the
    /// proficiency and proficiencyCaps arrays on CharacterDto.
    /// </summary>
    [Serializable]
    public class ProficiencyEntryDto
    {
        public int cap;
        public string code;
        public string group;
        public bool isPrimary;
        public string name;
        public bool trainable;
        public float value;
    }

    [Serializable]
    public class PlaystyleEntryDto
    {
        public bool fitsPosition;
        public string id;
        public string name;
        public float progress;
        public string rarity;
        public string reason;
        public string scope;
        public int sessionsLeft;
        public string status;
        public bool trainable;
    }

    [Serializable]
    public class PlaystyleHubDto
    {
        public string activePlaystyle;
        public PlaystyleUnlockDto[] playstyles;
        public string position;
        public string positionName;
    }

    /// <summary>
    /// The metCount and total fields are counts sent alongside the requirements array rather than
    /// computed from it here. The completion and progress fields are separate float values.
    /// </summary>
    [Serializable]
    public class PlaystyleUnlockDto
    {
        public float completion;
        public string id;
        public int metCount;
        public string name;
        public string[] positions;
        public float progress;
        public string rarity;
        public PlaystyleRequirementDto[] requirements;
        public string scope;
        public int sessionsToUnlock;
        public string status;
        public int tier;
        public int total;
    }

    /// <summary>
    /// A requirement can split into parts, each with its own current, required and met values, and
    /// the requirement keeps its own values as well.
    /// </summary>
    [Serializable]
    public class PlaystyleRequirementDto
    {
        public float current;
        public string hint;
        public string label;
        public bool met;
        public PlaystyleRequirementPartDto[] parts;
        public float required;
    }

    [Serializable]
    public class PlaystyleRequirementPartDto
    {
        public float current;
        public string label;
        public bool met;
        public float required;
    }

    /// <summary>
    /// The personality field and personalityName name the current personality. The leadingId field
    /// names a candidate by id, and every candidate also carries its own leading flag.
    /// </summary>
    [Serializable]
    public class PersonalityStateDto
    {
        public PersonalityAxisDto[] axes;
        public PersonalityCandidateDto[] candidates;
        public int cooldownLeft;
        public int hold;
        public string leadingId;
        public PersonalityLogDto[] log;
        public int matchesNeeded;
        public int matchesSinceSwitch;
        public string personality;
        public string personalityName;
        public string rarity;
        public float stability;
        public string status;
        public string statusText;
        public PersonalitySwitchDto[] switches;
    }

    /// <summary>
    /// Each axis holds three float values, value, anchor and change7, labelled by its low and high
    /// ends.
    /// </summary>
    [Serializable]
    public class PersonalityAxisDto
    {
        public float anchor;
        public float change7;
        public string high;
        public string info;
        public string low;
        public string name;
        public float value;
    }

    /// <summary>
    /// Distance and closeness are both sent as floats, and inReach is a flag sent beside the float
    /// reach rather than derived here. The profile is a float array of its own.
    /// </summary>
    [Serializable]
    public class PersonalityCandidateDto
    {
        public float closeness;
        public float distance;
        public int held;
        public int holdDays;
        public string id;
        public bool inReach;
        public bool leading;
        public string name;
        public float[] profile;
        public string rarity;
        public float reach;
    }

    [Serializable]
    public class PersonalityLogDto
    {
        public string source;
        public string text;
    }

    [Serializable]
    public class PersonalitySwitchDto
    {
        public string at;
        public string fromName;
        public string toName;
    }
}
