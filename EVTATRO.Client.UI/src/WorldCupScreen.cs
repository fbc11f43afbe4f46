/*
 * Drives the World Cup window: a header, a row of tab chips and a body that is cleared and rebuilt
 * for whichever tab is selected. Every rebuild goes through RefreshAsync, which first fetches the
 * shared tournament state and then hands off to one render method per tab. The render methods
 * fetch their own data. The shared counter _req marks which request is current, so replies that
 * arrive after a newer refresh started are dropped. A one-second timer drives a single countdown
 * label, and a fifteen-second poll keeps the state fresh while the window is visible. The team tab
 * embeds a lazily created TeamScreen and forwards its events outward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// National teams World Cup hub: one tab per phase (nominations, captain vote, squad,
    /// group stage, knockout) and the history of every edition played.
    /// </summary>
    public sealed class WorldCupScreen
    {
        /// <summary>
        /// The order of this array is the order of the chips in the header. Each key must equal a
        /// case of the switch in RefreshAsync, or selecting that chip renders nothing.
        /// </summary>
        private static readonly (string Key, string Label)[] TabList =
        {
            ("overview", "OVERVIEW"),
            ("nations", "NATIONS"),
            ("captain", "CAPTAINS"),
            ("team", "MY NATIONAL TEAM"),
            ("groups", "GROUPS"),
            ("knockout", "KNOCKOUT"),
            ("fixtures", "MATCHES"),
            ("stats", "STATISTICS"),
            ("history", "HISTORY"),
        };

        /// <summary>
        /// Host element handed to the constructor; its existing children are removed when the
        /// screen is built.
        /// </summary>
        private readonly VisualElement _root;
        private readonly GameApi _game;
        private readonly GameDataDto _data;
        private readonly string _meId;
        /// <summary>
        /// Chip buttons by tab key, used by RefreshTabs to move the "tm-chip-on" highlight.
        /// </summary>
        private readonly Dictionary<string, Button> _tabs = new();
        /// <summary>
        /// Container that Clear() empties before each tab render; every tab draws into it.
        /// </summary>
        private readonly VisualElement _body;
        private readonly Label _title;
        private readonly Label _sub;

        /// <summary>
        /// Currently selected tab key. The render methods compare it again after their awaits, so a
        /// reply for a tab the user has already left is not drawn.
        /// </summary>
        private string _tab = "overview";
        /// <summary>
        /// Set by SetVisible. The fifteen-second poll and the embedded team screen only act while
        /// it is true.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// Server clock minus local UTC clock, recomputed on each successful state fetch and added
        /// in GameNow so countdowns follow server time.
        /// </summary>
        private TimeSpan _offset = TimeSpan.Zero;
        /// <summary>
        /// Last successfully fetched tournament state. It stays null until the first good reply,
        /// and tabs are not rendered before then.
        /// </summary>
        private WcStateDto _state;
        /// <summary>
        /// Refresh generation counter. A render started with value N only draws if _req is still N
        /// when its data arrives.
        /// </summary>
        private int _req;

        /// <summary>
        /// History sub-tab: "editions", "hall" or "locker", chosen by the chips in
        /// RenderHistoryAsync.
        /// </summary>
        private string _historyTab = "editions";
        /// <summary>
        /// Zero-based page of the nations list, reset to 0 whenever the filter or search changes
        /// and clamped to the page count on each draw.
        /// </summary>
        private int _nationPage;
        /// <summary>
        /// Detail of the last nation opened in the nations tab; null until a row is clicked, which
        /// shows the placeholder text instead.
        /// </summary>
        private WcNationLockerDto _nationLocker;

        /// <summary>
        /// Index of the group shown in the group detail card, clamped to the current group count on
        /// each render of the groups tab.
        /// </summary>
        private int _groupSel;
        /// <summary>
        /// When true, the fixtures tab lists only matches flagged as involving the player's nation.
        /// </summary>
        private bool _onlyMine;
        /// <summary>
        /// Team tab sub-view: "hub" shows the embedded TeamScreen, "squad" shows the squad
        /// selection list.
        /// </summary>
        private string _teamView = "hub";
        private string _fxRound = ""; // round key, or "" for the nearest one to play

        /// <summary>
        /// Stats board kind sent to the server, "players" or "teams". It also decides what a
        /// clicked board row opens.
        /// </summary>
        private string _statsKind = "players";
        private string _nationFilter = "all"; // all | qualified | out
        private string _nationSearch = "";
        /// <summary>
        /// Code of the nation whose locker was last requested, used to highlight its row in the
        /// list.
        /// </summary>
        private string _nationLockerCode = "";
        /// <summary>
        /// DateTime.MinValue means no countdown is active, and OnTick then does nothing.
        /// </summary>
        private DateTime _countdownTarget = DateTime.MinValue;

        /// <summary>
        /// Embedded team screen, created on first need by EnsureTeamScreen and then reused for the
        /// life of this screen.
        /// </summary>
        private TeamScreen _teamScreen;
        /// <summary>
        /// Element the TeamScreen draws into. It is re-added to the body each time the team hub is
        /// shown, because Clear() detaches it.
        /// </summary>
        private VisualElement _teamHost;
        /// <summary>
        /// Label that OnTick rewrites every second. It is null whenever the current tab has no
        /// countdown.
        /// </summary>
        private Label _countdown;
        /// <summary>
        /// Last fetched nations list. Search typing re-filters it locally without a new request.
        /// </summary>
        private WcNationsDto _nationsData;
        private VisualElement _nationList;
        private VisualElement _nationDetail;

        /// <summary>
        /// Raised with a non-empty message for the host to show as a toast; see Toast.
        /// </summary>
        public event Action<string> ToastRequested;
        /// <summary>
        /// Raised with a match id when a match card or bracket box is clicked.
        /// </summary>
        public event Action<long> OpenMatchRequested;
        /// <summary>
        /// Raised with an account id when a player name or a player board row is clicked.
        /// </summary>
        public event Action<string> PlayerRequested;
        /// <summary>
        /// Forwarded unchanged from the embedded TeamScreen's ComposeRequested.
        /// </summary>
        public event Action<string, string> ComposeRequested;
        /// <summary>
        /// Forwarded from the embedded TeamScreen whenever it signals that inbox contents may have
        /// changed.
        /// </summary>
        public event Action InboxMayHaveChanged;

        public WorldCupScreen(VisualElement host, GameApi game, GameDataDto data, string meId)
        {
            _root = host;
            _game = game;
            _data = data;
            _meId = meId;

            // Wipes the host so the screen owns all of its children.
            host.Clear();
            var root = TeamUi.Div("wc-root");

            var header = TeamUi.Div("trn-header");
            var titles = TeamUi.Div();
            titles.Add(TeamUi.Text("NATIONS OF THE SOCIETY", "kicker"));
            _title = TeamUi.Text("WORLD CUP", "dash-title");
            _sub = TeamUi.Text("", "dash-sub");
            titles.Add(_title);
            titles.Add(_sub);
            header.Add(titles);
            root.Add(header);

            var tabs = TeamUi.Div("wc-tabs");
            foreach (var (key, label) in TabList)
            {
                // The lambda captures the deconstructed key, so each chip opens its own tab.
                var t = TeamUi.Chip(label, () => ShowTab(key));
                _tabs[key] = t;
                tabs.Add(t);
            }

            root.Add(tabs);
            _body = TeamUi.Div("wc-body");
            root.Add(_body);
            host.Add(root);

            // Marks the default "overview" chip before any data arrives.
            RefreshTabs();
            // Runs every second for the life of the host. It is cheap when no countdown is shown,
            // because OnTick returns early.
            host.schedule.Execute(OnTick).Every(1000);
            // Fifteen-second background poll. It only fires a non-rebuilding refresh while the
            // window is visible, so a hidden window makes no periodic requests.
            host.schedule.Execute(() =>
            {
                if (_visible)
                {
                    _ = RefreshAsync(false);
                }
            }).Every(15000);
            // First load. It is fire-and-forget, because a constructor cannot await, and it draws
            // the default overview tab once the state arrives.
            _ = RefreshAsync(rebuild: true);
        }

        /// <summary>
        /// Shows or hides the window. The embedded team screen is only made visible when the window
        /// is shown and the team tab is the active one, and showing the window also triggers a full
        /// rebuild so the content is current.
        /// </summary>
        public void SetVisible(bool v)
        {
            _visible = v;
            _teamScreen?.SetVisible(v && _tab == "team");
            if (v)
            {
                _ = RefreshAsync(true);
            }
        }

        /// <summary>Opens a section by its tab key (e.g. "team"), from outside the World Cup window.</summary>
        public void OpenTab(string tab)
        {
            ShowTab(tab);
        }

        /// <summary>
        /// Central toast path. Null or empty messages are dropped, so callers can pass server
        /// messages without checking them first.
        /// </summary>
        private void Toast(string t)
        {
            if (!string.IsNullOrEmpty(t))
            {
                ToastRequested?.Invoke(t);
            }
        }

        /// <summary>
        /// Highlights exactly the chip whose key equals _tab. A key outside TabList leaves every
        /// chip unlit.
        /// </summary>
        private void RefreshTabs()
        {
            foreach (var kv in _tabs)
            {
                kv.Value.EnableInClassList("tm-chip-on", kv.Key == _tab);
            }
        }

        /// <summary>
        /// Switches tabs. It records whether the team tab was active before changing _tab, so the
        /// embedded TeamScreen can be hidden when leaving it, and then starts a rebuilding refresh
        /// for the new tab.
        /// </summary>
        private void ShowTab(string tab)
        {
            bool wasTeam = _tab == "team";
            _tab = tab;
            RefreshTabs();
            AudioManager.Play(Sfx.UiClick, 0.6f);
            if (wasTeam && tab != "team")
            {
                _teamScreen?.SetVisible(false);
            }

            _ = RefreshAsync(rebuild: true);
        }

        /// <summary>
        /// Current time on the server's clock. For example, if the server reported 12:00:05Z when
        /// the local UTC clock read 12:00:00, _offset is +5 s and GameNow runs 5 s ahead of
        /// DateTime.UtcNow.
        /// </summary>
        private DateTime GameNow => DateTime.UtcNow + _offset;

        /// <summary>
        /// Rewrites the countdown label from _countdownTarget and GameNow. With 1 day 3 h 4 m left
        /// it shows "1d 03h 04m", with 2 h 5 m 9 s left it shows "02:05:09", and at or past zero it
        /// shows "NOW".
        /// </summary>
        private void OnTick()
        {
            if (_countdown == null || _countdownTarget == DateTime.MinValue)
            {
                return;
            }

            TimeSpan left = _countdownTarget - GameNow;
            _countdown.text = left.TotalSeconds <= 0
                ? "NOW"
                : left.TotalDays >= 1
                    ? $"{(int)left.TotalDays}d {left.Hours:00}h {left.Minutes:00}m"
                    : $"{(int)left.TotalHours:00}:{left.Minutes:00}:{left.Seconds:00}";
        }

        /// <summary>
        /// Central refresh. It fetches the tournament state, updates the header and clock offset,
        /// and then runs the active tab's renderer, passing it the generation number so the
        /// renderer can drop its own stale reply.
        /// </summary>
        public async Awaitable RefreshAsync(bool rebuild)
        {
            // Taking the generation before the await lets the check below spot any refresh that
            // started in the meantime. Background polls (rebuild false) leave every tab except the
            // overview and captain tabs untouched; such a poll takes no generation, so the tab's own
            // render still waiting for its reply keeps it.
            bool leavesTab = !rebuild && _tab != "overview" && _tab != "captain";
            // Example: _req is 4 and a tab switch takes 5 while its render awaits data. A poll on
            // the fixtures tab during that wait reads 5 without incrementing, so the pending
            // render still matches when its reply lands.
            int req = leavesTab ? _req : ++_req;
            ApiResult<WcStateDto> r = await _game.GetWcStateAsync();
            // A newer refresh has started since this one began, so this reply is discarded
            // entirely, including its state and header updates.
            if (req != _req)
            {
                return;
            }

            if (r.Ok)
            {
                _state = r.Data;
                // The server timestamp is parsed round-trip so its zone marker is honoured. If it
                // does not parse, the previous offset is kept.
                if (DateTime.TryParse(r.Data.serverNow, null, DateTimeStyles.RoundtripKind, out DateTime serverNow))
                {
                    _offset = serverNow.ToUniversalTime() - DateTime.UtcNow;
                }

                _title.text = r.Data.name.ToUpperInvariant();
                // Header subtitle, e.g. a phase title "Group stage" with seasons 3 and 4 gives
                // "GROUP STAGE   |   SEASONS 3 AND 4".
                _sub.text = r.Data.phaseTitle.ToUpperInvariant() + "   |   SEASONS " + r.Data.seasonA + " AND " + r.Data.seasonB;
            }

            // If no state has ever loaded, for instance because the first request failed, no tab
            // is drawn until a later refresh succeeds.
            if (_state == null)
            {
                return;
            }

            // A background poll on a tab other than overview or captain stops here, after the
            // header update, so the user's scroll position and filters in that tab are not reset.
            if (leavesTab)
            {
                return;
            }

            switch (_tab)
            {
                // The overview renders synchronously from _state. Every other tab awaits its own
                // request and re-checks req and _tab afterwards.
                case "overview":
                    RenderOverview();
                    break;
                case "nations":
                    await RenderNationsAsync(req);
                    break;
                case "captain":
                    await RenderCaptainAsync(req);
                    break;
                case "team":
                    RenderTeam();
                    break;
                case "groups":
                    await RenderGroupsAsync(req);
                    break;
                case "knockout":
                    await RenderKnockoutAsync(req);
                    break;
                case "fixtures":
                    await RenderFixturesAsync(req);
                    break;
                case "stats":
                    await RenderStatsAsync(req);
                    break;
                case "history":
                    await RenderHistoryAsync(req);
                    break;
            }
        }

        /// <summary>
        /// Empties the body and cancels any countdown. Each tab render calls it before drawing, so
        /// OnTick never writes to a label that is no longer on screen.
        /// </summary>
        private void Clear()
        {
            _body.Clear();
            _countdown = null;
            _countdownTarget = DateTime.MinValue;
        }

        /// <summary>
        /// Parses an ISO timestamp from the server into UTC. It returns false for null, empty or
        /// unparseable input and leaves d at default in that case.
        /// </summary>
        private static bool Parse(string iso, out DateTime d)
        {
            d = default;
            if (string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out DateTime parsed))
            {
                return false;
            }

            d = parsed.ToUniversalTime();
            return true;
        }

        /// <summary>
        /// Appends one key/value row to a "kv" list.
        /// </summary>
        private static void AddKv(VisualElement kv, string k, string v)
        {
            var r = TeamUi.Div("kv-row");
            r.Add(TeamUi.Text(k, "kv-key"));
            r.Add(TeamUi.Text(v, "kv-val"));
            kv.Add(r);
        }

        /// <summary>
        /// Builds the overview grid from _state alone: a hero card with phase text, countdown and
        /// phase-dependent action buttons; the player's nation card; the phase timeline; and either
        /// the champion or general tournament facts.
        /// </summary>
        private void RenderOverview()
        {
            Clear();
            WcStateDto s = _state;
            var grid = TeamUi.Div("wc-grid");

            var hero = TeamUi.Div("card", "wc-hero");
            hero.Add(TeamUi.Text(s.name.ToUpperInvariant(), "kicker"));
            hero.Add(TeamUi.Text(s.phaseTitle.ToUpperInvariant(), "wc-hero-title"));
            hero.Add(TeamUi.Text(s.phaseText, "wc-hero-text"));
            // The countdown appears only when the next event time is present and parses. OnTick is
            // called at once so the label is filled before the first timer tick.
            if (!string.IsNullOrEmpty(s.nextEventAt) && Parse(s.nextEventAt, out DateTime nextAt))
            {
                var next = TeamUi.Div("wc-next");
                next.Add(TeamUi.Text(s.nextEventText.ToUpperInvariant(), "wc-next-label"));
                _countdown = TeamUi.Text("", "wc-next-value");
                _countdownTarget = nextAt;
                next.Add(_countdown);
                hero.Add(next);
                OnTick();
            }

            var actions = TeamUi.Div("wc-actions");
            // The action buttons depend on both the phase and the server's permission flags.
            // Nominating and voting both lead to the captain tab.
            if (s.phase == "nominations" && s.canNominate)
            {
                actions.Add(TeamUi.Btn("NOMINATE MYSELF AS CAPTAIN", () => ShowTab("captain"), "btn-primary", "btn-sm"));
            }

            if (s.phase == "voting" && s.canVote)
            {
                actions.Add(TeamUi.Btn("VOTE FOR YOUR CAPTAIN", () => ShowTab("captain"), "btn-primary", "btn-sm"));
            }

            if (s.inSquad)
            {
                actions.Add(TeamUi.Btn("OPEN MY NATIONAL TEAM", () => ShowTab("team"), "btn-primary", "btn-sm"));
            }

            // True only in the "group" and "knockout" phases. It gates the matches shortcut and
            // the "Not in the squad" role line below.
            bool playing = s.phase == "group" || s.phase == "knockout";
            if (playing)
            {
                actions.Add(TeamUi.Btn("SEE THE MATCHES", () => ShowTab("fixtures"), "btn-ghost", "btn-sm"));
            }

            actions.Add(TeamUi.Btn("NATIONS RANKING", () => ShowTab("nations"), "btn-ghost", "btn-sm"));
            hero.Add(actions);
            grid.Add(hero);

            var mine = TeamUi.Div("card", "wc-mine");
            mine.Add(TeamUi.Text("MY NATION", "card-label"));
            if (string.IsNullOrEmpty(s.myNation))
            {
                mine.Add(TeamUi.Text("Create your player to represent a nation.", "hint"));
            }
            else
            {
                var head = TeamUi.Div("wc-mine-head");
                head.Add(NationPicker.FlagElement(s.myNation, "flag"));
                head.Add(TeamUi.Text(s.myNationName.ToUpperInvariant(), "wc-mine-name"));
                mine.Add(head);
                var kv = TeamUi.Div("kv");
                // Phase "none" means qualification is undecided, so rank and group are not shown.
                if (s.phase == "none")
                {
                    AddKv(kv, "STATUS", "Qualification not decided yet");
                }
                else
                {
                    AddKv(kv, "QUALIFIED", s.myNationQualified ? "YES" : "NO");
                    AddKv(kv, "NATION RANK", "#" + s.myNationRank);
                    if (s.myNationQualified && !string.IsNullOrEmpty(s.myGroup))
                    {
                        AddKv(kv, "GROUP", s.myGroup);
                    }

                    if (!string.IsNullOrEmpty(s.captainName))
                    {
                        AddKv(kv, "CAPTAIN", s.captainName);
                    }

                    if (s.inSquad)
                    {
                        // The role is checked captain first, then vice-captain, falling back to
                        // squad player.
                        AddKv(kv, "MY ROLE", s.isCaptain ? "CAPTAIN" : s.isVice ? "VICE-CAPTAIN" : "SQUAD PLAYER");
                    }
                    else if (s.myNationQualified && playing)
                    {
                        AddKv(kv, "MY ROLE", "Not in the squad");
                    }
                }

                mine.Add(kv);
            }

            grid.Add(mine);

            var road = TeamUi.Div("card", "wc-timeline");
            road.Add(TeamUi.Text("THE ROAD TO THE FINAL", "card-label"));
            // One row per timeline phase. The status value becomes a "wc-step-" CSS modifier and
            // picks the marker: "done" gives "OK", "active" gives ">", and anything else gives a
            // blank.
            foreach (WcPhaseDto p in s.timeline)
            {
                var step = TeamUi.Div("wc-step", "wc-step-" + p.status);
                step.Add(TeamUi.Text(p.status == "done" ? "OK" : p.status == "active" ? ">" : " ", "wc-step-dot"));
                var text = TeamUi.Div("wc-step-text");
                text.Add(TeamUi.Text(p.title, "wc-step-title"));
                text.Add(TeamUi.Text(p.text, "wc-step-sub"));
                step.Add(text);
                step.Add(TeamUi.Text(p.when, "wc-step-when"));
                road.Add(step);
            }

            grid.Add(road);

            var champ = TeamUi.Div("card", "wc-champ");
            // A non-empty champion name switches the card from tournament facts to the trophy
            // display.
            if (!string.IsNullOrEmpty(s.championName))
            {
                champ.Add(TeamUi.Text("WORLD CHAMPIONS", "card-label"));
                var trophy = new TrophyView();
                trophy.AddToClassList("wc-trophy");
                trophy.Set(Palette.Hex("#F5C451"), true);
                champ.Add(trophy);
                champ.Add(SeasonUi.Crest(s.championShort, s.championColor1, s.championColor2, 0, "wc-champ-crest"));
                champ.Add(TeamUi.Text(s.championName.ToUpperInvariant(), "wc-champ-name"));
            }
            else
            {
                champ.Add(TeamUi.Text("THE TOURNAMENT", "card-label"));
                var kv = TeamUi.Div("kv");
                // Shows "48" while the server reports no qualified count.
                AddKv(kv, "NATIONS", s.qualifiedCount > 0 ? s.qualifiedCount.ToString() : "48");
                AddKv(kv, "FORMAT", "12 groups, then knockout");
                AddKv(kv, "MIN. PLAYERS", s.minPlayers + " per nation");
                AddKv(kv, "EDITIONS PLAYED", s.editionsPlayed.ToString());
                if (!string.IsNullOrEmpty(s.lastChampionName))
                {
                    AddKv(kv, "LAST CHAMPION", s.lastChampionName);
                }

                champ.Add(kv);
            }

            grid.Add(champ);
            _body.Add(grid);
        }

        /// <summary>
        /// Redraws the right-hand nation panel from _nationLocker. It does nothing until the
        /// nations tab has created _nationDetail, and it shows a prompt while no nation has been
        /// opened.
        /// </summary>
        private void RenderNationDetail()
        {
            if (_nationDetail == null)
            {
                return;
            }

            _nationDetail.Clear();
            if (_nationLocker == null)
            {
                _nationDetail.Add(TeamUi.Text("NATION LOCKER", "card-label"));
                _nationDetail.Add(TeamUi.Text("Select a nation to see its World Cup history: appearances, titles, results and honours.", "hint"));
                return;
            }

            WcNationLockerDto nl = _nationLocker;
            var head = TeamUi.Div("wc-mine-head");
            head.Add(NationPicker.FlagElement(nl.nation, "flag"));
            head.Add(TeamUi.Text(nl.name.ToUpperInvariant(), "wc-mine-name"));
            _nationDetail.Add(head);
            var kv = TeamUi.Div("kv");
            void add(string k, string v)
            {
                var r = TeamUi.Div("kv-row");
                r.Add(TeamUi.Text(k, "kv-key"));
                r.Add(TeamUi.Text(v, "kv-val"));
                kv.Add(r);
            }

            add("APPEARANCES", nl.appearances.ToString());
            add("TITLES", nl.titles.ToString());
            add("FINALS", nl.finals.ToString());
            add("BEST FINISH", nl.bestFinish);
            // Record line, e.g. 7 played, 4 won, 2 drawn, 1 lost gives "7   (4W 2D 1L)".
            add("MATCHES", nl.played + "   (" + nl.won + "W " + nl.drawn + "D " + nl.lost + "L)");
            add("GOALS", nl.goalsFor + " for, " + nl.goalsAgainst + " against");
            _nationDetail.Add(kv);
            foreach (string l in nl.lines)
            {
                _nationDetail.Add(TeamUi.Text(l, "wc-line"));
            }

            foreach (WcAwardDto h in nl.honours)
            {
                _nationDetail.Add(TeamUi.Text(h.title + ": " + h.name + "  (" + h.value + ")", "wc-line", "wc-honour"));
            }

            // The team page button appears only for a nation with a team id and at least one
            // appearance. The id is copied to a local so the click handler keeps this nation's
            // value.
            if (!string.IsNullOrEmpty(nl.teamId) && nl.appearances > 0)
            {
                string id = nl.teamId;
                _nationDetail.Add(TeamUi.Btn("OPEN TEAM PAGE", () => OpenNationTeamPage(id), "btn-ghost", "btn-sm", "wc-open-team"));
            }
        }

        /// <summary>
        /// Jumps to a national team's page inside the team tab and returns to the tab the user came
        /// from. The source tab is read before ShowTab overwrites _tab, and EnsureTeamScreen runs
        /// first so _teamScreen exists for the call on the last line. The view is forced back to
        /// "hub" so the team page is not hidden behind the squad list.
        /// </summary>
        private void OpenNationTeamPage(string teamId)
        {
            string from = _tab;
            EnsureTeamScreen();
            _teamView = "hub";
            ShowTab("team");
            _teamScreen.OpenTeamPageExternal(teamId, () => ShowTab(from));
        }

        /// <summary>
        /// Renders the captain election for the player's nation from the server's captain data. The
        /// guard drops replies from older refreshes, failed requests and replies that arrive after
        /// the user left the tab.
        /// </summary>
        private async Awaitable RenderCaptainAsync(int req)
        {
            ApiResult<WcCaptainDto> r = await _game.GetWcCaptainAsync("");
            if (req != _req || !r.Ok || _tab != "captain")
            {
                return;
            }

            WcCaptainDto c = r.Data;
            Clear();
            var grid = TeamUi.Div("wc-grid");
            var mine = TeamUi.Div("card", "wc-hero");
            mine.Add(TeamUi.Text("NATIONAL TEAM CAPTAIN", "kicker"));
            // Any stage other than nominations, voting or decided is shown as waiting.
            string stage = c.stage == "nominations" ? "NOMINATIONS ARE OPEN" : c.stage == "voting" ? "VOTE FOR YOUR CAPTAIN" : c.stage == "decided" ? "CAPTAIN DECIDED" : "WAITING FOR THE NOMINATIONS";
            mine.Add(TeamUi.Text(stage, "wc-hero-title"));
            mine.Add(TeamUi.Text(string.IsNullOrEmpty(c.nationName) ? "Create your player to take part." : c.nationName.ToUpperInvariant(), "wc-mine-name"));
            string desc = $"Players in the top {c.topN} of their nation can nominate themselves for one hour. {c.maxNominees} nominees at most, first come first served. After that, until the break ends, every player of the nation votes. The most voted nominee becomes the captain when the World Cup season starts.";
            mine.Add(TeamUi.Text(desc, "wc-hero-text"));

            DateTime cd = DateTime.MinValue;
            string cdLabel = "";
            // Only one countdown is shown, chosen by stage: waiting counts to the window opening,
            // nominations to its close, and voting to the end of voting. A stage whose timestamp
            // does not parse shows no countdown.
            if (c.stage == "waiting" && Parse(c.windowOpensAt, out DateTime op))
            {
                cd = op;
                cdLabel = "NOMINATIONS OPEN IN";
            }
            else if (c.stage == "nominations" && Parse(c.windowClosesAt, out DateTime cl))
            {
                cd = cl;
                cdLabel = "NOMINATIONS CLOSE IN";
            }
            else if (c.stage == "voting" && Parse(c.votingEndsAt, out DateTime vo))
            {
                cd = vo;
                cdLabel = "VOTING ENDS IN";
            }

            if (cd != DateTime.MinValue)
            {
                var next = TeamUi.Div("wc-next");
                next.Add(TeamUi.Text(cdLabel, "wc-next-label"));
                _countdown = TeamUi.Text("", "wc-next-value");
                _countdownTarget = cd;
                next.Add(_countdown);
                mine.Add(next);
                OnTick();
            }

            if (!string.IsNullOrEmpty(c.reason))
            {
                mine.Add(TeamUi.Text(c.reason, "hint", "wc-reason"));
            }

            if (c.stage == "decided" && !string.IsNullOrEmpty(c.captainName))
            {
                mine.Add(TeamUi.Text("CAPTAIN: " + c.captainName.ToUpperInvariant(), "wc-captain-name"));
            }

            if (c.canNominate)
            {
                mine.Add(TeamUi.Btn("NOMINATE MYSELF", () => _ = NominateAsync(), "btn-primary", "btn-sm", "wc-open-team"));
            }

            if (c.myNationRank > 0)
            {
                mine.Add(TeamUi.Text("Your rank in the nation: #" + c.myNationRank, "hint"));
            }

            grid.Add(mine);

            var board = TeamUi.Div("card", "wc-nominees");
            // Header count, e.g. 3 nominees with a maximum of 8 gives "NOMINEES  3 / 8".
            board.Add(TeamUi.Text("NOMINEES  " + c.nominees.Length + " / " + c.maxNominees, "card-label"));
            if (c.nominees.Length == 0)
            {
                board.Add(TeamUi.Text(c.stage == "nominations" ? "Nobody has nominated yet. Be the first." : "No nominees.", "hint"));
            }

            // Position numbers follow the order the server sends the nominees in, starting at 1.
            int rank = 1;
            foreach (WcNomineeDto n in c.nominees)
            {
                var row = TeamUi.Div("wc-nominee");
                row.EnableInClassList("wc-nominee-mine", n.mine);
                row.Add(TeamUi.Text((rank++).ToString(), "rk-rank"));
                var mid = TeamUi.Div("rk-mid");
                Label nm = TeamUi.LinkLabel(n.name, () => PlayerRequested?.Invoke(n.accountId));
                mid.Add(nm);
                mid.Add(TeamUi.Text(n.position + "  |  OVR " + n.overall, "rk-sub"));
                row.Add(mid);
                // Singular only for exactly one vote: 1 gives "1 vote", 0 or 2 give "0 votes" and
                // "2 votes".
                row.Add(TeamUi.Text($"{n.votes} {(n.votes == 1 ? "vote" : "votes")}", "wc-votes"));

                // Vote buttons appear only when the server allows voting. The nominee already
                // voted for gets a ghost "VOTED" button, which still sends a vote when clicked.
                if (c.canVote)
                {
                    string id = n.accountId;
                    row.Add(TeamUi.Btn(n.votedByMe ? "VOTED" : "VOTE", () => _ = VoteAsync(id), n.votedByMe ? "btn-ghost" : "btn-primary", "btn-sm", "wc-vote"));
                }

                board.Add(row);
            }

            if (c.voters > 0)
            {
                board.Add(TeamUi.Text(c.voters + " players have voted so far.", "hint"));
            }

            grid.Add(board);
            _body.Add(grid);
        }

        /// <summary>
        /// Sends the nomination, plays the success or error sound, toasts the server's message or
        /// error, then rebuilds the active tab so the nominee list reflects the result.
        /// </summary>
        private async Awaitable NominateAsync()
        {
            ApiResult<SocialResultDto> r = await _game.WcNominateAsync();
            AudioManager.Play(r.Ok ? Sfx.UiSuccess : Sfx.UiError, 0.8f);
            Toast(r.Ok ? r.Data.message : r.ErrorMessage);
            await RefreshAsync(rebuild: true);
        }

        /// <summary>
        /// Same flow as NominateAsync, for a vote on the given nominee's account id.
        /// </summary>
        private async Awaitable VoteAsync(string id)
        {
            ApiResult<SocialResultDto> r = await _game.WcVoteAsync(id);
            AudioManager.Play(r.Ok ? Sfx.UiSuccess : Sfx.UiError, 0.8f);
            Toast(r.Ok ? r.Data.message : r.ErrorMessage);
            await RefreshAsync(rebuild: true);
        }

        /// <summary>
        /// Creates the embedded team screen once, using the national variant of the API and
        /// national mode, and wires its toast, inbox and compose events through this screen's own
        /// events.
        /// </summary>
        private void EnsureTeamScreen()
        {
            if (_teamScreen != null)
            {
                return;
            }

            _teamHost = TeamUi.Div("wc-team-host");
            _teamScreen = new TeamScreen(_teamHost, _game.ForNational(), _data, _meId, national: true);
            _teamScreen.ToastRequested += msg => Toast(msg);
            _teamScreen.InboxMayHaveChanged += () => InboxMayHaveChanged?.Invoke();
            _teamScreen.ComposeRequested += (id, name) => ComposeRequested?.Invoke(id, name);
        }

        /// <summary>
        /// Draws the team tab: the hub/squad sub-chips, an explanatory note in the phases before
        /// national teams exist, and then either the embedded TeamScreen or the squad list.
        /// Sub-chip clicks call this method again directly, so switching views makes no state
        /// request.
        /// </summary>
        private void RenderTeam()
        {
            Clear();
            EnsureTeamScreen();
            WcStateDto s = _state;

            var sub = TeamUi.Div("wc-filter");
            foreach ((string key, string label) in new[] { ("hub", "TEAM"), ("squad", "SQUAD SELECTION") })
            {
                Button b = TeamUi.Chip(label, () =>
                {
                    _teamView = key;
                    RenderTeam();
                });
                b.EnableInClassList("tm-chip-on", _teamView == key);
                sub.Add(b);
            }

            // The note is shown in phases none, qualified, nominations and voting.
            if (s.phase == "none" || s.phase == "qualified" || s.phase == "nominations" || s.phase == "voting")
            {
                sub.Add(TeamUi.Text("National teams are created when the captains are decided (start of the first season of the edition).", "hint", "wc-filter-note"));
            }

            _body.Add(sub);

            // In squad view the embedded screen is hidden and an empty host is added at once.
            // RenderSquadAsync fills it when the squad reply arrives.
            if (_teamView == "squad")
            {
                _teamScreen.SetVisible(false);
                var host = TeamUi.Div("wc-squad-host");
                _body.Add(host);
                _ = RenderSquadAsync(host);
                return;
            }

            // _teamHost was detached by Clear(), so it is appended again. The screen is shown only
            // if the window itself is visible.
            _body.Add(_teamHost);
            _teamScreen.SetVisible(_visible);
        }

        /// <summary>
        /// Fills the given host with the squad list of the player's nation. If the request fails,
        /// the host is left as it is.
        /// </summary>
        private async Awaitable RenderSquadAsync(VisualElement host)
        {
            ApiResult<WcSquadDto> r = await _game.GetWcSquadAsync("");
            if (!r.Ok)
            {
                return;
            }

            WcSquadDto d = r.Data;
            host.Clear();
            var card = TeamUi.Div("card", "wc-squad");
            var head = TeamUi.Div("wc-squad-head");
            head.Add(TeamUi.Text("SQUAD  " + d.count + " / " + d.max, "card-label"));
            // Editors see the limits, e.g. "up to 26 players of Brazil. At least 11 are needed".
            // Others see the server's note, or a default line when it is empty.
            head.Add(TeamUi.Text(d.canEdit
                ? $"As captain or vice-captain you choose up to {d.max} players of {d.nationName}. At least {d.min} are needed to play."
                : string.IsNullOrEmpty(d.note) ? "Only the captain and the vice-captain change the squad." : d.note, "hint"));
            card.Add(head);
            var scroll = TeamUi.Scroll("wc-squad-scroll");
            foreach (WcSquadPlayerDto p in d.players)
            {
                var row = TeamUi.Div("wc-sq-row");
                row.EnableInClassList("wc-sq-in", p.inSquad);
                row.Add(TeamUi.Text(p.position, "wc-sq-pos"));
                Label nm = TeamUi.LinkLabel(p.name, () => PlayerRequested?.Invoke(p.accountId));
                nm.AddToClassList("wc-sq-name");
                row.Add(nm);
                row.Add(TeamUi.Text("OVR " + p.overall, "wc-sq-ovr"));
                row.Add(TeamUi.Text(string.IsNullOrEmpty(p.clubName) ? "free agent" : p.clubName, "wc-sq-club"));
                // The captain row gets a fixed chip instead of a button, so editors cannot remove
                // the captain from this list. Other rows get REMOVE or ADD according to their
                // current membership.
                if (p.role == "captain")
                {
                    row.Add(TeamUi.Text("CAPTAIN", "chip", "chip-accent"));
                }
                else if (d.canEdit)
                {
                    string id = p.accountId;
                    row.Add(p.inSquad
                        ? TeamUi.Btn("REMOVE", () => _ = SquadActionAsync("remove", id, host), "btn-ghost", "btn-sm", "wc-sq-btn")
                        : TeamUi.Btn("ADD", () => _ = SquadActionAsync("add", id, host), "btn-primary", "btn-sm", "wc-sq-btn"));
                }

                scroll.Add(row);
            }

            card.Add(scroll);
            host.Add(card);
        }

        /// <summary>
        /// Applies "add" or "remove" for one player, reports the outcome by sound and toast, then
        /// redraws only the squad host rather than the whole tab.
        /// </summary>
        private async Awaitable SquadActionAsync(string action, string id, VisualElement host)
        {
            ApiResult<SocialResultDto> r = await _game.WcSquadAsync(action, id);
            AudioManager.Play(r.Ok ? Sfx.UiSuccess : Sfx.UiError, 0.7f);
            Toast(r.Ok ? r.Data.message : r.ErrorMessage);
            await RenderSquadAsync(host);
        }

        /// <summary>
        /// Draws the groups tab: a grid of group tables on the left, and on the right the selected
        /// group's matches plus the best third-placed table.
        /// </summary>
        private async Awaitable RenderGroupsAsync(int req)
        {
            ApiResult<WcGroupsDto> r = await _game.GetWcGroupsAsync();
            if (req != _req || !r.Ok || _tab != "groups")
            {
                return;
            }

            WcGroupsDto d = r.Data;
            Clear();
            // No groups yet means the draw has not happened. The code returns before the index
            // clamp below.
            if (d.groups.Length == 0)
            {
                _body.Add(TeamUi.Text("The groups are drawn when the nations are known (day 2 of the season break).", "hint"));
                return;
            }

            var split = TeamUi.Div("wc-split");
            var grid = TeamUi.Div("wc-groups");
            VisualElement detail = TeamUi.Div("card", "wc-group-detail");
            // Keeps the selection valid when the group count changes, e.g. a stored index of 15
            // with 12 groups becomes 11.
            _groupSel = Mathf.Clamp(_groupSel, 0, d.groups.Length - 1);

            // Redraws only the detail card for the group at _groupSel. Card clicks call it without
            // fetching again.
            void render()
            {
                detail.Clear();
                WcGroupDto g = d.groups[_groupSel];
                detail.Add(TeamUi.Text(g.name + "  -  MATCHES", "card-label"));
                if (g.matches.Length == 0)
                {
                    detail.Add(TeamUi.Text("The matches are created when the captains are decided.", "hint"));
                }

                var scroll = TeamUi.Scroll("wc-scroll");
                foreach (FixtureBriefDto m in g.matches)
                {
                    SeasonUi.MatchCardRefs card = SeasonUi.MatchCard(m, id => OpenMatchRequested?.Invoke(id), "MATCHDAY " + m.round, null, Palette.Hex("#F5C451"));
                    card.Card.style.width = Length.Percent(100);
                    scroll.Add(card.Card);
                }

                detail.Add(scroll);
            }

            for (int i = 0; i < d.groups.Length; i++)
            {
                WcGroupDto g = d.groups[i];
                var card = TeamUi.Div("card", "wc-group");
                card.EnableInClassList("wc-group-sel", i == _groupSel);
                card.Add(TeamUi.Text(g.name, "wc-group-title"));
                var head = TeamUi.Div("wc-grow", "wc-ghead");
                head.Add(TeamUi.Text("#", "wc-g-pos"));
                head.Add(TeamUi.Text("TEAM", "wc-g-name"));
                head.Add(TeamUi.Text("P", "wc-g-num"));
                head.Add(TeamUi.Text("GD", "wc-g-num"));
                head.Add(TeamUi.Text("PTS", "wc-g-num"));
                card.Add(head);
                foreach (StandingRowDto s in g.table)
                {
                    var row = TeamUi.Div("wc-grow");
                    // Rows in the "knockout" zone get the qualifying style, and the player's own
                    // nation is highlighted separately.
                    row.EnableInClassList("wc-grow-q", s.zone == "knockout");
                    row.EnableInClassList("wc-grow-mine", s.mine);
                    row.Add(TeamUi.Text(s.pos.ToString(), "wc-g-pos"));
                    var nm = TeamUi.Div("wc-g-name");
                    nm.Add(SeasonUi.Crest(s.shortName, s.color1, s.color2, s.logoShape, "wc-g-crest"));
                    nm.Add(TeamUi.Text(s.name, "wc-g-text"));
                    row.Add(nm);
                    row.Add(TeamUi.Text(s.played.ToString(), "wc-g-num"));
                    // A positive goal difference gets an explicit plus sign: 3 gives "+3", while 0
                    // and -2 print as they are.
                    row.Add(TeamUi.Text((s.goalDiff > 0 ? "+" : "") + s.goalDiff, "wc-g-num"));
                    row.Add(TeamUi.Text(s.points.ToString(), "wc-g-num", "wc-g-pts"));
                    string tid = s.teamId;
                    // StopPropagation keeps the row click from also reaching the group card's
                    // handler, so clicking a team opens its page instead of only selecting the
                    // group.
                    row.RegisterCallback<ClickEvent>(ce =>
                    {
                        ce.StopPropagation();
                        OpenNationTeamPage(tid);
                    });
                    card.Add(row);
                }

                // The loop index is copied so each card's handler selects its own group.
                int idx = i;
                card.RegisterCallback<ClickEvent>(ce =>
                {
                    AudioManager.Play(Sfx.UiClick, 0.6f);
                    _groupSel = idx;
                    // Moves the selection style by clearing it from every card and adding it to
                    // this one, without rebuilding the grid.
                    foreach (VisualElement c in grid.Children())
                    {
                        c.RemoveFromClassList("wc-group-sel");
                    }

                    card.AddToClassList("wc-group-sel");
                    render();
                });
                grid.Add(card);
            }

            render();
            split.Add(grid);
            var right = TeamUi.Div("wc-right");
            right.Add(detail);

            var thirds = TeamUi.Div("card", "wc-thirds");
            // Lists the third-placed teams sent by the server. Those in the "knockout" zone are
            // styled as going through.
            thirds.Add(TeamUi.Text("BEST THIRD PLACED TEAMS  (8 GO THROUGH)", "card-label"));
            foreach (StandingRowDto s in d.thirds)
            {
                var row = TeamUi.Div("wc-grow");
                row.EnableInClassList("wc-grow-q", s.zone == "knockout");
                row.Add(TeamUi.Text(s.pos.ToString(), "wc-g-pos"));
                var nm = TeamUi.Div("wc-g-name");
                nm.Add(SeasonUi.Crest(s.shortName, s.color1, s.color2, s.logoShape, "wc-g-crest"));
                nm.Add(TeamUi.Text(s.name, "wc-g-text"));
                row.Add(nm);
                row.Add(TeamUi.Text(s.points + " pts", "wc-g-num", "wc-g-pts"));
                thirds.Add(row);
            }

            right.Add(thirds);
            split.Add(right);
            _body.Add(split);
        }

        /// <summary>
        /// Draws the knockout bracket: one column per round with a box per match, each box opening
        /// the match when clicked. The emptiness check ignores any round whose number is 8.
        /// </summary>
        private async Awaitable RenderKnockoutAsync(int req)
        {
            ApiResult<WcFixturesDto> r = await _game.GetWcRoundsAsync(true);
            if (req != _req || !r.Ok || _tab != "knockout")
            {
                return;
            }

            Clear();
            var rounds = r.Data.rounds.Where(x => x.round != 8).ToArray();
            if (rounds.Length == 0)
            {
                _body.Add(TeamUi.Text("The knockout stage starts when the group stage is over: round of 32, round of 16, quarter-finals, semi-finals, third place and the final.", "hint"));
                return;
            }

            var scroll = TeamUi.Scroll("wc-scroll");
            var bracket = TeamUi.Div("wc-bracket");
            foreach (WcRoundDto rd in r.Data.rounds)
            {
                var col = TeamUi.Div("wc-bcol");
                col.Add(TeamUi.Text(rd.name.ToUpperInvariant(), "wc-bcol-title"));

                foreach (FixtureBriefDto m in rd.matches)
                {
                    var box = TeamUi.Div("wc-bm");
                    box.EnableInClassList("wc-bm-live", m.status == "live");
                    box.EnableInClassList("wc-bm-mine", m.mine);
                    // Goals decide first and penalties only break a level score. Example: 1-1 with
                    // penalties 4-3 makes homeWon true and awayWon false.
                    bool homeWon = m.homeGoals > m.awayGoals || (m.homeGoals == m.awayGoals && m.homePens > m.awayPens);
                    bool awayWon = m.awayGoals > m.homeGoals || (m.homeGoals == m.awayGoals && m.awayPens > m.homePens);
                    bool fin = m.status == "finished";
                    void line(string name, string sh, string c1, string c2, int goals, int pens, bool win)
                    {
                        var row = TeamUi.Div("wc-bm-line");
                        row.EnableInClassList("wc-bm-win", win);
                        row.Add(SeasonUi.Crest(sh, c1, c2, 0, "wc-g-crest"));
                        row.Add(TeamUi.Text(name, "wc-bm-name"));
                        // Negative goals mean no score yet and print nothing. Otherwise penalties
                        // are appended when non-negative, e.g. goals 1 with pens 5 gives "1 (5)",
                        // and goals 2 with pens -1 gives "2".
                        string score = goals < 0 ? "" : goals + (pens >= 0 ? $" ({pens})" : "");
                        row.Add(TeamUi.Text(score, "wc-bm-score"));
                        box.Add(row);
                    }

                    // The winner style is applied only to finished matches, so a side leading a
                    // live match is not marked as the winner.
                    line(m.homeName, m.homeShort, m.homeColor1, m.homeColor2, m.homeGoals, m.homePens, fin && homeWon);
                    line(m.awayName, m.awayShort, m.awayColor1, m.awayColor2, m.awayGoals, m.awayPens, fin && awayWon);
                    // The footer shows "LIVE" plus the match clock, "FULL TIME" once finished, or
                    // otherwise the kickoff time formatted locally.
                    box.Add(TeamUi.Text(m.status == "live" ? "LIVE " + m.clock : fin ? "FULL TIME" : SeasonUi.LocalTime(m.kickoffAt, "dd MMM  HH:mm"), "wc-bm-foot"));
                    long id = m.id;
                    box.RegisterCallback<ClickEvent>(ce => OpenMatchRequested?.Invoke(id));
                    col.Add(box);
                }

                bracket.Add(col);
            }

            scroll.Add(bracket);
            _body.Add(scroll);
        }

        /// <summary>
        /// Draws the match calendar: round chips, a filter for the player's own nation, and the
        /// match cards of the chosen round.
        /// </summary>
        private async Awaitable RenderFixturesAsync(int req)
        {
            ApiResult<WcFixturesDto> r = await _game.GetWcRoundsAsync(false);
            if (req != _req || !r.Ok || _tab != "fixtures")
            {
                return;
            }

            WcFixturesDto d = r.Data;
            Clear();
            if (d.rounds.Length == 0)
            {
                _body.Add(TeamUi.Text("The match calendar appears when the groups are drawn.", "hint"));
                return;
            }

            // When no round is chosen or the stored one is gone, the first round with an
            // unfinished match is picked, else the last round. Example: rounds 1 to 3 all finished
            // and round 4 pending gives "4".
            if (string.IsNullOrEmpty(_fxRound) || d.rounds.All(x => x.round.ToString() != _fxRound))
            {
                WcRoundDto open = d.rounds.FirstOrDefault(x => x.matches.Any(f => f.status != "finished")) ?? d.rounds.Last();
                _fxRound = open.round.ToString();
            }

            var filter = TeamUi.Div("wc-filter");
            foreach (WcRoundDto rd in d.rounds)
            {
                string key = rd.round.ToString();
                // Rounds 1 to 3 are labelled as group matchdays, e.g. "GROUP MD 2". Later rounds
                // use their server name. Each chip triggers a full refresh, which fetches again.
                Button b = TeamUi.Chip(rd.round <= 3 ? "GROUP MD " + rd.round : rd.name.ToUpperInvariant(), () =>
                {
                    _fxRound = key;
                    _ = RefreshAsync(rebuild: true);
                });
                b.EnableInClassList("tm-chip-on", _fxRound == key);
                filter.Add(b);
            }

            Button onlyMine = TeamUi.Chip("ONLY MY NATION", () =>
            {
                _onlyMine = !_onlyMine;
                _ = RefreshAsync(rebuild: true);
            });
            onlyMine.EnableInClassList("tm-chip-on", _onlyMine);
            filter.Add(onlyMine);
            _body.Add(filter);

            // Always finds a round, because _fxRound was set above from d.rounds.
            WcRoundDto shown = d.rounds.First(x => x.round.ToString() == _fxRound);
            var scroll = TeamUi.Scroll("wc-scroll");
            var cards = TeamUi.Div("ss-card-grid");
            foreach (FixtureBriefDto m in shown.matches.Where(x => !_onlyMine || x.mine))
            {
                SeasonUi.MatchCardRefs card = SeasonUi.MatchCard(m, id => OpenMatchRequested?.Invoke(id), m.stage.ToUpperInvariant(), null, Palette.Hex("#F5C451"));
                cards.Add(card.Card);
            }

            // The filter can leave the grid empty, for example with "only my nation" on a round
            // without the player's nation, so a hint is shown instead.
            if (cards.childCount == 0)
            {
                cards.Add(TeamUi.Text("No matches here.", "hint"));
            }

            scroll.Add(cards);
            _body.Add(scroll);
        }

        /// <summary>
        /// Draws the stats boards for the selected kind. Changing the kind triggers a full refresh
        /// that fetches the other kind.
        /// </summary>
        private async Awaitable RenderStatsAsync(int req)
        {
            ApiResult<RankingsDto> r = await _game.GetWcStatsAsync(_statsKind, 0);
            if (req != _req || !r.Ok || _tab != "stats")
            {
                return;
            }

            Clear();
            var filter = TeamUi.Div("wc-filter");
            foreach ((string key, string label) in new[] { ("players", "PLAYERS"), ("teams", "TEAMS") })
            {
                Button b = TeamUi.Chip(label, () =>
                {
                    _statsKind = key;
                    _ = RefreshAsync(rebuild: true);
                });
                b.EnableInClassList("tm-chip-on", _statsKind == key);
                filter.Add(b);
            }

            filter.Add(TeamUi.Text("Statistics of " + _state.name + "  (top 15 of every category)", "hint", "wc-filter-note"));
            _body.Add(filter);
            var boards = new BoardsView();
            // Reads _statsKind at click time: on the players boards the id goes out as a player,
            // otherwise it opens that national team's page.
            boards.RowClicked += id =>
            {
                if (_statsKind == "players")
                {
                    PlayerRequested?.Invoke(id);
                    return;
                }

                OpenNationTeamPage(id);
            };
            boards.Set(r.Data.boards, _statsKind == "teams");
            _body.Add(boards);
        }

        /// <summary>
        /// Draws the history tab with three sub-views. The sub-tab chips are added before any
        /// await, so they show at once while the chosen view loads.
        /// </summary>
        private async Awaitable RenderHistoryAsync(int req)
        {
            Clear();
            var tabs = TeamUi.Div("wc-filter");
            foreach ((string key, string label) in new[] { ("editions", "PAST EDITIONS"), ("hall", "HALL OF FAME"), ("locker", "LOCKER ROOM") })
            {
                Button b = TeamUi.Chip(label, () =>
                {
                    _historyTab = key;
                    _ = RefreshAsync(rebuild: true);
                });
                b.EnableInClassList("tm-chip-on", _historyTab == key);
                tabs.Add(b);
            }

            _body.Add(tabs);

            // Hall of fame: player boards whose rows open player profiles.
            if (_historyTab == "hall")
            {
                ApiResult<RankingsDto> hr = await _game.GetWcHallAsync();
                if (req != _req || !hr.Ok || _tab != "history")
                {
                    return;
                }

                var boards = new BoardsView();
                boards.RowClicked += id => PlayerRequested?.Invoke(id);
                boards.Set(hr.Data.boards, teams: false);
                _body.Add(boards);
                return;
            }

            // Locker room: one trophy card per past winner, followed by the records boards when
            // there are any.
            if (_historyTab == "locker")
            {
                ApiResult<WcLockerDto> lr = await _game.GetWcLockerAsync();
                if (req != _req || !lr.Ok || _tab != "history")
                {
                    return;
                }

                var scroll = TeamUi.Scroll("wc-scroll");
                var wrap = TeamUi.Div("wc-cabinet");
                if (lr.Data.trophies.Length == 0)
                {
                    wrap.Add(TeamUi.Text("The trophy cabinet is empty. The first World Cup winner will be remembered here.", "hint"));
                }

                foreach (WcTrophyDto t in lr.Data.trophies)
                {
                    var card = TeamUi.Div("card", "wc-trophy-card");
                    var tr = new TrophyView();
                    tr.AddToClassList("wc-trophy");
                    tr.Set(Palette.Hex("#F5C451"), glow: true);
                    card.Add(tr);
                    card.Add(TeamUi.Text(t.name.ToUpperInvariant(), "card-label"));
                    card.Add(SeasonUi.Crest(t.winnerShort, t.winnerColor1, t.winnerColor2, 0, "wc-champ-crest"));
                    card.Add(TeamUi.Text(t.winnerName.ToUpperInvariant(), "wc-champ-name"));
                    // Each card shows the final's score, and the captain is added when known, e.g.
                    // "Final 2-1  |  Captain Name".
                    card.Add(TeamUi.Text("Final " + t.finalScore + (string.IsNullOrEmpty(t.captain) ? "" : "  |  Captain " + t.captain), "hint"));
                    wrap.Add(card);
                }

                scroll.Add(wrap);
                if (lr.Data.records.Length > 0)
                {
                    var rec = new BoardsView();
                    rec.AddToClassList("wc-records");
                    rec.Set(lr.Data.records, teams: false);
                    scroll.Add(rec);
                }

                _body.Add(scroll);
                return;
            }

            ApiResult<WcHistoryDto> historyResult = await _game.GetWcHistoryAsync();
            if (req != _req || !historyResult.Ok || _tab != "history")
            {
                return;
            }

            var editionScroll = TeamUi.Scroll("wc-scroll");
            // The hint is shown when no edition exists or when none is finished or has played a
            // match. The loop below lists only editions that are finished or have matches.
            if (historyResult.Data.editions.Length == 0 || historyResult.Data.editions.All(x => !x.finished && x.matches == 0))
            {
                editionScroll.Add(TeamUi.Text("No World Cup has been played yet. The first one starts in season 2.", "hint"));
            }

            foreach (WcEditionDto e in historyResult.Data.editions.Where(x => x.finished || x.matches > 0))
            {
                var card = TeamUi.Div("card", "wc-edition");
                var head = TeamUi.Div("wc-edition-head");
                head.Add(TeamUi.Text(e.name.ToUpperInvariant(), "wc-edition-title"));
                head.Add(TeamUi.Text("SEASONS " + e.seasonA + " - " + e.seasonB + (e.finished ? "" : "   (IN PROGRESS)"), "hint"));
                card.Add(head);

                var grid = TeamUi.Div("wc-edition-body");
                var podium = TeamUi.Div("wc-podium");
                // Adds a podium row with a crest. An empty name skips the place entirely, so
                // unfinished editions show only the places that are decided.
                void place(string pl, string name, string sh, string c1, string c2)
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        return;
                    }

                    var row = TeamUi.Div("wc-place");
                    row.Add(TeamUi.Text(pl, "wc-place-rank"));
                    row.Add(SeasonUi.Crest(sh, c1, c2, 0, "wc-g-crest"));
                    row.Add(TeamUi.Text(name, "wc-place-name"));
                    podium.Add(row);
                }

                place("1ST", e.championName, e.championShort, e.championColor1, e.championColor2);
                place("2ND", e.runnerUpName, e.runnerUpShort, e.runnerUpColor1, e.runnerUpColor2);
                // Third and fourth places have only a name in the data used here, so they are
                // drawn without a crest.
                if (!string.IsNullOrEmpty(e.thirdName))
                {
                    var row = TeamUi.Div("wc-place");
                    row.Add(TeamUi.Text("3RD", "wc-place-rank"));
                    row.Add(TeamUi.Text(e.thirdName, "wc-place-name"));
                    podium.Add(row);
                }

                if (!string.IsNullOrEmpty(e.fourthName))
                {
                    var row = TeamUi.Div("wc-place");
                    row.Add(TeamUi.Text("4TH", "wc-place-rank"));
                    row.Add(TeamUi.Text(e.fourthName, "wc-place-name"));
                    podium.Add(row);
                }

                grid.Add(podium);

                var facts = TeamUi.Div("wc-facts");
                if (!string.IsNullOrEmpty(e.finalScore))
                {
                    facts.Add(TeamUi.Text("FINAL  " + e.finalScore, "wc-fact"));
                }

                if (!string.IsNullOrEmpty(e.championCaptain))
                {
                    facts.Add(TeamUi.Text("CHAMPION CAPTAIN  " + e.championCaptain, "wc-fact"));
                }

                // Summary line, e.g. 48 nations, 104 matches and 260 goals gives "48 NATIONS   104
                // MATCHES   260 GOALS".
                facts.Add(TeamUi.Text(e.nations + " NATIONS   " + e.matches + " MATCHES   " + e.goals + " GOALS", "wc-fact"));
                foreach (WcAwardDto a in e.awards)
                {
                    facts.Add(TeamUi.Text(a.title.ToUpperInvariant() + "  " + a.name + "  (" + a.value + ")", "wc-fact", "wc-fact-award"));
                }

                foreach (string mi in e.milestones)
                {
                    facts.Add(TeamUi.Text(mi, "wc-milestone"));
                }

                grid.Add(facts);
                card.Add(grid);
                editionScroll.Add(card);
            }

            _body.Add(editionScroll);
        }

        /// <summary>
        /// Fetches the nations ranking and builds the nations tab: search box, qualification filter
        /// chips, and a split of the paged list and the nation detail panel. The rows and the
        /// detail are drawn by their own methods, so later interactions can redraw just those
        /// parts.
        /// </summary>
        private async Awaitable RenderNationsAsync(int req)
        {
            ApiResult<WcNationsDto> r = await _game.GetWcNationsAsync();
            if (req != _req || !r.Ok || _tab != "nations")
            {
                return;
            }

            _nationsData = r.Data;
            Clear();
            var filter = TeamUi.Div("wc-filter");
            var search = new TextField { maxLength = 24, value = _nationSearch };
            search.AddToClassList("field");
            search.AddToClassList("wc-search");
            search.textEdition.placeholder = "Search a nation...";
            // Typing filters the already fetched data locally. It resets to the first page and
            // redraws only the rows, so the search field itself, and the text being typed, are not
            // rebuilt.
            search.RegisterValueChangedCallback(e =>
            {
                _nationSearch = e.newValue;
                _nationPage = 0;
                RenderNationRows();
            });
            filter.Add(search);
            foreach ((string key, string label) in new[] { ("all", "ALL"), ("qualified", "QUALIFIED"), ("out", "NOT QUALIFIED") })
            {
                // A filter change resets the page and rebuilds the whole tab through
                // RenderNationsFrom, which fetches again.
                Button b = TeamUi.Chip(label, () =>
                {
                    _nationFilter = key;
                    _nationPage = 0;
                    RenderNationsFrom(_nationsData);
                });
                b.EnableInClassList("tm-chip-on", _nationFilter == key);
                filter.Add(b);
            }

            filter.Add(TeamUi.Text(_nationsData.locked ? "Ranking locked on day 2 of the break" : "Live ranking until the break locks it", "hint", "wc-filter-note"));
            _body.Add(filter);

            var split = TeamUi.Div("wc-split");
            _nationList = TeamUi.Div("card", "wc-nation-list");
            _nationDetail = TeamUi.Div("card", "wc-nation-detail");
            split.Add(_nationList);
            split.Add(_nationDetail);
            _body.Add(split);
            RenderNationRows();
            RenderNationDetail();
        }

        /// <summary>
        /// Takes a fresh generation, so any nations render still waiting is dropped, and reloads
        /// the tab from the server.
        /// </summary>
        private void RenderNationsFrom(WcNationsDto d)
        {
            _ = RenderNationsAsync(++_req);
        }

        /// <summary>
        /// Redraws the nation rows and the pager from _nationsData, applying the qualification
        /// filter and the search text, and returns early until the tab has been built once.
        /// </summary>
        private void RenderNationRows()
        {
            if (_nationList == null || _nationsData == null)
            {
                return;
            }

            _nationList.Clear();
            IEnumerable<WcNationRowDto> seq = _nationsData.rows.AsEnumerable();
            if (_nationFilter == "qualified")
            {
                seq = seq.Where(r => r.qualified);
            }
            else if (_nationFilter == "out")
            {
                seq = seq.Where(r => !r.qualified);
            }

            // Search is case-insensitive on either the nation name or its code, e.g. "bra" matches
            // a code "BRA". Surrounding spaces are trimmed.
            string q = (_nationSearch ?? "").Trim().ToLowerInvariant();
            if (q.Length > 0)
            {
                seq = seq.Where(r => r.name.ToLowerInvariant().Contains(q) || r.code.ToLowerInvariant().Contains(q));
            }

            List<WcNationRowDto> rows = seq.ToList();
            const int perPage = 16;
            // The page count is at least 1, even with no rows. Example: 40 rows gives ceil(40/16)
            // = 3 pages, and page index 2 shows rows 33 to 40.
            int pages = Mathf.Max(1, Mathf.CeilToInt(rows.Count / (float)perPage));
            _nationPage = Mathf.Clamp(_nationPage, 0, pages - 1);
            var head = TeamUi.Div("wc-nrow", "wc-nhead");
            foreach ((string cap, string cls) in new[] { ("#", "wc-n-rank"), ("NATION", "wc-n-name"), ("AVG OVERALL", "wc-n-num"), ("PLAYERS", "wc-n-num"), ("GROUP", "wc-n-grp"), ("STATUS", "wc-n-status") })
            {
                head.Add(TeamUi.Text(cap, cls));
            }

            _nationList.Add(head);
            foreach (WcNationRowDto n in rows.Skip(_nationPage * perPage).Take(perPage))
            {
                var row = TeamUi.Div("wc-nrow");
                row.EnableInClassList("wc-nrow-mine", n.mine);
                row.EnableInClassList("wc-nrow-out", !n.qualified);
                row.EnableInClassList("wc-nrow-sel", n.code == _nationLockerCode);
                row.Add(TeamUi.Text(n.rank.ToString(), "wc-n-rank"));
                var nm = TeamUi.Div("wc-n-name");
                nm.Add(NationPicker.FlagElement(n.code, "flag-sm"));
                nm.Add(TeamUi.Text(n.name, "wc-n-text"));
                row.Add(nm);
                row.Add(TeamUi.Text(n.avgOverall.ToString("0.00", CultureInfo.InvariantCulture), "wc-n-num"));
                row.Add(TeamUi.Text(n.players.ToString(), "wc-n-num"));
                row.Add(TeamUi.Text(string.IsNullOrEmpty(n.group) ? "-" : n.group, "wc-n-grp"));
                // The status chip reads "QUALIFIED" for qualified and "OUT" for eligible, and any
                // other status shows as too few players.
                Label st = TeamUi.Text(n.status == "qualified" ? "QUALIFIED" : n.status == "eligible" ? "OUT" : "TOO FEW PLAYERS", "chip", "wc-n-status");
                if (n.qualified)
                {
                    st.AddToClassList("chip-accent");
                }

                row.Add(st);
                string code = n.code;
                row.RegisterCallback<ClickEvent>(ce =>
                {
                    AudioManager.Play(Sfx.UiClick, 0.6f);
                    _ = OpenNationAsync(code);
                });
                _nationList.Add(row);
                // The qualification line follows the row whose rank equals the server's cutoff. It
                // appears only in the unfiltered, unsearched list, where the ranks are contiguous.
                if (n.rank == _nationsData.cutoff && _nationFilter == "all" && q.Length == 0)
                {
                    _nationList.Add(TeamUi.Text("QUALIFICATION LINE", "wc-cut"));
                }
            }

            var pager = TeamUi.Div("sim-pager", "wc-pager");
            // The pager buttons clamp the page index and redraw locally. They are disabled at the
            // first and last page.
            Button prev = TeamUi.Btn("<", () =>
            {
                _nationPage = Mathf.Max(0, _nationPage - 1);
                RenderNationRows();
            }, "icon-btn", "cal-nav");
            prev.SetEnabled(_nationPage > 0);
            pager.Add(prev);
            pager.Add(TeamUi.Text((_nationPage + 1) + " / " + pages + "   (" + rows.Count + " nations)", "sim-pager-label"));
            Button next = TeamUi.Btn(">", () =>
            {
                _nationPage = Mathf.Min(pages - 1, _nationPage + 1);
                RenderNationRows();
            }, "icon-btn", "cal-nav");
            next.SetEnabled(_nationPage < pages - 1);
            pager.Add(next);
            _nationList.Add(pager);
        }

        /// <summary>
        /// Loads one nation's World Cup record for the detail panel. The selected code is stored
        /// before the request, and on success the rows are redrawn so the highlight moves together
        /// with the new detail. A failed request redraws nothing.
        /// </summary>
        private async Awaitable OpenNationAsync(string code)
        {
            _nationLockerCode = code;
            ApiResult<WcNationLockerDto> r = await _game.GetWcNationLockerAsync(code);
            if (!r.Ok)
            {
                return;
            }

            _nationLocker = r.Data;
            RenderNationRows();
            RenderNationDetail();
        }
    }
}
