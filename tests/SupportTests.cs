// Support tickets and help and the Society forum, through the UI against the
// game-server stand-in.
using System;
using System.Linq;
using Game.Contracts;
using GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine.UIElements;
using Xunit;
using static EVTATRO.Tests.Harness;

namespace EVTATRO.Tests
{
    [Collection("Engine")]
    public class SupportTests : IDisposable
    {
        /// <summary>
        /// demo gets a character and the dashboard; bob exists only to author forum posts.
        /// </summary>
        private readonly WebApplication _server = StartServer("demo:password123", "bob:password123");
        private readonly State _state;
        private readonly Account _demo, _bob;

        public SupportTests()
        {
            GiveCharacter(_server, "demo");
            _state = _server.Services.GetRequiredService<State>();
            _demo = _state.FindAccount("demo");
            _bob = _state.FindAccount("bob");
            Boot();
            ToLogin();
            ToDashboard("demo");
        }

        public void Dispose() => Stop(_server);

        // One of demo's tickets, with his first message.
        private void Ticket(string subject, string status)
        {
            // Ids follow the list's count, so the first ticket is #1 and the second #2. Callers
            // hold the state lock.
            var t = new SupportTicket { Id = _state.Social.Tickets.Count + 1, Owner = _demo, Category = "bug", Subject = subject, Status = status, Updated = DateTime.UtcNow };
            t.Messages.Add(new TicketMessageDto { author = "player", authorName = "demo", body = "About " + subject, createdAt = State.Iso(t.Updated) });
            _state.Social.Tickets.Add(t);
        }

        // A thread by bob in a forum category.
        private void Thread(string category, string title)
        {
            // The thread and its first post both take ids from the same NextId counter.
            var t = new ForumThread { Id = _state.Social.NextId(), Category = category, Title = title };
            t.Posts.Add(new ForumPost { Id = _state.Social.NextId(), Author = _bob, AuthorName = "bob", Body = "First words of " + title, At = DateTime.UtcNow });
            _state.Social.Threads.Add(t);
        }

        // Clicks until the result shows: a click while the last request is still finishing is dropped.
        private static void ClickFor(string name, string result)
        {
            // `UiDriver.Click(name) && false` is always false, so the predicate holds only once
            // the result is on screen. Until then, each poll clicks again, and once the result
            // shows, || stops before the click.
            if (!RunUntil(() => UiDriver.Screen().Contains(result) || UiDriver.Click(name) && false, 10))
                Assert.Fail("'" + result + "' not on screen:\n" + UiDriver.Screen());
        }

        [Fact]
        public void Tickets_are_listed_filtered_and_opened()
        {
            // Two tickets, numbered #1 open and #2 closed.
            lock (_state.Lock) { Ticket("Lost my kit", "open"); Ticket("Old question", "closed"); }
            Open("nav-support", "support");
            See("Lost my kit");
            See("Old question");
            Click("CLOSED");
            // Waits for the open ticket to leave the list; the assert on the next line gives the
            // failure message.
            RunUntil(() => !UiDriver.Screen().Contains("Lost my kit"), 5);
            Assert.DoesNotContain("Lost my kit", UiDriver.Screen());
            Click("Old question");
            // The title combines the ticket's id 2 with its category "bug" in capitals.
            See("TICKET #2  -  BUG");
            See("About Old question");
            See("REOPEN TICKET");
        }

        [Fact]
        public void A_ticket_is_replied_to_closed_and_reopened()
        {
            lock (_state.Lock) Ticket("Lost my kit", "open");
            Open("nav-support", "support");
            Click("Lost my kit");
            See("SEND REPLY");
            Click("SEND REPLY");
            // An empty reply is refused on the client, so it never adds a message.
            See("Write your reply first.");
            Set("sup-reply", "Still missing");
            Click("SEND REPLY");
            See("Still missing");
            ClickFor("CLOSE TICKET", "Ticket #1 closed.");
            Click("REOPEN TICKET");
            See("Ticket #1 reopened.");
            Assert.Equal("open", _state.Social.Tickets[0].Status);
            // Two messages: the seeded first one and the reply. Closing and reopening add none.
            Assert.Equal(2, _state.Social.Tickets[0].Messages.Count);
        }

        [Fact]
        public void A_new_ticket_needs_a_subject_and_opens_under_its_category()
        {
            Open("nav-support", "support");
            Click("NEW TICKET");
            See("Questions about training, matches or teams.");
            Click("SUBMIT TICKET");
            See("Write a subject and describe your question.");
            // The field is addressed by its placeholder text.
            Set("A short summary", "Cannot find the store");
            // Leaving the screen and coming back keeps what was typed.
            Open("nav-inbox", "inbox");
            Open("nav-support", "support");
            // A fixed two-second wait, then the subject must still be in the field.
            RunUntil(() => false, 2);
            Assert.Contains("=Cannot find the store", UiDriver.Screen());
            Set("sup-body-field", "Where is it?");
            Click("SUBMIT TICKET");
            // No tickets were seeded, so this one is #1.
            See("TICKET #1  -  GAMEPLAY");
            See("Where is it?");
        }

        [Fact]
        public void Help_shows_contacts_and_opens_an_answer()
        {
            Open("nav-support", "support");
            Click("HELP AND CONTACT");
            See("support@evtatro.example");
            Assert.DoesNotContain("recovery code you saved", UiDriver.Screen());
            Click("I forgot my password.");
            See("recovery code you saved");
        }

        [Fact]
        public void Forum_threads_are_paged_and_searched()
        {
            lock (_state.Lock)
                for (int i = 1; i <= 21; i++) Thread("teams", "Squad " + i + (i == 7 ? " needs a keeper" : ""));
            Open("nav-society", "society");
            See("21 threads");
            Click("TEAMS AND RECRUITMENT");
            See("1 / 2");
            Click(">");
            See("2 / 2");
            Set("Search threads...", "keeper");
            Assert.True(UiDriver.Key("Return"));
            See("Squad 7 needs a keeper");
            Assert.DoesNotContain("Squad 8", UiDriver.Screen());
            // The search leaves one thread, so the pager is no longer shown.
            Assert.DoesNotContain("1 / 2", UiDriver.Screen());
        }

        [Fact]
        public void A_post_is_liked_and_replied_to_with_a_quote()
        {
            lock (_state.Lock) Thread("general", "Who wants a friendly?");
            Open("nav-society", "society");
            Click("GENERAL");
            Click("Who wants a friendly?");
            See("First words of Who wants a friendly?");
            // The like count goes from 0 to 1 and the label turns to LIKED.
            Click("LIKE  0");
            See("LIKED  1");
            Click("REPLY");
            See("Replying to bob");
            Set("soc-reply-field", "Count me in");
            Click("POST REPLY");
            // The reply quotes bob's first post.
            See("In reply to bob: First words of Who wants a friendly?");
            See("Count me in");
        }

        [Fact]
        public void A_new_thread_needs_a_title_and_opens_once_posted()
        {
            Open("nav-society", "society");
            Click("FEEDBACK");
            Click("NEW THREAD");
            // "Hi" has two characters, one short of the 3-character minimum, so posting is
            // refused.
            Set("A short, clear title", "Hi");
            Set("soc-post-field", "More kits please");
            Click("POST THREAD");
            See("The title needs 3 to 80 characters.");
            Set("A short, clear title", "Kit ideas");
            Click("POST THREAD");
            See("Label \"Kit ideas\"");
            See("More kits please");
            Click("< FEEDBACK");
            // The new thread shows up in the category list, credited to demo's player.
            See("Started by Player demo");
        }
    }
}
