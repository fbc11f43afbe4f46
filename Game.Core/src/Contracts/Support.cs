/*
 * Serializable data contracts for help content and support tickets: an info payload of categories,
 * contacts and FAQ entries, ticket lists and ticket threads, and two request bodies, one for a new
 * ticket and one for a reply. None of the types holds logic or checks its values. Every field is
 * public, and a new instance leaves each string and array null and each number zero, so a reader
 * must check before iterating.
 */
using System;

namespace Game.Contracts
{
    // Support info and tickets.
    [Serializable]
    public class SupportInfoDto
    {
        public SupportCategoryDto[] categories;
        public SupportContactDto[] contacts;
        public FaqEntryDto[] faq;
        public int maxOpenTickets;
        public string responseTime;
    }

    [Serializable]
    public class SupportCategoryDto
    {
        public string hint;
        public string id;
        public string title;
    }

    [Serializable]
    public class SupportContactDto
    {
        public string email;
        public string label;
        public string note;
    }

    [Serializable]
    public class FaqEntryDto
    {
        public string answer;
        public string question;
    }

    [Serializable]
    public class TicketListDto
    {
        public int open;
        public TicketBriefDto[] tickets;
    }

    [Serializable]
    public class TicketBriefDto
    {
        public string category;
        /// <summary>
        /// Ticket ids are long, while category ids are strings.
        /// </summary>
        public long id;
        public string lastBy;
        public int messages;
        public string status;
        public string subject;
        /// <summary>
        /// Times such as updatedAt and createdAt are plain strings, so no date type or parsing is
        /// involved here.
        /// </summary>
        public string updatedAt;
    }

    [Serializable]
    public class TicketDto
    {
        public TicketMessageDto[] messages;
        /// <summary>
        /// A thread reuses TicketBriefDto for its header, so a list row and an opened thread
        /// describe the ticket with the same fields.
        /// </summary>
        public TicketBriefDto ticket;
    }

    [Serializable]
    public class TicketMessageDto
    {
        public string author;
        public string authorName;
        public string body;
        public string createdAt;
    }

    [Serializable]
    public class NewTicketRequest
    {
        public string body;
        /// <summary>
        /// The category is sent as a bare string, and nothing here checks it against
        /// SupportCategoryDto.id.
        /// </summary>
        public string category;
        public string subject;
    }

    [Serializable]
    public class TicketReplyRequest
    {
        public string body;
    }
}
