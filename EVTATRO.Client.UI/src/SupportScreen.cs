/*
 * Builds and runs a three-tab support panel inside the given host element: a ticket list with a
 * conversation pane, a form for raising a ticket, and a contact and FAQ page. The constructor
 * builds the fixed header and tab chips, starts one load of support info and tickets, and
 * schedules an 8-second poll that refreshes only while the panel is visible on the tickets tab.
 * RefreshAsync fetches the list and the selected ticket, then redraws only when a signature of
 * that data differs from the last one. Render rebuilds the body for the current tab from the
 * cached fields. Create, reply and close/reopen share one busy flag, so a second action pressed
 * while one is pending is ignored, and each successful action ends with a refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Support: tickets the player raises and follows, FAQ and how to reach the
    /// support team.
    /// </summary>
    public sealed class SupportScreen
    {
        private readonly GameApi _game;
        /// <summary>
        /// _host is the element passed to the constructor; _body is the only part cleared and
        /// rebuilt by each render.
        /// </summary>
        private readonly VisualElement _host, _body;
        /// <summary>
        /// Holds one chip per tab, indexed in the same order as the key arrays in the constructor
        /// and RefreshTabs.
        /// </summary>
        private readonly Button[] _tabButtons = new Button[3];

        /// <summary>
        /// _tab holds "tickets", "new" or "help". _filter holds "all" or a status value that the
        /// list is matched against.
        /// </summary>
        private string _tab = "tickets", _filter = "all";
        /// <summary>
        /// Id of the ticket shown in the detail pane; 0 means none. It is set by a row click or
        /// from the id returned by CreateAsync.
        /// </summary>
        private long _selected;
        private SupportInfoDto _info;
        private TicketListDto _list;
        /// <summary>
        /// Can still hold a previously selected ticket while the new one loads, so RenderDetail
        /// compares its id with _selected.
        /// </summary>
        private TicketDto _detail;
        /// <summary>
        /// _dataSig holds the last signature built by RefreshAsync. It starts empty, so the first
        /// refresh always renders.
        /// </summary>
        private string _detailSig = "", _dataSig = "";
        /// <summary>
        /// _busy is set for the whole length of each server action.
        /// </summary>
        private bool _visible, _busy;
        /// <summary>
        /// Recreated by every RenderTickets call, so they point only at the elements currently
        /// shown.
        /// </summary>
        private VisualElement _listHost, _detailHost;
        /// <summary>
        /// Category id sent with a new ticket. It survives redraws of the new-ticket tab.
        /// </summary>
        private string _newCategory = "game";

        /// <summary>
        /// Raised only with non-empty text, through Toast.
        /// </summary>
        public event Action<string> ToastRequested;
        /// <summary>
        /// Receives the server's open count on every successful list fetch, even when nothing is
        /// redrawn.
        /// </summary>
        public event Action<int> OpenCountChanged;

        public SupportScreen(VisualElement host, GameApi game)
        {
            _host = host;
            _game = game;
            // Any existing children of the host are removed before the panel is built.
            host.Clear();

            var root = TeamUi.Div("sup-root");
            var head = TeamUi.Div("trn-header");
            var hl = TeamUi.Div();
            hl.Add(TeamUi.Text("WE ARE HERE TO HELP", "kicker"));
            hl.Add(TeamUi.Text("SUPPORT", "dash-title"));
            hl.Add(TeamUi.Text("Raise a ticket, follow its status and talk to the support team", "dash-sub"));
            head.Add(hl);
            root.Add(head);

            var tabs = TeamUi.Div("inb-tabs");
            var keys = new[] { "tickets", "new", "help" };
            var labels = new[] { "MY TICKETS", "NEW TICKET", "HELP AND CONTACT" };
            for (int i = 0; i < 3; i++)
            {
                // Copies the key for each pass so that every chip's closure captures its own tab
                // key.
                var k = keys[i];
                _tabButtons[i] = TeamUi.Chip(labels[i], () => SetTab(k));
                tabs.Add(_tabButtons[i]);
            }
            root.Add(tabs);

            _body = TeamUi.Div("sup-body");
            root.Add(_body);
            host.Add(root);

            RefreshTabs();
            // The task is discarded. The body stays empty until this load reaches its first
            // render.
            _ = LoadAllAsync();
            // The poll checks _visible and _tab on every tick. _visible starts false, so no
            // polling requests are made until SetVisible(true).
            host.schedule.Execute(() =>
            {
                if (_visible && _tab == "tickets") _ = RefreshAsync();
            }).Every(8000);
        }

        /// <summary>
        /// Becoming visible on the tickets tab triggers an immediate reload rather than waiting up
        /// to 8 seconds for the next poll.
        /// </summary>
        public void SetVisible(bool v) { _visible = v; if (v && _tab == "tickets") _ = RefreshAsync(); }
        /// <summary>
        /// Drops null or empty text, so a failed call that carries no error message shows no toast.
        /// </summary>
        private void Toast(string t) { if (!string.IsNullOrEmpty(t)) ToastRequested?.Invoke(t); }

        private void RefreshTabs()
        {
            var keys = new[] { "tickets", "new", "help" };
            for (int i = 0; i < 3; i++)
                _tabButtons[i].EnableInClassList("tm-chip-on", keys[i] == _tab);
        }

        /// <summary>
        /// Any value other than "new" or "help" renders the tickets tab. The cached data is drawn
        /// at once, and on the tickets tab a fetch follows.
        /// </summary>
        public void SetTab(string tab)
        {
            _tab = tab; RefreshTabs();
            AudioManager.Play(Sfx.UiTab, 0.6f, 1f);
            Render();
            if (tab == "tickets") _ = RefreshAsync();
        }

        /// <summary>
        /// If the info call fails, _info stays null: category titles fall back to raw ids and the
        /// new-ticket and contact hints are left out.
        /// </summary>
        private async Awaitable LoadAllAsync()
        {
            var info = await _game.GetSupportInfoAsync();
            if (info.Ok) _info = info.Data;
            await RefreshAsync();
        }

        /// <summary>Reloads the ticket list and, when one is open, that ticket.</summary>
        public async Awaitable RefreshAsync()
        {
            var res = await _game.GetTicketsAsync();
            if (res.Ok)
            {
                _list = res.Data;
                // Uses the count supplied by the server, not a count of the list entries.
                OpenCountChanged?.Invoke(res.Data.open);
            }

            // A failed detail fetch keeps whatever _detail held before.
            if (_selected > 0)
            {
                var one = await _game.GetTicketAsync(_selected);
                if (one.Ok) _detail = one.Data;
            }

            // Joins the selection, each ticket's id, status, update time and message count, the
            // open ticket's id, message count and status, and the tab. For example, with nothing
            // selected and one open ticket 5 that has 2 messages, the result has the form
            // "0|5open<time>2||tickets". Because the tab is part of the signature, switching tabs
            // forces a redraw.
            var sig = _selected + "|" + (_list == null ? "" :
                string.Join(",", _list.tickets.Select(x => $"{x.id}{x.status}{x.updatedAt}{x.messages}")))
                + "|" + (_detail == null ? "" : $"{_detail.ticket.id}:{_detail.messages.Length}{_detail.ticket.status}")
                + "|" + _tab;
            // When the signature is unchanged, the poll does not rebuild the view, so a half-typed
            // reply in the recreated text field is not wiped.
            if (sig == _dataSig) return;
            _dataSig = sig;
            Render();
        }

        private void Render()
        {
            if (_tab == "new") { RenderNew(); return; }
            if (_tab == "help") { RenderHelp(); return; }
            RenderTickets();
        }

        // ── MY TICKETS ───────────────────────────────────────

        private string CategoryTitle(string id) =>
            _info?.categories?.FirstOrDefault(c => c.id == id)?.title ?? id;

        /// <summary>
        /// Any status other than "open" or "answered", including unknown values, shows as CLOSED.
        /// </summary>
        private static string StatusText(string s) =>
            s == "open" ? "OPEN" : s == "answered" ? "ANSWERED" : "CLOSED";

        /// <summary>
        /// The CSS class uses the raw status, so styling follows whatever value the server sends.
        /// </summary>
        private static Label StatusChip(string s) =>
            TeamUi.Text(StatusText(s), "chip", "sup-status", "sup-status-" + s);

        /// <summary>
        /// Rebuilds the list and the detail pane together. Filtering is done locally, so the filter
        /// chips call this directly without a fetch.
        /// </summary>
        private void RenderTickets()
        {
            _body.Clear();
            var page = TeamUi.Div("inb-body");

            // List.
            var listCard = TeamUi.Div("card", "sup-list");
            var top = TeamUi.Div("sup-list-top");
            top.Add(TeamUi.Text("YOUR TICKETS", "card-label"));
            top.Add(TeamUi.Btn("NEW", () => SetTab("new"), "btn-primary", "btn-sm"));
            listCard.Add(top);

            var chips = TeamUi.Div("inb-chips");
            foreach (var (key, label) in new[] { ("all", "ALL"), ("open", "OPEN"),
                                                 ("answered", "ANSWERED"), ("closed", "CLOSED") })
            {
                var k = key;
                var ch = TeamUi.Chip(label, () => { _filter = k; RenderTickets(); });
                ch.EnableInClassList("tm-chip-on", _filter == key);
                chips.Add(ch);
            }
            listCard.Add(chips);

            var scroll = TeamUi.Scroll("fr-scroll");
            _listHost = TeamUi.Div();
            scroll.Add(_listHost);
            listCard.Add(scroll);
            page.Add(listCard);

            // A null list gives an empty array. The hint text then separates "not loaded yet" from
            // "no matching tickets".
            var shown = (_list?.tickets ?? Array.Empty<TicketBriefDto>())
                .Where(t => _filter == "all" || t.status == _filter).ToArray();
            if (shown.Length == 0)
                _listHost.Add(TeamUi.Text(_list == null ? "Loading..." : "No tickets here. Press NEW to ask for help.",
                                           "hint", "fr-hint"));
            foreach (var t in shown)
            {
                var id = t.id;
                var row = TeamUi.Div("sup-row");
                row.EnableInClassList("sup-row-on", id == _selected);
                var st = TeamUi.Div("sup-row-top");
                st.Add(TeamUi.Text("#" + t.id, "sup-id"));
                st.Add(TeamUi.Text(CategoryTitle(t.category).ToUpperInvariant(), "sup-cat"));
                st.Add(TeamUi.Div("ss-mc-fill"));
                st.Add(StatusChip(t.status));
                row.Add(st);
                row.Add(TeamUi.Text(t.subject, "sup-subject"));
                // Adds a "support replied" note when the last message came from staff.
                row.Add(TeamUi.Text(t.messages + " messages  -  updated " + SocialUi.Ago(t.updatedAt)
                    + (t.lastBy == "staff" ? "  -  support replied" : ""), "sup-meta"));
                row.RegisterCallback<ClickEvent>(e =>
                {
                    AudioManager.Play(Sfx.UiTab, 0.7f, 1f);
                    // Clearing _detail makes the pane show the loading hint at once. The fetch
                    // that follows then changes the signature, because _selected changed, and
                    // redraws.
                    _selected = id; _detail = null;
                    RenderTickets();
                    _ = RefreshAsync();
                });
                _listHost.Add(row);
            }

            // Detail.
            _detailHost = TeamUi.Div("card", "sup-detail");
            page.Add(_detailHost);
            RenderDetail();

            _body.Add(page);
        }

        private void RenderDetail()
        {
            _detailHost.Clear();
            // The id check stops a stale detail from an earlier selection from being shown under
            // the new one.
            if (_selected == 0 || _detail == null || _detail.ticket.id != _selected)
            {
                _detailHost.Add(TeamUi.Text(_selected == 0 ? "Select a ticket to read the conversation."
                                                             : "Loading the ticket...", "hint"));
                return;
            }

            var tk = _detail.ticket;

            var head = TeamUi.Div("sup-detail-head");
            var tit = TeamUi.Div("sup-detail-titles");
            tit.Add(TeamUi.Text("TICKET #" + tk.id + "  -  " + CategoryTitle(tk.category).ToUpperInvariant(), "card-label"));
            tit.Add(TeamUi.Text(tk.subject, "sup-detail-title"));
            head.Add(tit);
            head.Add(StatusChip(tk.status));
            _detailHost.Add(head);

            var thread = TeamUi.Scroll("sup-thread");
            foreach (var m in _detail.messages)
            {
                // The author value also picks the message's CSS class.
                var msg = TeamUi.Div("sup-msg", "sup-msg-" + m.author);
                var mh = TeamUi.Div("wc-head");
                // Staff messages show the author's name tagged SUPPORT, system messages show
                // SYSTEM and any other author shows You; only staff gets the "other" name class.
                mh.Add(TeamUi.Text(m.author == "staff" ? m.authorName + "  (SUPPORT)"
                                  : m.author == "system" ? "SYSTEM" : "You", "wc-name",
                       m.author == "staff" ? "wc-name-other" : "wc-name-mine"));
                mh.Add(TeamUi.Text(SocialUi.Ago(m.createdAt), "wc-time"));
                msg.Add(mh);
                msg.Add(TeamUi.Text(m.body, "wc-text"));
                thread.Add(msg);
            }
            _detailHost.Add(thread);
            // Scrolls to the newest message. It is deferred by 30 ms so the scroller's range
            // includes the messages just added.
            thread.schedule.Execute(() => { thread.verticalScroller.value = thread.verticalScroller.highValue; })
                  .ExecuteLater(30);

            // Closed tickets get only a reopen button, with no reply field.
            if (tk.status == "closed")
            {
                var done = TeamUi.Div("sup-closed");
                done.Add(TeamUi.Text("This ticket is closed. Reopen it if you still need help.", "hint"));
                // Passing false makes ToggleAsync send the "reopen" action.
                done.Add(TeamUi.Btn("REOPEN TICKET", () => _ = ToggleAsync(tk.id, false),
                                    "btn-primary", "btn-sm"));
                _detailHost.Add(done);
                return;
            }

            // A new field is created on each render, so text typed into it is lost whenever the
            // pane is rebuilt.
            var field = new TextField { multiline = true, maxLength = 3000 };
            field.AddToClassList("field");
            field.AddToClassList("sup-reply");
            field.textEdition.placeholder = "Write your reply...";
            _detailHost.Add(field);

            var actions = TeamUi.Div("soc-form-actions");
            actions.Add(TeamUi.Btn("CLOSE TICKET", () => _ = ToggleAsync(tk.id, true),
                                   "btn-ghost", "btn-sm"));
            // The field's text is read when the button is pressed, not when it is built.
            actions.Add(TeamUi.Btn("SEND REPLY", () => _ = ReplyAsync(tk.id, field),
                                   "btn-primary", "btn-sm"));
            _detailHost.Add(actions);
        }

        // ── NEW TICKET ───────────────────────────────────────

        private async Awaitable CreateAsync(string subject, string body)
        {
            // Shares _busy with ReplyAsync and ToggleAsync, so at most one of them is in flight at
            // a time.
            if (_busy) return;
            _busy = true;
            try
            {
                var r = await _game.CreateTicketAsync(_newCategory, subject, body);
                if (!r.Ok)
                {
                    Toast(string.IsNullOrEmpty(r.ErrorMessage) ? "Could not create the ticket." : r.ErrorMessage);
                    AudioManager.Play(Sfx.UiError, 0.7f, 1f);
                    return;
                }
                AudioManager.Play(Sfx.UiClick, 0.8f, 1f);
                Toast("Ticket created. We will answer as soon as possible.");
                // If the returned id does not parse, TryParse leaves _selected at 0 and no ticket
                // is opened.
                long.TryParse(r.Data.value, out _selected);
                _detail = null;
                // Moves to the tickets tab with the "all" filter so the new ticket is listed. No
                // Render is called here: the changed tab and selection alter the signature, so
                // RefreshAsync draws it.
                _tab = "tickets"; _filter = "all"; RefreshTabs();
                await RefreshAsync();
            }
            finally
            {
                // Runs on failure, on an early return and on an exception, so the panel never
                // stays locked.
                _busy = false;
            }
        }

        private async Awaitable ReplyAsync(long id, TextField field)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                var r = await _game.ReplyTicketAsync(id, field.value);
                if (!r.Ok) { Toast(r.ErrorMessage); AudioManager.Play(Sfx.UiError, 0.7f, 1f); return; }
                AudioManager.Play(Sfx.UiClick, 0.7f, 1f);
                // The field is cleared only after the server accepts the reply.
                field.value = "";
                await RefreshAsync();
            }
            finally
            {
                _busy = false;
            }
        }

        private async Awaitable ToggleAsync(long id, bool close)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                // Sends "close" or "reopen" as the action string.
                var r = await _game.TicketStateAsync(id, close ? "close" : "reopen");
                if (!r.Ok) { Toast(r.ErrorMessage); AudioManager.Play(Sfx.UiError, 0.7f, 1f); return; }
                // The server's own message is shown; an empty message is dropped by Toast.
                Toast(r.Data.message);
                await RefreshAsync();
            }
            finally
            {
                _busy = false;
            }
        }

        private void RenderNew()
        {
            _body.Clear();
            var card = TeamUi.Div("card", "sup-new");
            card.Add(TeamUi.Text("NEW TICKET", "card-label"));
            // Appends the open-ticket limit to the server's response-time text. Both are omitted
            // until the info has loaded.
            card.Add(TeamUi.Text(_info != null ? _info.responseTime + " You can have up to "
                + _info.maxOpenTickets + " open tickets." : "", "hint", "cp-hint"));

            card.Add(TeamUi.Text("CATEGORY", "field-label"));
            var cats = TeamUi.Div("inb-chips");
            if (_info?.categories != null)
                foreach (var c in _info.categories)
                {
                    var id = c.id;
                    // Picking a category rebuilds the whole card, including new subject and body
                    // fields.
                    var ch = TeamUi.Chip(c.title, () => { _newCategory = id; RenderNew(); });
                    ch.EnableInClassList("tm-chip-on", _newCategory == id);
                    cats.Add(ch);
                }
            card.Add(cats);
            // A category id that is not in the list, such as the default before info loads, shows
            // no hint but is still sent.
            var category = _info?.categories?.FirstOrDefault(c => c.id == _newCategory);
            if (category != null) card.Add(TeamUi.Text(category.hint, "hint", "sup-cat-hint"));

            var subject = TeamUi.Field(card, "SUBJECT", "A short summary", 80);
            card.Add(TeamUi.Text("DESCRIBE YOUR QUESTION OR PROBLEM", "field-label"));
            var bodyField = new TextField { multiline = true, maxLength = 3000 };
            bodyField.AddToClassList("field"); bodyField.AddToClassList("sup-body-field");
            card.Add(bodyField);

            var actions = TeamUi.Div("cp-actions");
            // Both values are read when the button is pressed and passed as they are. A rejection
            // shows the server's message or the fallback text.
            actions.Add(TeamUi.Btn("SUBMIT TICKET", () => _ = CreateAsync(subject.value, bodyField.value),
                                   "btn-primary", "btn-sm"));
            card.Add(actions);
            _body.Add(card);
        }

        // ── HELP AND CONTACT ─────────────────────────────────

        private void RenderHelp()
        {
            // Draws from _info only. This tab triggers no fetch, so it shows whatever has already
            // loaded.
            _body.Clear();
            var page = TeamUi.Div("inb-body");

            var contacts = TeamUi.Div("card", "sup-contact");
            contacts.Add(TeamUi.Text("CONTACT", "card-label"));
            if (_info != null)
            {
                contacts.Add(TeamUi.Text(_info.responseTime, "hint", "cp-hint"));
                foreach (var c in _info.contacts)
                {
                    var row = TeamUi.Div("sup-contact-row");
                    row.Add(TeamUi.Text(c.label.ToUpperInvariant(), "sup-contact-label"));
                    row.Add(TeamUi.Text(c.email, "sup-contact-mail"));
                    row.Add(TeamUi.Text(c.note, "sup-meta"));
                    contacts.Add(row);
                }
            }
            // The tip is shown even when no contact info is available.
            contacts.Add(TeamUi.Text("For the fastest answer open a ticket here: it keeps the whole "
                + "conversation in one place and you are told in your inbox when we reply.",
                                      "hint", "sup-tip"));
            page.Add(contacts);

            var faq = TeamUi.Div("card", "sup-faq");
            faq.Add(TeamUi.Text("FREQUENT QUESTIONS", "card-label"));
            var scroll = TeamUi.Scroll("fr-scroll");
            if (_info?.faq != null)
                foreach (var f in _info.faq)
                {
                    var item = TeamUi.Div("sup-faq-item");
                    var q = TeamUi.Text(f.question, "sup-faq-q");
                    var a = TeamUi.Text(f.answer, "sup-faq-a");
                    // Answers start hidden; clicking the item shows or hides its answer.
                    a.style.display = DisplayStyle.None;
                    item.Add(q); item.Add(a);
                    item.RegisterCallback<ClickEvent>(_ =>
                    {
                        // Reads the current display style to decide the toggle, and keeps the open
                        // class in step with it.
                        var open = a.style.display == DisplayStyle.None;
                        a.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
                        item.EnableInClassList("sup-faq-open", open);
                    });
                    scroll.Add(item);
                }
            faq.Add(scroll);
            page.Add(faq);

            _body.Add(page);
        }
    }
}
