/*
 * Drives a seasons screen built with UI Toolkit: a banner with season number, day, progress bar,
 * 90-day calendar, countdown and join button, plus four tabs for live matches, leagues,
 * tournaments and cups. All elements are built once in the constructor, and content is fetched
 * from `GameApi` on demand. `SetVisible(true)` runs `RefreshAllAsync`, which loads the season
 * state and league list and picks a default league and division. It then calls `ShowTab`, whose
 * per-tab loaders store DTOs in fields and call render methods that rebuild that tab's content. A
 * one-second tick updates the countdown, blinks live dots, refreshes the state every 10 ticks and
 * quietly reloads the visible fixture list every 8, patching existing cards in place when the
 * fixture set is unchanged. Clicks on matches, teams and players, and messages, are passed to the
 * host through events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Holds all UI references and loaded data for one screen instance. Every method runs on the UI
    /// thread through UI Toolkit callbacks and Unity `Awaitable` continuations, so fields are read
    /// and written without locking.
    /// </summary>
    public sealed class SeasonsScreen
    {
        private readonly VisualElement _root;
        private readonly GameApi _game;
        private readonly GameDataDto _data;
        private bool _visible;

        /// <summary>
        /// Last season state from the server, or null until the first successful fetch. Most render
        /// paths return early or show placeholders while it is null.
        /// </summary>
        private SeasonStateDto _state;
        /// <summary>
        /// Local UTC time at which `_state` arrived; `OnTick` adds the time elapsed since then to
        /// the server's clock to count down without refetching.
        /// </summary>
        private DateTime _stateAt;
        private LeagueListDto _leagues;
        /// <summary>
        /// Key of the visible tab: "live", "leagues", "tournaments" or "cups". It also decides
        /// which quiet reload `OnTick` runs.
        /// </summary>
        private string _tab = "live";
        /// <summary>
        /// Tab key to root view of that tab. `ShowTab` shows one view and hides the rest by display
        /// style.
        /// </summary>
        private readonly Dictionary<string, VisualElement> _views = new Dictionary<string, VisualElement>();
        private readonly Dictionary<string, Button> _tabButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Competition keys shown as cards on the tournaments tab; `Cups` does the same for the
        /// cups tab. The two sets do not overlap, so `_compCards` can key cards from both tabs by
        /// competition key alone.
        /// </summary>
        private static readonly string[] Tournaments = { "champions", "europa", "conference" };
        private static readonly string[] Cups = { "continental", "super", "club" };

        // banner 已存在节点, 倒计时/进度条直接更新, 避免每秒清空整块 UI
        private Label _seasonNo, _dayText, _phaseText, _countText, _placeText, _note;
        private VisualElement _progressFill;
        private VisualElement _calendar;
        private VisualElement _joinWrap;
        private Button _joinBtn;

        // ---- 赛历 90 格: 元素建一次, 切换只换 class ----
        private readonly List<VisualElement> _dayCells = new List<VisualElement>();

        // ---- matches tab (live scores: all fixtures across every league/division) ----
        private VisualElement _liveList;
        private Label _liveDay;
        /// <summary>
        /// Zero means the server's current day. A positive value is a fixed day from 1 to 90 chosen
        /// with the day arrows.
        /// </summary>
        private int _liveDayNo;                 // 0 = today
        private bool _loadingLive;

        // ---- 联赛 tab ----
        private VisualElement _leagueList;
        private VisualElement _leagueBody;      // 右侧内容盒
        private VisualElement _divHost;         // 赛程/战绩列表
        private string _selLeague;
        /// <summary>
        /// Division shown before any selection; `RefreshAllAsync` replaces it with the player's own
        /// tier and division when the state has one.
        /// </summary>
        private int _selTier = 4;
        private int _selDiv = 1;
        private string _divTab = "table";       // table / fixtures / players
        /// <summary>
        /// Zero means no round chosen yet, so the division request asks the server for its current
        /// round and `LoadDivisionAsync` then adopts it.
        /// </summary>
        private int _fxRound;                    // 当前浏览的 matchday (1-based)
        /// <summary>
        /// Last division response. Render code only trusts it when `_divLoaded` equals the current
        /// `DivKey()`.
        /// </summary>
        private DivisionDto _division;
        private bool _loadingDiv;
        // ---- 赛事(争冠 / 争霸) ----
        private readonly Dictionary<string, string> _selComp = new Dictionary<string, string>
        {
            { "tournaments", "champions" }, { "cups", "continental" }
        };
        private readonly Dictionary<string, string> _compTab = new Dictionary<string, string>
        {
            { "tournaments", "table" }, { "cups", "bracket" }
        };
        private readonly Dictionary<string, VisualElement> _compHost = new Dictionary<string, VisualElement>();
        private readonly Dictionary<string, VisualElement> _compCards = new Dictionary<string, VisualElement>();
        private readonly Dictionary<string, CompetitionDto> _compData = new Dictionary<string, CompetitionDto>();

        // ---- LIVE 脉冲点 ----
        private readonly List<VisualElement> _pulses = new List<VisualElement>();
        /// <summary>
        /// Counts ticks since the screen became visible. The modulo checks in `OnTick` use it to
        /// schedule blinking and periodic reloads.
        /// </summary>
        private int _tick;

        // 各 Tab 的请求号: 切 Tab / 翻页时让旧请求作废, 避免慢响应覆盖新界面
        private string _liveLeague = "ALL";
        /// <summary>
        /// Zero-based page into `_liveData`. It may be pushed past the last page by the pager
        /// button; `RenderLive` clamps it back.
        /// </summary>
        private int _livePage;
        private FixtureBriefDto[] _liveData = Array.Empty<FixtureBriefDto>();
        private VisualElement _liveChips;
        private VisualElement _liveGrid;
        private Label _livePageLabel;
        /// <summary>
        /// Fixture id to the card built for it on the current live page, so a quiet reload can
        /// update scores without rebuilding the grid.
        /// </summary>
        private readonly Dictionary<long, SeasonUi.MatchCardRefs> _liveCards = new Dictionary<long, SeasonUi.MatchCardRefs>();
        /// <summary>
        /// Incremented on every live request. A response is applied only if no newer request
        /// started while it was in flight, so a slow reply cannot overwrite a newer filter or day.
        /// </summary>
        private int _liveReq;
        /// <summary>
        /// Cards per live page; with 50 matches the pager shows 3 pages, the last holding 2 cards.
        /// </summary>
        private const int LivePageSize = 24;
        /// <summary>
        /// Request counter for division loads, used the same way as `_liveReq`.
        /// </summary>
        private int _divReq;
        /// <summary>
        /// The `DivKey()` value for which `_division` was loaded. Empty means nothing valid is
        /// loaded, which makes `RenderLeagueBody` show its loading text.
        /// </summary>
        private string _divLoaded = "";
        /// <summary>
        /// Grid of the division's fixture cards, or null when the fixtures view is not on screen.
        /// Together with `_fxCards` it enables in-place updates.
        /// </summary>
        private VisualElement _fxGrid;
        private readonly Dictionary<long, SeasonUi.MatchCardRefs> _fxCards = new Dictionary<long, SeasonUi.MatchCardRefs>();

        /// <summary>
        /// Outward notifications for the host: a message to show, a match id to open, a team id and
        /// a player id. Each is raised only if someone subscribed.
        /// </summary>
        public event Action<string> ToastRequested;
        public event Action<long> OpenMatchRequested;
        public event Action<string> TeamRequested;
        public event Action<string> PlayerRequested;

        /// <summary>
        /// Builds the full element tree at once, then schedules `OnTick` to repeat every 1000 ms on
        /// the root's scheduler. The tick keeps firing while hidden but returns straight away then.
        /// </summary>
        public SeasonsScreen(VisualElement root, GameApi game, GameDataDto data)
        {
            _root = root;
            _game = game;
            _data = data;
            Build();
            _root.schedule.Execute(OnTick).Every(1000);
        }

        /// <summary>
        /// Showing the screen starts a full refresh without awaiting it. Hiding only clears the
        /// flag, which stops tick work and countdown updates.
        /// </summary>
        public void SetVisible(bool v)
        {
            _visible = v;
            if (v) _ = RefreshAllAsync();
        }

        private void Toast(string t) => ToastRequested?.Invoke(t);

        // ============================================================
        // UI
        // ============================================================
        private void Build()
        {
            _root.AddToClassList("ss-root");

            // ---- 顶栏: 赛季 + 赛程进度(90 天赛历) ----
            var banner = TeamUi.Div("card", "ss-banner");
            var left = TeamUi.Div("ss-b-left");
            left.Add(TeamUi.Text("SEASONS", "kicker"));
            _seasonNo = TeamUi.Text("SEASON -", "ss-b-season");
            left.Add(_seasonNo);
            _phaseText = TeamUi.Text("", "ss-b-phase");
            left.Add(_phaseText);
            banner.Add(left);

            var mid = TeamUi.Div("ss-b-mid");
            _dayText = TeamUi.Text("DAY - / 90", "ss-b-day");
            mid.Add(_dayText);
            var bar = TeamUi.Div("ss-progress");
            _progressFill = TeamUi.Div("ss-progress-fill");
            bar.Add(_progressFill);
            mid.Add(bar);

            // ---- 赛历 90 格: 一格一日, 按当天赛事着色 ----
            _calendar = TeamUi.Div("ss-calendar");
            mid.Add(_calendar);
            var key = TeamUi.Div("ss-cal-key");
            foreach (var k in new[] { ("LEAGUE", "ss-day-league"), ("TOURNAMENT", "ss-day-tour"),
                                      ("CUP", "ss-day-cup"), ("BREAK", "ss-day-break") })
            {
                var item = TeamUi.Div("ss-legend-item");
                item.Add(TeamUi.Div("ss-day", k.Item2));
                item.Add(TeamUi.Text(k.Item1, "ss-legend-text"));
                key.Add(item);
            }
            mid.Add(key);

            banner.Add(mid);

            var right = TeamUi.Div("ss-b-right");
            _countText = TeamUi.Text("", "ss-b-count");
            right.Add(_countText);
            _placeText = TeamUi.Text("", "ss-b-place");
            right.Add(_placeText);

            _joinWrap = TeamUi.Div("ss-join");
            // The join click is fire-and-forget; `JoinAsync` disables the button itself while the
            // request runs.
            _joinBtn = TeamUi.Btn("ENTER LEAGUE", () => _ = JoinAsync(), "btn-primary", "btn-sm");
            _joinWrap.Add(_joinBtn);
            _note = TeamUi.Text("", "hint", "ss-join-note");
            _joinWrap.Add(_note);
            right.Add(_joinWrap);

            banner.Add(right);
            _root.Add(banner);

            // ---- Tab 栏 ----
            var tabBar = TeamUi.Div("tm-tabs", "ss-tabs");
            foreach (var t in new[] { ("live", "MATCHES"), ("leagues", "LEAGUES"),
                                      ("tournaments", "TOURNAMENTS"), ("cups", "CUPS") })
            {
                string k = t.Item1;
                // `k` is copied per iteration so each button's lambda captures its own tab key.
                var b = new Button(() => ShowTab(k));
                b.AddToClassList("tm-tab");
                b.Add(TeamUi.Text(t.Item2, "tm-tab-text"));
                _tabButtons[k] = b;
                tabBar.Add(b);
            }
            _root.Add(tabBar);

            // ---- 内容宿主 ----
            var host = TeamUi.Div("ss-host");
            // All four tab views are built up front and stay in the tree; switching tabs only
            // toggles their display.
            _views["live"] = BuildLiveTab();
            _views["leagues"] = BuildLeaguesTab();
            _views["tournaments"] = BuildCompetitionTab("tournaments", Tournaments);
            _views["cups"] = BuildCompetitionTab("cups", Cups);
            foreach (var kv in _views) host.Add(kv.Value);
            _root.Add(host);

            // Selecting the first tab here already starts a live-match load before any season
            // state exists.
            ShowTab("live");
            ScrollArrows.AttachAll(_root);
        }

        /// <summary>
        /// Marks the chosen tab button, shows its view with an entry animation, and starts that
        /// tab's load. The leagues branch first redraws the side list from cached `_leagues`, which
        /// stays empty while that is null. Competition tabs pass the tab key, so the load uses that
        /// tab's selected competition.
        /// </summary>
        private void ShowTab(string key)
        {
            _tab = key;
            foreach (var kv in _tabButtons) kv.Value.EnableInClassList("tm-tab-on", kv.Key == key);
            foreach (var kv in _views)
            {
                bool on = kv.Key == key;
                kv.Value.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                if (on) SeasonUi.AnimateIn(kv.Value);
            }
            if (key == "live") _ = LoadLiveAsync();
            else if (key == "leagues") { RenderLeagueList(); _ = LoadDivisionAsync(); }
            else _ = LoadCompetitionAsync(key);
        }

        // ============================================================
        // 刷新
        // ============================================================
        private async Awaitable RefreshAllAsync()
        {
            // State comes first because the default league selection below reads the player's
            // league, tier and division from it.
            await RefreshStateAsync();
            // The league list is fetched once and cached. `JoinAsync` clears it so free-place
            // counts are fetched again after joining.
            if (_leagues == null)
            {
                var r = await _game.GetSeasonLeaguesAsync();
                if (r.Ok) _leagues = r.Data;
            }

            // A default is picked only when nothing is selected, so a league the user chose
            // survives later refreshes. The player's own league, tier and division win; otherwise
            // the first league in the list is used.
            if (_selLeague == null)
            {
                if (_state != null && !string.IsNullOrEmpty(_state.myTeamId) && _state.myTier > 0 && !string.IsNullOrEmpty(_state.myLeagueKey))
                {
                    _selLeague = _state.myLeagueKey;
                    _selTier = _state.myTier;
                    _selDiv = _state.myDiv;
                }
                else if (_leagues != null && _leagues.leagues.Length > 0)
                    _selLeague = _leagues.leagues[0].key;
            }

            // The join button text depends on both state and the selected league, which may only
            // now be known. `ShowTab` then reloads the current tab with the new selection.
            UpdateJoinButton();
            ShowTab(_tab);
        }

        /// <summary>
        /// A failed request keeps the previous state and banner unchanged.
        /// </summary>
        private async Awaitable RefreshStateAsync()
        {
            var r = await _game.GetSeasonStateAsync();
            if (!r.Ok) return;
            _state = r.Data;
            _stateAt = DateTime.UtcNow;
            RenderBanner();
        }

        /// <summary>
        /// Writes the banner labels, progress bar and calendar from `_state` into the elements
        /// built once in `Build`. Nothing is recreated, so calling it every 10 seconds does not
        /// flicker.
        /// </summary>
        private void RenderBanner()
        {
            if (_state == null) return;
            _seasonNo.text = "SEASON " + _state.seasonNo;

            bool active = _state.phase == "active";
            _dayText.text = active
                ? "DAY " + _state.day + " / " + _state.daysTotal
                : "SEASON BREAK  -  DAY " + _state.breakDay + " / " + _state.breakDays;

            _phaseText.text = active
                ? (_state.liveNow > 0 ? _state.liveNow + " MATCHES LIVE NOW" : _state.matchesToday + " MATCHES TODAY")
                : "Teams can join leagues now. Promotion and relegation are done.";

            // During the active phase progress is day over total days, e.g. day 45 of 90 gives
            // 50%. In the break the bar is full.
            float pos = active ? _state.day / (float)_state.daysTotal : 1f;
            _progressFill.style.width = Length.Percent(Mathf.Clamp01(pos) * 100f);

            _placeText.text = string.IsNullOrEmpty(_state.myPlace)
                ? (string.IsNullOrEmpty(_state.myTeamId) ? "You are not in a team" : "Your team has no league yet")
                : _state.myPlace;

            // The join area is visible when joining is allowed. The branch below also shows it
            // when joining is closed but there is a note and the player has no place. In that case
            // only the note shows and the button is hidden.
            _joinWrap.style.display = _state.canJoin ? DisplayStyle.Flex : DisplayStyle.None;
            _note.text = _state.joinNote ?? "";
            if (!_state.canJoin && !string.IsNullOrEmpty(_state.joinNote) && string.IsNullOrEmpty(_state.myPlace))
            {
                _joinWrap.style.display = DisplayStyle.Flex;
                _joinBtn.style.display = DisplayStyle.None;
            }
            else _joinBtn.style.display = DisplayStyle.Flex;
            // Must run after `_note` is set from `joinNote`, because when joining is possible it
            // overwrites the note with the selected league's free places.
            UpdateJoinButton();

            BuildCalendar();
        }

        /// <summary>
        /// Changes the button and note only when joining is open and the selected league is in the
        /// cached list. Otherwise it leaves whatever `RenderBanner` set.
        /// </summary>
        private void UpdateJoinButton()
        {
            if (_state == null || _joinBtn == null) return;
            var league = _leagues?.leagues?.FirstOrDefault(x => x.key == _selLeague);
            // 加入永远进四级(随机师)
            if (_state.canJoin && league != null)
            {
                // The button is enabled only while the league has free Tier IV places; with zero
                // it stays disabled and the note asks for another league.
                _joinBtn.text = "JOIN " + league.shortName;
                _joinBtn.SetEnabled(league.freeTier4 > 0);
                _note.text = league.freeTier4 > 0
                    ? league.display + " has " + league.freeTier4 + " free places in Tier IV. You join a random division."
                    : league.display + " is full in Tier IV. Select another league below.";
            }
        }

        // ---- 赛历 90 格: 一格一日, 按当天赛事着色 ----
        private void BuildCalendar()
        {
            // One cell per day of the active phase plus the break; with 90 active days and a break
            // of N days this gives 90 + N cells.
            int total = _state.daysTotal + _state.breakDays;
            // 格子只建一次, 切换只换 class (重建会每秒闪一下)
            if (_dayCells.Count != total)
            {
                // Rebuilds cells only when the day count changed. Their colour class and tooltip
                // depend only on the day number, so later calls only switch the today and past
                // classes.
                _calendar.Clear();
                _dayCells.Clear();
                for (int d = 1; d <= total; d++)
                {
                    var cell = TeamUi.Div("ss-day");
                    cell.tooltip = DayLabel(d);
                    cell.AddToClassList(DayClass(d));
                    _dayCells.Add(cell);
                    _calendar.Add(cell);
                }
            }

            for (int d = 1; d <= total; d++)
            {
                var cell = _dayCells[d - 1];
                // In the active phase today is cell `day`. In the break, today is counted after
                // the active days, e.g. 90 active days and break day 3 marks cell 93.
                bool today = _state.phase == "active" ? d == _state.day : d == _state.daysTotal + _state.breakDay;
                cell.EnableInClassList("ss-day-today", today);
                // Past means before today while active. In the break, today's cell is also counted
                // as past, so every cell up to it is dimmed.
                cell.EnableInClassList("ss-day-past", _state.phase == "active"
                    ? d < _state.day : d <= _state.daysTotal + _state.breakDay);
            }
        }

        /// <summary>
        /// Colours a calendar cell from its day number alone. Days above 90 are break days. Every
        /// third day (3, 6, …) is a league day. Days 1 more than a multiple of 3 from 4 to 25, plus
        /// 28 and 31, are tournament days. Days 2 more than a multiple of 3 from 5 to 20 or 38 to
        /// 50 are cup days. For example, day 7 is a tournament day and day 41 a cup day.
        /// </summary>
        private static string DayClass(int d)
        {
            if (d > 90) return "ss-day-break";
            if (d % 3 == 0) return "ss-day-league";                                      // day % 3 == 0
            if (d % 3 == 1 && ((d >= 4 && d <= 25) || d == 28 || d == 31)) return "ss-day-tour";
            if (d % 3 == 2 && ((d >= 5 && d <= 20) || (d >= 38 && d <= 50))) return "ss-day-cup";
            return "ss-day-idle";
        }

        /// <summary>
        /// Tooltip text using the same day pattern as `DayClass`. For example, day 12 is league
        /// matchday 4, and day 7 is tournament league stage (7-4)/3+1 = 2. Day 11 is Continental
        /// Cup round (11-5)/3+1 = 3, and day 95 is break day 5.
        /// </summary>
        private static string DayLabel(int d)
        {
            if (d > 90) return "Season break, day " + (d - 90);
            if (d % 3 == 0) return "Day " + d + ": league matchday " + (d / 3);
            if (d % 3 == 1 && d >= 4 && d <= 25) return "Day " + d + ": tournament league stage " + ((d - 4) / 3 + 1);
            if (d == 28) return "Day 28: tournament semi-finals";
            if (d == 31) return "Day 31: tournament finals";
            if (d % 3 == 2 && d >= 5 && d <= 20) return "Day " + d + ": Continental Cup round " + ((d - 5) / 3 + 1);
            if (d % 3 == 2 && d >= 38 && d <= 50) return "Day " + d + ": Super Cup and Club Cup round " + ((d - 38) / 3 + 1);
            return "Day " + d + ": no matches";
        }

        /// <summary>倒计时每秒就地更新; 比赛格只在数据变化时重绘。</summary>
        private void OnTick()
        {
            // Hidden screens do no work, and `_tick` is not advanced, so reload timing starts
            // again relative to when the screen is shown.
            if (!_visible) return;
            _tick++;

            if (_state != null)
            {
                // Picks the countdown target in priority order. The next kickoff is replaced by
                // the phase end outside the active phase, and both are replaced by the season
                // start while the season has not started.
                string target = _state.nextKickoffAt;
                if (_state.phase != "active") target = _state.phaseEndsAt;
                if (_state.notStarted) target = _state.seasonStartsAt;

                const DateTimeStyles TimeStyle = DateTimeStyles.RoundtripKind;
                // Both strings are parsed with round-trip kind so their UTC or offset markers are
                // kept. If either is missing or unparsable, the countdown text falls back below.
                if (DateTime.TryParse(target, null, TimeStyle, out var dl)
                    && DateTime.TryParse(_state.serverNow, null, TimeStyle, out var serverNow))
                {
                    // Estimates the server's current time as its reported clock plus local time
                    // elapsed since the state arrived, so the countdown does not depend on the
                    // local clock matching the server.
                    var serverTime = serverNow + (DateTime.UtcNow - _stateAt);
                    var left = dl - serverTime;
                    if (left < TimeSpan.Zero) left = TimeSpan.Zero;
                    string prefix = _state.notStarted ? "SEASON STARTS IN "
                        : _state.phase == "active" ? "NEXT KICK-OFF IN " : "NEXT SEASON IN ";
                    // Whole days are shown only when at least one day is left. For example, 1 day
                    // 2 h 3 min 4 s renders as "1d 02:03:04", and 59 s as "00:00:59".
                    _countText.text = prefix + (left.TotalDays >= 1 ? ((int)left.TotalDays) + "d " : "")
                        + left.Hours.ToString("00") + ":" + left.Minutes.ToString("00") + ":" + left.Seconds.ToString("00");
                }
                else _countText.text = _state.phase == "active" ? "NO MATCH SCHEDULED" : "";
            }

            // Toggles the pulse class on every live status element each tick, so the dot is on for
            // one second and off for the next.
            foreach (var d in _pulses) d.EnableInClassList("ss-pulse", _tick % 2 == 0); // 2 秒闪一拍

            // Every 10 s the state is fetched again, which also redraws the banner and calendar.
            if (_tick % 10 == 0) _ = RefreshStateAsync();

            // Every 8 s the visible fixture list is reloaded quietly so cards update in place. The
            // division fixtures are polled only while at least one fixture is live or scheduled;
            // finished matchdays and other tabs are not polled.
            if (_tick % 8 == 0)
            {
                if (_tab == "live") _ = LoadLiveAsync(quiet: true);
                else if (_tab == "leagues" && _divTab == "fixtures" && _division != null
                    && _division.fixtures.Any(f => f.status == "live" || f.status == "scheduled"))
                    _ = LoadDivisionAsync(quiet: true);
            }
        }

        /// <summary>
        /// Joins the selected league. The button is disabled only for the request itself; on
        /// failure the server's message or a default is shown.
        /// </summary>
        private async Awaitable JoinAsync()
        {
            _joinBtn.SetEnabled(false);
            var r = await _game.JoinSeasonLeagueAsync(_selLeague);
            _joinBtn.SetEnabled(true);
            if (!r.Ok)
            {
                Toast(r.ErrorMessage ?? "Could not enter the league.");
                return;
            }
            Toast(r.Data.message);
            AudioManager.Play(Sfx.UiSuccess);
            await RefreshStateAsync();
            // Clearing the cache before `RefreshAllAsync` forces a new league list, so free Tier
            // IV counts include the new team.
            _leagues = null;
            await RefreshAllAsync();
        }

        // ============================================================
        // 比赛 Tab
        // ============================================================

        /// <summary>MATCHES Tab: 上方国旗筛选器, 下方按比赛日展开。</summary>
        private VisualElement BuildLiveTab()
        {
            var view = TeamUi.Div("ss-view");

            // 操作条: 日期切换 + 今天 + 翻页
            var bar = TeamUi.Div("ss-daybar");
            // Going back starts from the shown day, so from "today" on day 10 it moves to day 9.
            // The result is never below 1, and the page resets to the first.
            bar.Add(TeamUi.Btn("<", () => { _liveDayNo = Mathf.Max(1, CurrentLiveDay() - 1); _livePage = 0; _ = LoadLiveAsync(); }, "icon-btn", "cal-nav"));
            _liveDay = TeamUi.Text("TODAY", "ss-daybar-label");
            bar.Add(_liveDay);
            // Forward is capped at day 90, the last day with matches.
            bar.Add(TeamUi.Btn(">", () => { _liveDayNo = Mathf.Min(90, CurrentLiveDay() + 1); _livePage = 0; _ = LoadLiveAsync(); }, "icon-btn", "cal-nav"));
            bar.Add(TeamUi.Btn("TODAY", () => { _liveDayNo = 0; _livePage = 0; _ = LoadLiveAsync(); }, "btn-ghost", "btn-sm"));
            bar.Add(TeamUi.Text("Click a match to watch it live or to see its statistics.", "hint", "ss-daybar-hint"));
            var pager = TeamUi.Div("sim-pager", "ss-live-pager");
            // Paging only re-slices the loaded `_liveData` and needs no request. The forward
            // button may overshoot, and `RenderLive` clamps it.
            pager.Add(TeamUi.Btn("<", () => { _livePage = Mathf.Max(0, _livePage - 1); RenderLive(false); }, "icon-btn", "cal-nav"));
            _livePageLabel = TeamUi.Text("1 / 1", "sim-pager-label");
            pager.Add(_livePageLabel);
            pager.Add(TeamUi.Btn(">", () => { _livePage++; RenderLive(false); }, "icon-btn", "cal-nav"));
            bar.Add(pager);
            view.Add(bar);

            _liveChips = TeamUi.Div("ss-filter-row", "ss-live-chips");
            view.Add(_liveChips);
            RenderLiveChips();

            var scroll = TeamUi.Scroll("ss-scroll");
            _liveGrid = TeamUi.Div("ss-card-grid");
            scroll.Add(_liveGrid);
            view.Add(scroll);
            return view;
        }

        /// <summary>
        /// Rebuilds all filter chips so the highlight follows `_liveLeague`: "ALL", one chip per
        /// league from game data, and "OTHER" for tournaments and cups.
        /// </summary>
        private void RenderLiveChips()
        {
            _liveChips.Clear();
            Chip("ALL", "ALL");
            foreach (var l in _data.leagues) Chip(l.key, l.@short, l.flag);
            Chip("OTHER", "TOURNAMENTS + CUPS");
        }

        /// <summary>
        /// The day shown in the live tab: the chosen day, or today while the season is active, or
        /// 90 otherwise.
        /// </summary>
        private int CurrentLiveDay() => _liveDayNo > 0 ? _liveDayNo : _state?.phase == "active" ? _state.day : 90;

        private async Awaitable LoadLiveAsync(bool quiet = false)
        {
            // Takes a new request number before awaiting, so only the latest call's result gets
            // past the check below.
            int req = ++_liveReq;
            // Day 0 is sent as-is for "today", along with the league filter and a limit of 150
            // matches.
            var r = await _game.GetLiveMatchesAsync(_liveDayNo, _liveLeague, 150);
            // Failures and stale responses are dropped silently, leaving the current cards on
            // screen.
            if (!r.Ok || req != _liveReq) return;
            int d = CurrentLiveDay();
            _liveDay.text = _liveDayNo == 0 ? "TODAY  -  DAY " + d : "DAY " + d;
            _liveData = r.Data.matches ?? Array.Empty<FixtureBriefDto>();
            RenderLive(quiet);
        }

        /// <summary>
        /// Builds the label, flag and accent colour for a match card. League games show the
        /// league's short name, tier and division, using the raw league key when game data lacks
        /// the league. The league colour is moved 45% toward white when the league defines one.
        /// Non-league games use the competition's name and colour.
        /// </summary>
        private void TagFor(FixtureBriefDto f, out string tag, out string flag, out Color color)
        {
            flag = null;
            color = Palette.Hex("#8B9DC0");
            if (f.competition == "league")
            {
                var lg = _data.leagues.FirstOrDefault(x => x.key == f.leagueKey);
                tag = (lg?.@short ?? f.leagueKey) + "  " + SeasonUi.RomanTier(f.tier) + "." + f.div + "  |  TIER " + SeasonUi.RomanTier(f.tier);
                flag = lg?.flag;
                if (lg != null) { color = Palette.Hex(lg.color); if (lg.color.Length > 0) color = Color.Lerp(color, Color.white, 0.45f); }
            }
            else { tag = SeasonUi.CompName(f.competition).ToUpperInvariant(); color = SeasonUi.CompColor(f.competition); }
        }

        private void RenderLive(bool quiet)
        {
            int total = _liveData.Length;
            // At least one page exists even with no matches, so the label never reads "1 / 0".
            int pages = Mathf.Max(1, Mathf.CeilToInt(total / (float)LivePageSize));
            _livePage = Mathf.Clamp(_livePage, 0, pages - 1);
            _livePageLabel.text = (_livePage + 1) + " / " + pages + "   (" + total + " matches)";

            // 分页展示: 只建 LivePageSize 张卡
            var page = _liveData.Skip(_livePage * LivePageSize).Take(LivePageSize).ToList();
            // A quiet refresh can patch cards in place only when the page holds exactly the same
            // fixture ids as the cards already built. Any change in count or ids falls through to
            // a full rebuild.
            if (quiet && page.Count > 0 && page.Count == _liveCards.Count
                && page.All(f => _liveCards.ContainsKey(f.id)))
            {
                foreach (var f in page) SeasonUi.Update(_liveCards[f.id], f);
                return;
            }

            // A full rebuild drops old card references and pulse dots, because the old elements
            // are removed from the grid.
            _pulses.Clear(); _liveCards.Clear();
            _liveGrid.Clear();
            if (page.Count == 0)
            {
                var empty = TeamUi.Div("ss-emptybox");
                empty.Add(TeamUi.Text("NO MATCHES", "ss-empty-title"));
                empty.Add(TeamUi.Text("There are no matches here on this day. League matchdays are every third day; tournaments and cups use the days in between.", "hint"));
                _liveGrid.Add(empty);
                return;
            }
            for (int i = 0; i < page.Count; i++)
            {
                var f = page[i];
                TagFor(f, out string tag, out string fl, out var col);
                var r = SeasonUi.MatchCard(f, id => OpenMatchRequested?.Invoke(id), tag, fl, col);
                _liveCards[f.id] = r;
                if (f.status == "live") _pulses.Add(r.Status);
                r.Card.AddToClassList("ss-row-in");
                _liveGrid.Add(r.Card);
                var card = r.Card;
                // Staggers the entry animation, with the delay capped after the thirteenth card.
                // Card 0 appears after 20 ms and card 12 or later after 236 ms. `card` is a
                // per-iteration local so each callback clears its own card.
                card.schedule.Execute(() => card.RemoveFromClassList("ss-row-in")).ExecuteLater(20 + Mathf.Min(i, 12) * 18);
            }
        }

        // ============================================================
        // 联赛 Tab
        // ============================================================
        private VisualElement BuildLeaguesTab()
        {
            var view = TeamUi.Div("ss-view", "ss-two");

            var side = TeamUi.Div("card", "ss-side");
            side.Add(TeamUi.Text("LEAGUES", "card-label"));
            _leagueList = TeamUi.Div("ss-league-grid");
            side.Add(_leagueList);
            view.Add(side);

            var main = TeamUi.Div("ss-main");
            var scroll = TeamUi.Scroll("ss-scroll");
            _leagueBody = TeamUi.Div("ss-body");
            scroll.Add(_leagueBody);
            main.Add(scroll);
            view.Add(main);
            return view;
        }

        /// <summary>
        /// Redraws the league side list, highlighting `_selLeague`. It stays empty while the league
        /// list has not loaded.
        /// </summary>
        private void RenderLeagueList()
        {
            _leagueList.Clear();
            if (_leagues == null) return;
            foreach (var x in _leagues.leagues)
            {
                var c = TeamUi.Div("ss-league");
                c.EnableInClassList("ss-league-on", x.key == _selLeague);

                var top = TeamUi.Div("ss-league-top");
                top.Add(NationPicker.FlagElement(x.flag, "flag-sm"));
                top.Add(TeamUi.Text(x.shortName, "ss-league-code"));
                c.Add(top);
                c.Add(TeamUi.Text(x.display, "ss-league-name"));
                c.Add(TeamUi.Text(x.teams + (x.teams == 1 ? " team" : " teams") + "  -  " + x.freeTier4 + " free in IV", "ss-league-sub"));

                var strip = TeamUi.Div("ss-league-bar");
                strip.style.backgroundColor = Palette.Hex(x.color);
                c.Add(strip);

                // Copied so the click handler captures this league's key, not the loop variable.
                string key = x.key;
                // Selecting a league keeps the current tier and division numbers and reloads the
                // division for the new league. Redrawing the list moves the highlight.
                c.RegisterCallback<ClickEvent>(e =>
                {
                    AudioManager.Play(Sfx.UiClick);
                    _selLeague = key;
                    UpdateJoinButton();
                    RenderLeagueList(); // 重绘侧栏, 顶栏加入按钮跟着联赛走
                    _ = LoadDivisionAsync();
                });
                _leagueList.Add(c);
            }
        }

        /// <summary>
        /// Maps the division sub-tab to the view name sent to the server, treating any unknown
        /// value as "table".
        /// </summary>
        private string DivView() => _divTab == "fixtures" ? "fixtures"
            : _divTab == "players" ? "players" : "table";

        /// <summary>
        /// Identity of the data the division panel should show: league, tier, division, view and,
        /// for fixtures only, the round. It is compared with `_divLoaded` to tell whether
        /// `_division` still matches the selection.
        /// </summary>
        private string DivKey() => _selLeague + "|" + _selTier + "|" + _selDiv + "|"
            + DivView() + "|" + (DivView() == "fixtures" ? _fxRound : 0);

        /// <summary>
        /// Fetches the selected division for the current view and round, then renders it. With no
        /// league selected it only renders the loading placeholder.
        /// </summary>
        private async Awaitable LoadDivisionAsync(bool quiet = false)
        {
            if (_selLeague == null)
            {
                RenderLeagueBody();
                return;
            }
            // Takes a new request number so an older division request that finishes later is
            // discarded.
            int req = ++_divReq;
            var r = await _game.GetDivisionAsync(_selLeague, _selTier, _selDiv, DivView(), DivView() == "fixtures" ? _fxRound : 0);
            if (!r.Ok || req != _divReq) return;
            _division = r.Data;
            // When the round was not chosen, the round the server reports as current is adopted
            // and clamped to 1..30, e.g. 0 becomes 1.
            if (DivView() == "fixtures" && _fxRound <= 0)
                _fxRound = Mathf.Clamp(_division.currentRound, 1, 30);
            // Recorded after the round is settled, so the key matches the `DivKey()` that
            // `RenderLeagueBody` computes.
            _divLoaded = DivKey();
            // A quiet fixtures poll patches existing cards and skips the rebuild when the fixture
            // set has not changed.
            if (quiet && DivView() == "fixtures" && TryUpdateFixtureCards(_division.fixtures)) return;
            RenderLeagueBody();
        }

        /// <summary>
        /// True only when the fixtures grid is on screen, the list is non-empty and has exactly the
        /// known fixture ids. In that case `All` updates each card as a side effect and returns
        /// true; otherwise nothing is touched and the caller rebuilds.
        /// </summary>
        private bool TryUpdateFixtureCards(FixtureBriefDto[] list) => _fxGrid != null && list.Length > 0
            && list.Length == _fxCards.Count && !list.Any(f => !_fxCards.ContainsKey(f.id))
            && list.All(f => { SeasonUi.Update(_fxCards[f.id], f); return true; });

        /// <summary>选师</summary>
        private void SelectDivision(int tier, int div)
        {
            // Choosing a division resets the round to 0 so the server's current round is shown. It
            // clears the loaded data so the panel shows loading text until the new response
            // arrives.
            AudioManager.Play(Sfx.UiClick);
            _selTier = tier; _selDiv = div;
            _fxRound = 0;
            _division = null; _divLoaded = "";
            RenderLeagueBody();
            _ = LoadDivisionAsync();
        }

        /// <summary>
        /// Rebuilds the league panel: header, division card and pyramid. The card shows loading
        /// text unless `_division` matches the current `DivKey()`. It then shows the table, player
        /// rankings or fixtures for `_divTab`.
        /// </summary>
        private void RenderLeagueBody()
        {
            _leagueBody.Clear();
            // Pulse dots and fixture cards from the previous panel are dropped here. The fixtures
            // view re-adds them when it is rebuilt.
            _pulses.Clear(); _fxCards.Clear();
            _fxGrid = null;
            if (_leagues == null || _selLeague == null)
            {
                _leagueBody.Add(TeamUi.Text("Loading the leagues...", "hint"));
                return;
            }
            var league = _leagues.leagues.FirstOrDefault(l => l.key == _selLeague);
            // A selected key missing from the league list leaves the body empty.
            if (league == null) return;

            var head = TeamUi.Div("ss-league-head");
            head.Add(NationPicker.FlagElement(league.flag, "flag-sm"));
            head.Add(TeamUi.Text(league.display.ToUpperInvariant(), "ss-lh-name"));
            head.Add(TeamUi.Text(league.teams + " teams  |  15 divisions  |  4 tiers", "ss-lh-meta"));
            var selLabel = TeamUi.Text("TIER " + SeasonUi.RomanTier(_selTier) + "  -  DIVISION " + SeasonUi.RomanTier(_selTier) + "." + _selDiv, "ss-lh-sel");
            head.Add(selLabel);
            _leagueBody.Add(head);

            var split = TeamUi.Div("ss-split");
            var pyramid = BuildPyramid(league);

            var box = TeamUi.Div("card", "ss-div-card");
            _divHost = box;
            string divName = SeasonUi.RomanTier(_selTier) + "." + _selDiv;
            // Stale or missing data shows a loading card next to the pyramid, so divisions can
            // still be picked while a request runs.
            if (_division == null || _divLoaded != DivKey())
            {
                box.Add(TeamUi.Text("Loading " + league.display + " " + divName + "...", "hint"));
                split.Add(box); split.Add(pyramid);
                _leagueBody.Add(split);
                return;
            }

            var head2 = TeamUi.Div("ss-dh");
            head2.Add(TeamUi.Text(_division.leagueName.ToUpperInvariant() + "  " + _division.name, "card-label", "ss-dh-title"));
            // Divisions have 16 places; with 3 empty slots the header reads 13 / 16 teams.
            int teamsCount = 16 - _division.emptySlots;
            head2.Add(TeamUi.Text(teamsCount + " / 16 teams  |  matchday " + _division.currentRound + " / 30", "tm-meta"));
            var subtabs = TeamUi.Div("ss-subtabs");
            foreach (var t in new[] { ("table", "TABLE"), ("fixtures", "MATCHES"), ("players", "PLAYERS") })
            {
                string key = t.Item1;
                // Switching sub-tab clears the loaded data and fetches the view again, since each
                // view is a separate request.
                var chip = TeamUi.Chip(t.Item2, () => { _divTab = key; _division = null; _divLoaded = ""; RenderLeagueBody(); _ = LoadDivisionAsync(); });
                chip.EnableInClassList("tm-chip-on", _divTab == key);
                subtabs.Add(chip);
            }
            head2.Add(subtabs);
            box.Add(head2);

            // Table rows and ranking entries raise team and player events. Fixture cards are built
            // by `BuildDivisionFixtures`, which records them for in-place updates.
            if (_divTab == "table")
                box.Add(SeasonUi.Standings(_division.table, id => TeamRequested?.Invoke(id), true));
            else if (_divTab == "players")
                box.Add(SeasonUi.RankingGrid(_division.rankings, id => PlayerRequested?.Invoke(id)));
            else
                box.Add(BuildDivisionFixtures());

            split.Add(box); split.Add(pyramid);
            _leagueBody.Add(split);
            SeasonUi.AnimateIn(box);
        }

        /// <summary>联赛>阶级>师分类切换</summary>
        private VisualElement BuildPyramid(LeagueBriefDto league)
        {
            var box = TeamUi.Div("card", "ss-pyramid");
            box.Add(TeamUi.Text("DIVISIONS", "card-label"));
            for (int tier = 1; tier <= 4; tier++)
            {
                var row = TeamUi.Div("ss-pyr-row");
                row.Add(TeamUi.Text(SeasonUi.RomanTier(tier), "ss-pyr-label"));

                var wrap = TeamUi.Div("ss-pyr-chips");
                foreach (var dv in league.divisions.Where(x => x.tier == tier))
                {
                    var chip = TeamUi.Div("ss-pyr-chip");
                    bool on = tier == _selTier && dv.div == _selDiv;
                    chip.EnableInClassList("ss-pyr-on", on);
                    // The own-team marker is shown only while viewing the player's own league, on
                    // the chip matching their tier and division.
                    chip.EnableInClassList("ss-pyr-mine", _state != null && _state.myLeagueKey == _selLeague
                        && _state.myTier == tier && _state.myDiv == dv.div);
                    chip.Add(TeamUi.Text(dv.name, "ss-pyr-name"));

                    var track = TeamUi.Div("ss-div-track");
                    var fill = TeamUi.Div("ss-div-fill");
                    // The fill shows occupancy, e.g. 12 teams of capacity 16 is 75%. Capacity is
                    // floored at 1 so an empty capacity cannot divide by zero.
                    fill.style.width = Length.Percent(dv.teams / (float)Mathf.Max(1, dv.capacity) * 100f);
                    track.Add(fill);
                    chip.Add(track);
                    chip.Add(TeamUi.Text(dv.teams.ToString(), "ss-div-count"));

                    // Tier and division are copied to locals so each chip's handler keeps its own
                    // values.
                    int t = tier, d = dv.div;
                    chip.RegisterCallback<ClickEvent>(_ => SelectDivision(t, d));
                    wrap.Add(chip);
                }
                row.Add(wrap);
                box.Add(row);
            }
            box.Add(TeamUi.Text("Teams per division, 16 places each.", "hint", "ss-pyr-hint"));
            return box;
        }

        /// <summary>赛季共 30 个 matchday (每 3 天一轮)</summary>
        private VisualElement BuildDivisionFixtures()
        {
            // Builds the matchday navigator and fixture cards for the loaded round. It must only
            // run when `_division` is loaded, as it reads its fixtures directly.
            var col = TeamUi.Div();
            int totalRounds = 30;

            var bar = TeamUi.Div("ss-daybar");
            bar.Add(TeamUi.Btn("<", () => MoveRound(-1), "icon-btn", "cal-nav"));
            bar.Add(TeamUi.Text("MATCHDAY " + _fxRound + " / " + totalRounds, "ss-daybar-label"));
            bar.Add(TeamUi.Btn(">", () => MoveRound(1), "icon-btn", "cal-nav"));
            bar.Add(TeamUi.Btn("CURRENT", () => { _fxRound = _division != null ? _division.currentRound : 1; Reload(); }, "btn-ghost", "btn-sm"));
            // League matchdays fall on every third day, so matchday 5 is day 15, matching the
            // league days in the calendar.
            bar.Add(TeamUi.Text("Day " + (_fxRound * 3) + " of the season", "hint", "ss-daybar-hint"));
            col.Add(bar);

            _fxGrid = TeamUi.Div("ss-fxgrid");
            _fxCards.Clear();
            // Cards are ordered by fixture id, and each is stored by id so quiet polls can update
            // it.
            var items = _division.fixtures.OrderBy(f => f.id).ToList();
            if (items.Count == 0) _fxGrid.Add(TeamUi.Text("No matches with two teams on this matchday.", "ss-empty"));
            for (int i = 0; i < items.Count; i++)
            {
                TagFor(items[i], out string tag, out string fl, out var color);
                var f = items[i];
                var r = SeasonUi.MatchCard(f, id => OpenMatchRequested?.Invoke(id), tag, fl, color);
                _fxCards[f.id] = r;
                if (f.status == "live") _pulses.Add(r.Status);
                _fxGrid.Add(r.Card);
            }
            col.Add(_fxGrid);
            return col;
        }

        /// <summary>
        /// Steps the round within 1..30 and reloads; at round 30 the forward button reloads round
        /// 30 again.
        /// </summary>
        private void MoveRound(int d) { _fxRound = Mathf.Clamp(_fxRound + d, 1, 30); Reload(); }

        /// <summary>
        /// Clears the loaded division so the panel shows loading text, then fetches the new round
        /// or view.
        /// </summary>
        private void Reload()
        {
            _division = null; _divLoaded = "";
            RenderLeagueBody();
            _ = LoadDivisionAsync();
        }

        // ============================================================
        // 赛事 Tab (争冠 / 欧战)
        // ============================================================
        private VisualElement BuildCompetitionTab(string tab, string[] keys)
        {
            // Builds one clickable card per competition and an empty panel for its content.
            // Content is filled later by `RenderCompetition`.
            var view = TeamUi.Div("ss-view");
            var cards = TeamUi.Div("ss-comp-cards");
            foreach (var k in keys)
            {
                var card = TeamUi.Div("card", "ss-comp");
                var trophy = new TrophyView();
                trophy.AddToClassList("ss-comp-trophy");
                trophy.Set(SeasonUi.CompColor(k), true);
                card.Add(trophy);

                var txt = TeamUi.Div("ss-comp-txt");
                txt.Add(TeamUi.Text(SeasonUi.CompName(k).ToUpperInvariant(), "ss-comp-name"));
                var status = TeamUi.Text("", "ss-comp-status");
                // The name lets `LoadCompetitionAsync` find this status label from the root with
                // `Q<Label>`.
                status.name = "cs-" + k;
                txt.Add(status);
                card.Add(txt);

                string key = k;
                // Clicking a competition selects it for this tab, moves the highlight and fetches
                // its data.
                card.RegisterCallback<ClickEvent>(e =>
                {
                    AudioManager.Play(Sfx.UiClick);
                    _selComp[tab] = key;
                    UpdateCompSelection(tab);
                    _ = LoadCompetitionAsync(tab);
                });
                _compCards[k] = card;
                cards.Add(card);
            }
            view.Add(cards);

            var scroll = TeamUi.Scroll("ss-scroll");
            var panel = TeamUi.Div("ss-body");
            scroll.Add(panel);
            view.Add(scroll);
            // Each tab has its own content panel, so rendering one competition tab never clears
            // the other.
            _compHost[tab] = panel;
            UpdateCompSelection(tab);
            return view;
        }

        /// <summary>
        /// Highlights only the selected competition card among this tab's competitions.
        /// </summary>
        private void UpdateCompSelection(string tab)
        {
            var keys = tab == "tournaments" ? Tournaments : Cups;
            foreach (var k in keys)
                if (_compCards.TryGetValue(k, out var c)) c.EnableInClassList("ss-comp-on", _selComp[tab] == k);
        }

        /// <summary>
        /// Fetches the tab's selected competition and caches it by key. A failed request changes
        /// nothing.
        /// </summary>
        private async Awaitable LoadCompetitionAsync(string tab)
        {
            string key = _selComp[tab];
            var r = await _game.GetCompetitionAsync(key);
            if (!r.Ok) return;
            _compData[key] = r.Data;
            // Refreshes the status line of every card in the tab, using the new response for the
            // fetched key and cached data for the others. Competitions not fetched yet keep their
            // current text.
            foreach (var k in tab == "tournaments" ? Tournaments : Cups)
                if (k == key) _root.Q<Label>("cs-" + k).text = r.Data.status;
                else if (_compData.TryGetValue(k, out var other)) _root.Q<Label>("cs-" + k).text = other.status;
            // Renders only if the user is still on this tab; otherwise the cache is used when the
            // tab is shown again.
            if (_tab == tab) RenderCompetition(tab);
        }

        /// <summary>
        /// Rebuilds the tab's panel from cached data for its selected competition, or shows
        /// "Loading..." if none is cached yet. Sub-tab clicks re-render from the cache without a
        /// request.
        /// </summary>
        private void RenderCompetition(string tab)
        {
            var host = _compHost[tab];
            host.Clear();
            // Clears pulse dots; this panel adds none, as bracket rows are built through
            // `FixtureRow`.
            _pulses.Clear();

            string key = _selComp[tab];
            if (!_compData.TryGetValue(key, out var c))
            {
                host.Add(TeamUi.Text("Loading...", "hint"));
                return;
            }

            var box = TeamUi.Div("card", "ss-div-card");
            var head = TeamUi.Div("ss-dh");
            var trophy = new TrophyView();
            trophy.AddToClassList("ss-dh-trophy");
            trophy.Set(SeasonUi.CompColor(key), true);
            head.Add(trophy);
            var txt = TeamUi.Div("ss-dh-text");
            txt.Add(TeamUi.Text(c.name.ToUpperInvariant(), "card-label", "ss-dh-title"));
            txt.Add(TeamUi.Text(c.description, "hint", "ss-dh-desc"));
            if (!string.IsNullOrEmpty(c.winnerName))
                txt.Add(TeamUi.Text("WINNER  " + c.winnerName.ToUpperInvariant(), "ss-winner"));
            head.Add(txt);

            var subtabs = TeamUi.Div("ss-subtabs");
            // Tournaments have a league table and a matches list; cups have only a bracket, plus
            // players and teams for both.
            var tabs = tab == "tournaments"
                ? new[] { ("table", "TABLE"), ("bracket", "MATCHES"), ("players", "PLAYERS"), ("teams", "TEAMS") }
                : new[] { ("bracket", "BRACKET"), ("players", "PLAYERS"), ("teams", "TEAMS") };
            string cur = _compTab[tab];
            // If the remembered sub-tab is not offered for this tab, the first one is used.
            if (!tabs.Any(t => t.Item1 == cur)) cur = tabs[0].Item1;
            foreach (var t in tabs)
            {
                string k = t.Item1;
                // The chosen sub-tab is remembered per tab, so switching competitions keeps the
                // same view.
                var chip = TeamUi.Chip(t.Item2, () => { _compTab[tab] = k; RenderCompetition(tab); });
                chip.EnableInClassList("tm-chip-on", cur == k);
                subtabs.Add(chip);
            }
            head.Add(subtabs);
            box.Add(head);

            if (cur == "table") box.Add(SeasonUi.Standings(c.table, id => TeamRequested?.Invoke(id), true));
            else if (cur == "players") box.Add(SeasonUi.RankingGrid(c.rankings, id => PlayerRequested?.Invoke(id)));
            else if (cur == "teams") box.Add(BuildEntrants(c));
            else box.Add(BuildBracket(c));
            host.Add(box);
            SeasonUi.AnimateIn(box);
        }

        /// <summary>
        /// Lists qualified teams with crest, name and qualification source. Clicking a name raises
        /// `TeamRequested`, and an empty list shows a message.
        /// </summary>
        private VisualElement BuildEntrants(CompetitionDto c)
        {
            var list = TeamUi.Div("ss-entrants");
            if (c.entrants == null || c.entrants.Length == 0)
            {
                list.Add(TeamUi.Text("No team has qualified yet.", "ss-empty"));
                return list;
            }
            foreach (var e in c.entrants)
            {
                var row = TeamUi.Div("ss-entrant");
                row.Add(SeasonUi.Crest(e.shortName, e.color1, e.color2, 0, "ss-crest"));
                var col = TeamUi.Div();
                var name = TeamUi.Text(e.name, "ss-entrant-name", "sim-link");
                // Copied so each name's click handler raises its own team id.
                string id = e.teamId;
                name.RegisterCallback<ClickEvent>(_ => TeamRequested?.Invoke(id));
                col.Add(name);
                col.Add(TeamUi.Text(e.source, "ss-league-sub"));
                row.Add(col);
                list.Add(row);
            }
            return list;
        }

        /// <summary>
        /// Lists the competition's fixtures grouped by round in ascending order. With no fixtures
        /// it shows the competition status instead.
        /// </summary>
        private VisualElement BuildBracket(CompetitionDto c)
        {
            var col = TeamUi.Div();
            if (c.fixtures == null || c.fixtures.Length == 0)
            {
                col.Add(TeamUi.Text(c.status, "ss-empty"));
                return col;
            }
            // Each group's header takes stage and day from the group's first fixture.
            foreach (var g in c.fixtures.GroupBy(f => f.round).OrderBy(g => g.Key))
            {
                var head = TeamUi.Div("ss-group-head");
                var f0 = g.First();
                head.Add(TeamUi.Text(f0.stage.ToUpperInvariant() + "  |  DAY " + f0.day, "ss-group-title"));
                col.Add(head);
                // Byes go after real fixtures, with ties ordered by id. A bye shows only the
                // advancing home team and is not clickable.
                foreach (var f in g.OrderBy(x => x.status == "bye" ? 1 : 0).ThenBy(x => x.id))
                {
                    if (f.status == "bye")
                    {
                        var bye = TeamUi.Div("ss-fx", "ss-fx-bye");
                        bye.Add(SeasonUi.Crest(f.homeShort, f.homeColor1, f.homeColor2, 0, "ss-crest-sm"));
                        bye.Add(TeamUi.Text(f.homeName + "  -  advances with a bye", "ss-fx-name"));
                        col.Add(bye);
                        continue;
                    }
                    col.Add(SeasonUi.FixtureRow(f, id => OpenMatchRequested?.Invoke(id), null));
                }
            }
            return col;
        }

        /// <summary>
        /// Adds one live filter chip. A click switches the filter, resets paging and redraws the
        /// chips. It clears the list, so "NO MATCHES" shows until the new load finishes.
        /// </summary>
        private void Chip(string key, string text, string flag = null)
        {
            var b = TeamUi.Chip(text, () => { _liveLeague = key; _livePage = 0; RenderLiveChips(); _liveData = Array.Empty<FixtureBriefDto>(); RenderLive(false); _ = LoadLiveAsync(); });
            b.EnableInClassList("tm-chip-on", _liveLeague == key);
            _liveChips.Add(b);
        }
    }
}
