// Plain stand-in for the game server: what the social routes keep (mail, friends, chat, forum, tickets).
using System;
using System.Collections.Generic;
using Game.Contracts;

namespace GameServer
{
    public sealed partial class State
    {
        public readonly SocialStore Social = new SocialStore();

        /// <summary>Puts a mail in the account's inbox.</summary>
        public void DeliverMail(Account to, string kind, string fromName, string fromAccountId, string subject, string body)
        {
            DeliverMail(to, kind, fromName, fromAccountId, subject, body, null);
        }

        /// <summary>The same, carrying a training report (a TrainingReportDto) the inbox shows.</summary>
        public void DeliverMail(Account to, string kind, string fromName, string fromAccountId, string subject, string body, object report)
        {
            to.Social.Mail.Add(new MailItem
            {
                Id = Social.NextId().ToString(), Kind = kind, FromName = fromName, FromAccountId = fromAccountId,
                Subject = subject, Body = body, At = DateTime.UtcNow, Report = report as TrainingReportDto,
            });
        }
    }

    public sealed partial class Account
    {
        public readonly AccountSocial Social = new AccountSocial();
    }

    /// <summary>One account's mail and relations.</summary>
    public sealed class AccountSocial
    {
        public readonly DateTime Since = DateTime.UtcNow;
        public readonly List<MailItem> Mail = new List<MailItem>();
        public readonly HashSet<Account> Friends = new HashSet<Account>();
        public readonly HashSet<Account> Requested = new HashSet<Account>();   // friend requests sent
        public readonly HashSet<Account> Blocked = new HashSet<Account>();
        public readonly HashSet<Account> LikedBy = new HashSet<Account>();
    }

    public sealed class MailItem
    {
        public string Id, Kind, FromName, FromAccountId, Subject, Body;
        public DateTime At;
        public bool Read;
        public TrainingReportDto Report;
    }

    /// <summary>A world chat or friend chat line. Reactions are (code, account id) pairs.</summary>
    public sealed class SocialChatLine
    {
        public long Id, ReplyTo;
        public Account From, To;   // To only for friend chat
        public string Text;
        public DateTime At;
        public bool Read;
        public readonly List<(string Code, string AccountId)> Reactions = new List<(string, string)>();
    }

    public sealed class ForumThread
    {
        public long Id;
        public string Category, Title;
        public bool Pinned, Locked;
        public readonly List<ForumPost> Posts = new List<ForumPost>();
    }

    public sealed class ForumPost
    {
        public long Id, ReplyTo;
        public Account Author;   // null for staff
        public string AuthorName, Body;
        public DateTime At;
        public readonly HashSet<Account> Likes = new HashSet<Account>();
    }

    public sealed class SupportTicket
    {
        public long Id;
        public Account Owner;
        public string Category, Subject, Status = "open";
        public readonly List<TicketMessageDto> Messages = new List<TicketMessageDto>();
        public DateTime Updated;
    }

    /// <summary>The server-wide social data: world chat, friend chats, the forum and support tickets.</summary>
    public sealed class SocialStore
    {
        public static readonly ForumCategoryDto[] Categories =
        {
            new ForumCategoryDto { id = "general", title = "General", description = "Everything about the game and its players." },
            new ForumCategoryDto { id = "matches", title = "Matches and Seasons", description = "Results, tables, cups and the World Cup." },
            new ForumCategoryDto { id = "teams", title = "Teams and Recruitment", description = "Find a team or players for yours." },
            new ForumCategoryDto { id = "training", title = "Training and Tactics", description = "Sessions, playstyles and how to set up a side." },
            new ForumCategoryDto { id = "feedback", title = "Feedback", description = "Ideas and bug reports for the developers." },
        };

        public readonly List<SocialChatLine> World = new List<SocialChatLine>();
        public readonly List<SocialChatLine> FriendChat = new List<SocialChatLine>();
        public readonly List<ForumThread> Threads = new List<ForumThread>();
        public readonly List<SupportTicket> Tickets = new List<SupportTicket>();
        private long _nextId = 1;

        public SocialStore()
        {
            var rules = new ForumThread { Id = NextId(), Category = "general", Title = "Forum rules - read first", Pinned = true, Locked = true };
            rules.Posts.Add(new ForumPost
            {
                Id = NextId(), AuthorName = "Society Staff", At = DateTime.UtcNow,
                Body = "Be kind and keep it about football. No spam, no cheating offers, no personal data. Posts that break these rules are removed.",
            });
            Threads.Add(rules);
        }

        public long NextId() { return _nextId++; }
    }
}
