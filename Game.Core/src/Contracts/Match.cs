/*
 * Serializable records for match simulation. A create request names two team ids and a float
 * speed. A control request carries an action string with a speed, and a command request names an
 * id of the same string type as MatchCommandDto.id, with MatchCommandsDto listing the commands on
 * offer. On the read side, MatchInfoDto holds the rosters, MatchStateDto one state, MatchFeedDto a
 * batch of states, and MatchStatsDto the team and player totals. FixtureDetailDto combines several
 * of these with a FixtureBriefDto from the season records.
 */
using System;

namespace Game.Contracts
{
    // Match simulation: teams, live state and feed, commands and stats.
    [Serializable]
    public class SimTeamListDto
    {
        public SimTeamOptionDto[] teams;
    }

    [Serializable]
    public class SimTeamOptionDto
    {
        public bool hasLineup;
        public string id;
        public bool isSim;
        public string name;
        public int overall;
    }

    [Serializable]
    public class CreateMatchRequest
    {
        public float speed;
        public string teamA;
        public string teamB;
    }

    [Serializable]
    public class MatchControlRequest
    {
        public string action;
        public float speed;
    }

    [Serializable]
    public class MatchCommandRequest
    {
        public string id;
    }

    [Serializable]
    public class MatchInfoDto
    {
        public string id;
        public MatchTeamInfoDto teamA;
        public MatchTeamInfoDto teamB;
    }

    [Serializable]
    public class MatchTeamInfoDto
    {
        public string color1;
        public string color2;
        public string formation;
        public string id;
        public string name;
        public int overall;
        public MatchPlayerInfoDto[] players;
        public string shortName;
        public string tactic;
    }

    [Serializable]
    public class MatchPlayerInfoDto
    {
        public string accountId;
        public string background;
        public string name;
        public string nationality;
        public int number;
        public int overall;
        public string personality;
        /// <summary>
        /// The pid is an int, and MatchPlayerLiveDto carries a pid field of the same type.
        /// </summary>
        public int pid;
        public string playstyle;
        public string position;
        public bool starter;
    }

    /// <summary>
    /// One match state holds the score, clock, phase and pause flag, plus comment and event lists,
    /// each paired with an int cursor. It also carries the viewer's MatchYouDto.
    /// </summary>
    [Serializable]
    public class MatchStateDto
    {
        public int addedMinutes;
        public float clock;
        public string clockText;
        /// <summary>
        /// The commentCursor and eventCursor fields sit beside the comments and events arrays.
        /// MatchFeedDto has the same pair at its top level.
        /// </summary>
        public int commentCursor;
        public MatchCommentDto[] comments;
        public int countdown;
        public string crowd;
        public int eventCursor;
        public MatchEventDto[] events;
        public bool finished;
        public int[] flags;
        public int holder;
        public string id;
        public bool paused;
        public string phase;
        public int refDir;
        public int refIcon;
        public int scoreA;
        public int scoreB;
        public int[] slotPart;
        public float[] snap;
        public float speed;
        public string stage;
        public int tick;
        public MatchYouDto you;
    }

    /// <summary>
    /// Each entry in frames is a whole MatchStateDto with its own comments, events and cursors. The
    /// feed also carries its own top-level comments, events, cursors, finished, paused, speed and
    /// you.
    /// </summary>
    [Serializable]
    public class MatchFeedDto
    {
        public int commentCursor;
        public MatchCommentDto[] comments;
        public int eventCursor;
        public MatchEventDto[] events;
        public bool finished;
        public MatchStateDto[] frames;
        public string id;
        public bool paused;
        public float speed;
        public MatchYouDto you;
    }

    /// <summary>
    /// Time is carried three ways: tick as an int, clock as a float and minute as text. Every event
    /// also holds a scoreA and scoreB pair.
    /// </summary>
    [Serializable]
    public class MatchEventDto
    {
        public float clock;
        public string kind;
        public string minute;
        public int player;
        public int player2;
        public int scoreA;
        public int scoreB;
        public int team;
        public string text;
        public int tick;
        public int value;
        public float x;
        public float y;
    }

    [Serializable]
    public class MatchCommentDto
    {
        public string kind;
        public string minute;
        public string name;
        public int speaker;
        public string text;
        public int tick;
    }

    /// <summary>
    /// The same MatchYouDto type appears in MatchStateDto, in MatchFeedDto and in
    /// MatchCommandResultDto.
    /// </summary>
    [Serializable]
    public class MatchYouDto
    {
        public float energy;
        public bool hasBall;
        public string intent;
        public int noteCode;
        public int noteSeq;
        public float performance;
        public string position;
        public string restart;
        public bool restartMine;
        public int slot;
        public string stance;
        public string style;
        public bool taker;
        public float waitLeft;
    }

    /// <summary>
    /// Team totals come in two MatchTeamStatsDto records, while the per-player rows use
    /// MatchPlayerLiveDto, with pid as their int id.
    /// </summary>
    [Serializable]
    public class MatchStatsDto
    {
        public MatchPlayerLiveDto[] players;
        public MatchTeamStatsDto teamA;
        public MatchTeamStatsDto teamB;
    }

    [Serializable]
    public class MatchTeamStatsDto
    {
        public int corners;
        public int crosses;
        public float distanceKm;
        public int fouls;
        public int freeKicks;
        public int goals;
        public int offsides;
        public int onTarget;
        public int passes;
        public int passesOk;
        public float possession;
        public int red;
        public int saves;
        public int shots;
        public int tackles;
        public int yellow;
    }

    [Serializable]
    public class MatchPlayerLiveDto
    {
        public int assists;
        public float distanceKm;
        public float fatigue;
        public float fitness;
        public float form;
        public int fouls;
        public int foulsSuffered;
        public int goals;
        public bool injured;
        public int interceptions;
        public int keyPasses;
        public float morale;
        public int onTarget;
        public int passes;
        public int passesOk;
        public int pid;
        public int red;
        public int saves;
        public int shots;
        public int status;
        public float stress;
        public int tackles;
        public int yellow;
    }

    [Serializable]
    public class MatchCommandsDto
    {
        public MatchCommandDto[] commands;
    }

    [Serializable]
    public class MatchCommandDto
    {
        public string hint;
        public string id;
        public string kind;
        public string label;
        public string[] positions;
        public string restart;
        public string when;
    }

    /// <summary>
    /// A command result pairs the ok flag and message with a MatchYouDto.
    /// </summary>
    [Serializable]
    public class MatchCommandResultDto
    {
        public string message;
        public bool ok;
        public MatchYouDto you;
    }

    /// <summary>
    /// A fixture detail bundles a FixtureBriefDto, match info, the event list and stats with a live
    /// flag. The info and stats use the same types the match records use.
    /// </summary>
    [Serializable]
    public class FixtureDetailDto
    {
        public MatchEventDto[] events;
        public FixtureBriefDto fixture;
        public MatchInfoDto info;
        public bool live;
        public MatchStatsDto stats;
    }
}
