/*
 * Shows a team's tactics, runs the screen's main view and lists teams a player can join. Tactic
 * cards are kept in a dictionary by key, so selecting a card only restyles the existing cards and
 * redraws the detail panel. The constructor stacks three layers on the root: content, a hidden
 * page host and an overlay. It then polls RefreshAsync every six seconds while the screen is
 * visible. ApplyStateAsync routes each server state to the hub, the create page or the browse
 * list. The browse list is filtered and sorted on the client from the chips and the search box,
 * and any change to them re-runs ApplyBrowseFilter.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using Game.Contracts;

namespace EVTATRO.Client.UI
{
    public sealed partial class TeamScreen
    {
        public event System.Action<string> ToastRequested;
        public event System.Action InboxMayHaveChanged;
        public event System.Action<string, string> ComposeRequested;

        /// <summary>
        /// The null-conditional drops the message when nothing has subscribed to ToastRequested.
        /// </summary>
        void Toast(string text) => ToastRequested?.Invoke(text);

        /// <summary>
        /// Maps each tactic key to its card so RefreshTacticSelection can toggle styles without
        /// rebuilding the grid.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, VisualElement> _tacCards =
            new System.Collections.Generic.Dictionary<string, VisualElement>();

        /// <summary>
        /// Clears both the grid and the card map first, so a rebuild never shows stale cards or
        /// leaves map entries for cards that are gone.
        /// </summary>
        void BuildTacticCards()
        {
            _tacGrid.Clear();
            _tacCards.Clear();
            foreach (var t in _data.tactics)
            {
                Color col = TacticColor(t.key);
                var card = TeamUi.Div("tac-card");

                var pitch = new TacticPitch();
                pitch.AddToClassList("tac-card-pitch");
                pitch.SetTactic(t.motif, t.line, t.press, t.tempo, t.width, col);
                card.Add(pitch);

                var row = TeamUi.Div("tac-card-row");
                var name = TeamUi.Text(t.name.ToUpperInvariant(), "tac-card-name");
                name.style.color = col;
                row.Add(name);
                // Every card gets an ACTIVE chip, named per key, so RefreshTacticSelection can
                // find it with Q and show it only on the team's current tactic.
                var act = TeamUi.Text("ACTIVE", "chip", "chip-accent", "tac-active");
                act.name = "active-" + t.key;
                row.Add(act);
                card.Add(row);

                // The key is copied into a local variable so each click handler captures its own
                // tactic's key.
                string key = t.key;
                // A click changes only the previewed tactic (_tacSelected). The team's tactic is
                // changed only by the button that TacticDetailInto builds.
                card.RegisterCallback<ClickEvent>(_ =>
                {
                    AudioManager.Play(Sfx.UiOpen);
                    _tacSelected = key;
                    RefreshTacticSelection();
                    RenderTacticDetail();
                });
                // If two tactics share a key, the later card overwrites the map entry. Both cards
                // stay in the grid, but only the later one is restyled.
                _tacCards[t.key] = card;
                _tacGrid.Add(card);
            }
            RefreshTacticSelection();
        }

        /// <summary>
        /// Keeps two separate states in step: the previewed card gets tac-card-on, and the ACTIVE
        /// chip marks the team's tactic. A null or empty team tactic counts as "balanced".
        /// </summary>
        void RefreshTacticSelection()
        {
            string current = string.IsNullOrEmpty(Team?.tactic) ? "balanced" : Team.tactic;
            foreach (var kv in _tacCards)
            {
                kv.Value.EnableInClassList("tac-card-on", kv.Key == _tacSelected);
                var a = kv.Value.Q<Label>("active-" + kv.Key);
                if (a != null) a.style.display = kv.Key == current ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        void UpdateTactics()
        {
            // Before the tactic cards exist there is nothing to refresh, so polling updates are
            // ignored until _tacticsBuilt is set.
            if (!_tacticsBuilt) return;
            RefreshTacticSelection();
            RenderTacticDetail();
        }

        void RenderTacticDetail()
        {
            // Falls back to the first tactic when nothing matches _tacSelected, for example while
            // it is still null. With no tactics at all, t is null and the detail host is just
            // cleared.
            var t = _data.tactics.FirstOrDefault(x => x.key == _tacSelected) ?? _data.tactics.FirstOrDefault();
            string current = string.IsNullOrEmpty(Team?.tactic) ? "balanced" : Team.tactic;
            TacticDetailInto(_tacDetail, t, current, true);
        }

        /// <summary>
        /// Rebuilds host from scratch each call. When withButton is false it produces a read-only
        /// description with no set-tactic button.
        /// </summary>
        void TacticDetailInto(VisualElement host, TacticDto t, string current, bool withButton)
        {
            host.Clear();
            if (t == null) return;
            Color col = TacticColor(t.key);
            var pitch = new TacticPitch();
            pitch.AddToClassList("tac-detail-pitch");
            pitch.SetTactic(t.motif, t.line, t.press, t.tempo, t.width, col);
            host.Add(pitch);

            var title = TeamUi.Text(t.name.ToUpperInvariant(), "tac-title");
            title.style.color = col;
            host.Add(title);
            host.Add(TeamUi.Text(t.description, "tac-desc"));

            var meters = TeamUi.Div("tac-meters");
            meters.Add(Meter("DEFENSIVE LINE", t.line, col));
            meters.Add(Meter("PRESSING", t.press, col));
            meters.Add(Meter("TEMPO", t.tempo, col));
            meters.Add(Meter("WIDTH", t.width, col));
            meters.Add(Meter("RISK", t.risk, col));
            host.Add(meters);

            var cols = TeamUi.Div("tac-cols");
            var pros = TeamUi.Div("tac-col");
            pros.Add(TeamUi.Text("STRENGTHS", "tm-mini-key"));
            // Null pros or cons lists are treated as empty, so only the heading is shown.
            foreach (var p in t.pros ?? new string[0]) pros.Add(TeamUi.Text("+  " + p, "tac-pro"));
            var cons = TeamUi.Div("tac-col");
            cons.Add(TeamUi.Text("WEAKNESSES", "tm-mini-key"));
            foreach (var c in t.cons ?? new string[0]) cons.Add(TeamUi.Text("-  " + c, "tac-con"));
            cols.Add(pros); cols.Add(cons);
            host.Add(cols);

            if (!withButton) return;
            bool isCurrent = t.key == current;
            // SetTacticAsync is passed only the tactic key. The button is disabled when this
            // tactic is already the team's or when the viewer is not staff.
            var btn = TeamUi.Btn(isCurrent ? "CURRENT TACTIC" : "SET AS TEAM TACTIC", () => SetTacticAsync(t.key),
                "btn-primary", "btn-block");
            btn.SetEnabled(!isCurrent && IsStaff);
            btn.style.marginTop = 10;
            host.Add(btn);
        }

        /// <summary>
        /// Each meter starts its fill at 0% and sets the clamped width 60 ms later, so the bar
        /// grows after creation instead of appearing at its final size. The number label shows the
        /// raw value: 130 prints "130" with a full bar, and -5 prints "-5" with an empty bar.
        /// </summary>
        static VisualElement Meter(string label, int value, Color color)
        {
            var wrap = TeamUi.Div("tac-meter");
            wrap.Add(TeamUi.Text(label, "tac-meter-key"));
            var track = TeamUi.Div("tac-meter-track");
            var fill = TeamUi.Div("tac-meter-fill");
            fill.style.backgroundColor = color;
            fill.style.width = Length.Percent(0);
            track.Add(fill);
            wrap.Add(track);
            wrap.Add(TeamUi.Text(value.ToString(), "tac-meter-val"));
            float target = Mathf.Clamp(value, 0, 100);
            fill.schedule.Execute(() => fill.style.width = Length.Percent(target)).ExecuteLater(60);
            return wrap;
        }

        public bool IsNational => _national;
        /// <summary>
        /// Fields shared with the other parts of this partial class. The browse-related ones start
        /// at "ALL" leagues and the "players" sort to match the default chip highlighting.
        /// </summary>
        FixtureDto[] _fixtures = System.Array.Empty<FixtureDto>();
        string _chatSignature = "";
        string _dtStrengthSig = "";
        string _tab = "details";
        readonly System.Collections.Generic.Dictionary<string, Button> _tabButtons = new System.Collections.Generic.Dictionary<string, Button>();
        readonly System.Collections.Generic.Dictionary<string, VisualElement> _tabViews = new System.Collections.Generic.Dictionary<string, VisualElement>();
        readonly System.Collections.Generic.List<LineupSlotDto> _starters = new System.Collections.Generic.List<LineupSlotDto>();
        readonly System.Collections.Generic.List<string> _subs = new System.Collections.Generic.List<string>();
        string _lnMembersSignature = "";
        readonly System.Collections.Generic.HashSet<string> _lnOnPitch = new System.Collections.Generic.HashSet<string>();
        readonly System.Collections.Generic.List<VisualElement> _pages = new System.Collections.Generic.List<VisualElement>();
        string _dirSort = "overall";
        TeamListItemDto[] _dirTeams = System.Array.Empty<TeamListItemDto>();

        TeamListItemDto[] _teams = System.Array.Empty<TeamListItemDto>();
        System.TimeSpan _serverOffset = System.TimeSpan.Zero;
        /// <summary>
        /// "ALL" is a sentinel that turns off league filtering in ApplyBrowseFilter.
        /// </summary>
        string _leagueFilter = "ALL";
        string _sortKey = "players";

        /// <summary>
        /// Sets up the three layers in order: content, then the page host, then the overlay. Later
        /// children draw above earlier ones. PickingMode.Ignore stops the host and overlay elements
        /// themselves from taking pointer events.
        /// </summary>
        public TeamScreen(VisualElement root, GameApi game, GameDataDto data, string myAccountId, bool national = false)
        {
            _national = national;
            _root = root;
            _game = game;
            _data = data;
            _myId = myAccountId;

            _root.AddToClassList("team-root");
            _content = new VisualElement();
            _content.AddToClassList("tm-content");
            _root.Add(_content);

            _pageHost = new VisualElement { pickingMode = PickingMode.Ignore };
            _pageHost.AddToClassList("tm-pagehost");
            _pageHost.style.display = DisplayStyle.None;
            _root.Add(_pageHost);

            _overlay = new VisualElement { pickingMode = PickingMode.Ignore };
            _overlay.AddToClassList("tm-overlay");
            _root.Add(_overlay);
            // The loading hint stays until the first state arrives and ApplyStateAsync replaces
            // the content.
            var loading = TeamUi.Text("LOADING TEAM...", "hint");
            _content.Add(loading);

            // The scheduler runs every 6000 ms for the lifetime of root, but only refreshes while
            // the screen is visible.
            _root.schedule.Execute(() => { if (_visible) RefreshAsync(); }).Every(6000);
        }

        /// <summary>
        /// Clears _returnTo before invoking it, so the callback runs at most once, and a return
        /// target set by the callback itself is not wiped afterwards.
        /// </summary>
        void FireReturn() { var cb = _returnTo; _returnTo = null; cb?.Invoke(); }

        /// <summary>
        /// Closes open pages and any existing profile modal first, so the newly opened profile is
        /// the only one showing. The optional returnTo is kept for FireReturn.
        /// </summary>
        public void OpenPlayerProfile(string accountId, System.Action returnTo = null)
        {
            CloseAllPages();
            if (_profileModal != null) { _profileModal.RemoveFromHierarchy(); _profileModal = null; _profileId = null; }
            _returnTo = returnTo;
            OpenProfile(accountId);
        }

        public void OpenTeamPageExternal(string teamId, System.Action returnTo = null)
        {
            CloseAllPages();
            if (_profileModal != null) { _profileModal.RemoveFromHierarchy(); _profileModal = null; _profileId = null; }
            _returnTo = returnTo;
            OpenTeamPage(teamId);
        }

        /// <summary>
        /// Hiding the screen drops any pending return callback and stops chat polling. Showing it
        /// starts a refresh, whose Awaitable is not awaited, and resumes chat polling if needed.
        /// </summary>
        public void SetVisible(bool visible)
        {
            _visible = visible;
            if (!visible) _returnTo = null;
            if (visible) RefreshAsync();
            if (!visible) StopChatPolling(); else ResumeChatPollingIfNeeded();
        }

        public async Awaitable RefreshAsync()
        {
            await LoadMyStateAsync();
        }

        async Awaitable ApplyStateAsync(TeamStateDto st)
        {
            if (st == null) return;
            _state = st;
            // Server time is noted only for club teams. National teams skip the offset update.
            if (!_national) NoteServerNow(st.serverNowUtc);

            // While a full page is open, the main view is left alone.
            if (_pageHost.style.display == DisplayStyle.Flex) return;

            // A player with a team gets the hub: built afresh for a new team, else refreshed in
            // place so open tabs and an unsaved lineup survive.
            if (Team != null)
            {
                // The hub is rebuilt when entering hub mode or when the team id changes. Otherwise
                // UpdateHub patches it in place.
                if (_mode != Mode.Hub || Team.id != _hubTeamId) BuildHub(Team);
                else UpdateHub(Team);
                return;
            }
            // Without a team the create page stays while it is open; otherwise the team list.
            if (_mode == Mode.Create) { UpdateCreateLicense(); return; }
            // BuildBrowse runs only on entering browse mode, so search text and chip choices
            // survive the six-second polls. Each poll just re-renders the list.
            if (_mode != Mode.Browse) BuildBrowse();
            RenderTeamList(st.teams);
        }

        void ShowMessage(string text)
        {
            _mode = Mode.None;
            _content.Clear();
            _content.Add(TeamUi.Text(text, "hint"));
        }

        /// <summary>
        /// Replaces the content with one view. tm-view-in is removed 30 ms later so the view leaves
        /// its entering style after it is attached.
        /// </summary>
        void ShowView(VisualElement view, Mode mode)
        {
            _mode = mode;
            _content.Clear();
            view.AddToClassList("tm-view");
            view.AddToClassList("tm-view-in");
            _content.Add(view);
            view.schedule.Execute(() => view.RemoveFromClassList("tm-view-in")).ExecuteLater(30);
        }

        void BuildBrowse()
        {
            var page = new VisualElement();
            page.AddToClassList("tm-page");

            var header = TeamUi.Div("tm-header");
            var titles = TeamUi.Div();
            titles.Add(TeamUi.Text("TEAM MANAGEMENT", "kicker"));
            titles.Add(TeamUi.Text("FIND A TEAM", "dash-title"));
            _browseSub = TeamUi.Text("", "dash-sub");
            titles.Add(_browseSub);
            header.Add(titles);
            var actions = TeamUi.Div("tm-header-actions");
            _createButton = TeamUi.Btn("CREATE A TEAM", OpenCreate, "btn-primary", "btn-sm");
            actions.Add(_createButton);
            header.Add(actions);
            page.Add(header);

            var filters = TeamUi.Div("tm-filters");
            // The search box accepts at most 24 characters. Every edit re-filters immediately.
            _browseSearch = new TextField { maxLength = 24 };
            _browseSearch.AddToClassList("field");
            _browseSearch.AddToClassList("tm-search");
            _browseSearch.textEdition.placeholder = "Search by name or nickname";
            _browseSearch.RegisterValueChangedCallback(_ => ApplyBrowseFilter());
            filters.Add(_browseSearch);
            _sortChips = TeamUi.Div("tm-chip-row");
            // Each chip stores its key in userData. ApplyBrowseFilter compares that against
            // _sortKey or _leagueFilter to highlight the active chip.
            foreach (var (key, label) in new[] {
                ("players", "MOST PLAYERS"), ("name", "NAME"), ("newest", "NEWEST")})
            {
                string k = key;
                var c = TeamUi.Chip(label, () => { _sortKey = k; ApplyBrowseFilter(); });
                c.userData = k;
                _sortChips.Add(c);
            }
            filters.Add(_sortChips);
            page.Add(filters);
            _leagueChips = TeamUi.Div("tm-chip-row");
            var all = TeamUi.Chip("ALL LEAGUES", () => { _leagueFilter = "ALL"; ApplyBrowseFilter(); });
            all.userData = "ALL";
            _leagueChips.Add(all);
            foreach (var l in _data.leagues)
            {
                string k = l.key;
                var c = TeamUi.Chip(l.@short, () => { _leagueFilter = k; ApplyBrowseFilter(); });
                c.userData = k;
                c.tooltip = l.full;

                // Inserting at childCount appends, so league chips keep the order of _data.leagues
                // after the ALL chip.
                _leagueChips.Insert(_leagueChips.childCount, c);
            }
            page.Add(_leagueChips);

            _browseList = TeamUi.Scroll("tm-team-list");
            page.Add(_browseList);

            _browseEmpty = TeamUi.Text("No teams match. Be the first: create your own team.", "hint");
            _browseEmpty.style.display = DisplayStyle.None;
            page.Add(_browseEmpty);

            ShowView(page, Mode.Browse);
            ScrollArrows.AttachAll(page);
        }

        void RenderTeamList(TeamListItemDto[] teams)
        {
            _teams = teams ?? System.Array.Empty<TeamListItemDto>();
            // Creating a team requires a loaded state that has a license. Otherwise the button is
            // disabled and relabelled with a tooltip explaining why.
            bool canCreate = _state != null && _state.hasLicense;
            _createButton.SetEnabled(canCreate);
            _createButton.text = canCreate ? "CREATE A TEAM" : "LICENSE REQUIRED";
            _createButton.tooltip = canCreate ? "" : "You need a Team Registration License to create a team.";
            // Counts every team received, before any filtering. One team gives "1 TEAM", three
            // give "3 TEAMS".
            _browseSub.text = (_teams.Length == 1 ? "1 TEAM" : _teams.Length + " TEAMS") + " ARE LOOKING FOR PLAYERS";
            ApplyBrowseFilter();
        }

        void ApplyBrowseFilter()
        {
            // Does nothing until BuildBrowse has created the list, because chip edits or polls can
            // arrive earlier.
            if (_browseList == null) return;
            foreach (var c in _leagueChips.Children())
                c.EnableInClassList("tm-chip-on", (string)c.userData == _leagueFilter);
            foreach (var c in _sortChips.Children())
                c.EnableInClassList("tm-chip-on", (string)c.userData == _sortKey);

            // The query is trimmed and lowercased, then matched as a substring of either the name
            // or the short name. "  FC " becomes "fc" and matches any team whose name or short
            // name contains it.
            string q = (_browseSearch.value ?? "").Trim().ToLowerInvariant();
            var match = (System.Collections.Generic.IEnumerable<TeamListItemDto>)_teams;
            if (_leagueFilter != "ALL") match = match.Where(t => t.league == _leagueFilter);
            if (q.Length > 0)
                match = match.Where(t =>
                    t.name.ToLowerInvariant().Contains(q) || t.shortName.ToLowerInvariant().Contains(q));
            // Any unrecognised sort key falls to the default branch: most players first, with ties
            // ordered by name ignoring case.
            switch (_sortKey)
            {
                case "name": match = match.OrderBy(t => t.name, System.StringComparer.OrdinalIgnoreCase); break;
                case "newest": match = match.OrderByDescending(t => t.createdAt); break;
                default:
                    match = match.OrderByDescending(t => t.playerCount)
                                 .ThenBy(t => t.name, System.StringComparer.OrdinalIgnoreCase); break;
            }
            // The filter and sort run once, here. The whole grid is then rebuilt, and the empty
            // hint shows only when nothing matched.
            var list = match.ToList();

            _browseList.Clear();
            _browseEmpty.style.display = list.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            var grid = TeamUi.Div("tm-grid");
            for (int ci = 0; ci < list.Count; ci++)
            {
                var el = BuildTeamCard(list[ci]);
                el.AddToClassList("tm-card-in");
                grid.Add(el);
                // Staggers each card's entrance by 40 ms per position, starting at 40 ms. The
                // index is capped at 10, so the 11th card and every later one all settle at 440
                // ms.
                el.schedule.Execute(() => el.RemoveFromClassList("tm-card-in"))
                      .ExecuteLater(40 + System.Math.Min(ci, 10) * 40);
            }
            _browseList.Add(grid);
        }

        VisualElement BuildTeamCard(TeamListItemDto t)
        {
            var card = TeamUi.Div("card", "tm-team-card");

            var top = TeamUi.Div("tm-team-top");
            var logo = new TeamLogo();
            logo.AddToClassList("tm-logo-md");
            logo.Set(t.shortName, t.color1, t.color2, t.logoShape);
            top.Add(logo);
            var info = TeamUi.Div("tm-team-info");
            var nameRow = TeamUi.Div("tm-row");
            string tid = t.id;
            var name = TeamUi.LinkLabel(t.name, () => OpenTeamPage(tid));
            name.AddToClassList("tm-team-name");
            nameRow.Add(name);
            info.Add(nameRow);
            var tags = TeamUi.Div("tm-row");
            tags.Add(TeamUi.Chip2(t.shortName.ToUpperInvariant(), true));
            tags.Add(TeamUi.Chip2("OVR " + t.teamOverall, false));
            var league = _data.leagues.FirstOrDefault(l => l.key == t.league);
            if (league != null)
            {
                var leagueEl = TeamUi.Div("tm-league");
                leagueEl.Add(NationPicker.FlagElement(league.flag, "flag-sm"));
                leagueEl.Add(TeamUi.Text(league.@short, "tm-league-text"));
                tags.Add(leagueEl);
            }
            info.Add(tags);
            top.Add(info);
            card.Add(top);

            // A blank motto becomes a single space rather than being omitted. Otherwise the motto
            // is wrapped in quotes.
            card.Add(TeamUi.Text(string.IsNullOrWhiteSpace(t.motto) ? " " : "\"" + t.motto + "\"", "tm-motto"));
            card.Add(TeamUi.Text(string.IsNullOrWhiteSpace(t.description) ? "No description yet." : t.description,
                "tm-desc"));

            var foot = TeamUi.Div("tm-card-foot");
            var capBlock = TeamUi.Div("tm-cap");
            capBlock.Add(TeamUi.Text("CAPTAIN", "tm-mini-key"));
            // The lambda captures t, so a click opens the profile of the captain id this card was
            // built with.
            var cap = TeamUi.LinkLabel(t.captainName, () => OpenProfile(t.captainId));

            capBlock.Add(cap);
            foot.Add(capBlock);
            var count = TeamUi.Div("tm-count");
            count.Add(TeamUi.Text(t.playerCount + " / " + t.maxPlayers, "tm-count-text"));
            var track = TeamUi.Div("tm-count-track");
            var fill = TeamUi.Div("tm-count-fill");
            // The fill is playerCount over maxPlayers, clamped to 0–1. Max(1, …) avoids dividing
            // by zero: 7 of 10 gives 70%, and a maxPlayers of 0 divides by 1 and clamps to full.
            fill.style.width = Length.Percent(Mathf.Clamp01((float)t.playerCount / System.Math.Max(1, t.maxPlayers)) * 100f);
            track.Add(fill);
            count.Add(track);
            foot.Add(count);
            card.Add(foot);

            string id = t.id;
            // A team counts as full once playerCount reaches maxPlayers, including counts above
            // it.
            bool full = t.playerCount >= t.maxPlayers;
            Button btn;
            // A pending request shows a cancel button. Otherwise a join button is shown, disabled
            // and relabelled when the team is full.
            if (t.myRequest == "pending")
                btn = TeamUi.Btn("REQUEST SENT  -  CANCEL", () => CancelRequestAsync(id), "btn-ghost", "btn-sm", "btn-block");
            else
            {
                btn = TeamUi.Btn(full ? "TEAM FULL" : "REQUEST TO JOIN", () => JoinTeamAsync(id), "btn-primary", "btn-sm", "btn-block");
                btn.SetEnabled(!full);
            }
            btn.style.marginTop = 10;
            card.Add(btn);
            return card;
        }

        void OpenCreate()
        {
            // The license is checked again at click time because _state can be replaced by polls
            // after the button was rendered.
            if (_state == null || !_state.hasLicense)
            {
                Toast("You need a Team Registration License.");
                return;
            }
            BuildCreate();
        }
    }
}
