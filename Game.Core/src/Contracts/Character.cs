/*
 * Plain serializable records for a player's character: the full private record, the request that
 * creates one, a saved creation draft, per-nation player counts, and the profile shown to other
 * players. Each is a class of public fields with no logic, so any field left unset keeps its
 * type's default of null, 0 or false. Stats come in two forms: whole numbers in stats and
 * fractional values in statsExact.
 */
using System;

namespace Game.Contracts
{
    // The player's character, its creation draft and public profile.
    [Serializable]
    public class CharacterDto
    {
        public string accountId;
        public int age;
        public string backgroundName;
        public int experience;
        public int eyeColor;
        public float fatigue;
        public string fitness;
        public float form;
        public string gender;
        public int hairColor;
        public int hairStyle;
        public int heightCm;
        public string heightType;
        public int injuryDays;
        public string look;
        public int maxOverall;
        public string morale;
        public string name;
        public string nationality;
        public string nickname;
        public int overall;
        public string personalityName;
        public string playstyleName;
        public string position;
        public string preferredFoot;
        public float[] proficiency;
        public int[] proficiencyCaps;
        public int skinTone;
        /// <summary>
        /// These are whole-number stats of the same int[] shape that BodyRules.ApplyMods takes and
        /// returns, so a modded copy can be stored here directly.
        /// </summary>
        public int[] stats;
        /// <summary>
        /// C# does not treat a float[] as a double[], so these values must be converted before they
        /// can be passed to BodyRules.OverallFor.
        /// </summary>
        public float[] statsExact;
        public float stress;
        public int weightKg;
        public string weightType;
    }

    /// <summary>
    /// Background, personality and playstyle are named by plain strings here, while CharacterDto
    /// holds them as backgroundName, personalityName and playstyleName. The request carries no
    /// stats, overall or condition fields such as form or fatigue.
    /// </summary>
    [Serializable]
    public class CreateCharacterRequest
    {
        public int age;
        public string background;
        public int eyeColor;
        public string gender;
        public int hairColor;
        public int hairStyle;
        public int heightCm;
        public string look;
        public string name;
        public string nationality;
        public string nickname;
        public string personality;
        public string playstyle;
        public string position;
        public string preferredFoot;
        public int skinTone;
        public int weightKg;
    }

    /// <summary>
    /// The draft wraps data in the same CreateCharacterRequest shape as a finished request. The
    /// step value is a bare int, and no range for it is enforced here.
    /// </summary>
    [Serializable]
    public class DraftDto
    {
        public CreateCharacterRequest data;
        public bool exists;
        public int step;
    }

    [Serializable]
    public class NationCountsDto
    {
        public NationCountDto[] nations;
    }

    [Serializable]
    public class NationCountDto
    {
        public string code;
        public int players;
    }

    /// <summary>
    /// Fitness, form and morale appear only as band strings here, whereas CharacterDto holds form
    /// as a float and fitness and morale as strings. The profile has no fatigue, stress,
    /// experience, injuryDays or statsExact fields. It adds team details, a jersey number and the
    /// viewer flags isMe and isTeammate.
    /// </summary>
    [Serializable]
    public class PublicProfileDto
    {
        public string accountId;
        public int age;
        public bool exact;
        public int eyeColor;
        public string fitnessBand;
        public string formBand;
        public string gender;
        public int hairColor;
        public int hairStyle;
        public int heightCm;
        public string heightType;
        public bool isMe;
        public bool isTeammate;
        public int jersey;
        public string look;
        public int maxOverall;
        public string memberSince;
        public string moraleBand;
        public string name;
        public string nationality;
        public string nickname;
        public int overall;
        public string position;
        public string preferredFoot;
        public float[] proficiency;
        public int[] proficiencyCaps;
        public int skinTone;
        public int[] stats;
        public string teamColor1;
        public string teamColor2;
        public string teamId;
        public int teamLogoShape;
        public string teamName;
        public string teamRole;
        public string teamShort;
        public int weightKg;
        public string weightType;
    }
}
