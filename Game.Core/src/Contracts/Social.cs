/*
 * Serializable records for the social side: a summary feed, news, friends lists, world chat with
 * replies and reactions, mail, per-profile social flags, a paged forum and ranking boards.
 * Requests carry only what the sender writes, such as text, a body, a subject, a reply id or a
 * reaction code. Chat message, forum thread and post ids are longs, while account ids are strings.
 */
using System;

namespace Game.Contracts
{
    // Society: summary, news, friends, world chat, mail, profiles, forum and rankings.
    [Serializable]
    public class SocialSummaryDto
    {
        public WorldMessageDto[] chat;
        public CompetitionBriefDto[] competitions;
        public int friendMessages;
        public int friendRequests;
        public int likes;
        public NewsItemDto[] news;
        public int unreadMail;
    }

    [Serializable]
    public class CompetitionBriefDto
    {
        public string key;
        public string kind;
        public string status;
        public string sub;
    }

    [Serializable]
    public class NewsListDto
    {
        public NewsItemDto[] items;
    }

    [Serializable]
    public class NewsItemDto
    {
        public string body;
        public string tag;
        public string title;
    }

    /// <summary>
    /// All four lists share the FriendDto shape, so a friend, an incoming request, an outgoing
    /// request and a blocked account look alike.
    /// </summary>
    [Serializable]
    public class FriendsDto
    {
        public FriendDto[] blocked;
        public FriendDto[] friends;
        public FriendDto[] incoming;
        public FriendDto[] outgoing;
    }

    [Serializable]
    public class FriendDto
    {
        public string accountId;
        public string name;
        public int overall;
        public string position;
        public string teamName;
        public int unread;
    }

    [Serializable]
    public class WorldChatDto
    {
        public WorldMessageDto[] messages;
    }

    /// <summary>
    /// A reply carries the quoted author's name and text alongside the replyTo id. As a long field,
    /// replyTo is 0 when it is not set.
    /// </summary>
    [Serializable]
    public class WorldMessageDto
    {
        public string accountId;
        public string createdAt;
        public long id;
        public string name;
        public WorldReactionDto[] reactions;
        public string replyName;
        public string replyText;
        public long replyTo;
        public string text;
    }

    /// <summary>
    /// Each reaction reports a total count and a mine flag for the viewer.
    /// </summary>
    [Serializable]
    public class WorldReactionDto
    {
        public string code;
        public int count;
        public bool mine;
    }

    /// <summary>
    /// As a long field, replyTo is 0 when the sender does not set it.
    /// </summary>
    [Serializable]
    public class WorldSendRequest
    {
        public long replyTo;
        public string text;
    }

    [Serializable]
    public class WorldReactRequest
    {
        public string code;
    }

    /// <summary>
    /// Mail names its recipient by both toAccountId and toName.
    /// </summary>
    [Serializable]
    public class SendMailRequest
    {
        public string body;
        public string subject;
        public string toAccountId;
        public string toName;
    }

    /// <summary>
    /// The blocked and blockedMe flags cover the two directions of a block separately. The self
    /// flag marks the viewer's own profile.
    /// </summary>
    [Serializable]
    public class ProfileSocialDto
    {
        public bool blocked;
        public bool blockedMe;
        public string friendStatus;
        public bool liked;
        public int likes;
        public bool self;
    }

    [Serializable]
    public class SocialResultDto
    {
        public string message;
        public string value;
    }

    [Serializable]
    public class ForumHomeDto
    {
        public ForumCategoryDto[] categories;
        public int seasonNo;
    }

    [Serializable]
    public class ForumCategoryDto
    {
        public string description;
        public string id;
        public string lastAt;
        public string lastBy;
        public string lastTitle;
        public int posts;
        public int threads;
        public string title;
    }

    /// <summary>
    /// No page count is sent, but it follows from total and pageSize: for example, 45 threads at 20
    /// per page make 3 pages by rounding up. ForumThreadViewDto uses the same paging fields.
    /// </summary>
    [Serializable]
    public class ForumThreadsDto
    {
        public string categoryDescription;
        public string categoryTitle;
        public int page;
        public int pageSize;
        public ForumThreadDto[] threads;
        public int total;
    }

    [Serializable]
    public class ForumThreadDto
    {
        public string authorName;
        public string createdAt;
        public long id;
        public string lastAt;
        public string lastBy;
        public bool locked;
        public bool pinned;
        public int posts;
        public string title;
    }

    [Serializable]
    public class ForumThreadViewDto
    {
        public int page;
        public int pageSize;
        public ForumPostDto[] posts;
        public ForumThreadDto thread;
        public int total;
    }

    /// <summary>
    /// Posts quote replies the same way world chat messages do, with a replyTo id plus replyName
    /// and replyText. The staff flag marks a post by a staff author.
    /// </summary>
    [Serializable]
    public class ForumPostDto
    {
        public string authorId;
        public string authorName;
        public string body;
        public string createdAt;
        public long id;
        public bool liked;
        public int likes;
        public string replyName;
        public string replyText;
        public long replyTo;
        public bool staff;
    }

    [Serializable]
    public class NewThreadRequest
    {
        public string body;
        public string categoryId;
        public string title;
    }

    [Serializable]
    public class NewPostRequest
    {
        public string body;
        public long replyTo;
    }

    /// <summary>
    /// Alongside the boards, the comp, kind and scope strings and the season number are sent.
    /// </summary>
    [Serializable]
    public class RankingsDto
    {
        public RankBoardDto[] boards;
        public string comp;
        public string kind;
        public string scope;
        public int seasonNo;
    }

    [Serializable]
    public class RankBoardDto
    {
        public string key;
        public string note;
        public RankRowDto[] rows;
        public string title;
    }

    /// <summary>
    /// The value field is a string, as in RankingEntryDto, so a row's figure arrives ready to
    /// display.
    /// </summary>
    [Serializable]
    public class RankRowDto
    {
        public string color1;
        public string color2;
        public string id;
        public string name;
        public string position;
        public int rank;
        public string shortName;
        public string sub;
        public string value;
    }
}
