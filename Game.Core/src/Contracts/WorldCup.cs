/*
 * Serializable data contracts for the world cup features: the overall state with a phase timeline,
 * nation rankings, groups with tables, rounds of matches, squads and the squad edit request,
 * captain nomination and voting, past editions with awards, and trophy and nation record cabinets.
 * Matches, standing rows and record boards reuse the shared types FixtureBriefDto, StandingRowDto
 * and RankBoardDto. None of the types holds logic. All fields are public, and a new instance
 * leaves strings and arrays null and numbers zero.
 */
using System;

namespace Game.Contracts
{
    // The world cup: state, nations, groups, rounds, squad, captain and history.
    [Serializable]
    public class WcStateDto
    {
        public bool canNominate;
        public bool canVote;
        public string captainName;
        /// <summary>
        /// The champion comes as a name, a short name and two colour strings, the same pattern used
        /// for runners-up and trophy winners.
        /// </summary>
        public string championColor1;
        public string championColor2;
        public string championName;
        public string championShort;
        public int editionsPlayed;
        public bool inSquad;
        public bool isCaptain;
        public bool isVice;
        public string lastChampionName;
        public int minPlayers;
        public string myGroup;
        public string myNation;
        public string myNationName;
        public bool myNationQualified;
        public int myNationRank;
        public string name;
        public string nextEventAt;
        public string nextEventText;
        public string phase;
        public string phaseText;
        public string phaseTitle;
        public int qualifiedCount;
        /// <summary>
        /// seasonA and seasonB are two ints, just as on WcEditionDto.
        /// </summary>
        public int seasonA;
        public int seasonB;
        public string serverNow;
        /// <summary>
        /// Each timeline phase is four strings: status, text, title and when.
        /// </summary>
        public WcPhaseDto[] timeline;
    }

    [Serializable]
    public class WcPhaseDto
    {
        public string status;
        public string text;
        public string title;
        public string when;
    }

    [Serializable]
    public class WcNationsDto
    {
        /// <summary>
        /// cutoff is an int and locked is a bool beside the rows, and no row field is derived from
        /// them here.
        /// </summary>
        public int cutoff;
        public bool locked;
        public WcNationRowDto[] rows;
    }

    [Serializable]
    public class WcNationRowDto
    {
        public float avgOverall;
        public string code;
        public string group;
        public bool mine;
        public string name;
        public int players;
        public bool qualified;
        public int rank;
        public string status;
    }

    [Serializable]
    public class WcGroupsDto
    {
        public WcGroupDto[] groups;
        /// <summary>
        /// Third-placed rows are kept apart from the per-group tables, in the same StandingRowDto
        /// shape.
        /// </summary>
        public StandingRowDto[] thirds;
    }

    [Serializable]
    public class WcGroupDto
    {
        /// <summary>
        /// A group carries both its matches and its table.
        /// </summary>
        public FixtureBriefDto[] matches;
        public string name;
        public StandingRowDto[] table;
    }

    [Serializable]
    public class WcFixturesDto
    {
        public WcRoundDto[] rounds;
    }

    [Serializable]
    public class WcRoundDto
    {
        public FixtureBriefDto[] matches;
        public string name;
        /// <summary>
        /// Each round has an int number beside its name.
        /// </summary>
        public int round;
    }

    [Serializable]
    public class WcSquadDto
    {
        public bool canEdit;
        /// <summary>
        /// count, min and max are ints, and nothing here keeps count between min and max.
        /// </summary>
        public int count;
        public int max;
        public int min;
        public string nationName;
        public string note;
        public WcSquadPlayerDto[] players;
    }

    [Serializable]
    public class WcSquadPlayerDto
    {
        public string accountId;
        public string clubName;
        public bool inSquad;
        public string name;
        public int overall;
        public string position;
        public string role;
    }

    [Serializable]
    public class WcSquadRequest
    {
        /// <summary>
        /// The squad request names a player by account id only.
        /// </summary>
        public string accountId;
    }

    [Serializable]
    public class WcCaptainDto
    {
        /// <summary>
        /// The captain view repeats canNominate, canVote, captainName and myNationRank from
        /// WcStateDto.
        /// </summary>
        public bool canNominate;
        public bool canVote;
        public string captainName;
        /// <summary>
        /// maxNominees and topN are separate ints.
        /// </summary>
        public int maxNominees;
        public int myNationRank;
        public string nationName;
        public WcNomineeDto[] nominees;
        public string reason;
        public string stage;
        public int topN;
        public int voters;
        /// <summary>
        /// The window and voting times are strings.
        /// </summary>
        public string votingEndsAt;
        public string windowClosesAt;
        public string windowOpensAt;
    }

    [Serializable]
    public class WcNomineeDto
    {
        public string accountId;
        public bool mine;
        public string name;
        public int overall;
        public string position;
        public bool votedByMe;
        /// <summary>
        /// Each nominee carries a vote count and a votedByMe flag.
        /// </summary>
        public int votes;
    }

    [Serializable]
    public class WcHistoryDto
    {
        public WcEditionDto[] editions;
    }

    [Serializable]
    public class WcEditionDto
    {
        public WcAwardDto[] awards;
        public string championCaptain;
        public string championColor1;
        public string championColor2;
        public string championName;
        public string championShort;
        /// <summary>
        /// finalScore is a preformatted string, not a pair of goal counts.
        /// </summary>
        public string finalScore;
        public bool finished;
        /// <summary>
        /// Third and fourth places are given by name only, unlike the champion and the runner-up.
        /// </summary>
        public string fourthName;
        public int goals;
        public int matches;
        /// <summary>
        /// Milestones are plain strings.
        /// </summary>
        public string[] milestones;
        public string name;
        public int nations;
        public string runnerUpColor1;
        public string runnerUpColor2;
        public string runnerUpName;
        public string runnerUpShort;
        public int seasonA;
        public int seasonB;
        public string thirdName;
    }

    [Serializable]
    public class WcAwardDto
    {
        public string name;
        public string title;
        public string value;
    }

    [Serializable]
    public class WcLockerDto
    {
        /// <summary>
        /// Records reuse RankBoardDto, and trophies use WcTrophyDto.
        /// </summary>
        public RankBoardDto[] records;
        public WcTrophyDto[] trophies;
    }

    [Serializable]
    public class WcTrophyDto
    {
        public string captain;
        public string finalScore;
        public string name;
        public string winnerColor1;
        public string winnerColor2;
        public string winnerName;
        public string winnerShort;
    }

    [Serializable]
    public class WcNationLockerDto
    {
        public int appearances;
        public string bestFinish;
        public int drawn;
        public int finals;
        public int goalsAgainst;
        public int goalsFor;
        /// <summary>
        /// Honours reuse the award shape of WcAwardDto.
        /// </summary>
        public WcAwardDto[] honours;
        public string[] lines;
        public int lost;
        public string name;
        public string nation;
        /// <summary>
        /// played is stored apart from won, drawn and lost, and nothing here checks that they add
        /// up.
        /// </summary>
        public int played;
        public string teamId;
        public int titles;
        public int won;
    }
}
