using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;
using static EVTATRO.Client.UI.UiUtil;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The MESSAGES screen: the messaging hub.  Three tabs sit at the top.
    ///
    ///   MAIL    - the read-only INBOX (the system writes here; players cannot).
    ///             EMAIL items that the system sends to the reader end here too.
    ///   FRIENDS - the friends list, requests, search and the chat with a friend.
    ///   WRITE EMAIL-   write one email to a friend or to any account id.
    ///
    /// LAYOUT
    ///
    /// The screen body is the container that used to hold ONLY the MAIL panel.
    /// Now MAIL, FRIENDS and WRITE EMAIL
    /// are three siblings inside that container, with the tab row above them.
    /// The original list/detail/empty nodes keep their names, so the stylesheet
    /// and every mail flow are untouched - the tabs only show
    /// and hide the three panels.
    /// </summary>
    public sealed class InboxScreen
    {
        public event Action<int> UnreadChanged;
        public event Action<string> ToastRequested;
        public event Action<string> ProfileRequested;
        public event Action SocialChanged;

        private readonly VisualElement _root;
        private readonly GameApi _game;
        private readonly ScrollView _list;
        private readonly ScrollView _detail;
        private readonly Label _empty;
        private readonly Label _sub;
        private TextField _search;
        private string _selectedId;

        // Social tabs.
        private FriendsPanel _friends;
        private ComposePanel _compose;
        private VisualElement _mailBody;
        private VisualElement _tabRow;
        private readonly Dictionary<string, Button> _tabButtons = new Dictionary<string, Button>();
        private string _tab = "mail";
        // Reuses the MAIL filter chips, so the filter row belongs to the MAIL tab.
        private VisualElement _chipRow;

        // Search / filter state.  Search is server-side (q + kind on the inbox
        // endpoint); the debounce keeps a keystroke from firing one request each.
        private string _kind = "all";
        /// <summary>
        /// Starts on the built-in table, so the filter row already offers one chip per known kind
        /// before the first inbox response arrives.
        /// </summary>
        private ValueTuple<string, string>[] _kinds = Fallback;
        private readonly Dictionary<string, string> _labels = new Dictionary<string, string>();
        private IVisualElementScheduledItem _debounce;

        // Gates the friends-panel poll so it only runs while the screen is up.
        private bool _visible;

        public InboxScreen(VisualElement root, GameApi game, string meId)
        {
            _root = root;
            _game = game;
            _list = root.Req<ScrollView>("inb-list");
            _detail = root.Req<ScrollView>("inb-detail");
            _empty = root.Req<Label>("inb-empty");
            _sub = root.Req<Label>("inb-sub");
            ShowPlaceholder();
            BuildSocial(meId);
        }

        /// <summary>Adds the tab row and the MAIL / FRIENDS / WRITE EMAIL panels.</summary>
        private void BuildSocial(string meId)
        {
            var body = _root.Q<VisualElement>("inbox-root");
            // The mail panel is the first `inb-body` element inside `inbox-root`.
            _mailBody = body.Q<VisualElement>(null, "inb-body");

            // Tab row.
            _tabRow = TeamUi.Div("inb-tabs");
            var specs = new[] { ("mail", "MAIL"), ("friends", "FRIENDS"),
                                ("compose", "WRITE EMAIL") };
            foreach (var s in specs)
            {
                var key = s.Item1;
                var btn = TeamUi.Chip(s.Item2, () => SetTab(key));
                _tabButtons[key] = btn;
                _tabRow.Add(btn);
            }
            // Index 1 places the tab row right after the first child of `inbox-root`, above the
            // mail panel and the two panels appended below.
            body.Insert(1, _tabRow);

            // Friends panel.
            _friends = new FriendsPanel(_game, meId);
            _friends.style.display = DisplayStyle.None;
            _friends.ToastRequested += t => ToastRequested?.Invoke(t);
            _friends.ProfileRequested += id => ProfileRequested?.Invoke(id);
            _friends.Changed += () => SocialChanged?.Invoke();
            body.Add(_friends);

            // Compose panel.
            _compose = new ComposePanel(_game);
            _compose.style.display = DisplayStyle.None;
            _compose.ToastRequested += t => ToastRequested?.Invoke(t);
            _compose.Sent += () => SetTab("mail");
            body.Add(_compose);
            

            // ---- MAIL search + filter (built in code) ---------------------
            // The filter row is inserted at the top of the panel that holds
            // the mail list.
            var mailPanel = _list.parent;
            var filter = TeamUi.Div("inb-filter");

            _search = new TextField { maxLength = 40 };
            _search.AddToClassList("field");
            _search.AddToClassList("inb-search");
            _search.textEdition.placeholder = "Search mail...";
            _search.RegisterValueChangedCallback(e =>
            {
                // Re-fetch once typing pauses; never fire a request per keystroke.
                _debounce?.Pause();
                // Each keystroke pauses the pending fetch and schedules a new one, so only the
                // last change within 350 ms reaches the server.
                _debounce = _root.schedule.Execute(() => { _ = RefreshAsync(); })
                                  .StartingIn(350);
            });
            filter.Add(_search);

            _chipRow = TeamUi.Div("inb-chips");
            filter.Add(_chipRow);
            // Index 0 puts search and chips above the mail list inside the list's own parent, so
            // they hide together with the MAIL tab.
            mailPanel.Insert(0, filter);
            RenderChips();

            RefreshTabs();

            // Poll the friends panel so a new request / chat line shows up without a
            // manual refresh.  Gated on visibility AND the friends tab, so switching
            // to another tab or leaving the console stops the traffic.
            _root.schedule.Execute(() =>
            {
                // The timer ticks every 3000 ms for the screen's whole life; this check is the
                // only thing that stops the request when the screen is hidden or another tab is
                // showing.
                if (_visible && _tab == "friends") _friends.PollChatAsync();
            }).Every(3000);
        }

        // ---------------------------------------------------------------
        // MAIL filter chips

        /// <summary>The static filters first, then one chip per kind the SERVER knows.</summary>
        private ValueTuple<string, string>[] Chips() =>
            new[] { ("all", "ALL"), ("unread", "UNREAD") }.Concat(_kinds).ToArray();

        private void SetKinds(InboxKindDto[] kinds)
        {
            // A null or empty server list keeps the current chip set, so a response without kinds
            // leaves the chips on the built-in table instead of clearing them.
            if (kinds == null || kinds.Length == 0) return;
            var incoming = kinds.Select(k => (k.key, k.label)).ToArray();
            // Only rebuild when the set actually changed, so an idle poll does not
            // flicker the chip row or knock the active filter back to "all".
            if (incoming.Length == _kinds.Length
             && incoming.Zip(_kinds, (a, b) => a.Item1 == b.Item1 && a.Item2 == b.Item2).All(x => x)) return;
            _kinds = incoming;
            // Labels are rebuilt from the server list alone; KindText falls back to the built-in
            // table for any key the server omits.
            _labels.Clear();
            foreach (var k in incoming) _labels[k.Item1] = k.Item2;
            RenderChips();
        }

        private void RenderChips()
        {
            _chipRow.Clear();
            foreach (var c in Chips())
            {
                var key = c.Item1;
                // Re-renders the whole row so the highlight moves to the clicked chip, then
                // fetches again with the new kind and the current search text.
                var b = TeamUi.Chip(c.Item2, () => { _kind = key; RenderChips(); _ = RefreshAsync(); });
                b.EnableInClassList("tm-chip-on", _kind == key);
                _chipRow.Add(b);
            }
        }

        private void RefreshTabs()
        {
            foreach (var kv in _tabButtons)
                kv.Value.EnableInClassList("tm-chip-on", kv.Key == _tab);
            // Exactly one panel is shown at a time; an unknown tab key hides all three.
            _mailBody.style.display = _tab == "mail" ? DisplayStyle.Flex : DisplayStyle.None;
            _friends.style.display = _tab == "friends" ? DisplayStyle.Flex : DisplayStyle.None;
            _compose.style.display = _tab == "compose" ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>Switches between MAIL, FRIENDS and WRITE EMAIL.
        /// Leaving FRIENDS stops its poll; entering it refreshes.</summary>
        public void SetTab(string tab)
        {
            _tab = tab;
            RefreshTabs();
            // Same navigation cue the portal module tabs use, so switching between
            // MAIL / FRIENDS / WRITE EMAIL sounds like the rest of the console.
            AudioManager.Play(Sfx.UiTab, 0.6f);
            // Entering a tab reloads its data, so switching back to FRIENDS or MAIL never shows
            // stale content.
            if (tab == "friends") _friends.RefreshAsync();
            if (tab == "mail") _ = RefreshAsync();
        }

        /// <summary>Shows the console to the player; gates the friends-panel poll.</summary>
        public void SetVisible(bool v)
        {
            _visible = v;
            // Becoming visible on FRIENDS refreshes at once rather than waiting up to 3 s for the
            // next poll tick.
            if (v && _tab == "friends") _friends.RefreshAsync();
        }

        /// <summary>Opens the compose tab addressed to someone - reply, or write to a friend.</summary>
        public void OpenCompose(string accountId, string name, string subject = "")
        {
            _compose.Prefill(accountId, name, subject);
            // Prefill runs before the switch so the compose panel already shows the recipient when
            // it appears.
            SetTab("compose");
        }

        /// <summary>Jumps straight to the FRIENDS tab and opens a conversation.</summary>
        public void OpenFriend(string accountId, string name)
        {
            SetTab("friends");
            // The tab switch comes first so the conversation opens in a panel that is already
            // visible.
            _friends.SelectFriend(accountId, name);
        }

        /// <summary>Display label for an inbox kind key.  Server-supplied first
        /// (so "social", "store" and "support" read properly), then the built-in
        /// table, then SYSTEM.</summary>
        private string KindText(string kind)
        {
            // Order: server label, then built-in table, then SYSTEM. A null or empty key skips the
            // server lookup and, unless the table has it, ends as SYSTEM.
            if (!string.IsNullOrEmpty(kind) && _labels.TryGetValue(kind, out var l)) return l;
            foreach (var f in Fallback) if (f.Item1 == kind) return f.Item2;
            return "SYSTEM";
        }


        private void ShowPlaceholder()
        {
            _detail.Clear();
            var hint = new Label("Select a message to read it.");
            hint.AddToClassList("hint");
            _detail.Add(hint);
        }

        /// <summary>Fetches the inbox and repaints the list.</summary>
        public async Awaitable RefreshAsync()
        {
            // The search is sent as "" before the field exists or when it is null, so the request
            // always carries a string.
            var res = await _game.GetInboxAsync(_search?.value ?? "", _kind);
            // On failure the list, chips and badge keep their last contents.
            if (!res.Ok) return;
            SetKinds(res.Data.kinds);
            Render(res.Data);
        }

        private void Render(InboxListDto data)
        {
            _list.Clear();
            _empty.style.display = data.items.Length == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            // The wording depends on whether a filter or search is active, so an empty filtered
            // list is not mistaken for an empty inbox.
            _empty.text = _kind != "all" || !string.IsNullOrEmpty(_search?.value)
                ? "No messages match this filter."
                : "No messages yet. Training reports, match reports, condition and playstyle news, awards, season news and emails from players arrive here.";
            _sub.text = data.unread > 0 ? data.unread + " UNREAD" : "ALL READ";
            // Listeners get the server's unread count on every repaint, including repaints caused
            // by filtering.
            UnreadChanged?.Invoke(data.unread);

            foreach (var m in data.items)
            {
                var row = new Button();
                row.AddToClassList("inb-row");
                row.EnableInClassList("inb-row-unread", !m.read);
                row.EnableInClassList("inb-row-selected", m.id == _selectedId);

                var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                dot.AddToClassList("inb-dot");

                var body = new VisualElement { pickingMode = PickingMode.Ignore };
                body.AddToClassList("inb-row-body");
                var kind = new Label(KindText(m.kind)) { pickingMode = PickingMode.Ignore };
                kind.AddToClassList("inb-kind");
                kind.AddToClassList("inb-kind-" + m.kind);
                var title = new Label(m.title) { pickingMode = PickingMode.Ignore };
                title.AddToClassList("inb-row-title");
                var preview = new Label((string.IsNullOrEmpty(m.senderName) ? "" : "From " + m.senderName + ":  ") + m.preview) { pickingMode = PickingMode.Ignore };
                preview.AddToClassList("inb-row-preview");
                var date = new Label(Friendly(m.createdAt)) { pickingMode = PickingMode.Ignore };
                date.AddToClassList("inb-row-time");
                body.Add(kind); body.Add(title); body.Add(preview); body.Add(date);

                row.Add(dot);
                row.Add(body);

                // A per-row copy of the id, so each row's handler opens its own message.
                var id = m.id;
                row.clicked += () => _ = OpenAsync(id);
                _list.Add(row);
            }
        }

        private static string Friendly(string iso)
        {
            // RoundtripKind keeps a trailing "Z" as UTC, so ToLocalTime shifts it correctly. An
            // unparseable or null value shows an empty date instead of throwing.
            if (!DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t)) return "";
            return t.ToLocalTime().ToString("dd MMM  HH:mm");
        }

        /// <summary>Reads a message and clears its unread state.</summary>
        public async Awaitable OpenAsync(string id)
        {
            // Set before the fetch so the repaint after marking read highlights this row.
            _selectedId = id;
            var res = await _game.GetMessageAsync(id);
            if (!res.Ok) return;

            RenderDetail(res.Data);

            // Opening a message is "reading" it: mark it read here, and only once
            // the detail has rendered.
            if (!res.Data.read)
            {
                // Marked read only after the detail is on screen. The following refresh repaints
                // the row without its unread style, reapplies the selection and updates the badge
                // count.
                await _game.MarkReadAsync(id); // RefreshAsync() recounts the badge
                await RefreshAsync();
            }
            else
            {
                // Already-read messages trigger no refresh, so the row highlights are turned off
                // directly here.
                foreach (var c in _list.Children()) c.EnableInClassList("inb-row-selected", false);
            }
        }

        private void RenderDetail(InboxMessageDto m)
        {
            _detail.Clear();

            var title = new Label(m.title);
            title.AddToClassList("inb-title");
            _detail.Add(title);

            var when = new Label(Friendly(m.createdAt));
            when.AddToClassList("inb-time");
            _detail.Add(when);

            var r = m.report;
            // A report counts only when it has at least one module. Anything else is shown as
            // subject plus body text with optional sender and actions.
            if (r == null || r.modules == null || r.modules.Length == 0)
            {
                // Match reports, condition news and playstyle stamps carry no training
                // report - they are just a subject and a body of text.
                var head = TeamUi.Div("inb-meta");
                head.Add(TeamUi.Text(KindText(m.kind), "inb-kind", "inb-kind-" + m.kind));
                if (!string.IsNullOrEmpty(m.senderName))
                {
                    var who = m.senderName;
                    var sid = m.senderId;
                    // A sender account id makes the line open that player's
                    // TEAM PROFILE.
                    if (!string.IsNullOrEmpty(sid))
                        head.Add(TeamUi.LinkLabel("From " + who, () => ProfileRequested?.Invoke(sid)));
                    else
                        head.Add(TeamUi.Text("From " + who, "inb-from"));
                }
                _detail.Add(head);

                var body = new Label(m.body);
                body.AddToClassList("inb-body-text");
                _detail.Add(body);

                // Actions that only make sense for email and friend requests.
                var actions = TeamUi.Div("inb-actions");
                if (m.kind == "personal" && !string.IsNullOrEmpty(m.senderId))
                {
                    var sid = m.senderId;
                    var sn = m.senderName;
                    // Avoids stacking prefixes: "Re: Score" stays "Re: Score", "Score" becomes
                    // "Re: Score".
                    var subj = m.title.StartsWith("Re: ") ? m.title : "Re: " + m.title;
                    actions.Add(TeamUi.Btn("REPLY", () => OpenCompose(sid, sn, subj),
                                           "btn-primary", "btn-sm"));
                }
                if (m.kind == "friend")
                    actions.Add(TeamUi.Btn("OPEN FRIENDS", () => SetTab("friends"),
                                           "btn-primary", "btn-sm"));
                // The actions row is added only when at least one button applies, so other kinds
                // get no empty strip.
                if (actions.childCount > 0) _detail.Add(actions);
                return;
            }

            if (r.injured)
            {
                var inj = new Label("INJURY  -  " + r.injuryModule +
                    " ended the session early. Recovery time: " + r.injuryDays + " day(s). " +
                    "Visit the Doctor or Physician to speed it up.");
                inj.AddToClassList("inb-injury");
                _detail.Add(inj);
            }

            var chips = new VisualElement();
            chips.AddToClassList("pv-chips");
            chips.Add(Chip("TYPE", r.special ? "RECOVERY" : "TRAINING"));
            chips.Add(Chip("DURATION", r.totalMinutes + " min"));
            chips.Add(Chip("OVERALL", r.overallBefore + " > " + r.overallAfter));
            _detail.Add(chips);

            if (!string.IsNullOrEmpty(r.focusKind))
            {
                _detail.Add(Head(r.focusKind == "proficiency" ? "PROFICIENCY" : "PLAYSTYLE"));
                var row = new VisualElement();
                row.AddToClassList("pv-row");
                var name = new Label(r.focusName) { pickingMode = PickingMode.Ignore };
                name.AddToClassList("pv-name");
                var track = new VisualElement { pickingMode = PickingMode.Ignore };
                track.AddToClassList("pv-track");
                var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.AddToClassList("pv-fill");
                // Focus values are percentages. The bar is clamped to the track, so 62.5 fills
                // 62.5% and 130 fills 100%.
                fill.style.width = Length.Percent(Mathf.Clamp01(r.focusAfter / 100f) * 100f);
                track.Add(fill);
                var val = new Label(r.focusBefore.ToString("0.0") + "%  >  " + r.focusAfter.ToString("0.0") + "%" +
                    (r.focusKind == "proficiency" ? "   (limit " + r.focusLimit.ToString("0") + "%)" : "")) { pickingMode = PickingMode.Ignore };
                val.AddToClassList("pv-val-wide");
                row.Add(name); row.Add(track); row.Add(val);
                _detail.Add(row);

                if (r.focusUnlocked)
                {
                    var un = new Label("PLAYSTYLE UNLOCKED  -  choose it in your Locker.");
                    un.AddToClassList("inb-injury");
                    un.style.color = Palette.Accent;
                    _detail.Add(un);
                }
            }

            _detail.Add(Head("MODULES"));
            foreach (var mod in r.modules)
            {
                var row = new VisualElement();
                row.AddToClassList("inb-mod");
                row.EnableInClassList("inb-mod-skipped", mod.skipped);

                // Modules without a colour fall back to a fixed green bar.
                var col = Palette.Hex(string.IsNullOrEmpty(mod.color) ? "#00E676" : mod.color);
                var bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.AddToClassList("inb-mod-bar");
                bar.style.backgroundColor = col;

                var left = new VisualElement { pickingMode = PickingMode.Ignore };
                left.AddToClassList("inb-mod-left");
                var name = new Label(mod.name) { pickingMode = PickingMode.Ignore };
                name.AddToClassList("inb-mod-name");
                // Skipped modules show no gains; modules with none say "Condition only"; others
                // list at most the four largest gains, biggest first.
                var gains = new Label(mod.skipped
                    ? "Skipped: the session ended earlier."
                    : mod.gains.Length == 0 ? "Condition only"
                    : string.Join("   ", mod.gains.OrderByDescending(g => g.delta).Take(4)
                        .Select(g => g.label + " +" + g.delta.ToString("0.00")))) { pickingMode = PickingMode.Ignore };
                gains.AddToClassList("inb-mod-gains");
                left.Add(name); left.Add(gains);

                // Skipped modules show "-" in place of an efficiency figure.
                var eff = new Label(mod.skipped ? "-" : mod.efficiencyPercent + "%") { pickingMode = PickingMode.Ignore };
                eff.AddToClassList("inb-mod-eff");

                row.Add(bar); row.Add(left); row.Add(eff);
                _detail.Add(row);
            }

            if (r.statChanges.Length > 0)
            {
                _detail.Add(Head("SKILL CHANGES"));
                // Bars are scaled to the largest change in this report, not to an absolute scale:
                // with a largest delta of 0.8, a 0.4 change fills 50%.
                var maxDelta = r.statChanges.Max(s => s.delta);
                foreach (var s in r.statChanges)
                {
                    var row = new VisualElement();
                    row.AddToClassList("pv-row");
                    var name = new Label(s.label) { pickingMode = PickingMode.Ignore };
                    name.AddToClassList("pv-name");
                    var track = new VisualElement { pickingMode = PickingMode.Ignore };
                    track.AddToClassList("pv-track");
                    var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                    fill.AddToClassList("pv-fill");
                    // Clamp01 limits each bar to the range 0 to 100% of the track.
                    fill.style.width = Length.Percent(Mathf.Clamp01(s.delta / maxDelta) * 100f);
                    track.Add(fill);
                    var val = new Label(s.before.ToString("0.0") + "  >  " + s.after.ToString("0.0") +
                        "   (+" + s.delta.ToString("0.00") + ")") { pickingMode = PickingMode.Ignore };
                    val.AddToClassList("pv-val-wide");
                    row.Add(name); row.Add(track); row.Add(val);
                    _detail.Add(row);
                }
            }

            _detail.Add(Head("CONDITION"));
            foreach (var c in r.condition)
            {
                var row = new VisualElement();
                row.AddToClassList("kv-row");
                var key = new Label(c.name.ToUpperInvariant());
                key.AddToClassList("kv-key");
                // For Fatigue and Stress, going DOWN is the good direction.
                bool upIsGood = c.name != "Fatigue" && c.name != "Stress";
                // A zero change counts as good in both directions.
                bool good = upIsGood ? c.delta >= 0f : c.delta <= 0f;
                var val = new Label(c.before + "   >   " + c.after);
                val.AddToClassList("kv-val");
                // Changes smaller than 0.05 either way are shown in white. Otherwise the accent
                // colour marks a good change and orange a bad one: Fatigue 40 > 37 is accent,
                // Stress 20 > 25 is orange.
                val.style.color = Mathf.Abs(c.delta) < 0.05f ? Color.white
                    : good ? Palette.Accent : Palette.Hex("#FF9F43");
                row.Add(key); row.Add(val);
                _detail.Add(row);
            }
            foreach (var w in r.warnings)
            {
                var warn = new Label(w);
                warn.AddToClassList("pv-warning");
                _detail.Add(warn);
            }

            // Attached last, after every row is in place, on the training-report path only; the
            // plain-text path returns earlier.
            ScrollArrows.Attach(_detail);
        }

        private static Label Head(string text)
        {
            var l = new Label(text);
            l.AddToClassList("pv-head");
            return l;
        }

        private static VisualElement Chip(string key, string value)
        {
            var c = new VisualElement();
            c.AddToClassList("pv-chip");
            var k = new Label(key);
            k.AddToClassList("pv-chip-key");
            var v = new Label(value);
            v.AddToClassList("pv-chip-val");
            c.Add(k); c.Add(v);
            return c;
        }

        // Built-in display labels for kind keys, used only until / unless the server
        // sends its own `kinds` list.  The filter chips are built from the server
        // list, so adding a kind needs no client change; these only keep old
        // responses readable.  Unknown keys display as SYSTEM.
        private static readonly ValueTuple<string, string>[] Fallback = new[]
        {
            ("personal", "EMAIL"), ("training", "TRAINING"), ("condition", "CONDITION"),
            ("playstyle", "PLAYSTYLE"), ("personality", "PERSONALITY"),
            ("achievement", "ACHIEVEMENTS"), ("match", "MATCH"), ("team", "TEAM"),
            ("season", "SEASON"), ("league", "LEAGUE"), ("cup", "CUP"),
            ("tournament", "TOURNAMENT"), ("worldcup", "WORLD CUP"), ("arena", "ARENA"),
            ("friend", "FRIENDS"), ("social", "SOCIAL"), ("store", "STORE"),
            ("news", "NEWS"), ("support", "SUPPORT"), ("system", "SYSTEM"),
        };

    }
}
