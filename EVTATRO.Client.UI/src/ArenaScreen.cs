/*
 * Builds and runs a six-tab UI Toolkit screen for friendlies between teams: a challenge board with
 * panels to issue challenges and list the team's own friendlies, then fixtures, rankings,
 * milestones, a hall of records and a shared chat, all fed by GameApi calls. The constructor
 * builds every view once and starts three scheduled timers: a one-second countdown tick, an
 * eight-second board refresh and a three-second chat poll, the last two running only while the
 * screen is visible. Each other tab fetches its data when it is shown on a visible screen. The
 * board reloads on SetVisible(true) and after each successful accept, cancel or issue. A shared
 * _busy flag keeps those three requests from overlapping and pauses the timed refresh, while
 * toasts and match-open requests go to the host through the two events.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Game.Contracts;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The Arena: friendlies between teams. A captain (or vice captain) of any
    /// team can ISSUE a challenge; captains/vice captains of other teams can
    /// ACCEPT it. Friendlies never change the season.
    ///
    /// Six tabs, one header card reused across them.
    /// </summary>
    public sealed class ArenaScreen
    {
        /// <summary>
        /// Container every view is built into; its scheduler also runs the screen's timers.
        /// </summary>
        private readonly VisualElement _root;
        private readonly GameApi _game;
        private readonly string _accountId;

        /// <summary>
        /// Raised with text to show as a toast, both for confirmations and for the server's error
        /// messages.
        /// </summary>
        public event Action<string> ToastRequested;

        // ---- tabs --------------------------------------------------------------

        private readonly Dictionary<string, Button> _tabs = new Dictionary<string, Button>();
        private readonly Dictionary<string, VisualElement> _views = new Dictionary<string, VisualElement>();
        /// <summary>
        /// Id of the active tab; the timers and RefreshAsync read it to decide whether chat or
        /// fixtures should load too.
        /// </summary>
        private string _tab = "board";

        // ---- state -------------------------------------------------------------

        private bool _visible;
        /// <summary>
        /// True while an accept, cancel or issue request is in flight: a second request returns at
        /// once, the timed refresh is skipped, and buttons rendered meanwhile come out disabled.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Last arena state returned by the server; stays null until the first successful refresh,
        /// and every render method reads it.
        /// </summary>
        private ArenaStateDto _state;
        private Label _seasonLine;
        private Label _roleChip;

        // ---- board tab ---------------------------------------------------------

        private VisualElement _boardList;
        private VisualElement _issueBox;
        private VisualElement _mineList;
        /// <summary>
        /// Slot timestamp chosen in the issue panel; it survives board re-renders so the chosen day
        /// stays highlighted, and is cleared after a challenge is issued.
        /// </summary>
        private string _pickedSlot;
        /// <summary>
        /// Recreated by each RenderIssue call, so text typed here does not carry over when the
        /// board is rebuilt.
        /// </summary>
        private TextField _message;
        /// <summary>
        /// Pairs each board row's countdown label with that challenge's expiry text; RenderBoard
        /// rebuilds it and Tick rewrites the labels every second.
        /// </summary>
        private readonly List<(Label label, string expiresAt)> _countdowns = new List<(Label, string)>();
        /// <summary>
        /// Signature of the state the board was last drawn from (see StateSignature); when it is
        /// unchanged, a non-forced refresh skips rebuilding the board.
        /// </summary>
        private string _boardSig = "";

        // ---- fixtures tab ------------------------------------------------------

        private VisualElement _fxLive, _fxUp, _fxRecent;
        /// <summary>
        /// Signature of the last rendered fixtures lists, used the same way to skip redraws.
        /// </summary>
        private string _fxSig = "";
        /// <summary>
        /// Raised with a match id when a live or finished fixture, or a hall record tied to a
        /// match, is chosen.
        /// </summary>
        public event Action<long> OpenMatchRequested;

        // ---- rankings tab ------------------------------------------------------

        private VisualElement _rkChips, _rkRows, _rkControls;
        /// <summary>
        /// Current rankings query: kind "player" or "team", a stat id, and scope "all" or "season",
        /// passed as-is to GetArenaRankingsAsync.
        /// </summary>
        private string _rkKind = "player", _rkStat = "goals", _rkScope = "all";
        private ArenaRankingDto _rank;

        // ---- milestones / hall -------------------------------------------------

        private VisualElement _msBody, _hallBody;

        // ---- chat --------------------------------------------------------------

        private VisualElement _chatList;
        private TextField _chatInput;
        /// <summary>
        /// Local chat history shared by polls and rendering; PollChatAsync trims it to the newest
        /// 60 messages.
        /// </summary>
        private readonly List<ArenaChatMessageDto> _chat = new List<ArenaChatMessageDto>();
        /// <summary>
        /// Chat cursor: the lastId from the last accepted poll, 0 before any, sent as "since" on
        /// the next poll.
        /// </summary>
        private long _chatLast;

        // ---- tokens -----------------------------------------------------------

        private static readonly Color Green = new Color(0f, 0.90f, 0.46f);
        private static readonly Color Amber = new Color(0.96f, 0.77f, 0.32f);
        private static readonly Color Blue = new Color(0.24f, 0.65f, 1f);
        private static readonly Color Red = new Color(1f, 0.36f, 0.43f);

        public ArenaScreen(VisualElement root, GameApi game, string accountId)
        {
            _root = root;
            _game = game;
            _accountId = accountId;
            // Views must exist before the timers start, since Tick walks _countdowns and the
            // refresh and poll write into these views.
            Build();
            // the countdowns tick once a second; the board itself only reloads
            // every few seconds (or when the screen is shown).
            _root.schedule.Execute(Tick).Every(1000);
            // The timed refresh is not forced, so the header updates every time but the board is
            // rebuilt only when StateSignature changes.
            _root.schedule.Execute(() => { if (_visible && !_busy) RefreshAsync(false); }).Every(8000);
            // Chat is polled only while its tab is active, so messages posted meanwhile arrive on
            // the next poll after the tab is opened.
            _root.schedule.Execute(() => { if (_visible && _tab == "chat") PollChatAsync(); }).Every(3000);
        }

        /// <summary>
        /// Showing forces a full board render; hiding only stops the refresh and chat timers, while
        /// the countdown tick keeps running.
        /// </summary>
        public void SetVisible(bool v)
        {
            _visible = v;
            if (v) RefreshAsync(forced: true);
        }

        private void Toast(string t) => ToastRequested?.Invoke(t);

        private static VisualElement Div(params string[] c) => TeamUi.Div(c);

        private static Label Text(string t, params string[] c) => TeamUi.Text(t, c);

        // ============================================================ build

        private void Build()
        {
            _root.AddToClassList("ar-root");

            // header card
            VisualElement head = Div("tm-header");
            VisualElement left = Div();
            left.Add(Text("FRIENDLY MATCHES", "kicker"));
            left.Add(Text("ARENA", "dash-title"));
            _seasonLine = Text("Challenge other teams to friendlies. They never change your season.", "dash-sub");
            left.Add(_seasonLine);
            head.Add(left);

            VisualElement right = Div("ar-head-right");
            _roleChip = TeamUi.Chip2("", true);
            right.Add(_roleChip);
            head.Add(right);
            _root.Add(head);

            // tabs
            VisualElement tabs = Div("tm-tabs");
            // Each tuple gives a tab id and its caption; the id becomes the key in _tabs and the
            // argument to ShowTab.
            foreach (var (key, label) in new[] { ("board", "CHALLENGE BOARD"), ("fixtures", "FIXTURES"), ("rankings", "RANKINGS"), ("milestones", "MILESTONES"), ("hall", "HALL OF FAME"), ("chat", "CHAT") })
            {
                // Local copy captured by the click handler so each button opens its own tab.
                string k = key;
                Button b = new Button(() => ShowTab(k));
                b.AddToClassList("tm-tab");
                b.Add(Text(label, "tm-tab-text"));
                _tabs[k] = b;
                tabs.Add(b);
            }
            _root.Add(tabs);

            _views["board"] = BuildBoard();
            _views["fixtures"] = BuildFixtures();
            _views["rankings"] = BuildRankings();
            _views["milestones"] = BuildMilestones();
            _views["hall"] = BuildHall();
            _views["chat"] = BuildChat();
            // All six views sit in the root at once; ShowTab hides all but one through the display
            // style.
            foreach (var v in _views.Values) _root.Add(v);
            // Runs before _visible can be true, so here it only sets the layout and loads no data.
            ShowTab("board");
        }

        private void ShowTab(string key)
        {
            _tab = key;
            foreach (var kv in _tabs) kv.Value.EnableInClassList("tm-tab-on", kv.Key == key);
            foreach (var kv in _views)
            {
                bool on = kv.Key == key;
                kv.Value.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                // Only the view being shown is animated in.
                if (on) SeasonUi.AnimateIn(kv.Value);
            }
            // While hidden, only the layout changes and loading waits for a later ShowTab call.
            // The board has no case below because RefreshAsync and its timer keep it current.
            if (!_visible) return;
            switch (key)
            {
                case "fixtures": LoadFixturesAsync(); break;
                case "rankings": LoadRankingsAsync(); break;
                case "milestones": LoadMilestonesAsync(); break;
                case "hall": LoadHallAsync(); break;
                case "chat": PollChatAsync(); break;
            }
        }

        // ============================================================ BOARD

        private async Awaitable RefreshAsync(bool forced)
        {
            // State is fetched from the server on every call; the method returns before rendering
            // when the request fails or returns no data.
            ApiResult<ArenaStateDto> res = await _game.GetArenaStateAsync();
            // On failure the previous state and views stay as they were, with no toast.
            if (!res.Ok || res.Data == null) return;
            _state = res.Data;
            // The header is redrawn on every successful refresh, even when the board is not.
            RenderHeader();
            string sig = StateSignature(_state);
            // Forced calls come from SetVisible and after actions, so the board redraws then even
            // when nothing in the signature changed.
            if (forced || sig != _boardSig)
            {
                _boardSig = sig;
                RenderBoard();
            }
            // While on the fixtures tab, each refresh also reloads fixtures; LoadFixturesAsync's
            // own signature keeps unchanged lists from being redrawn.
            if (_tab == "fixtures") LoadFixturesAsync();
        }

        /// <summary>
        /// Joins the fields whose change should redraw the board: team, role, season count, each
        /// open challenge's id and acceptability, each own friendly's id and status, and each
        /// slot's time and availability. Values are appended with no separators, so board entries
        /// 12 and 3 that can both be accepted add "12True3True". Other fields, such as a
        /// challenge's message, do not cause a redraw on their own.
        /// </summary>
        private static string StateSignature(ArenaStateDto s)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(s.teamId).Append(s.role).Append(s.usedThisSeason);
            foreach (var b in s.board) sb.Append(b.id).Append(b.canAccept);
            foreach (var m in s.mine) sb.Append(m.id).Append(m.status);
            foreach (var sl in s.slots) sb.Append(sl.at).Append(sl.ok);
            return sb.ToString();
        }

        private void RenderHeader()
        {
            ArenaStateDto s = _state;
            // Without a team the header shows only the no-team text, and the role and season count
            // are not read.
            if (!s.hasTeam)
            {
                _roleChip.text = "NO TEAM";
                _seasonLine.text = "Join or create a team to take part in friendlies.";
                return;
            }
            // The server's role "captain" or "vice" gets its own label; any other value shows
            // PLAYER.
            string role = s.role == "captain" ? "CAPTAIN" : s.role == "vice" ? "VICE CAPTAIN" : "PLAYER";
            _roleChip.text = s.teamName.ToUpperInvariant() + "  |  " + role;
            // With usedThisSeason 2 and maxPerSeason 5 this reads "Friendlies this season: 2 of 5"
            // followed by the fixed notes.
            _seasonLine.text = "Friendlies this season: " + s.usedThisSeason + " of " + s.maxPerSeason +
                               "   |   one per week   |   no effect on your season";
        }

        /// <summary>
        /// Builds only the empty containers; RenderBoard, RenderIssue and RenderMine fill them from
        /// _state.
        /// </summary>
        private VisualElement BuildBoard()
        {
            VisualElement view = Div("ar-view", "ar-board");

            // left: the open challenges of every team.
            VisualElement board = Div("card", "ar-card", "ar-board-left");
            board.Add(Text("OPEN CHALLENGES", "card-label"));
            board.Add(Text(
                "Any team can accept an open challenge. Only a captain or a vice captain can accept or issue one. " +
                "A challenge disappears after 5 hours.", "pd-small"));
            _boardList = Div("ar-list");
            board.Add(_boardList);
            view.Add(board);

            // right: issue + the team's own friendlies.
            VisualElement right = Div("ar-board-right");

            VisualElement issue = Div("card", "ar-card", "ar-issue");
            issue.Add(Text("ISSUE A CHALLENGE", "card-label"));
            _issueBox = Div();
            issue.Add(_issueBox);
            right.Add(issue);

            VisualElement mine = Div("card", "ar-card", "ar-mine");
            mine.Add(Text("YOUR FRIENDLIES", "card-label"));
            _mineList = Div("ar-list");
            mine.Add(_mineList);
            right.Add(mine);

            view.Add(right);
            return view;
        }

        private void RenderBoard()
        {
            ArenaStateDto s = _state;
            // Countdown pairs are cleared together with the rows, so Tick stops writing to labels
            // whose rows have just been removed.
            _countdowns.Clear();

            _boardList.Clear();
            int delay = 0;
            // At most 8 challenges get rows; with 11 on the board, 8 rows appear and the note
            // below reads "+3 more challenges".
            foreach (ArenaChallengeDto ch in System.Linq.Enumerable.Take(s.board, 8))
            {
                VisualElement row = Div("ar-row");
                row.Add(SeasonUi.Crest(ch.teamShort, ch.color1, ch.color2, 0, "ar-crest"));

                VisualElement info = Div("ar-row-info");
                VisualElement top = Div("ar-row-top");
                top.Add(Text(ch.teamName, "ar-row-name"));
                top.Add(TeamUi.Chip2("OVR " + ch.overall, false));
                info.Add(top);
                info.Add(Text(SeasonUi.LocalTime(ch.scheduledAt, "ddd dd MMM  HH:mm") +
                              (string.IsNullOrEmpty(ch.message) ? "" : "   -   " + ch.message), "ar-row-sub"));
                row.Add(info);

                VisualElement side = Div("ar-row-side");
                // Starts empty; the Tick call at the end of RenderBoard fills in the time.
                Label count = Text("", "ar-countdown");
                _countdowns.Add((count, ch.expiresAt));
                side.Add(count);

                // The team's own challenge gets a tag instead of an accept button.
                if (ch.mine)
                {
                    side.Add(Text("YOUR CHALLENGE", "ar-own"));
                }
                else
                {
                    long id = ch.id;
                    Button accept = TeamUi.Btn("ACCEPT", () => AcceptAsync(id), "btn-primary", "btn-sm", "ar-accept");
                    // Disabled when the server reports the team cannot accept or a request is
                    // already running; the server's reason becomes the tooltip.
                    accept.SetEnabled(ch.canAccept && !_busy);
                    if (!ch.canAccept && !string.IsNullOrEmpty(ch.reason)) accept.tooltip = ch.reason;
                    side.Add(accept);
                }
                row.Add(side);

                // The same reason is set on the whole row so hovering anywhere on it explains why
                // accepting is blocked.
                if (!ch.mine && !ch.canAccept && !string.IsNullOrEmpty(ch.reason)) row.tooltip = ch.reason;

                row.AddToClassList("ar-in");
                // Staggered entry: row n loses "ar-in" after 30 + 50n ms, so rows 0, 1 and 2
                // animate in at 30, 80 and 130 ms.
                row.schedule.Execute(() => row.RemoveFromClassList("ar-in")).ExecuteLater(30 + 50 * delay++);

                _boardList.Add(row);
            }

            if (s.board.Length == 0)
            {
                _boardList.Add(Text("No open challenges right now. Issue one: another team will find it here.", "hint"));
            }
            else if (s.board.Length > 8)
            {
                _boardList.Add(Text("+" + (s.board.Length - 8) + " more challenges. Accept or wait for some to expire.", "pd-small"));
            }

            RenderIssue();
            RenderMine();
            // Ticks at once so the new countdown labels show a time immediately instead of after
            // up to a second.
            Tick();
        }

        private void RenderIssue()
        {
            ArenaStateDto s = _state;
            _issueBox.Clear();

            // Only a team member whose state has canManage set gets slot buttons, a message field
            // and the issue button; everyone else gets a hint.
            if (!s.hasTeam)
            {
                _issueBox.Add(Text("Join a team first. Friendlies are played by teams.", "hint"));
                return;
            }
            if (!s.canManage)
            {
                _issueBox.Add(Text("Only your captain or vice captain can issue or accept challenges. " +
                                   "You can watch the board and the fixtures.", "hint"));
                return;
            }

            _issueBox.Add(Text("Pick the day. Friendlies kick off at a fixed time, away from official matches.", "pd-small"));

            VisualElement slots = Div("ar-slots");
            // One button per slot offered by the server; unavailable slots are disabled and show
            // the server's reason as a tooltip.
            foreach (ArenaSlotDto sl in s.slots)
            {
                string at = sl.at;
                // Picking a day only moves the highlight through RenderIssueSlots instead of
                // rebuilding the panel, so the message field keeps its text.
                Button b = new Button(() => { _pickedSlot = at; RenderIssueSlots(slots); });
                b.AddToClassList("ar-slot");
                b.EnableInClassList("ar-slot-on", _pickedSlot == at);
                b.SetEnabled(sl.ok);
                b.tooltip = sl.ok ? "" : sl.reason;
                b.Add(Text(SeasonUi.LocalTime(sl.at, "ddd dd MMM"), "ar-slot-day"));
                b.Add(Text(SeasonUi.LocalTime(sl.at, "HH:mm"), "ar-slot-time"));
                slots.Add(b);
            }
            if (s.slots.Length == 0) slots.Add(Text("No day is available right now.", "hint"));
            _issueBox.Add(slots);

            _message = new TextField { maxLength = 80 };
            _message.AddToClassList("field");
            _message.textEdition.placeholder = "A short message (optional)";
            _issueBox.Add(_message);

            Button issue = TeamUi.Btn("ISSUE CHALLENGE", () => IssueAsync(), "btn-primary", "btn-block");
            issue.style.marginTop = 8;
            // Disabled while a request runs or once the season allowance is used up (for example 5
            // of 5); any other refusal comes back through the error toast in IssueAsync.
            issue.SetEnabled(!_busy && s.usedThisSeason < s.maxPerSeason);
            _issueBox.Add(issue);

            if (s.usedThisSeason >= s.maxPerSeason)
                _issueBox.Add(Text("All " + s.maxPerSeason + " friendlies of this season are used.", "lk-line-warn"));
        }

        /// <summary>
        /// Matches slot buttons to _state.slots by position, which relies on RenderIssue adding
        /// them in the same order. When there are no slots, the only child is the hint label, and
        /// the length check leaves it alone.
        /// </summary>
        private void RenderIssueSlots(VisualElement slots)
        {
            int i = 0;
            foreach (VisualElement child in slots.Children())
            {
                if (i < _state.slots.Length) child.EnableInClassList("ar-slot-on", _state.slots[i].at == _pickedSlot);
                i++;
            }
        }

        private void RenderMine()
        {
            _mineList.Clear();
            ArenaStateDto s = _state;
            foreach (ArenaChallengeDto ch in s.mine)
            {
                VisualElement row = Div("ar-mini");
                // Only status "accepted" counts as arranged; any other status is shown as open and
                // waiting.
                bool played = ch.status == "accepted";
                // If the team issued this challenge, the opponent is the accepting team
                // (acceptedName); otherwise the issuing team (teamName) is the opponent, so each
                // side sees the other's name.
                string what = played ? (ch.mine && ch.teamId == s.teamId ? ch.acceptedName : ch.teamName) : "Waiting for an opponent";
                row.Add(Text(SeasonUi.LocalTime(ch.scheduledAt, "ddd dd MMM HH:mm"), "ar-mini-time"));
                row.Add(Text(played ? "vs " + what : what, "ar-mini-text"));
                Label tag = TeamUi.Chip2(played ? "ARRANGED" : "OPEN", played);
                row.Add(tag);
                // A cancel button appears only on open challenges that the team itself issued, and
                // only for members who can manage.
                if (!played && ch.teamId == s.teamId && s.canManage)
                {
                    long id = ch.id;
                    row.Add(TeamUi.Btn("CANCEL", () => CancelAsync(id), "btn-ghost", "btn-sm"));
                }
                _mineList.Add(row);
            }
            if (s.mine.Length == 0)
                _mineList.Add(Text("Nothing planned. Accept a challenge or issue your own.", "pd-small"));
        }

        private void Tick()
        {
            // Compared in UTC, and each expiry is converted to UTC before subtracting.
            DateTime now = DateTime.UtcNow;
            foreach (var (label, expires) in _countdowns)
            {
                // Parsed with invariant culture and round-trip kind, so a trailing Z or offset in
                // the text is honoured; text that fails to parse leaves its label unchanged.
                if (!DateTime.TryParse(expires, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out DateTime when)) continue;
                TimeSpan left = when.ToUniversalTime() - now;
                if (left.TotalSeconds <= 0) label.text = "EXPIRED";
                else
                {
                    // Hours appear only from one hour up: 2h 5m 9s left shows "OPEN 2H 05M 09S",
                    // and 12m 3s left shows "OPEN 12M 03S".
                    string t = left.TotalHours >= 1
                        ? ((int)left.TotalHours) + "H " + left.Minutes.ToString("00") + "M " + left.Seconds.ToString("00") + "S"
                        : left.Minutes.ToString("00") + "M " + left.Seconds.ToString("00") + "S";
                    label.text = "OPEN " + t;
                }
                // Under 30 minutes left, and any expired challenge, gets the low-time style.
                label.EnableInClassList("ar-countdown-low", left.TotalMinutes < 30);
            }
        }

        private async Awaitable AcceptAsync(long id)
        {
            if (_busy) return;
            _busy = true;
            ApiResult<ArenaResultDto> res = await _game.AcceptChallengeAsync(id);
            // Cleared before the result is handled, so the forced refresh below renders the
            // buttons enabled again.
            _busy = false;
            if (!res.Ok) { Toast(res.ErrorMessage); return; }
            Toast("Challenge accepted. The friendly is in your fixtures.");
            // Forced so the board, the issue panel and the own-friendlies list are all rebuilt
            // from the new state.
            await RefreshAsync(true);
        }

        private async Awaitable CancelAsync(long id)
        {
            if (_busy) return;
            _busy = true;
            ApiResult<ArenaResultDto> res = await _game.CancelChallengeAsync(id);
            _busy = false;
            if (!res.Ok) { Toast(res.ErrorMessage); return; }
            Toast("Challenge withdrawn.");
            await RefreshAsync(true);
        }

        private async Awaitable IssueAsync()
        {
            if (_busy) return;
            // A day must be chosen first; the message is optional and is sent as an empty string
            // when the field is absent or empty.
            if (string.IsNullOrEmpty(_pickedSlot)) { Toast("Pick a day for the friendly first."); return; }
            _busy = true;
            ApiResult<ArenaResultDto> res = await _game.IssueChallengeAsync(_pickedSlot, _message?.value ?? "");
            _busy = false;
            if (!res.Ok) { Toast(res.ErrorMessage); return; }
            // The stated duration comes from the state loaded before the challenge was issued.
            Toast("Challenge issued. It stays open for " + _state.challengeHours + " hours.");
            // Cleared before the refresh, so the rebuilt slot buttons have none highlighted.
            _pickedSlot = null;
            await RefreshAsync(true);
        }

        // ============================================================ FIXTURES

        private VisualElement BuildFixtures()
        {
            VisualElement view = Div("ar-view", "ar-fixtures");

            // Three columns; the index picks which field keeps that column's list for
            // LoadFixturesAsync.
            foreach (var (title, col) in new[] { ("LIVE NOW", 0), ("UPCOMING", 1), ("RESULTS", 2) })
            {
                VisualElement card = Div("card", "ar-card", "ar-fx-col");
                card.Add(Text(title, "card-label"));
                VisualElement list = Div("ar-list");
                card.Add(list);
                if (col == 0) _fxLive = list; else if (col == 1) _fxUp = list; else _fxRecent = list;
                view.Add(card);
            }
            return view;
        }

        private async Awaitable LoadFixturesAsync()
        {
            ApiResult<ArenaFixturesDto> res = await _game.GetArenaFixturesAsync();
            if (!res.Ok || res.Data == null) return;
            ArenaFixturesDto f = res.Data;
            // Builds a signature from ids and statuses of live and upcoming matches and from the
            // recent matches' id and goal fields; the early return below skips the redraw when it
            // matches the last one.
            string sig = string.Join(",", System.Linq.Enumerable.Select(f.live, m => m.id.ToString() + m.status)) + "|" +
                         string.Join(",", System.Linq.Enumerable.Select(f.upcoming, m => m.id.ToString() + m.status)) + "|" +
                         string.Join(",", System.Linq.Enumerable.Select(f.recent, m => m.id + m.homeGoals + m.awayGoals));
            if (sig == _fxSig) return;
            _fxSig = sig;
            Fill(_fxLive, f.live, "No friendly is being played right now.");
            Fill(_fxUp, f.upcoming, "No friendly is arranged. Accept a challenge on the board.");
            Fill(_fxRecent, f.recent, "No friendly has been played yet.");
        }

        /// <summary>
        /// Shows at most 7 matches per column and replaces the list's old content; an empty array
        /// gets the given hint instead.
        /// </summary>
        private void Fill(VisualElement list, ArenaMatchDto[] ms, string empty)
        {
            list.Clear();
            int delay = 0;
            foreach (ArenaMatchDto m in System.Linq.Enumerable.Take(ms, 7))
            {
                VisualElement row = Div("ar-match");
                if (m.mine) row.AddToClassList("ar-match-mine");

                VisualElement teams = Div("ar-match-teams");
                VisualElement home = Div("ar-match-team");
                home.Add(SeasonUi.Crest(m.homeShort, m.homeColor1, m.homeColor2, 0, "ar-crest-s"));
                home.Add(Text(m.homeName, "ar-match-name"));
                teams.Add(home);
                VisualElement away = Div("ar-match-team");
                away.Add(SeasonUi.Crest(m.awayShort, m.awayColor1, m.awayColor2, 0, "ar-crest-s"));
                away.Add(Text(m.awayName, "ar-match-name"));
                teams.Add(away);
                row.Add(teams);

                VisualElement side = Div("ar-match-side");
                // A finished match shows its score, a live one a LIVE label, and any other status
                // its kickoff time.
                if (m.status == "finished")
                {
                    side.Add(Text(m.homeGoals + " - " + m.awayGoals, "ar-score"));
                }
                else if (m.status == "live")
                {
                    Label live = Text("LIVE", "ar-live");
                    side.Add(live);
                }
                else
                {
                    side.Add(Text(SeasonUi.LocalTime(m.scheduledAt, "dd MMM HH:mm"), "ar-when"));
                }
                long id = m.id;
                // Scheduled matches get no button; live ones get WATCH and the rest DETAILS, and
                // both raise OpenMatchRequested with the match id.
                if (m.status != "scheduled")
                    side.Add(TeamUi.Btn(m.status == "live" ? "WATCH" : "DETAILS", () => OpenMatchRequested?.Invoke(id), "btn-ghost", "btn-sm"));
                row.Add(side);

                row.AddToClassList("ar-in");
                row.schedule.Execute(() => row.RemoveFromClassList("ar-in")).ExecuteLater(30 + 50 * delay++);
                list.Add(row);
            }
            if (ms.Length == 0) list.Add(Text(empty, "hint"));
        }

        // ============================================================ RANKINGS

        private VisualElement BuildRankings()
        {
            VisualElement view = Div("ar-view", "ar-rank");
            VisualElement card = Div("card", "ar-card", "ar-rank-card");

            _rkControls = Div("ar-rank-controls");
            card.Add(_rkControls);
            _rkChips = Div("st-tabs");
            card.Add(_rkChips);
            _rkRows = Div("ar-rank-rows");
            card.Add(_rkRows);

            view.Add(card);
            // The controls are built once here, and every click rebuilds them so the highlight
            // follows the current choice.
            BuildRankControls();
            return view;
        }

        private void BuildRankControls()
        {
            // Builds one segmented control; get reads the current value for the highlight, set
            // stores the clicked id, and each click rebuilds all controls and reloads the
            // rankings.
            void Group(string[] ids, string[] labels, Func<string> get, Action<string> set)
            {
                VisualElement seg = Div("ar-seg");
                for (int i = 0; i < ids.Length; i++)
                {
                    string id = ids[i];
                    Button b = TeamUi.Btn(labels[i], () => { set(id); BuildRankControls(); LoadRankingsAsync(); }, "st-tab", "st-tab-small");
                    b.EnableInClassList("st-tab-on", get() == id);
                    seg.Add(b);
                }
                _rkControls.Add(seg);
            }

            // Cleared first so the rebuilt groups replace the old ones instead of stacking under
            // them.
            _rkControls.Clear();
            // Switching kind also resets the stat to that kind's default, goals for players and
            // wins for teams.
            Group(new[] { "player", "team" }, new[] { "PLAYERS", "TEAMS" }, () => _rkKind, k => { _rkKind = k; _rkStat = k == "player" ? "goals" : "wins"; });
            Group(new[] { "all", "season" }, new[] { "ALL TIME", "THIS SEASON" }, () => _rkScope, k => _rkScope = k);
        }

        private async Awaitable LoadRankingsAsync()
        {
            ApiResult<ArenaRankingDto> res = await _game.GetArenaRankingsAsync(_rkKind, _rkStat, _rkScope);
            if (!res.Ok || res.Data == null) return;
            _rank = res.Data;

            // stat chips for this board.
            _rkChips.Clear();
            // The stat chips come from the server's list for this board, and the highlighted chip
            // is the stat the server reports (_rank.stat), not the one requested.
            foreach (ArenaStatOptionDto so in _rank.stats)
            {
                string id = so.id;
                Button chip = TeamUi.Btn(so.label.ToUpperInvariant(), () => { _rkStat = id; LoadRankingsAsync(); }, "st-tab", "st-tab-small");
                chip.EnableInClassList("st-tab-on", so.id == _rank.stat);
                _rkChips.Add(chip);
            }

            _rkRows.Clear();
            // Bars are scaled to the largest value; an empty list uses 1 and the 0.001 floor keeps
            // the division defined when every value is 0.
            float max = _rank.rows.Length == 0 ? 1f : Mathf.Max(0.001f, System.Linq.Enumerable.Max(_rank.rows, r => r.value));
            int delay = 0;
            foreach (ArenaRankRowDto r in _rank.rows)
            {
                VisualElement row = Div("ar-rank-row");
                row.EnableInClassList("ar-rank-mine", r.mine);

                row.Add(Text(r.rank.ToString(), "ar-rank-pos"));
                row.Add(SeasonUi.Crest(_rkKind == "team" ? r.sub : r.sub, r.color1, r.color2, 0, "ar-crest-s"));

                VisualElement info = Div("ar-rank-info");
                info.Add(Text(r.name, "ar-rank-name"));
                // Team rows show only the match count; player rows put sub before it.
                info.Add(Text(_rkKind == "team" ? r.matches + " friendlies" : r.sub + "   -   " + r.matches + " friendlies", "ar-rank-sub"));
                row.Add(info);

                VisualElement track = Div("pd-track", "pd-track-thin", "ar-rank-track");
                VisualElement fill = Div("pd-fill");
                fill.style.width = Length.Percent(0);
                // Rank 1 gets amber, ranks 2 and 3 blue, all others green.
                fill.style.backgroundColor = r.rank == 1 ? Amber : r.rank <= 3 ? Blue : Green;
                track.Add(fill);
                row.Add(track);

                float frac = Mathf.Clamp01(r.value / max);
                // Each bar starts at 0 and widens after 50 + 40n ms, and the 3% floor keeps zero
                // values visible. With values 12, 6 and 0 and max 12, the bars end at 100%, 50%
                // and 3%.
                fill.schedule.Execute(() => fill.style.width = Length.Percent(Mathf.Max(3, frac * 100))).ExecuteLater(50 + 40 * delay++);

                row.Add(Text(r.valueText, "ar-rank-value"));
                _rkRows.Add(row);
            }
            if (_rank.rows.Length == 0)
                _rkRows.Add(Text("No friendly has been played yet: the first ones will fill this ranking.", "hint"));
        }

        // ============================================================ MILESTONES

        private VisualElement BuildMilestones()
        {
            VisualElement view = Div("ar-view");
            _msBody = Div("ar-ms");
            view.Add(_msBody);
            return view;
        }

        private async Awaitable LoadMilestonesAsync()
        {
            ApiResult<ArenaMilestonesDto> res = await _game.GetArenaMilestonesAsync();
            if (!res.Ok || res.Data == null) return;
            ArenaMilestonesDto m = res.Data;
            // Cleared only after a successful load, so a failed request leaves the previous
            // content in place.
            _msBody.Clear();

            // career numbers.
            VisualElement career = Div("card", "ar-card", "ar-career");
            career.Add(Text("YOUR FRIENDLY CAREER", "card-label"));
            VisualElement tiles = Div("ar-tiles");
            // Eight career tiles; the average rating is shown with one decimal in invariant
            // culture, so 6.84 becomes "6.8" whatever the locale.
            foreach (var (key, value) in new[]
            {
                ("PLAYED", m.matches.ToString()), ("WINS", m.wins.ToString()), ("DRAWS", m.draws.ToString()), ("LOSSES", m.losses.ToString()),
                ("GOALS", m.goals.ToString()), ("ASSISTS", m.assists.ToString()), ("CLEAN SHEETS", m.cleanSheets.ToString()), ("AVG RATING", m.avgRating.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)),
            })
            {
                VisualElement t = Div("ar-tile");
                t.Add(Text(value, "ar-tile-value"));
                t.Add(Text(key, "tm-mini-key"));
                tiles.Add(t);
            }
            career.Add(tiles);
            _msBody.Add(career);

            VisualElement cols = Div("ar-ms-cols");
            cols.Add(MilestoneCard("PLAYER MILESTONES", "Your own friendly numbers.", m.player, m.playerAchievements));
            // The team card's subtitle is the team name, or a hint to join a team when the name is
            // empty.
            cols.Add(MilestoneCard("TEAM MILESTONES", string.IsNullOrEmpty(m.teamName) ? "Join a team to earn team milestones." : m.teamName, m.team, m.teamAchievements));
            _msBody.Add(cols);
        }

        private VisualElement MilestoneCard(string title, string sub, ArenaMilestoneDto[] ms, ArenaAchievementDto[] achs)
        {
            VisualElement col = Div("card", "ar-card", "ar-ms-card");
            col.Add(Text(title, "card-label"));
            col.Add(Text(sub, "pd-small"));

            int delay = 0;
            foreach (ArenaMilestoneDto x in ms)
            {
                VisualElement row = Div("ar-ms-row");
                VisualElement head = Div("ar-ms-head");
                head.Add(Text(x.name, "ar-ms-name"));
                // tier pips.
                VisualElement pips = Div("ar-pips");
                // One pip per tier; the first x.tier pips are filled, green for tiers 1 to 3 and
                // amber from the 4th on.
                for (int i = 0; i < x.tiers; i++)
                {
                    VisualElement pip = Div("ar-pip");
                    if (i < x.tier) pip.style.backgroundColor = i >= 3 ? (StyleColor)Amber : (StyleColor)Green;
                    pips.Add(pip);
                }
                head.Add(pips);
                // next <= 0 marks the top tier and shows MAX; otherwise current and target are
                // shown as whole numbers, such as "7 / 10".
                head.Add(Text(x.next <= 0 ? "MAX" : x.current.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " / " + x.next.ToString("0", System.Globalization.CultureInfo.InvariantCulture), "ar-ms-value"));
                row.Add(head);

                VisualElement track = Div("pd-track", "pd-track-thin");
                VisualElement fill = Div("pd-fill");
                fill.style.width = Length.Percent(0);
                fill.style.backgroundColor = x.next <= 0 ? (StyleColor)Amber : (StyleColor)Green;
                track.Add(fill);
                row.Add(track);

                // progress towards the next tier.
                float lo = x.previous, hi = x.next <= 0 ? x.current : x.next;
                float frac = x.next <= 0 ? 1f : Mathf.Clamp01((x.current - lo) / Mathf.Max(1, hi - lo));
                fill.schedule.Execute(() => fill.style.width = Length.Percent(frac * 100)).ExecuteLater(60 + 40 * delay++);

                col.Add(row);
            }

            // achievements.
            VisualElement grid = Div("ar-achs");
            foreach (ArenaAchievementDto a in achs)
            {
                VisualElement b = Div("ar-ach");
                b.EnableInClassList("ar-ach-on", a.unlocked);
                b.Add(Text(a.name, "ar-ach-name"));
                // The tooltip adds the unlock count only for unlocked achievements, and the xN
                // badge appears only for counts above one.
                b.tooltip = a.desc + (a.unlocked ? "   (x" + a.times + ")" : "");
                if (a.times > 1) b.Add(Text("x" + a.times, "ar-ach-times"));
                grid.Add(b);
            }
            col.Add(Text("ACHIEVEMENTS", "pd-mini"));
            col.Add(grid);
            return col;
        }

        // ============================================================ HALL OF FAME

        private VisualElement BuildHall()
        {
            VisualElement view = Div("ar-view");
            _hallBody = Div("ar-hall");
            view.Add(_hallBody);
            return view;
        }

        private async Awaitable LoadHallAsync()
        {
            ApiResult<ArenaHallDto> res = await _game.GetArenaHallAsync();
            if (!res.Ok || res.Data == null) return;
            // Cleared only after a successful load, as with milestones.
            _hallBody.Clear();
            _hallBody.Add(HallCard("PLAYER RECORDS", res.Data.players));
            _hallBody.Add(HallCard("TEAM RECORDS", res.Data.teams));
        }

        private VisualElement HallCard(string title, ArenaRecordDto[] recs)
        {
            VisualElement card = Div("card", "ar-card", "ar-hall-card");
            card.Add(Text(title, "card-label"));

            int delay = 0;
            foreach (ArenaRecordDto r in recs)
            {
                VisualElement row = Div("ar-record");
                VisualElement star = Div("ar-record-star");
                row.Add(star);

                VisualElement info = Div("ar-record-info");
                info.Add(Text(r.title.ToUpperInvariant(), "pd-mini"));
                info.Add(Text(r.holder, "ar-record-holder"));
                // The detail line appears only when sub is set, with the record's date appended
                // when at is also set.
                if (!string.IsNullOrEmpty(r.sub))
                    info.Add(Text(r.sub + (string.IsNullOrEmpty(r.at) ? "" : "   -   " + SeasonUi.LocalTime(r.at, "dd MMM yyyy")), "ar-rank-sub"));
                row.Add(info);

                row.Add(Text(r.valueText, "ar-record-value"));

                // the record was set in a friendly: tap to watch the match.
                long id = r.matchId;
                // Only records tied to a match (id above 0) react to a press.
                if (id > 0)
                    row.RegisterCallback<PointerDownEvent>(_ => OpenMatchRequested?.Invoke(id));

                row.AddToClassList("ar-in");
                // Hall rows stagger by 70 ms each, slower than the 50 ms used by board and fixture
                // rows.
                row.schedule.Execute(() => row.RemoveFromClassList("ar-in")).ExecuteLater(30 + 70 * delay++);
                card.Add(row);
            }
            return card;
        }

        // ============================================================ CHAT

        private VisualElement BuildChat()
        {
            VisualElement view = Div("ar-view");
            VisualElement card = Div("card", "ar-card", "ar-chat");
            card.Add(Text("ARENA CHAT", "card-label"));
            card.Add(Text("Talk with every team in the Arena: arrange matches, cheer, be kind.", "pd-small"));

            _chatList = Div("ar-chat-list");
            card.Add(_chatList);

            VisualElement box = Div("ar-chat-input");
            _chatInput = new TextField { maxLength = 160 };
            _chatInput.AddToClassList("field");
            _chatInput.style.flexGrow = 1;
            _chatInput.textEdition.placeholder = "Write a message";
            // Return or keypad Enter sends the message; stopping propagation keeps the key event
            // from reaching handlers further up the tree.
            _chatInput.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    SendChatAsync();
                    e.StopPropagation();
                }
            });
            box.Add(_chatInput);
            box.Add(TeamUi.Btn("SEND", () => SendChatAsync(), "btn-primary", "btn-sm"));
            card.Add(box);

            view.Add(card);
            return view;
        }

        /// <summary>Pulls the messages after the last seen one.</summary>
        private async Awaitable PollChatAsync()
        {
            // The cursor is captured before the await so the check after it can tell whether
            // another poll moved it in the meantime.
            long since = _chatLast;
            ApiResult<ArenaChatDto> res = await _game.GetArenaChatAsync(since);
            if (!res.Ok || res.Data == null) return;
            // Another poll with the same cursor already finished and appended these messages.
            if (since != _chatLast) return;
            // An empty reply changes nothing once something is shown; on the very first poll of an
            // empty chat it falls through so the "be the first" hint gets rendered.
            if (res.Data.messages.Length == 0 && _chatList.childCount > 0) return;
            foreach (var m in res.Data.messages) _chat.Add(m);
            _chatLast = res.Data.lastId;
            while (_chat.Count > 60) _chat.RemoveAt(0);
            RenderChat();
        }

        private void RenderChat()
        {
            _chatList.Clear();
            // Only the newest 14 messages are drawn: with 20 held, the first 6 are skipped.
            foreach (ArenaChatMessageDto m in System.Linq.Enumerable.Skip(_chat, Math.Max(0, _chat.Count - 14)))
            {
                VisualElement row = Div("ar-msg");
                row.EnableInClassList("ar-msg-mine", m.mine);
                VisualElement head = Div("ar-msg-head");
                head.Add(Text(m.name, "ar-msg-name"));
                if (!string.IsNullOrEmpty(m.teamShort)) head.Add(Text(m.teamShort, "ar-msg-team"));
                head.Add(Text(SeasonUi.LocalTime(m.at, "HH:mm"), "ar-msg-time"));
                row.Add(head);
                row.Add(Text(m.text, "ar-msg-text"));
                _chatList.Add(row);
            }
            if (_chat.Count == 0) _chatList.Add(Text("Be the first to say something.", "hint"));
        }

        private async Awaitable SendChatAsync()
        {
            // Whitespace is trimmed, and a blank or all-space message is not sent.
            string text = (_chatInput.value ?? "").Trim();
            if (text.Length == 0) return;
            // The field is emptied at once; if the send fails, only the error toast appears.
            _chatInput.SetValueWithoutNotify("");
            ApiResult<ArenaResultDto> res = await _game.PostArenaChatAsync(text);
            if (!res.Ok) { Toast(res.ErrorMessage); return; }
            // The sent message is not added locally; the poll fetches it from the server together
            // with any others posted since the cursor.
            await PollChatAsync();
        }
    }
}
