/*
 * Builds and runs the team screen, holding the state for its modes (browse/create and the team
 * hub) and implementing the hub's calendar and chat tabs. Each tab is built once, sets its "built"
 * flag, and only then will its render method touch its controls. Calling a render method earlier
 * does nothing. The calendar keeps a month cursor and redraws a Monday-first grid plus an upcoming
 * list from _fixtures whenever the month changes. The chat tab is refreshed by a two-second
 * scheduled poll, which loads chat only while the screen is visible and the chat tab is selected.
 * ApplyChat then redraws the online list every time, but redraws the message list only when
 * message ids or reactions change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Teams: browsing, creating and running a squad, with its calendar and chat tabs.
    /// </summary>
    public sealed partial class TeamScreen
    {
        /// <summary>
        /// Also hosts the scheduler that drives the chat poll timer.
        /// </summary>
        private readonly VisualElement _root;
        private readonly GameApi _game;
        private readonly GameDataDto _data;
        private readonly string _myId;

        private VisualElement _content;
        private VisualElement _overlay;
        private VisualElement _pageHost;
        private TeamStateDto _state;
        /// <summary>
        /// Checked on every chat poll tick, so a hidden screen stops loading chat without
        /// cancelling the timer.
        /// </summary>
        private bool _visible;
        private bool _loading;
        /// <summary>
        /// ResumeChatPollingIfNeeded only restarts chat polling when this is Mode.Hub.
        /// </summary>
        private Mode _mode;
        private readonly bool _national;
        private Action _returnTo;
        private int _openToken;

        // ----- browse / create ---------------------------------------------

        private ScrollView _browseList;
        private TextField _browseSearch;
        private Label _browseSub;
        private Label _browseEmpty;
        private VisualElement _leagueChips;
        private VisualElement _sortChips;
        private Button _createButton;
        private TextField _crName;
        private TextField _crShort;
        private TextField _crDesc;
        private TextField _crMotto;
        private string _crLeague;
        private Label _crError;
        private Label _crLicense;
        private Button _crSubmit;
        private TeamLogo _crLogo;
        private VisualElement _crLeagueGrid;

        // ----- details tab -------------------------------------------------

        private bool _detailsBuilt;
        private TeamLogo _dtLogo;
        private Label _dtName;
        private Label _dtDesc;
        private Label _dtMotto;
        private Label _dtCreated;
        private Label _dtTactic;
        private Label _dtCount;
        private VisualElement _dtLeague;
        private VisualElement _dtLeaders;
        private VisualElement _dtRoster;
        private VisualElement _dtCountFill;
        private VisualElement _dtStrength;
        private VisualElement _dtActivity;
        private bool _activityBusy;

        // ----- hub ---------------------------------------------------------

        private string _hubTeamId;
        private TeamLogo _hubLogo;
        private Label _hubName;
        private Label _hubMeta;
        private Label _hubMotto;
        private Label _hubRole;
        private VisualElement _hubLeague;
        private Button _leaveButton;
        private bool _leaveArmed;
        private VisualElement _tabBar;
        private VisualElement _tabHost;
        private Label _requestsBadge;
        /// <summary>
        /// Tab keys. Each key also appears in TabTitle, and the chat polling compares _tab against
        /// the "chat" key.
        /// </summary>
        private static readonly string[] TabOrder =
            { "details", "lineup", "tactics", "calendar", "locker", "chemistry", "chat", "requests", "teams" };
        private TeamLockerView _lockerView;
        private ChemistryView _chemView;
        private static readonly Dictionary<string, string> TabTitle = new Dictionary<string, string>
        {
            ["details"] = "DETAILS", ["lineup"] = "LINEUP", ["tactics"] = "TACTICS", ["calendar"] = "CALENDAR",
            ["locker"] = "LOCKER", ["chemistry"] = "CHEMISTRY", ["chat"] = "CHAT", ["requests"] = "REQUESTS",
            ["teams"] = "TEAMS",
        };

        // ----- lineup tab --------------------------------------------------

        private const int MaxStarters = 11;
        private const int MinStarters = 7;
        private const int MaxSubs = 5;
        private bool _lineupBuilt;
        private bool _lineupDirty;
        private ScrollView _lnScroll;
        private VisualElement _lnRows;
        private VisualElement _lnBench;
        private VisualElement _lnReq;
        private VisualElement _lnTablePanel;
        private LineupPitch _lnPitch;
        private Label _lnFormation;
        private Label _lnHint;
        private Button _lnSave;
        private Button _lnReset;
        private Button _lnAuto;
        private bool _dragActive;
        private VisualElement _dragGhost;
        private string _dragId;

        // ----- teams directory / profiles ----------------------------------

        private bool _teamsBuilt;
        private VisualElement _dirRows;
        private Label _dirSub;
        private VisualElement _dirSortChips;
        private int _dirTotal;
        private bool _dirBusy;
        private VisualElement _profileModal;
        private string _profileId;

        // ----- requests tab ------------------------------------------------

        private bool _requestsBuilt;
        private VisualElement _reqList;
        private ScrollView _reqScroll;
        private Label _reqEmpty;
        private Label _reqCount;
        private bool _reqBusy;

        // ----- tactics tab -------------------------------------------------

        private bool _tacticsBuilt;
        private string _tacSelected;
        private VisualElement _tacGrid;
        private VisualElement _tacDetail;

        // ----- calendar tab ------------------------------------------------

        private bool _calendarBuilt;
        /// <summary>
        /// Always the first day of a month: it is created with day 1 and only moved by AddMonths,
        /// which keeps day 1.
        /// </summary>
        private DateTime _calMonth;
        private VisualElement _calGrid;
        private VisualElement _calUpcoming;
        private Label _calTitle;

        /// <summary>
        /// Maps a fixture kind to its colour. Any kind not listed, including "friendly" and null,
        /// falls to the green default.
        /// </summary>
        private static Color FixtureColor(string kind) => kind switch
        {
            "league" => Palette.Hex("#3DA5FF"),
            "cup" => Palette.Hex("#F5C451"),
            "tournament" => Palette.Hex("#B58CFF"),
            "worldcup" => Palette.Hex("#FF7A59"),
            _ => Palette.Hex("#00E676"), // friendly
        };

        /// <summary>
        /// Lays out the navigation header, the weekday row, the empty grid, the legend and the
        /// upcoming panel, then renders once for the current server month.
        /// </summary>
        private VisualElement BuildCalendarTab()
        {
            var root = TeamUi.Div("cal-root");
            var main = TeamUi.Div("card", "cal-main");
            var head = TeamUi.Div("cal-head");
            head.Add(TeamUi.Btn("<", () => ShiftMonth(-1), "icon-btn", "cal-nav"));
            _calTitle = TeamUi.Text("", "cal-title");
            head.Add(_calTitle);
            head.Add(TeamUi.Btn(">", () => ShiftMonth(1), "icon-btn", "cal-nav"));
            main.Add(head);
            var dow = TeamUi.Div("cal-dow");
            // Headers start on Monday, matching the Monday = 0 column offset computed in
            // RenderCalendar.
            foreach (var d in new[] { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" })
            {
                dow.Add(TeamUi.Text(d, "cal-dow-cell"));
            }
            main.Add(dow);
            _calGrid = TeamUi.Div("cal-grid");
            main.Add(_calGrid);
            root.Add(main);

            var side = TeamUi.Div("card", "cal-side");
            side.Add(TeamUi.Text("LEGEND", "card-label"));
            var legend = TeamUi.Div("cal-legend");
            // Legend dots use the same FixtureColor mapping as the grid pills and the upcoming
            // rows.
            foreach (var k in new[] { "friendly", "league", "cup", "tournament", "worldcup" })
            {
                var item = TeamUi.Div("tm-row", "cal-legend-row");
                var dot = TeamUi.Div("cal-dot");
                dot.style.backgroundColor = FixtureColor(k);
                item.Add(dot);
                item.Add(TeamUi.Text(k.ToUpperInvariant(), "tm-meta"));
                legend.Add(item);
            }
            side.Add(legend);
            side.Add(TeamUi.Text("UPCOMING", "card-label", "cal-up-title"));
            var scroll = TeamUi.Scroll("cal-up-scroll");
            _calUpcoming = TeamUi.Div();
            scroll.Add(_calUpcoming);
            side.Add(scroll);
            root.Add(side);

            // Day 1 is used so later AddMonths calls never clamp to a shorter month's last day.
            _calMonth = new DateTime(ServerNow.Year, ServerNow.Month, 1);
            // Must be set before RenderCalendar runs, or that call would return without drawing.
            _calendarBuilt = true;
            RenderCalendar();
            return root;
        }

        private void ShiftMonth(int delta)
        {
            // Moving back from January gives December of the previous year, because AddMonths
            // handles the year rollover.
            _calMonth = _calMonth.AddMonths(delta);
            RenderCalendar();
        }

        private void RenderCalendar()
        {
            // Safe no-op when the tab has never been opened.
            if (!_calendarBuilt)
            {
                return;
            }
            // Invariant culture keeps month names in English whatever the device locale is.
            _calTitle.text = _calMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant();
            var today = ServerNow.Date;
            // Groups fixtures by calendar day, with the time of day stripped by .Date. Fixtures
            // whose date string fails to parse are left out of both the grid and the upcoming
            // list.
            var byDay = new Dictionary<DateTime, List<FixtureDto>>();
            foreach (var f in _fixtures)
            {
                if (DateTime.TryParse(f.date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                {
                    if (!byDay.TryGetValue(d.Date, out var list))
                    {
                        byDay[d.Date] = list = new List<FixtureDto>();
                    }
                    list.Add(f);
                }
            }

            _calGrid.Clear();
            // DayOfWeek counts Sunday as 0, so adding 6 mod 7 shifts the numbering to Monday = 0
            // and Sunday = 6. A month starting on a Sunday gets (0+6)%7 = 6 leading blank cells.
            var firstDow = ((int)_calMonth.DayOfWeek + 6) % 7; // Monday = 0
            var daysInMonth = DateTime.DaysInMonth(_calMonth.Year, _calMonth.Month);
            // Rounds up to whole weeks. With 6 leading blanks and 31 days, (6+31+6)/7 = 6 rows. A
            // 28-day month starting Monday gives (0+28+6)/7 = 4 rows.
            var weeks = (firstDow + daysInMonth + 6) / 7;
            for (var w = 0; w < weeks; w++)
            {
                var row = TeamUi.Div("cal-week");
                for (var c = 0; c < 7; c++)
                {
                    // Maps a grid cell to a day of the month. With firstDow 6, the cell at w=0,
                    // c=6 gives 0+6-6+1 = 1. Results below 1 or above daysInMonth are padding
                    // cells.
                    var day = w * 7 + c - firstDow + 1;
                    var cell = TeamUi.Div("cal-cell");
                    if (day >= 1 && day <= daysInMonth)
                    {
                        var date = new DateTime(_calMonth.Year, _calMonth.Month, day);
                        cell.Add(TeamUi.Text(day.ToString(), "cal-num"));
                        // Today is the server's date, not the device's, so the highlight follows
                        // server time.
                        cell.EnableInClassList("cal-today", date == today);
                        if (byDay.TryGetValue(date, out var list))
                        {
                            // Keep a busy day readable: show at most two pills.
                            foreach (var f in list.Take(2))
                            {
                                var pill = TeamUi.Text(Opponent(f), "cal-fixture");
                                // The pill background is the kind's colour at 22% alpha, with the
                                // text in the full colour.
                                pill.style.backgroundColor = new Color(FixtureColor(f.kind).r, FixtureColor(f.kind).g, FixtureColor(f.kind).b, 0.22f);
                                pill.style.color = FixtureColor(f.kind);
                                cell.Add(pill);
                            }
                        }
                    }
                    else
                    {
                        cell.AddToClassList("cal-cell-empty");
                    }
                    row.Add(cell);
                }
                _calGrid.Add(row);
            }

            _calUpcoming.Clear();
            // Dates are parsed again here. Comparing .Date keeps fixtures from earlier today, and
            // sorting by the full timestamp orders them before taking the first eight.
            var upcoming = _fixtures
                .Select(f => (ok: DateTime.TryParse(f.date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d), d, f))
                .Where(x => x.ok && x.d.Date >= today)
                .OrderBy(x => x.d)
                .Take(8)
                .ToList();
            // The hint is added alongside the loop below, which adds nothing when the list is
            // empty.
            if (upcoming.Count == 0)
            {
                _calUpcoming.Add(TeamUi.Text("No fixtures yet. Friendlies, league matches, cups and tournaments appear here once they are scheduled.", "hint"));
            }
            foreach (var (_, d, f) in upcoming)
            {
                var row = TeamUi.Div("cal-up-row");
                var dot = TeamUi.Div("cal-dot");
                dot.style.backgroundColor = FixtureColor(f.kind);
                row.Add(dot);
                var info = TeamUi.Div();
                info.Add(TeamUi.Text(f.home + "  vs  " + f.away, "cal-up-name"));
                // Shows the competition name when one is set, otherwise the fixture kind, both
                // upper-cased.
                var kind = string.IsNullOrEmpty(f.competition) ? f.kind.ToUpperInvariant() : f.competition.ToUpperInvariant();
                info.Add(TeamUi.Text(d.ToString("ddd d MMM", CultureInfo.InvariantCulture).ToUpperInvariant() + "  |  " + kind, "tm-meta"));
                row.Add(info);
                _calUpcoming.Add(row);
            }
        }

        /// <summary>
        /// Returns the side that is not our team, truncated to 12 characters. If neither name
        /// matches, it returns the home side.
        /// </summary>
        private string Opponent(FixtureDto f)
        {
            // Which side is "ours" depends on whether we are the home team.
            var mine = Team?.name ?? "";
            // The comparison ignores case. With no Team, mine is "", so only a fixture with an
            // empty home name would pick the away side.
            var opp = string.Equals(f.home, mine, StringComparison.OrdinalIgnoreCase) ? f.away : f.home;
            // A 15-character name comes back as its first 12 characters, with no ellipsis added.
            return opp.Length > 12 ? opp.Substring(0, 12) : opp;
        }

        // ----- team chat ---------------------------------------------------

        private bool _chatBuilt;
        private bool _chatBusy;
        private string _replyTo;
        private ScrollView _chatScroll;
        private VisualElement _chatList;
        private VisualElement _chatOnline;
        private VisualElement _chatPicker;
        private VisualElement _chatReplyBar;
        private Label _chatReplyText;
        private Label _chatOnlineTitle;
        private TextField _chatInput;
        private TextField _mailSubject;
        private TextField _mailBody;
        /// <summary>
        /// Handle to the repeating poll. It is paused and replaced on restart and nulled on stop.
        /// </summary>
        private IVisualElementScheduledItem _chatTimer;

        /// <summary>
        /// Builds the message list, reply bar, emote picker, composer and online list, plus a mail
        /// card for staff. It marks the tab as built so ApplyChat starts rendering.
        /// </summary>
        private VisualElement BuildChatTab()
        {
            var root = TeamUi.Div("chat-root");
            var main = TeamUi.Div("card", "chat-main");
            var head = TeamUi.Div("card-head");
            head.Add(TeamUi.Text("TEAM CHAT", "card-label"));
            head.Add(TeamUi.Text("Live. Messages are kept for your whole team.", "card-hint-inline"));
            main.Add(head);

            _chatScroll = TeamUi.Scroll("chat-scroll");
            _chatList = TeamUi.Div("chat-list");
            _chatScroll.Add(_chatList);
            main.Add(_chatScroll);

            _chatReplyBar = TeamUi.Div("chat-reply");
            _chatReplyText = TeamUi.Text("", "chat-reply-text");
            _chatReplyBar.Add(_chatReplyText);
            // Clearing the reply goes through SetReply with null values.
            _chatReplyBar.Add(TeamUi.Btn("X", () => SetReply(null, null), "icon-btn", "chat-reply-x"));
            _chatReplyBar.style.display = DisplayStyle.None;
            main.Add(_chatReplyBar);

            // Emote picker.
            _chatPicker = TeamUi.Div("chat-picker");
            _chatPicker.style.display = DisplayStyle.None;
            // One button per emote in the game data. A click hides the picker and sends an
            // emote-only message, with empty text and that emote's id.
            foreach (var e in _data.emotes)
            {
                var id = e.id;
                var btn = new Button(() =>
                {
                    _chatPicker.style.display = DisplayStyle.None;
                    SendChatAsync("", id);
                });
                btn.text = e.label;
                btn.AddToClassList("emote-btn");
                // Invalid or missing emote colours fall back to the accent colour through
                // ParseColor.
                btn.style.color = ParseColor(e.color);
                _chatPicker.Add(btn);
            }
            main.Add(_chatPicker);

            var composer = TeamUi.Div("chat-composer");
            _chatInput = new TextField { maxLength = 300 };
            _chatInput.AddToClassList("field");
            _chatInput.AddToClassList("chat-input");
            _chatInput.textEdition.placeholder = "Write a message...";
            // Both Enter keys send the current text. StopPropagation stops the key event from
            // travelling further up the hierarchy.
            _chatInput.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    e.StopPropagation();
                    SendChatAsync(_chatInput.value, "");
                }
            });
            composer.Add(_chatInput);
            composer.Add(TeamUi.Btn("EMOTES", () =>
            {
                // The inline display was set to None above, so the first click opens the picker
                // and the next one closes it.
                _chatPicker.style.display = _chatPicker.style.display == DisplayStyle.None ? DisplayStyle.Flex : DisplayStyle.None;
            }, "btn-ghost", "btn-sm", "chat-btn"));
            composer.Add(TeamUi.Btn("SEND", () => SendChatAsync(_chatInput.value, ""), "btn-primary", "btn-sm", "chat-btn"));
            main.Add(composer);
            root.Add(main);

            var side = TeamUi.Div("chat-side");
            var online = TeamUi.Div("card", "chat-online-card");
            _chatOnlineTitle = TeamUi.Text("ONLINE", "card-label");
            online.Add(_chatOnlineTitle);
            var scroll = TeamUi.Scroll("chat-online-scroll");
            _chatOnline = TeamUi.Div();
            scroll.Add(_chatOnline);
            online.Add(scroll);
            side.Add(online);

            // Team mail is only offered to staff.
            if (IsStaff)
            {
                var mail = TeamUi.Div("card", "chat-mail-card");
                mail.Add(TeamUi.Text("TEAM MAIL", "card-label"));
                mail.Add(TeamUi.Text("Sends an email to every player's inbox.", "hint"));
                _mailSubject = TeamUi.Field(mail, "SUBJECT", "e.g. Training at 8", 80);
                mail.Add(TeamUi.Text("MESSAGE", "field-label"));
                _mailBody = new TextField { multiline = true, maxLength = 1000 };
                _mailBody.AddToClassList("field");
                _mailBody.AddToClassList("chat-mail-body");
                mail.Add(_mailBody);
                var sendAll = TeamUi.Btn("SEND TO ALL", () => BroadcastAsync(), "btn-primary", "btn-sm", "btn-block");
                sendAll.style.marginTop = 10;
                mail.Add(sendAll);
                side.Add(mail);
            }
            root.Add(side);
            _chatBuilt = true;
            return root;
        }

        private static Color ParseColor(string hex)
        {
            // Null, empty or unparsable strings all yield Palette.Accent. A valid HTML colour such
            // as "#FF0000" is returned as parsed.
            return string.IsNullOrEmpty(hex) || !ColorUtility.TryParseHtmlString(hex, out var c) ? Palette.Accent : c;
        }

        private void StartChatPolling()
        {
            // Pausing the old timer first keeps a restart from leaving two polls running at once.
            _chatTimer?.Pause();
            // Short poll: chat is the one place a manager expects things to feel live.
            _chatTimer = _root.schedule.Execute(() =>
            {
                // Only poll while the chat tab is on screen.
                if (_visible && _tab == "chat")
                {
                    LoadChatAsync();
                }
            }).Every(2000).StartingIn(0);
        }

        private void StopChatPolling()
        {
            _chatTimer?.Pause();
            // Nulling the handle lets the ?. calls skip it and forces StartChatPolling to create a
            // fresh timer.
            _chatTimer = null;
        }

        /// <summary>Called when the hub panel is shown again: restarts the chat poll if the chat tab is open.</summary>
        private void ResumeChatPollingIfNeeded()
        {
            // All three conditions are needed; otherwise no timer is started.
            if (_mode == Mode.Hub && _tab == "chat" && _chatBuilt)
            {
                StartChatPolling();
            }
        }

        /// <summary>
        /// Renders a chat reply. The online list is rebuilt on every call, while the message list
        /// is rebuilt only when its signature changes or forceScroll is set.
        /// </summary>
        private void ApplyChat(ChatStateDto s, bool forceScroll)
        {
            // This is a no-op until the chat tab exists, so a reply that arrives first does not
            // touch controls that were never built.
            if (!_chatBuilt || s is null)
            {
                return;
            }
            // Records the server clock carried by the reply.
            NoteServerNow(s.serverNow);
            _chatOnline.Clear();
            var online = s.online ?? Array.Empty<OnlineMemberDto>();
            _chatOnlineTitle.text = "ONLINE  (" + online.Length + ")";
            // Captains come first, then vice-captains, then everyone else, each group ordered by
            // name.
            var sortedOnline = online.OrderBy(o => o.role == "captain" ? 0 : o.role == "vice" ? 1 : 2).ThenBy(o => o.name);
            foreach (var o in sortedOnline)
            {
                var row = TeamUi.Div("chat-online-row");
                var dot = TeamUi.Div("tm-online-dot", "tm-online-dot-on");
                row.Add(dot);
                var oid = o.accountId;
                row.Add(TeamUi.LinkLabel(o.name, () => OpenProfile(oid)));
                if (o.role != "player")
                {
                    // Any role other than "player" gets a badge: "captain" shows C and any other
                    // role shows VC.
                    row.Add(TeamUi.Text(o.role == "captain" ? "C" : "VC", "tm-role-badge"));
                }
                _chatOnline.Add(row);
            }

            var messages = s.messages ?? Array.Empty<ChatMessageDto>();

            // Repainting wipes every hover, so only redraw when something actually changed.
            var signature = string.Join(";", messages.Select(m =>
                m.id + ":" + string.Join(",", (m.reactions ?? Array.Empty<ReactionDto>()).Select(r => r.emote + r.count + (r.mine ? "m" : "")))));
            if (signature == _chatSignature && !forceScroll)
            {
                return;
            }
            _chatSignature = signature;

            // Measured before clearing, from the old layout. The view counts as at the bottom when
            // within 48 px of the end.
            var maxScroll = Mathf.Max(0, _chatScroll.contentContainer.layout.height - _chatScroll.layout.height);
            var wasAtBottom = _chatScroll.scrollOffset.y >= maxScroll - 48;

            _chatList.Clear();
            if (messages.Length == 0)
            {
                _chatList.Add(TeamUi.Text("No messages yet. Say hello to your team.", "hint"));
            }
            foreach (var m in messages)
            {
                _chatList.Add(BuildMessage(m));
            }

            // Scrolls to the end if the reader was already near it, if a scroll was forced, or if
            // the old content did not overflow.
            if (wasAtBottom || forceScroll || maxScroll <= 0)
            {
                // Deferred by 30 ms so the new messages have been laid out before the end position
                // is measured.
                _chatScroll.schedule.Execute(() =>
                {
                    // Recomputed from the new layout, because maxScroll above reflects the content
                    // before the redraw.
                    var max = _chatScroll.contentContainer.layout.height - _chatScroll.layout.height;
                    _chatScroll.scrollOffset = new Vector2(0, Mathf.Max(0, max));
                }).ExecuteLater(30);
            }
        }
    }
}
