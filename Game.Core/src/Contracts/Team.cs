/*
 * Serializable data contracts for the team features: the caller's team state and team listings,
 * full team and member records, lineups, join requests and decisions, role, jersey and tactic
 * changes, activity, fixtures, chat with replies and reactions, and chemistry reports. The request
 * types, along with DecideRequestBody, are small bodies that name an account, a team, a join
 * request, a key or a number. None of the types holds logic or validates anything. All fields are
 * public, and a new instance leaves strings and arrays null and numbers zero.
 */
using System;

namespace Game.Contracts
{
    // Teams: state, roster, lineup, requests, chat and chemistry.
    [Serializable]
    public class TeamStateDto
    {
        public bool hasLicense;
        /// <summary>
        /// This is a string, not a DateTime, like every time field in these contracts.
        /// </summary>
        public string serverNowUtc;
        /// <summary>
        /// A single full team and an array of list items travel together, and either stays null
        /// unless it is set.
        /// </summary>
        public TeamDto team;
        public TeamListItemDto[] teams;
    }

    [Serializable]
    public class TeamDto
    {
        /// <summary>
        /// avgMaxStats holds ints and avgStats holds floats. No length tie between the two arrays
        /// is enforced here.
        /// </summary>
        public int[] avgMaxStats;
        public float avgOverall;
        public float[] avgStats;
        /// <summary>
        /// The captain and the vice captain each come as an id and a display name, so a view can
        /// name them without searching members.
        /// </summary>
        public string captainId;
        public string captainName;
        public string color1;
        public string color2;
        public string createdAt;
        public string description;
        public string id;
        public string league;
        /// <summary>
        /// The lineup is nested in the team record, in the same two-field shape that
        /// SaveLineupRequest carries.
        /// </summary>
        public LineupDto lineup;
        public int logoShape;
        public int maxPlayers;
        public TeamMemberDto[] members;
        public string motto;
        public string myRole;
        public string name;
        /// <summary>
        /// This is only a count. The requests themselves come as JoinRequestListDto.
        /// </summary>
        public int pendingRequests;
        public string shortName;
        public string tactic;
        public int teamOverall;
        public string viceCaptainId;
        public string viceCaptainName;
    }

    [Serializable]
    public class TeamMemberDto
    {
        public string accountId;
        public int cognitive;
        /// <summary>
        /// Appearance values such as eyeColor, hairColor, hairStyle and skinTone are bare ints.
        /// </summary>
        public int eyeColor;
        public float fatigue;
        public int fills;
        /// <summary>
        /// fitness and morale come as strings, while fatigue and form are floats.
        /// </summary>
        public string fitness;
        public float form;
        public string gender;
        public int hairColor;
        public int hairStyle;
        public int heightCm;
        public int injuryDays;
        public int jersey;
        public string look;
        public string morale;
        public string name;
        public string nationality;
        public string nickname;
        public bool online;
        public int overall;
        public int physical;
        public string position;
        public string role;
        public int skinTone;
        public int technical;
        public int weightKg;
    }

    [Serializable]
    public class LineupDto
    {
        /// <summary>
        /// Starters put an account at x and y coordinates, while subs are bare strings with no
        /// position.
        /// </summary>
        public LineupSlotDto[] starters;
        public string[] subs;
    }

    [Serializable]
    public class LineupSlotDto
    {
        public string accountId;
        public float x;
        public float y;
    }

    [Serializable]
    public class TeamListDto
    {
        public TeamListItemDto[] teams;
        /// <summary>
        /// total is a separate int beside the teams array, so nothing here makes it equal
        /// teams.Length.
        /// </summary>
        public int total;
    }

    [Serializable]
    public class TeamListItemDto
    {
        public string captainId;
        public string captainName;
        public string color1;
        public string color2;
        public string createdAt;
        public string description;
        public string id;
        public bool isMine;
        public string league;
        public int logoShape;
        public int maxPlayers;
        public string motto;
        public string myRequest;
        public string name;
        public int playerCount;
        public string shortName;
        public int teamOverall;
    }

    [Serializable]
    public class CreateTeamRequest
    {
        public string description;
        public string league;
        public string motto;
        public string name;
        public string shortName;
    }

    [Serializable]
    public class JoinTeamRequest
    {
        public string message;
        /// <summary>
        /// The team to join is named by its string id, and message is free text.
        /// </summary>
        public string teamId;
    }

    [Serializable]
    public class JoinRequestListDto
    {
        public JoinRequestDto[] requests;
    }

    [Serializable]
    public class JoinRequestDto
    {
        public string accountId;
        public string createdAt;
        public string id;
        public string message;
        public string name;
        public string nationality;
        public int overall;
        public string position;
    }

    [Serializable]
    public class DecideRequestBody
    {
        /// <summary>
        /// A new instance has accept false, so a body that never sets it reads as a refusal.
        /// </summary>
        public bool accept;
        public string requestId;
    }

    [Serializable]
    public class SaveLineupRequest
    {
        /// <summary>
        /// SaveLineupRequest has the same two fields as LineupDto, so a lineup read from TeamDto
        /// can be copied across field by field.
        /// </summary>
        public LineupSlotDto[] starters;
        public string[] subs;
    }

    [Serializable]
    public class JerseyRequest
    {
        public string accountId;
        /// <summary>
        /// The jersey number is a plain int, and no range is checked here.
        /// </summary>
        public int number;
    }

    [Serializable]
    public class RoleRequest
    {
        public string accountId;
    }

    [Serializable]
    public class TacticRequest
    {
        /// <summary>
        /// The tactic is named by a string key, just as TeamDto.tactic is a string.
        /// </summary>
        public string key;
    }

    [Serializable]
    public class TeamActivityListDto
    {
        public TeamActivityDto[] items;
    }

    [Serializable]
    public class TeamActivityDto
    {
        public string createdAt;
        public string kind;
        public string text;
    }

    [Serializable]
    public class FixtureListDto
    {
        public FixtureDto[] fixtures;
    }

    [Serializable]
    public class FixtureDto
    {
        /// <summary>
        /// Fixture sides are plain strings, not nested team records, and date is a string as well.
        /// </summary>
        public string away;
        public string competition;
        public string date;
        public string home;
        public string kind;
    }

    [Serializable]
    public class ChatStateDto
    {
        public ChatMessageDto[] messages;
        public OnlineMemberDto[] online;
        /// <summary>
        /// The chat state carries its own server time, named serverNow here and serverNowUtc on
        /// TeamStateDto.
        /// </summary>
        public string serverNow;
    }

    [Serializable]
    public class ChatMessageDto
    {
        public string accountId;
        public string createdAt;
        public string emote;
        public string id;
        public string kind;
        public string name;
        public ReactionDto[] reactions;
        /// <summary>
        /// A message carries the replied-to message's name and text beside its id, so the quote can
        /// be shown without finding that message.
        /// </summary>
        public string replyToId;
        public string replyToName;
        public string replyToText;
        public string role;
        public string text;
    }

    [Serializable]
    public class ReactionDto
    {
        /// <summary>
        /// Reactions are grouped by emote, with a count and a mine flag per group.
        /// </summary>
        public int count;
        public string emote;
        public bool mine;
    }

    [Serializable]
    public class OnlineMemberDto
    {
        public string accountId;
        public string name;
        public string role;
    }

    [Serializable]
    public class SendChatRequest
    {
        public string emote;
        /// <summary>
        /// A send names its reply target only by id in replyTo. The quoted name and text are not
        /// part of the request.
        /// </summary>
        public string replyTo;
        public string text;
    }

    [Serializable]
    public class ReactRequest
    {
        public string emote;
        public string messageId;
    }

    [Serializable]
    public class BroadcastRequest
    {
        public string body;
        public string subject;
    }

    [Serializable]
    public class ChemistryDto
    {
        public ChemistryFactorDto[] factors;
        public bool hasLineup;
        public string label;
        /// <summary>
        /// The matrix is a flat float array, and no type here describes its layout.
        /// </summary>
        public float[] matrix;
        public ChemistryPlayerDto[] players;
        /// <summary>
        /// The strongest and weakest links share one link type.
        /// </summary>
        public ChemistryLinkDto[] strongest;
        public string summary;
        public float teamValue;
        public ChemistryLinkDto[] weakest;
    }

    [Serializable]
    public class ChemistryFactorDto
    {
        public string name;
        public string text;
        public float value;
    }

    [Serializable]
    public class ChemistryLinkDto
    {
        /// <summary>
        /// Links name their two ends by the ints a and b, unlike the string id on
        /// ChemistryPlayerDto.
        /// </summary>
        public int a;
        public int b;
        public string reason;
        public float value;
    }

    [Serializable]
    public class ChemistryPlayerDto
    {
        public float average;
        public string id;
        public string name;
        public int overall;
        public string position;
        public float x;
        public float y;
    }
}
