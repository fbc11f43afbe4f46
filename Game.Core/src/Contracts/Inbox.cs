/*
 * Serializable records for the inbox. A list returns InboxItemDto summaries with preview text, an
 * unread count and InboxKindDto key-and-label pairs. InboxMessageDto adds the full body, the
 * senderId and a TrainingReportDto report.
 */
using System;

namespace Game.Contracts
{
    // The inbox.
    [Serializable]
    public class InboxListDto
    {
        public InboxItemDto[] items;
        public InboxKindDto[] kinds;
        public int unread;
    }

    [Serializable]
    public class InboxItemDto
    {
        public string createdAt;
        public string id;
        public string kind;
        public string preview;
        public bool read;
        public string senderName;
        public string title;
    }

    [Serializable]
    public class InboxKindDto
    {
        public string key;
        public string label;
    }

    [Serializable]
    public class InboxMessageDto
    {
        public string body;
        public string createdAt;
        public string kind;
        public bool read;
        public TrainingReportDto report;
        public string senderId;
        public string senderName;
        public string title;
    }
}
