/*
 * Serializable records for the season layer. They cover the season clock and the viewer's place in
 * it, the join request and its message, and league and division summaries with full division and
 * competition views. They also cover fixtures, standings rows, ranking tables, and career, award
 * and team-locker histories. Times such as kickoffAt, phaseEndsAt and serverNow are strings.
 * Fixtures are identified by a long id, while team ids are strings.
 */
using System;

namespace Game.Contracts
{
    // Seasons: leagues, divisions, competitions, fixtures, standings, career and awards.
    [Serializable]
    public class SeasonStateDto
    {
        public int breakDay;
        public int breakDays;
        public bool canJoin;
        public int day;
        public int daysTotal;
        public string joinNote;
        public int liveNow;
        public int matchesToday;
        public int myDiv;
        public string myLeagueKey;
        public string myPlace;
        public string myTeamId;
        public int myTier;
        public string nextKickoffAt;
        public bool notStarted;
        public string phase;
        public string phaseEndsAt;
        public int seasonNo;
        public string seasonStartsAt;
        public string serverNow;
        public bool tournamentsActive;
    }

    [Serializable]
    public class SeasonJoinRequest
    {
        public string league;
    }

    [Serializable]
    public class SeasonJoinResult
    {
        public string message;
    }

    [Serializable]
    public class LeagueListDto
    {
        public LeagueBriefDto[] leagues;
    }

    /// <summary>
    /// A league's teams count is sent on its own and not summed here from the divisions' teams
    /// values.
    /// </summary>
    [Serializable]
    public class LeagueBriefDto
    {
        public string color;
        public string display;
        public DivisionBriefDto[] divisions;
        public string flag;
        public int freeTier4;
        public string key;
        public string shortName;
        public int teams;
    }

    /// <summary>
    /// The same tier and div pair appears as myTier and myDiv on SeasonStateDto and as tier and div
    /// on every FixtureBriefDto. Capacity and teams are separate ints.
    /// </summary>
    [Serializable]
    public class DivisionBriefDto
    {
        public int capacity;
        public int div;
        public string name;
        public int teams;
        public int tier;
    }

    /// <summary>
    /// Divisions and competitions share the same fixtures, rankings and table shapes. A division
    /// adds its current round and emptySlots, and a competition adds its entrants, status and
    /// winner name.
    /// </summary>
    [Serializable]
    public class DivisionDto
    {
        public int currentRound;
        public int emptySlots;
        public FixtureBriefDto[] fixtures;
        public string leagueName;
        public string name;
        public RankingDto[] rankings;
        public StandingRowDto[] table;
    }

    [Serializable]
    public class CompetitionDto
    {
        public string description;
        public CompetitionEntrantDto[] entrants;
        public FixtureBriefDto[] fixtures;
        public string name;
        public RankingDto[] rankings;
        public string status;
        public StandingRowDto[] table;
        public string winnerName;
    }

    [Serializable]
    public class CompetitionEntrantDto
    {
        public string color1;
        public string color2;
        public string name;
        public string shortName;
        public string source;
        public string teamId;
    }

    /// <summary>
    /// Each side has a matching set of fields: an id, a name, a short name, two colours, goals and
    /// pens. The competition, stage, status and clock fields are plain strings.
    /// </summary>
    [Serializable]
    public class FixtureBriefDto
    {
        public string awayColor1;
        public string awayColor2;
        public int awayGoals;
        public string awayId;
        public string awayName;
        public int awayPens;
        public string awayShort;
        public string clock;
        public string competition;
        public int day;
        public int div;
        public string homeColor1;
        public string homeColor2;
        public int homeGoals;
        public string homeId;
        public string homeName;
        public int homePens;
        public string homeShort;
        /// <summary>
        /// The fixture id is a long, while MatchInfoDto.id is a string, so the two cannot be
        /// compared directly without a conversion.
        /// </summary>
        public long id;
        public string kickoffAt;
        public string leagueKey;
        public bool mine;
        public int round;
        public string stage;
        public string status;
        public int tier;
    }

    [Serializable]
    public class LiveListDto
    {
        public FixtureBriefDto[] matches;
    }

    /// <summary>
    /// The goalDiff, points and played values are sent as their own fields and never computed from
    /// the other columns here. The form and zone fields are strings.
    /// </summary>
    [Serializable]
    public class StandingRowDto
    {
        public string color1;
        public string color2;
        public int drawn;
        public string form;
        public int goalDiff;
        public int goalsAgainst;
        public int goalsFor;
        public int logoShape;
        public int lost;
        public bool mine;
        public string name;
        public int played;
        public int points;
        public int pos;
        public string shortName;
        public string teamId;
        public int won;
        public string zone;
    }

    /// <summary>
    /// Each entry's value is a string, so a ranked figure arrives preformatted and would need
    /// parsing to be sorted as a number.
    /// </summary>
    [Serializable]
    public class RankingDto
    {
        public RankingEntryDto[] entries;
        public string title;
    }

    [Serializable]
    public class RankingEntryDto
    {
        public string accountId;
        public string color1;
        public string color2;
        public string name;
        public int rank;
        public string teamShort;
        public string value;
    }

    /// <summary>
    /// The seasons array lists season numbers, perSeason holds one CareerRowDto for each, and stats
    /// uses that same row shape for the totals.
    /// </summary>
    [Serializable]
    public class CareerDto
    {
        public CareerRowDto[] perSeason;
        public int[] seasons;
        public CareerRowDto stats;
    }

    [Serializable]
    public class CareerRowDto
    {
        public int assists;
        public float avgRating;
        public int cleanSheets;
        public float distanceKm;
        public int draws;
        public int fouls;
        public int goals;
        public int interceptions;
        public int keyPasses;
        public int losses;
        public int matches;
        public int minutes;
        public int onTarget;
        public int passes;
        public int passesOk;
        public int red;
        public int saves;
        public int season;
        public int shots;
        public int starts;
        public int tackles;
        public int wins;
        public int yellow;
    }

    [Serializable]
    public class AwardListDto
    {
        public AwardDto[] awards;
    }

    [Serializable]
    public class AwardDto
    {
        public string competition;
        public string kind;
        public int rank;
        public int season;
        public string teamName;
        public string title;
        public string value;
    }

    /// <summary>
    /// A team locker mirrors CareerDto's shape with TeamStatsRowDto rows and adds the team's
    /// awards.
    /// </summary>
    [Serializable]
    public class TeamLockerDto
    {
        public AwardDto[] awards;
        public TeamStatsRowDto[] perSeason;
        public int[] seasons;
        public TeamStatsRowDto stats;
    }

    [Serializable]
    public class TeamStatsRowDto
    {
        public float avgPossession;
        public int cleanSheets;
        public int corners;
        public int draws;
        public int fouls;
        public int goalsAgainst;
        public int goalsFor;
        public int losses;
        public int onTarget;
        public int passes;
        public int passesOk;
        public int played;
        public int points;
        public int red;
        public int season;
        public int shots;
        public int wins;
        public int yellow;
    }
}
