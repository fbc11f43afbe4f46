/*
 * Data contracts for the arena screens: challenges, fixtures, chat, rankings, milestones and hall
 * records. Each is a [Serializable] class of public fields with no behaviour, so a field-based
 * serializer can fill it or write it out.
 */
using System;

namespace Game.Contracts
{
    // The arena: challenges, fixtures, chat, rankings, milestones and hall.
    [Serializable]
    public class ArenaStateDto
    {
        /// <summary>
        /// board and mine both hold the same challenge type, and nothing here keeps them apart or
        /// non-null.
        /// </summary>
        public ArenaChallengeDto[] board;
        public bool canManage;
        public int challengeHours;
        public bool hasTeam;
        public int maxPerSeason;
        public ArenaChallengeDto[] mine;
        public string role;
        public ArenaSlotDto[] slots;
        public string teamId;
        public string teamName;
        /// <summary>
        /// usedThisSeason and maxPerSeason are separate ints, so any remaining count is the
        /// reader's sum: 2 used of 3 leaves 1. Nothing here stops used from going past max.
        /// </summary>
        public int usedThisSeason;
    }

    [Serializable]
    public class ArenaChallengeDto
    {
        public string acceptedName;
        public bool canAccept;
        /// <summary>
        /// Colours travel as strings, not Color values, so each reader must parse them. The same
        /// pair appears as color1 and color2 on rank rows, and as home and away pairs on matches.
        /// </summary>
        public string color1;
        public string color2;
        /// <summary>
        /// Times such as expiresAt, scheduledAt and at are strings rather than DateTime, so their
        /// format is whatever the sender writes.
        /// </summary>
        public string expiresAt;
        /// <summary>
        /// Ids are long here, and so are matchId and lastId elsewhere in this file.
        /// </summary>
        public long id;
        public string message;
        public bool mine;
        public int overall;
        public string reason;
        public string scheduledAt;
        /// <summary>
        /// status is free text rather than an enum, so an unknown value passes through unchecked.
        /// </summary>
        public string status;
        public string teamId;
        public string teamName;
        public string teamShort;
    }

    [Serializable]
    public class ArenaSlotDto
    {
        public string at;
        public bool ok;
        public string reason;
    }

    [Serializable]
    public class ArenaIssueRequest
    {
        public string message;
        public string scheduledAt;
    }

    [Serializable]
    public class ArenaResultDto { }

    [Serializable]
    public class ArenaFixturesDto
    {
        public ArenaMatchDto[] live;
        public ArenaMatchDto[] recent;
        public ArenaMatchDto[] upcoming;
    }

    [Serializable]
    public class ArenaMatchDto
    {
        public string awayColor1;
        public string awayColor2;
        public int awayGoals;
        public string awayName;
        public string awayShort;
        public string homeColor1;
        public string homeColor2;
        public int homeGoals;
        public string homeName;
        public string homeShort;
        public long id;
        public bool mine;
        public string scheduledAt;
        public string status;
    }

    [Serializable]
    public class ArenaChatDto
    {
        public long lastId;
        public ArenaChatMessageDto[] messages;
    }

    [Serializable]
    public class ArenaChatMessageDto
    {
        public string at;
        public bool mine;
        public string name;
        public string teamShort;
        public string text;
    }

    [Serializable]
    public class ArenaChatPostRequest
    {
        public string text;
    }

    [Serializable]
    public class ArenaRankingDto
    {
        public ArenaRankRowDto[] rows;
        public string stat;
        public ArenaStatOptionDto[] stats;
    }

    [Serializable]
    public class ArenaRankRowDto
    {
        public string color1;
        public string color2;
        public int matches;
        public bool mine;
        public string name;
        public int rank;
        public string sub;
        /// <summary>
        /// value holds the number for the row and valueText its shown form; neither is derived from
        /// the other here.
        /// </summary>
        public float value;
        public string valueText;
    }

    [Serializable]
    public class ArenaStatOptionDto
    {
        public string id;
        public string label;
    }

    [Serializable]
    public class ArenaMilestonesDto
    {
        public int assists;
        public float avgRating;
        public int cleanSheets;
        public int draws;
        public int goals;
        public int losses;
        public int matches;
        public ArenaMilestoneDto[] player;
        public ArenaAchievementDto[] playerAchievements;
        public ArenaMilestoneDto[] team;
        public ArenaAchievementDto[] teamAchievements;
        public string teamName;
        public int wins;
    }

    [Serializable]
    public class ArenaMilestoneDto
    {
        /// <summary>
        /// A milestone gives previous, current and next as floats, with tier counted out of tiers.
        /// For example, previous 10, current 14 and next 20 puts progress at (14-10)/(20-10) = 0.4,
        /// a sum left to the reader.
        /// </summary>
        public float current;
        public string name;
        public float next;
        public float previous;
        public int tier;
        public int tiers;
    }

    [Serializable]
    public class ArenaAchievementDto
    {
        public string desc;
        public string name;
        public int times;
        public bool unlocked;
    }

    [Serializable]
    public class ArenaHallDto
    {
        public ArenaRecordDto[] players;
        public ArenaRecordDto[] teams;
    }

    [Serializable]
    public class ArenaRecordDto
    {
        public string at;
        public string holder;
        public long matchId;
        public string sub;
        public string title;
        public string valueText;
    }
}
