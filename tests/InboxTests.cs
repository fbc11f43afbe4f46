// Messages: read and filter mail, reply, friends and their chat, write an email, through
// the UI against the game-server stand-in.
using System;
using GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine.UIElements;
using Xunit;
using static EVTATRO.Tests.Harness;

namespace EVTATRO.Tests
{
    /// <summary>
    /// The class joins the engine collection because the engine and the server address are shared
    /// by the whole process.
    /// </summary>
    [Collection("Engine")]
    public class InboxTests : IDisposable
    {
        /// <summary>
        /// Carol and dave get no character; they only feed the request and block lists in the
        /// decline test.
        /// </summary>
        private readonly WebApplication _server = StartServer("demo:password123", "bob:password123", "carol:password123", "dave:password123");
        private readonly State _state;
        /// <summary>
        /// These are the live Account objects in the server's state, so tests can set up social
        /// data and check what the UI changed through them.
        /// </summary>
        private readonly Account _demo, _bob;

        public InboxTests()
        {
            _state = _server.Services.GetRequiredService<State>();
            GiveCharacter(_server, "demo");
            GiveCharacter(_server, "bob");
            _demo = _state.FindAccount("demo");
            _bob = _state.FindAccount("bob");
            Boot();
            ToLogin();
        }

        public void Dispose() => Stop(_server);

        /// <summary>
        /// Puts a personal mail from bob into demo's mailbox under the state lock, as if bob had
        /// sent it.
        /// </summary>
        private void MailFromBob(string subject, string body)
        {
            lock (_state.Lock) _state.DeliverMail(_demo, "personal", "Player bob", _bob.Id, subject, body);
        }

        // The Messages section opens on MAIL; Home slides out first.
        private static void OpenTab(string tab)
        {
            Click("nav-inbox");
            See("#inb-sub");
            Assert.True(RunUntil(() => !UiDriver.Screen().Contains("#section-home"), 5));
            // MAIL is already the open tab, so it is not clicked.
            if (tab != "MAIL") Click(tab);
        }

        // Bob's mail as its list row shows it.
        private const string HelloRow = "\"From Player bob:  Fancy a match?\"";

        [Fact]
        public void Mail_is_searched_filtered_by_kind_and_unread_and_read()
        {
            MailFromBob("Hello", "Fancy a match?");
            lock (_state.Lock) _state.DeliverMail(_demo, "training", "Training Staff", "", "Rest day", "No session today.");
            ToDashboard("demo");
            OpenTab("MAIL");
            See(HelloRow);
            // The TRAINING filter hides bob's personal mail and keeps the training one.
            Click("TRAINING");
            Assert.True(RunUntil(() => !UiDriver.Screen().Contains(HelloRow), 5), UiDriver.Screen());
            Assert.Contains("\"Rest day\"", UiDriver.Screen());
            Click("ALL");
            // "match" is found in bob's body "Fancy a match?" but nowhere in "Rest day" or "No
            // session today.", so only bob's row remains.
            Set("inb-search", "match");
            Assert.True(RunUntil(() => !UiDriver.Screen().Contains("\"Rest day\""), 5), UiDriver.Screen());
            Click("Hello");
            See("\"From Player bob\"");
            // After bob's mail is read, one unread remains: the training mail.
            See("#inb-sub \"1 UNREAD\"");
            // The search is cleared first so that UNREAD filters both mails: it hides the read
            // Hello and keeps Rest day.
            Set("inb-search", "");
            Click("UNREAD");
            Assert.True(RunUntil(() => !UiDriver.Screen().Contains(HelloRow), 5), UiDriver.Screen());
            Assert.Contains("\"Rest day\"", UiDriver.Screen());
        }

        [Fact]
        public void Reply_writes_back_to_the_sender()
        {
            MailFromBob("Hello", "Fancy a match?");
            ToDashboard("demo");
            OpenTab("MAIL");
            Click("Hello");
            Click("REPLY");
            // The reply form comes prefilled with the sender as recipient and "Re: " before the
            // subject.
            See("=Player bob");
            See("=Re: Hello");
            Set("cp-body", "Tonight at eight.");
            Click("SEND EMAIL");
            See("#toast \"Email sent.\"");
            // The check reads bob's mailbox in the server's state, with demo as the sender.
            lock (_state.Lock)
                Assert.Contains(_bob.Social.Mail, m => m.Subject == "Re: Hello" && m.Body == "Tonight at eight." && m.FromAccountId == _demo.Id);
        }

        [Fact]
        public void A_friend_request_is_accepted_then_chat_and_profile_open()
        {
            // An account's Requested list holds those it has asked, so this is a pending request
            // from bob to demo.
            lock (_state.Lock) _bob.Social.Requested.Add(_demo);
            ToDashboard("demo");
            OpenTab("FRIENDS");
            Click("ACCEPT");
            See("\"FRIENDS  1\"");
            // The chat line is added while the client runs; it should show when the friend's chat
            // opens.
            lock (_state.Lock)
                _state.Social.FriendChat.Add(new SocialChatLine { Id = _state.Social.NextId(), From = _bob, To = _demo, Text = "Hi from bob", At = DateTime.UtcNow });
            // The friend row is found by its text, built from ST and bob's overall as the server
            // holds it.
            Click("ST  |  OVR " + _bob.Players[0].Character.overall);
            See("\"Hi from bob\"");
            Set("wc-input", "Hello friend");
            Click("SEND");
            See("\"Hello friend\"");
            lock (_state.Lock) Assert.Contains(_state.Social.FriendChat, l => l.From == _demo && l.To == _bob && l.Text == "Hello friend");
            Click("VIEW PROFILE");
            See("PLAYER PROFILE");
        }

        [Fact]
        public void Decline_cancel_and_unblock_clear_their_rows()
        {
            // One incoming request, one sent and one block give exactly one row under each
            // heading.
            Account carol = _state.FindAccount("carol"), dave = _state.FindAccount("dave");
            lock (_state.Lock)
            {
                carol.Social.Requested.Add(_demo);
                _demo.Social.Requested.Add(_bob);
                _demo.Social.Blocked.Add(dave);
            }
            ToDashboard("demo");
            OpenTab("FRIENDS");
            See("\"SENT REQUESTS\"");
            Click("DECLINE");
            // The quotes in "\"REQUESTS\"" keep the "SENT REQUESTS" heading from matching, so only
            // the incoming list has to vanish.
            Assert.True(RunUntil(() => !UiDriver.Screen().Contains("\"REQUESTS\""), 5), UiDriver.Screen());
            Click("CANCEL");
            Assert.True(RunUntil(() => !UiDriver.Screen().Contains("\"SENT REQUESTS\""), 5), UiDriver.Screen());
            Click("UNBLOCK");
            Assert.True(RunUntil(() => !UiDriver.Screen().Contains("\"BLOCKED\""), 5), UiDriver.Screen());
            // Every action must also have cleared its list in the server's state, not just on
            // screen.
            lock (_state.Lock)
            {
                Assert.Empty(carol.Social.Requested);
                Assert.Empty(_demo.Social.Requested);
                Assert.Empty(_demo.Social.Blocked);
            }
        }

        [Fact]
        public void An_email_by_name_needs_a_known_player()
        {
            ToDashboard("demo");
            OpenTab("WRITE EMAIL");
            Set("e.g. Jordan Lee", "nobody");
            Set("What is this about?", "Match");
            Set("cp-body", "Tonight?");
            Click("SEND EMAIL");
            // An unknown name is refused, but the subject and body stay filled, so only the
            // recipient is typed again; the assertion below relies on them staying.
            See("#toast \"No player found with that name.\"");
            Set("e.g. Jordan Lee", "bob");
            Click("SEND EMAIL");
            See("#toast \"Email sent.\"");
            // After sending, the test waits for the Messages header to show again.
            See("#inb-sub");
            lock (_state.Lock) Assert.Contains(_bob.Social.Mail, m => m.Subject == "Match" && m.Body == "Tonight?");
        }
    }
}
