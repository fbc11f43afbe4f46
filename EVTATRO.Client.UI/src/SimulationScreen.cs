/*
 * Runs a match-day screen that either starts a sandbox match between two picked teams or watches
 * an existing fixture or arena match. The constructor schedules three loops, and each one checks
 * visibility first. A 200 ms feed poll buffers ticks, events and comments in a MatchTimeline. A 16
 * ms render turns those ticks into a pose and a synthetic MatchStateDto for ApplyState. A 1 s
 * stats poll feeds ApplyStats. EnterMatchView must run first, because it resets the cursors,
 * buffers and player lookups that all three loops read. A finished match sets _staticMatch, which
 * stops every loop, and its result is seeded once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Game.Contracts;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>Match day: pick two teams, watch the live match, and follow analytics, lineups, player stats,
    /// highlights, commentary and a player popup.</summary>
    public sealed class SimulationScreen
    {
        /// <summary>True while the screen is looking at a real match (a finished one, or a live one) instead of
        /// running a new one, so the sandbox buttons step out of the way and a Back button steps away.</summary>
        private bool _watching;

        /// <summary>True for a match that is already over, so the screen shows its result rather than a broadcast.</summary>
        private bool _staticMatch;

        /// <summary>Back to the calendar / arena, raised when a watched match is closed.</summary>
        public event Action BackRequested;

        /// <summary>
        /// Shown only in watch mode by ControlsForWatch. Build inserts it at the front of the
        /// control bar, and it calls LeaveWatch.
        /// </summary>
        private Button _backBtn;

        /// <summary>A finished fixture: pull its detail - teams, lineups and statistics - and show it without a
        /// live tick, because there is nothing left to simulate.</summary>
        public async void WatchFixture(long fixtureId)
        {
            // Both lookups end in WatchResultAsync, which chooses between the error path, the
            // not-started path, the live broadcast and the static result.
            var res = await _game.GetSeasonFixtureAsync(fixtureId);
            await WatchResultAsync(res);
        }

        /// <summary>An arena match: the same lookup, on the matches table rather than the fixtures one.</summary>
        public async void WatchArena(long matchId)
        {
            var res = await _game.GetArenaMatchAsync(matchId);
            await WatchResultAsync(res);
        }

        /// <summary>
        /// Sorts one detail payload into four outcomes: a failed or empty lookup, an unplayed
        /// fixture, a live match, or a finished match. Each early exit raises BackRequested, so the
        /// host returns to where the user came from instead of leaving an empty view.
        /// </summary>
        private async Awaitable WatchResultAsync(ApiResult<FixtureDetailDto> res)
        {
            // A failed call and a null payload both end here. The server's message wins over the
            // fallback text.
            if (!res.Ok || res.Data == null)
            {
                Toast(res.ErrorMessage ?? "That match is not available.");
                BackRequested?.Invoke();
                return;
            }
            var d = res.Data;
            // With no team info (no match id) the fixture has not been played, so the screen reports
            // the kickoff time and goes back instead of entering an empty view.
            if (d.info == null || d.info.teamA == null || string.IsNullOrEmpty(d.info.id))
            {
                // This branch reads d.fixture without a check, so it relies on the fixture part
                // being filled whenever the match info is missing. The kickoff time is formatted
                // through SeasonUi.LocalTime.
                Toast("This match has not started yet. It kicks off at " + SeasonUi.LocalTime(d.fixture.kickoffAt, "dd MMM HH:mm") + ".");
                BackRequested?.Invoke();
                return;
            }
            // Leave any running sandbox match behind before we take the screen over.
            if (_info != null && !_watching) await _game.MatchControlAsync(_info.id, "stop", 0);
            // Both flags are set before the view is entered. _staticMatch in particular makes
            // PollFeedAsync, RenderLive and PollStatsAsync return at once for a finished match.
            _watching = true;
            _staticMatch = !d.live;
            ControlsForWatch(true);
            // A live match takes the same path as a sandbox match: EnterMatchView resets the feed,
            // and the scheduled polls fill in everything else, so nothing more is seeded here.
            if (d.live)
            {
                EnterMatchView(d.info, true);
                return;
            }

            // startAudio is false because a finished result has no broadcast. EnterMatchView still
            // resets the counters and builds the lineup and player tables, which ApplyStats below
            // then fills.
            EnterMatchView(d.info, false);
            // The result cannot change any more, so seed it once and do not poll: the snapshot would only
            // replay from tick zero with every event doubled up.
            _stats = d.stats;
            // Stats first: their holder card refresh would draw over the finished card below.
            ApplyStats();
            // Events go straight into the highlight log without OnEvent, so no banner, flash,
            // shake or sound replays for a finished match.
            if (d.events != null) foreach (var e in d.events) _events.Add(e);
            var f = d.fixture;
            // Mathf.Max clamps a negative goal value to zero on the scoreboard: a value of -1
            // shows as 0.
            _scoreA.text = Mathf.Max(0, f.homeGoals).ToString();
            _scoreB.text = Mathf.Max(0, f.awayGoals).ToString();
            _clock.text = "FT";
            _tsScore.text = _scoreA.text + " - " + _scoreB.text;
            // A negative homePens means no shootout and shows FULL TIME. Zero or more shows the
            // shootout score instead, for example "PENALTIES 4-3".
            _phase.text = f.homePens >= 0 ? "PENALTIES " + f.homePens + "-" + f.awayPens : "FULL TIME";
            _added.text = "";
            // The time bar is filled to 100 % here because no ApplyState call will run for this
            // match to compute it.
            _timeFill.style.width = Length.Percent(100f);
            _holdName.text = "MATCH FINISHED";
            // The stage text is appended after the separator, and an empty stage leaves just the
            // date and time before it.
            _holdSub.text = SeasonUi.LocalTime(f.kickoffAt, "dd MMM yyyy  HH:mm")
                + "   |   " + (string.IsNullOrEmpty(f.stage) ? "" : f.stage);
            _holdNum.text = "";
            // Hides the countdown panel, which UpdateCountdown would otherwise manage during a
            // live match.
            _cdBox.style.display = DisplayStyle.None;
            // Drawn now because the highlights tab only redraws when it is opened or when live
            // events arrive, and no live events will come for this match.
            RenderHighlights();
        }

        // Back to the calendar: drops the watched match and hands control back.
        private void LeaveWatch()
        {
            // Audio stops and _info is cleared first. Every scheduled loop returns early on a null
            // _info, so none of them acts on the old match after this point.
            _audio.End();
            _info = null;
            _watching = false;
            _staticMatch = false;
            // The sandbox picker is restored before the event fires, so the screen is already in
            // its setup state if the host shows it again.
            ControlsForWatch(false);
            ShowSetup(true);
            RefreshSetup();
            BackRequested?.Invoke();
        }

        /// <summary>
        /// Host element. Its scheduler runs the feed, render and stats loops, and the profile popup
        /// is added to it.
        /// </summary>
        private readonly VisualElement _root;
        private readonly GameApi _game;
        /// <summary>
        /// Static game data. Positions and nations are looked up in it by code to get colours and
        /// display names.
        /// </summary>
        private readonly GameDataDto _data;
        /// <summary>
        /// Checked by every scheduled loop before it does any work. SetVisible sets it.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// Match audio. EnterMatchView starts it, ApplyState and OnEvent feed it, and LeaveWatch,
        /// NewMatchAsync or hiding the screen ends it.
        /// </summary>
        private readonly MatchAudio _audio;

        // setup phase
        private VisualElement _setup;
        private VisualElement _matchView;
        private VisualElement _stageArea;
        /// <summary>
        /// Teams offered by the picker, in the order LoadTeamsAsync sorts them. _ia and _ib index
        /// into this array for side A and side B.
        /// </summary>
        private SimTeamOptionDto[] _options = Array.Empty<SimTeamOptionDto>();
        /// <summary>
        /// Starting at 0 and 1 picks the first two entries of a fresh list. Cycle always wraps them
        /// back into the array's range.
        /// </summary>
        private int _ia = 0;
        private int _ib = 1;
        private Button _playBtn;
        private Button _newBtn;
        private Label _teamAName, _teamBName, _setupStatus;
        private Button _seedBtn, _startBtn;

        // match
        private MatchInfoDto _info;
        /// <summary>
        /// Latest state applied. OnPlayPause reads paused from it, UpdateHolder reads the holder
        /// slot, and ApplyStats reads the score.
        /// </summary>
        private MatchStateDto _last;
        /// <summary>
        /// Latest stats payload, null until the first poll or the seeded result. ApplyStats and
        /// HandleGoal both check for null before using it.
        /// </summary>
        private MatchStatsDto _stats;
        private PitchView _pitch;
        private Label _clock, _phase, _scoreA, _scoreB, _nameA, _nameB, _added;
        private TeamLogo _logoA, _logoB;
        private VisualElement _timeFill;
        private VisualElement _goalBanner;
        /// <summary>
        /// Chosen playback multiplier. It is sent with CreateMatchAsync and with every speed
        /// control.
        /// </summary>
        private float _speed = 1f;
        /// <summary>
        /// Event and comment counts already taken in. They are echoed into the synthetic state, and
        /// ApplyState copies them back.
        /// </summary>
        private int _eventCursor, _commentCursor;

        // Live match feed: the authoritative tick stream - seeded from the snapshot, extended by polled
        // segments, applied well behind "now" so the broadcast ball keeps moving between network packets.
        private readonly MatchTimeline _tl = new MatchTimeline();
        /// <summary>
        /// Reused pose buffer. _tl.Pose fills it each frame, and it is handed to the pitch and
        /// stored as snap on the synthetic state.
        /// </summary>
        private readonly float[] _pose = new float[100];
        /// <summary>
        /// Events and comments the feed has delivered but that are not due yet. RenderLive drains
        /// each one once the render tick reaches its tick.
        /// </summary>
        private readonly List<MatchEventDto> _pendEvents = new List<MatchEventDto>();
        private readonly List<MatchCommentDto> _pendComments = new List<MatchCommentDto>();
        /// <summary>
        /// A single state object reused for every rendered server frame. Its 22-slot arrays are
        /// copied into rather than replaced, so during live play ApplyState, and through it _last,
        /// always holds this same instance.
        /// </summary>
        private readonly MatchStateDto _synth = new MatchStateDto { flags = new int[22], slotPart = new int[22] };
        /// <summary>
        /// Tick of the last frame pushed to the scoreboard. The value -1 lets the first frame
        /// through.
        /// </summary>
        private int _lastUiFrame = -1;
        /// <summary>
        /// Cursors sent to the feed endpoint. They are kept apart from _eventCursor and
        /// _commentCursor, which follow what has actually been applied.
        /// </summary>
        private int _feedEvents, _feedComments;
        /// <summary>
        /// Latest feed response. RenderLive waits until it exists and reads speed, paused, finished
        /// and you from it.
        /// </summary>
        private MatchFeedDto _feedMeta;
        /// <summary>
        /// Realtime stamp of the previous render. A value of 0 means there has been no render yet,
        /// so the first frame uses a 16 ms step.
        /// </summary>
        private double _lastRender;

        private Label _tsNameA, _tsNameB, _posA, _posB, _tsScore;
        private VisualElement _posFillA, _posFillB;
        private TeamLogo _tsLogoA, _tsLogoB;

        // lineups + stats tables per side (live + team stats tabs)
        private string _tab = "live";
        /// <summary>
        /// Maps each tab key to its button. ShowTab uses it to mark the active tab, and ShowSetup
        /// uses it to disable every tab during setup.
        /// </summary>
        private readonly Dictionary<string, Button> _tabButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, VisualElement> _tabs = new Dictionary<string, VisualElement>();
        private readonly List<Button> _speedBtns = new List<Button>();
        /// <summary>
        /// Lineup rows and player-stat rows, keyed by player id. They are rebuilt for each match
        /// and written by ApplyStats.
        /// </summary>
        private readonly Dictionary<int, LineupRow> _rows = new Dictionary<int, LineupRow>();
        private readonly Dictionary<int, PlayerStatRow> _prow = new Dictionary<int, PlayerStatRow>();
        private VisualElement _lineupA, _lineupB;
        private VisualElement _playersA, _playersB;

        // highlights and commentary pages
        private readonly List<MatchEventDto> _events = new List<MatchEventDto>();
        private readonly List<MatchCommentDto> _comments = new List<MatchCommentDto>();
        private string _highlightFilter = "all";
        /// <summary>
        /// Highlight cards per page. Page 0 holds the newest 60 filtered events.
        /// </summary>
        private const int HlPageSize = 60;
        private int _hlPage = 0, _cmPage = 0;
        private Label _hlPageLabel, _cmPageLabel;
        private ScrollView _cmScroll;
        /// <summary>
        /// How many comments are already in the commentary scroll, so AppendComments adds only the
        /// rest.
        /// </summary>
        private int _cmRendered = 0;
        private VisualElement _hlGrid;
        private VisualElement _cmList;
        /// <summary>
        /// Team comparison rows by key. BuildTeamStatsTab fills this, and SetTs writes to it.
        /// </summary>
        private readonly Dictionary<string, StatRow> _statRows = new Dictionary<string, StatRow>();

        // profile popup
        private VisualElement _profileModal;

        // match command panel under the ball-holder card
        private MatchCommandPanel _cmd;

        // commentators
        private VoiceCol _colRight;
        /// <summary>
        /// With this false, Build hides the play, new-match and speed controls from the start, and
        /// ControlsForWatch never shows them.
        /// </summary>
        private static readonly bool SandboxControls = false;

        // stage summary
        private Label _sbOvrA, _sbOvrB, _tsOvrA, _tsOvrB;

        // countdown / half-time panel: gated on stage, countdown
        private string _cdStage = "";
        /// <summary>
        /// Stage and countdown last drawn. UpdateCountdown returns early when both are unchanged.
        /// </summary>
        private int _cdValue = -1;
        private VisualElement _cdBox;
        private Label _cdCap, _cdNum, _cdSub;
        private VisualElement _stadium;

        // banners, goals, cards
        private VisualElement _fx;

        // current ball-holder spotlight in the stadium
        private VisualElement _holdRoot;
        private VisualElement _holdBadge;
        private VisualElement _holdStam;
        private Label _holdNum, _holdName, _holdSub, _holdForm, _holdPass, _holdShots;
        /// <summary>
        /// -2 differs from every real id and from the -1 loose-ball value, so the first
        /// UpdateHolder call always redraws.
        /// </summary>
        private int _holdPid = -2;

        private int _lastSide = 0;
        /// <summary>
        /// Clock of the last penalty event. -100 makes the penalty test in HandleGoal false until a
        /// penalty happens, because a goal would need a clock below -70.
        /// </summary>
        private float _lastPenClock = -100f;
        private IVisualElementScheduledItem _shake;

        // stats
        private readonly Dictionary<int, MatchPlayerInfoDto> _pinfo = new Dictionary<int, MatchPlayerInfoDto>();
        private readonly Dictionary<int, int> _pteam = new Dictionary<int, int>();
        private readonly Dictionary<int, MatchPlayerLiveDto> _live = new Dictionary<int, MatchPlayerLiveDto>();
        /// <summary>
        /// Stop a second state or stats request from starting while one is still in flight.
        /// </summary>
        private bool _busyState, _busyStats;

        // True while the server builds a new match, so Start cannot be pressed twice.
        private bool _creating;
        /// <summary>
        /// Incremented for each banner shown. A scheduled hide runs only if no newer banner has
        /// been shown since it was scheduled.
        /// </summary>
        private int _bannerToken = 0;

        // Bounded live-feed polling: never stack a second request on an in-flight one.
        private bool _busyFeed;

        // Highlight words: every team, player, tactic and formation name with its colour.
        private readonly Dictionary<string, string> _hlColor = new Dictionary<string, string>();
        /// <summary>
        /// Matches any key of _hlColor as a whole word. BuildHighlighter rebuilds it for each
        /// match.
        /// </summary>
        private Regex _hlRegex;

        /// <summary>Transient toast message requested from the root screen.</summary>
        public event Action<string> ToastRequested;

        /// <summary>Opens the target player's full profile page.</summary>
        public event Action<string> FullProfileRequested;

        /// <summary>Opens one club profile from the two team recap panels.</summary>
        public event Action<string> TeamRequested;

        /// <summary>
        /// Build must run first because it creates _pitch and every label the loops write. The
        /// three loops are registered once here and run for the screen's whole life; each checks
        /// _visible and then its own guards.
        /// </summary>
        public SimulationScreen(VisualElement root, GameApi game, GameDataDto data)
        {
            _root = root;
            _game = game;
            _data = data;
            _audio = new MatchAudio(game);
            Build();
            // Kicks animated on the pitch trigger kick sounds.
            _pitch.BallKicked += _audio.OnBallKick;
            _pitch.FeedMode = true;
            // PollFeedAsync's own _busyFeed flag stops a slow response from being overlapped by
            // the next 200 ms call.
            _root.schedule.Execute(() => { if (_visible) PollFeedAsync(); }).Every(200);
            // Render every 16 ms; the scoreboard updates only on a new server frame.
            _root.schedule.Execute(() => { if (_visible) RenderLive(); }).Every(16);
            _root.schedule.Execute(() => { if (_visible) PollStatsAsync(); }).Every(1000);
        }

        /// <summary>
        /// Loads the team list on first show, while it is still empty. Showing resumes audio for a
        /// running match that is not static, and hiding ends it.
        /// </summary>
        public void SetVisible(bool v)
        {
            _visible = v;
            if (v && _options.Length == 0) LoadTeamsAsync();
            if (v && _info != null && !_staticMatch) _audio.Resume();
            else if (!v && _info != null) _audio.End();
        }

        private void Toast(string t) => ToastRequested?.Invoke(t);

        // build

        private void Build()
        {
            _root.AddToClassList("sim-root");
            var bar = TeamUi.Div("sim-bar");
            var tabs = TeamUi.Div("sim-tabs");
            foreach (var (key, text) in new[] { ("live", "LIVE MATCH"), ("lineups", "LINEUPS"), ("teamstats", "TEAM STATS"), ("players", "PLAYER STATS"), ("highlights", "HIGHLIGHTS"), ("commentary", "COMMENTARY") })
            {
                // Each button's lambda captures its own key, so a click opens that tab.
                var k = key;
                var b = new Button(() => ShowTab(k));
                b.AddToClassList("tm-tab");
                b.AddToClassList("sim-tab");
                b.Add(TeamUi.Text(text, "tm-tab-text"));
                _tabButtons[key] = b;
                tabs.Add(b);
            }
            bar.Add(tabs);

            var controls = TeamUi.Div("sim-controls");
            _playBtn = TeamUi.Btn("PLAY", () => OnPlayPause(), "btn-primary", "btn-sm", "sim-play");
            controls.Add(_playBtn);
            // Each chip stores its speed in userData. RefreshSpeedChips compares it with _speed to
            // light the active chip. A speed of 300 is labelled MAX.
            foreach (var (s, l) in new[] { (1f, "1x"), (5f, "5x"), (15f, "15x"), (60f, "60x"), (300f, "MAX") })
            {
                var sp = s;
                var chip = TeamUi.Chip(l, () => SetSpeed(sp));
                chip.AddToClassList("sim-speed");
                chip.userData = sp;
                _speedBtns.Add(chip);
                controls.Add(chip);
            }
            _newBtn = TeamUi.Btn("NEW MATCH", () => NewMatchAsync(), "btn-ghost", "btn-sm", "sim-new");
            controls.Add(_newBtn);
            // Inserted at index 0 so Back sits before every other control. It stays hidden until
            // ControlsForWatch passes true.
            _backBtn = TeamUi.Btn("BACK TO SEASONS", () => LeaveWatch(), "btn-primary", "btn-sm", "sim-new");
            _backBtn.style.display = DisplayStyle.None;
            controls.Insert(0, _backBtn);
            // music and effects, switchable without leaving the broadcast
            controls.Add(SoundChip("MUSIC", () => AudioManager.MusicOn, v => AudioManager.MusicOn = v));
            // The FX chip switches effects and crowd sound together, but whether it shows as lit
            // follows SfxOn alone.
            controls.Add(SoundChip("FX", () => AudioManager.SfxOn, v => { AudioManager.SfxOn = v; AudioManager.CrowdOn = v; }));
            bar.Add(controls);
            _root.Add(bar);

            BuildSetup();

            _matchView = TeamUi.Div("sim-match");
            _stageArea = TeamUi.Div("sim-area");
            _matchView.Add(_stageArea);
            _tabs["live"] = BuildLiveTab();
            _tabs["lineups"] = BuildLineupsTab();
            _tabs["teamstats"] = BuildTeamStatsTab();
            _tabs["players"] = BuildPlayersTab();
            _tabs["highlights"] = BuildHighlightsTab();
            _tabs["commentary"] = BuildCommentaryTab();
            foreach (var kv in _tabs) _stageArea.Add(kv.Value);
            _root.Add(_matchView);
            ShowTab("live");
            ShowSetup(true);
            RefreshSpeedChips();
            // Passing watch: true hides the sandbox controls and also shows the Back button from
            // the start.
            if (!SandboxControls) ControlsForWatch(watch: true);
        }

        /// <summary>
        /// chip is declared before it is assigned so the click lambda can refer to the chip it
        /// belongs to. Each click flips the setting and then re-reads it to set the lit class.
        /// </summary>
        private static Button SoundChip(string label, Func<bool> get, Action<bool> set)
        {
            Button chip = null;
            chip = TeamUi.Chip(label, () =>
            {
                set(!get());
                chip.EnableInClassList("tm-chip-on", get());
            });
            chip.AddToClassList("sim-sound");
            chip.EnableInClassList("tm-chip-on", get());
            return chip;
        }

        /// <summary>
        /// Shows only the chosen tab and records it in _tab. ApplyState checks _tab to decide
        /// whether to redraw the highlights or append commentary live.
        /// </summary>
        private void ShowTab(string key)
        {
            _tab = key;
            foreach (var kv in _tabButtons) kv.Value.EnableInClassList("tm-tab-on", kv.Key == key);
            foreach (var kv in _tabs)
            {
                bool on = kv.Key == key;
                kv.Value.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                // restart the entrance animation each time a tab is opened
                if (on) { var el = kv.Value; el.AddToClassList("sim-view-in"); el.schedule.Execute(() => el.RemoveFromClassList("sim-view-in")).ExecuteLater(30); }
            }
            // Highlights and commentary are rebuilt in full when opened. The two stats tabs get a
            // fresh ApplyStats from the cached _stats.
            if (key == "highlights") RenderHighlights();
            if (key == "commentary") RenderCommentary();
            if (key == "players" || key == "teamstats") ApplyStats();
        }

        private void BuildSetup()
        {
            _setup = TeamUi.Div("card", "sim-setup");
            _setup.Add(TeamUi.Text("NEW MATCH", "card-label"));
            _setup.Add(TeamUi.Text(
                "Pick two teams. By default the two generated simulation teams (30 random players) play each other: 11 starters and 4 substitutes each. The match is played in real time and nothing is saved.",
                "hint"));
            var pick = TeamUi.Div("sim-pick-row");
            pick.Add(PickerFor(true, out _teamAName));
            pick.Add(TeamUi.Text("VS", "sim-vs"));
            pick.Add(PickerFor(false, out _teamBName));
            _setup.Add(pick);
            _setupStatus = TeamUi.Text("", "hint");
            _setup.Add(_setupStatus);
            var row = TeamUi.Div("sim-setup-buttons");
            _seedBtn = TeamUi.Btn("CREATE SIMULATION TEAMS", () => SeedAsync(), "btn-ghost", "btn-sm");
            _startBtn = TeamUi.Btn("START MATCH", () => StartMatchAsync(), "btn-primary");
            row.Add(_seedBtn);
            row.Add(_startBtn);
            _setup.Add(row);
            _root.Add(_setup);
        }

        /// <summary>
        /// Side picker: the arrows cycle the option index for side A or side B. The name label is
        /// returned through out so RefreshSetup can write it.
        /// </summary>
        private VisualElement PickerFor(bool isA, out Label nameLabel)
        {
            var box = TeamUi.Div("sim-picker");
            box.Add(TeamUi.Btn("<", () => Cycle(isA, -1), "icon-btn", "cal-nav"));
            nameLabel = TeamUi.Text("-", "sim-pick-name");
            box.Add(nameLabel);
            box.Add(TeamUi.Btn(">", () => Cycle(isA, +1), "icon-btn", "cal-nav"));
            return box;
        }

        private void Cycle(bool isA, int d)
        {
            if (_options.Length == 0) return;
            // Wraps in both directions. With 5 options, index 0 stepping -1 gives ((-1 % 5) + 5) %
            // 5 = 4, and index 4 stepping +1 gives 0.
            if (isA) _ia = ((_ia + d) % _options.Length + _options.Length) % _options.Length;
            else _ib = ((_ib + d) % _options.Length + _options.Length) % _options.Length;
            RefreshSetup();
        }

        /// <summary>
        /// Fetches the teams that can be picked, puts simulation teams first (true sorts before
        /// false in descending order) and then sorts by name.
        /// </summary>
        private async Awaitable LoadTeamsAsync()
        {
            var res = await _game.GetSimTeamsAsync();
            // On failure the status line shows the error and the old options stay in place.
            if (!res.Ok) { _setupStatus.text = res.ErrorMessage ?? "Could not load teams."; return; }
            // A null team array becomes an empty one, so _options is never null.
            var list = res.Data.teams ?? Array.Empty<SimTeamOptionDto>();
            _options = list.OrderByDescending(t => t.isSim).ThenBy(t => t.name).ToArray();
            // pre-select the two generated simulation teams when they exist
            var sims = _options.Select((t, i) => (t, i)).Where(x => x.t.isSim && (x.t.name == "Sim Rovers" || x.t.name == "Sim United")).Select(x => x.i).ToList();
            if (sims.Count >= 2) { _ia = sims[0]; _ib = sims[1]; }
            else { _ia = 0; _ib = _options.Length > 1 ? 1 : 0; }
            RefreshSetup();
        }

        /// <summary>
        /// Start is enabled only with at least two options, two different picks and no creation
        /// under way. The seed button hides once five or more simulation teams exist.
        /// </summary>
        private void RefreshSetup()
        {
            bool ok = _options.Length >= 2;
            _startBtn.SetEnabled(ok && _ia != _ib && !_creating);
            _seedBtn.style.display = _options.Count(t => t.isSim) >= 5 ? DisplayStyle.None : DisplayStyle.Flex;
            // With fewer than two options, both names show a placeholder and the method stops
            // before it indexes the array.
            if (!ok) { _teamAName.text = "no team"; _teamBName.text = "no team"; _setupStatus.text = "No team with 11 players exists yet. Create the 30 simulation players to get two ready teams."; return; }
            var a = _options[_ia];
            var b = _options[_ib];
            _teamAName.text = a.name + "  (" + a.overall + ")";
            _teamBName.text = b.name + "  (" + b.overall + ")";
            _setupStatus.text = _ia == _ib
                ? "Choose two different teams."
                : (a.hasLineup && b.hasLineup
                    ? "Both teams have a saved lineup."
                    : "A team without a saved lineup plays with its best eleven.");
        }

        /// <summary>
        /// Disables the seed button for the duration of the call. On success it reloads the team
        /// list, so the new teams appear and get preselected.
        /// </summary>
        private async Awaitable SeedAsync()
        {
            _seedBtn.SetEnabled(false);
            _setupStatus.text = "Creating 30 players and two teams...";
            var res = await _game.SeedSimulationAsync();
            _seedBtn.SetEnabled(true);
            if (!res.Ok) { _setupStatus.text = res.ErrorMessage ?? "Could not create the simulation players."; return; }
            await LoadTeamsAsync();
            Toast("Simulation players created.");
        }

        /// <summary>
        /// Swaps between the setup card and the match view. Every tab, play, new-match and speed
        /// button is disabled while setup is shown.
        /// </summary>
        private void ShowSetup(bool show)
        {
            _setup.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            _matchView.style.display = show ? DisplayStyle.None : DisplayStyle.Flex;
            foreach (var kv in _tabButtons) kv.Value.SetEnabled(!show);
            _playBtn.SetEnabled(!show);
            _newBtn.SetEnabled(!show);
            foreach (var b in _speedBtns) b.SetEnabled(!show);
        }

        // Live tab: analytics HUD, pitch with event toasts, commentary panel.

        private VisualElement BuildLiveTab()
        {
            var root = TeamUi.Div("sim-live");

            // A broadcast scoreboard along the TOP of the pitch, not a strip under it, as on a real match.
            var hud = TeamUi.Div("sim-hud-top");
            var sb = TeamUi.Div("sim-sb");
            _logoA = new TeamLogo();
            _logoA.AddToClassList("sim-board-logo");
            _logoB = new TeamLogo();
            _logoB.AddToClassList("sim-board-logo");
            _nameA = TeamUi.Text("TEAM A", "sim-board-name");
            _nameB = TeamUi.Text("TEAM B", "sim-board-name", "sim-board-name-r");
            _scoreA = TeamUi.Text("0", "sim-score");
            _scoreB = TeamUi.Text("0", "sim-score");
            _clock = TeamUi.Text("0:00", "sim-clock");
            _phase = TeamUi.Text("PRE-MATCH", "sim-phase");
            _added = TeamUi.Text("", "sim-added");
            // Each score label sits in its own box so the two boxes frame the clock column between
            // them.
            var boxA = TeamUi.Div("sim-sb-box"); boxA.Add(_scoreA);
            var boxB = TeamUi.Div("sim-sb-box"); boxB.Add(_scoreB);
            var mid = TeamUi.Div("sim-sb-mid");
            mid.Add(_clock); var midSub = TeamUi.Div("sim-mid-sub"); midSub.Add(_phase); midSub.Add(_added); mid.Add(midSub);
            _sbOvrA = TeamUi.Text("OVR -", "sim-sb-ovr"); _sbOvrB = TeamUi.Text("OVR -", "sim-sb-ovr");
            // one scoreboard, two columns, ordered exactly as on screen
            sb.Add(_logoA); sb.Add(_nameA); sb.Add(_sbOvrA);
            sb.Add(boxA); sb.Add(mid); sb.Add(boxB);
            sb.Add(_sbOvrB); sb.Add(_nameB); sb.Add(_logoB);
            var timebar = TeamUi.Div("sim-timebar");
            _timeFill = TeamUi.Div("sim-timefill"); timebar.Add(_timeFill);
            var wrap = TeamUi.Div("sim-sb-wrap");
            wrap.Add(sb); wrap.Add(timebar);
            hud.Add(wrap);

            // The main column: scoreboard, stadium and ball-holder card; the voice column sits beside it.
            var body = TeamUi.Div("sim-main");
            body.Add(hud);
            var liveRow = TeamUi.Div("sim-live-row");
            _colRight = BuildVoiceColumn("MH", "Martin Hale", "COMMENTATOR", "sim-av-a");

            // stadium: the pitch with the goal banner and the countdown panel over it
            _stadium = TeamUi.Div("sim-stadium");
            _pitch = new PitchView { PadTop = 78f, PadBottom = 78f, PadSide = 70f };
            _pitch.AddToClassList("sim-pitch");
            _stadium.Add(_pitch);
            _goalBanner = TeamUi.Div("sim-goal");
            // The overlays ignore picking, so clicks pass through them to the pitch below.
            _goalBanner.pickingMode = PickingMode.Ignore;
            _goalBanner.style.display = DisplayStyle.None;
            _stadium.Add(_goalBanner);
            _cdBox = TeamUi.Div("sim-cd");
            _cdBox.pickingMode = PickingMode.Ignore;
            _cdBox.style.display = DisplayStyle.None;
            _cdCap = TeamUi.Text("", "sim-cd-cap");
            _cdNum = TeamUi.Text("", "sim-cd-num");
            _cdSub = TeamUi.Text("", "sim-cd-sub");
            _cdBox.Add(_cdCap); _cdBox.Add(_cdNum); _cdBox.Add(_cdSub);
            _stadium.Add(_cdBox);
            body.Add(_stadium);
            body.Add(BuildHolderCard());
            liveRow.Add(body);
            liveRow.Add(_colRight.Root);
            root.Add(liveRow);

            // Flash overlay over the whole live tab. Flash sets its colour and briefly adds the on
            // class.
            _fx = TeamUi.Div("sim-fx"); _fx.pickingMode = PickingMode.Ignore;
            root.Add(_fx);
            return root;
        }

        /// <summary>One voice column: the commentator's head, the analyst's head, and their speech bubbles.</summary>
        private VoiceCol BuildVoiceColumn(string initials, string name, string role, string avClass)
        {
            var col = new VoiceCol { Root = TeamUi.Div("sim-col") };
            col.Head = TeamUi.Div("sim-col-head");
            col.Head.Add(TeamUi.Text(initials, "sim-av", avClass));
            var info = TeamUi.Div("sim-col-info");
            col.Name = TeamUi.Text(name.ToUpperInvariant(), "sim-col-name");
            col.Role = TeamUi.Text(role, "sim-col-role");
            info.Add(col.Name); info.Add(col.Role);
            col.Head.Add(info);
            col.Root.Add(col.Head);

            col.AnalystHead = TeamUi.Div("sim-col-head", "sim-col-head2");
            col.AnalystHead.Add(TeamUi.Text("GB", "sim-av", "sim-av-b"));
            var ai = TeamUi.Div("sim-col-info");
            ai.Add(TeamUi.Text("GARY BROOKS", "sim-col-name"));
            ai.Add(TeamUi.Text("ANALYST", "sim-col-role"));
            col.AnalystHead.Add(ai);
            col.Root.Add(col.AnalystHead);

            col.Bubbles = TeamUi.Div("sim-bubbles");
            col.Root.Add(col.Bubbles);
            return col;
        }

        /// <summary>
        /// The holder spotlight and the command panel share one card. HoldStat adds each stat box
        /// to _holdRoot, so _holdRoot must exist before those calls.
        /// </summary>
        private VisualElement BuildHolderCard()
        {
            var card = TeamUi.Div("sim-hud-bottom");
            _holdRoot = TeamUi.Div("sim-hold");
            _holdBadge = TeamUi.Div("sim-hold-badge");
            _holdNum = TeamUi.Text("", "sim-hold-num");
            _holdBadge.Add(_holdNum);
            _holdRoot.Add(_holdBadge);
            var hmain = TeamUi.Div("sim-hold-main");
            _holdName = TeamUi.Text("KICK-OFF", "sim-hold-name");
            _holdSub = TeamUi.Text("", "sim-hold-sub");
            hmain.Add(_holdName); hmain.Add(_holdSub);
            _holdRoot.Add(hmain);
            _holdForm = HoldStat("FORM");
            _holdPass = HoldStat("PASSES");
            _holdShots = HoldStat("SHOTS");
            var stam = TeamUi.Div("sim-hold-stat");
            stam.Add(TeamUi.Text("STAMINA", "sim-hold-key"));
            var track = TeamUi.Div("sim-hold-track");
            _holdStam = TeamUi.Div("sim-hold-fill");
            track.Add(_holdStam);
            stam.Add(track);
            _holdRoot.Add(stam);
            card.Add(_holdRoot);
            // The command panel gets the API here. EnterMatchView resets it for each match, and
            // ApplyState feeds it every state.
            _cmd = new MatchCommandPanel(_game);
            card.Add(_cmd.Root);
            return card;
        }

        /// <summary>
        /// Adds a key/value box to the holder card and returns the value label for UpdateHolder to
        /// write.
        /// </summary>
        private Label HoldStat(string key)
        {
            var box = TeamUi.Div("sim-hold-stat");
            box.Add(TeamUi.Text(key, "sim-hold-key"));
            var v = TeamUi.Text("-", "sim-hold-val");
            box.Add(v);
            _holdRoot.Add(box);
            return v;
        }

        /// <summary>
        /// Turns the holder slot into a player id through slotPart. The name and badge are redrawn
        /// only when the id changes; the stat part is refreshed on every call from _live.
        /// </summary>
        private void UpdateHolder()
        {
            if (_holdRoot == null || _info == null) return;
            int pid = -1;
            // holder is a slot index into slotPart. A negative value, a missing array or an index
            // out of range leaves pid at -1, which means a loose ball.
            if (_last != null && _last.holder >= 0 && _last.slotPart != null && _last.holder < _last.slotPart.Length)
                pid = _last.slotPart[_last.holder];

            if (pid != _holdPid)
            {
                _holdPid = pid;
                // An id that is not in _pinfo also falls into the loose-ball branch.
                if (pid >= 0 && _pinfo.TryGetValue(pid, out var pi))
                {
                    var tm = _pteam[pid] == 0 ? _info.teamA : _info.teamB;
                    _holdName.text = pi.name.ToUpperInvariant();
                    _holdNum.text = pi.number.ToString();
                    _holdBadge.style.backgroundColor = Palette.Hex(tm.color1);
                    // The number's colour follows the badge's luminance: above 0.6 it is dark,
                    // otherwise white. A white kit (luminance 1) therefore gets a dark number.
                    _holdNum.style.color = Lum(Palette.Hex(tm.color1)) > 0.6f ? new Color(0.05f, 0.08f, 0.12f) : Color.white;
                    _holdSub.text = pi.position + "   |   " + tm.name + "   |   " + pi.playstyle;
                    // brief swap flourish on a change of ball holder
                    _holdRoot.RemoveFromClassList("sim-hold-idle");
                    _holdRoot.AddToClassList("sim-hold-swap");
                    var me = _holdRoot;
                    me.schedule.Execute(() => me.RemoveFromClassList("sim-hold-swap")).ExecuteLater(40);
                }
                else { _holdName.text = "LOOSE BALL"; _holdNum.text = ""; _holdSub.text = ""; _holdRoot.AddToClassList("sim-hold-idle"); }
            }
            // Stats are filled whenever _live has the holder, even if the identity did not change.
            // A holder without stats yet keeps the previous values; only a loose ball clears them.
            if (pid >= 0 && _live.TryGetValue(pid, out var f))
            {
                _holdForm.text = f.form.ToString("0.0", CultureInfo.InvariantCulture);
                _holdPass.text = f.passes > 0 ? f.passesOk + "/" + f.passes : "-";
                _holdShots.text = f.shots + "/" + f.onTarget;
                // Stamina width is 100 minus fatigue, clamped to 0..100. Fatigue 30 gives a 70 %
                // bar, and fatigue 120 gives 0 %.
                _holdStam.style.width = Length.Percent(Mathf.Clamp(100f - f.fatigue, 0f, 100f));
            }
            else if (pid < 0) { _holdForm.text = "-"; _holdPass.text = "-"; _holdShots.text = "-"; _holdStam.style.width = Length.Percent(0); }
        }

        /// <summary>
        /// Relative luminance from the standard RGB weights on Unity's 0..1 channels. Pure green
        /// gives 0.7152, pure blue 0.0722.
        /// </summary>
        private static float Lum(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;

        // Highlighter

        private void BuildHighlighter()
        {
            _hlColor.Clear();
            void Add(string token, string hex)
            {
                // Blank tokens and tokens shorter than three characters are skipped, so a
                // two-letter name or playstyle is never coloured.
                if (string.IsNullOrWhiteSpace(token) || token.Length < 3) return;
                // Keys are trimmed, and later additions overwrite earlier ones: a word shared by
                // both teams ends up in team B's colour.
                _hlColor[token.Trim()] = hex;
            }
            foreach (var t in new[] { _info.teamA, _info.teamB })
            {
                var col = Palette.Hex(t.color1);
                // Team colours with luminance below 0.45 are blended halfway to white. Pure black
                // becomes mid grey (0.5, 0.5, 0.5).
                if (Lum(col) < 0.45f) col = Color.Lerp(col, Color.white, 0.5f);
                string hex = "#" + ColorUtility.ToHtmlStringRGB(col);
                Add(t.name, hex);
                Add(t.tactic, "#3DA5FF");
                Add(t.formation, "#3DA5FF");
                foreach (var p in t.players)
                {
                    Add(p.name, hex);
                    int sp = p.name.LastIndexOf(' ');
                    // For a name containing a space, the last word and "#number lastword" are also
                    // added. A player "Ann Roe" wearing 9 adds "Roe" and "#9 Roe" in the team
                    // colour.
                    if (sp >= 0 && sp < p.name.Length - 1) { Add(p.name.Substring(sp + 1), hex); Add("#" + p.number + " " + p.name.Substring(sp + 1), hex); }
                    Add(p.playstyle, "#F5C451");
                }
            }
            // Generic tactic words are added only when no team has already claimed them, so a
            // team's own colour is not replaced.
            foreach (var tk in new[] { "High Press", "Counter", "Possession", "Wing Play", "Direct Play", "Defensive", "Attacking", "Balanced" })
                if (!_hlColor.ContainsKey(tk)) _hlColor[tk] = "#3DA5FF";
            // Adds every defence-midfield-attack shape with 3 to 5 defenders, 2 to 5 midfielders
            // and 1 to 4 forwards that sums to 10, such as 4-4-2 or 3-5-2, in tactic blue.
            for (int d = 3; d <= 5; d++) for (int m = 2; m <= 5; m++) for (int f = 1; f <= 4; f++)
            { if (d + m + f != 10) continue; var fs = d + "-" + m + "-" + f; if (!_hlColor.ContainsKey(fs)) _hlColor[fs] = "#3DA5FF"; }
            // Regex alternation takes the first alternative that matches at a position, so sorting
            // by length lets a full name win over its own surname. Escaping keeps dots and other
            // punctuation in names literal.
            var keys = _hlColor.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape);
            // The lookarounds reject a match that touches a letter, digit, underscore or hyphen,
            // so a surname inside a longer word or a hyphenated name is left alone.
            _hlRegex = new Regex(@"(?<![\w-])(" + string.Join("|", keys) + @")(?![\w-])");
        }

        /// <summary>
        /// Wraps each matched word in rich-text colour and bold tags. Without a regex, or with
        /// empty text, the input comes back unchanged.
        /// </summary>
        private string Rich(string text)
        {
            if (_hlRegex == null || string.IsNullOrEmpty(text)) return text;
            // The lookup is exact, so every match normally finds its colour; if not, the word is
            // returned as it was.
            return _hlRegex.Replace(text, m => _hlColor.TryGetValue(m.Value, out var c) ? "<color=" + c + "><b>" + m.Value + "</b></color>" : m.Value);
        }

        // Voice columns

        private static string Initials(string name)
        {
            var parts = name.Split(' ');
            if (parts.Length < 2) return name.Substring(0, Mathf.Min(2, name.Length)).ToUpperInvariant();
            return (parts[0][0].ToString() + parts[parts.Length - 1][0]).ToUpperInvariant();
        }

        /// <summary>
        /// Speaker 1 is styled as the analyst; any other speaker is styled as the commentator. The
        /// newest bubble is appended, the column is capped at seven children, and TrimBubbles
        /// removes more once layout heights are known.
        /// </summary>
        private void PushBubble(MatchCommentDto c)
        {
            bool an = c.speaker == 1;
            var col = _colRight;
            var b = TeamUi.Div("sim-bub", an ? "sim-bub-an" : "sim-bub-l");
            if (c.kind == "goal") b.AddToClassList("sim-bub-goal");
            var head = TeamUi.Div("sim-bub-head");
            string badge = an ? "sim-av-b" : "sim-av-a";
            head.Add(TeamUi.Text(Initials(c.name), "sim-av", badge, "sim-av-s"));
            head.Add(TeamUi.Text(an ? c.name.ToUpperInvariant() + "  ANALYST" : c.name.ToUpperInvariant(), "sim-bub-name"));
            head.Add(TeamUi.Text(c.minute, "sim-bub-min"));
            b.Add(head);
            b.Add(TeamUi.Text(Rich(c.text), "sim-bub-text"));
            b.AddToClassList("sim-bub-in");
            col.Bubbles.Add(b);
            // A bubble carries enough detail to be unreadable once it stops being new; keep only what fits.
            while (col.Bubbles.childCount > 7) col.Bubbles[0].RemoveFromHierarchy();
            var me = b;
            // The entrance class is removed after 40 ms so its transition plays.
            me.schedule.Execute(() => me.RemoveFromClassList("sim-bub-in")).ExecuteLater(40);
            var bubbles = col.Bubbles;
            // Trimming waits 60 ms so the new bubble has been laid out and has a real height to
            // measure.
            bubbles.schedule.Execute(() => TrimBubbles(bubbles)).ExecuteLater(60);
            var head2 = an ? col.AnalystHead : col.Head;
            head2.AddToClassList("sim-speaking");
            // The speaking highlight lasts 2.6 s. A newer bubble adds the class again, but the
            // older timer still removes it at its own time.
            head2.schedule.Execute(() => head2.RemoveFromClassList("sim-speaking")).ExecuteLater(2600);
        }

        /// <summary>
        /// Shows the overlay for every stage except play, with a caption, a subtitle and the
        /// countdown number when it is positive. It redraws only when the stage or the value
        /// changes.
        /// </summary>
        private void UpdateCountdown(MatchStateDto s)
        {
            // An old server has no stage field, so say so instead of reading it as play.
            if (string.IsNullOrEmpty(s.stage))
            {
                _cdBox.style.display = DisplayStyle.Flex;
                _cdCap.text = "SERVER IS OUTDATED";
                _cdNum.text = "";
                _cdNum.style.display = DisplayStyle.None;
                _cdSub.text = "Restart the game server to get kick-off, half-time and referee signals";
                return;
            }
            string stage = s.stage;
            int cd = s.countdown;
            if (stage == _cdStage && cd == _cdValue) return;
            // restart the number pop only when the digit steps on the same signal
            bool tick = cd != _cdValue && stage == _cdStage;
            _cdStage = stage; _cdValue = cd;
            // "play" hides the overlay. An unlisted stage still shows the box, with empty caption
            // and subtitle.
            if (stage == "play") { _cdBox.style.display = DisplayStyle.None; return; }
            string cap = "", sub = "";
            switch (stage)
            {
                case "walkout":  cap = "TEAMS ARE TAKING THEIR POSITIONS"; sub = "Kick-off shortly"; break;
                case "countdown": cap = "KICK-OFF IN"; sub = _info != null ? _info.teamA.name + " to kick off" : ""; break;
                case "whistle":  cap = "HALF TIME"; sub = "The referee blows the whistle"; break;
                case "walk_off": cap = "HALF TIME"; sub = "Teams head to the touchlines"; break;
                case "rest":     cap = "SECOND HALF IN"; sub = "The teams are resting"; break;
                case "return":   cap = "TEAMS RETURN"; sub = "Back to their formation"; break;
                case "settle":   cap = "GET READY"; sub = "The referee is about to restart the match"; break;
                case "reposition": cap = "BACK TO POSITION"; sub = "Kick-off when all players are in place"; break;
            }
            _cdCap.text = cap; _cdSub.text = sub;
            // A countdown of 0 or less hides the number; 3 shows "3".
            _cdNum.text = cd > 0 ? cd.ToString() : "";
            _cdNum.style.display = cd > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            _cdBox.style.display = DisplayStyle.Flex;
            if (tick)
            {
                _cdNum.AddToClassList("sim-cd-tick");
                // The pop class is removed after 220 ms so the next step can replay it.
                _cdNum.schedule.Execute(() => _cdNum.RemoveFromClassList("sim-cd-tick")).ExecuteLater(220);
            }
        }

        /// <summary>
        /// Removes bubbles from the top while their heights plus 8 px gaps exceed the container
        /// height minus 8 px. It keeps at least one bubble, stops after 40 removals, and does
        /// nothing while the container height is unknown or under 10 px.
        /// </summary>
        private static void TrimBubbles(VisualElement bubbles)
        {
            // oldest first off the top until what is left fits
            float avail = bubbles.layout.height;
            if (float.IsNaN(avail) || avail < 10f) return;
            for (int guard = 0; guard < 40 && bubbles.childCount > 1; guard++)
            {
                float used = 0f;
                for (int i = 0; i < bubbles.childCount; i++)
                {
                    float h = bubbles[i].layout.height;
                    // A bubble with no height yet counts as 70 px. Container 400 with four 90 px
                    // bubbles gives 4 * 98 = 392, which is not more than 400 - 8, so nothing is
                    // removed.
                    used += (float.IsNaN(h) ? 70f : h) + 8f;
                }
                if (used <= avail - 8f) break;
                bubbles[0].RemoveFromHierarchy();
            }
        }

        private void ClearBubbles()
        {
            _colRight?.Bubbles.Clear();
        }
        // Lineups tab

        private VisualElement BuildLineupsTab()
        {
            var g = TeamUi.Div("sim-two");
            _lineupA = TeamUi.Div("card", "sim-table-card");
            _lineupB = TeamUi.Div("card", "sim-table-card");
            g.Add(_lineupA); g.Add(_lineupB);
            return g;
        }

        /// <summary>
        /// Team header with logo, upper-case name and a formation and tactic line. right adds a
        /// third segment only when it is not empty.
        /// </summary>
        private void BuildTeamHead(VisualElement host, MatchTeamInfoDto team, string right)
        {
            var th = TeamUi.Div("sim-th");
            var logo = new TeamLogo();
            logo.AddToClassList("sim-th-logo");
            logo.Set(team.shortName, team.color1, team.color2, 0);
            th.Add(logo);
            var inf = TeamUi.Div("sim-th-info");
            inf.Add(TeamUi.Text(team.name.ToUpperInvariant(), "sim-th-name"));
            inf.Add(TeamUi.Text(team.formation + "   |   " + team.tactic.ToUpperInvariant() + (right.Length > 0 ? "   |   " + right : ""), "sim-th-sub"));
            th.Add(inf);
            host.Add(th);
        }

        private void BuildLineups()
        {
            // Cleared first so ids from the previous match no longer point at rows that were
            // removed.
            _rows.Clear();
            BuildLineup(_lineupA, _info.teamA);
            BuildLineup(_lineupB, _info.teamB);
        }

        private void BuildLineup(VisualElement host, MatchTeamInfoDto team)
        {
            host.Clear();
            BuildTeamHead(host, team, "");
            var hdr = TeamUi.Div("sim-lu-row", "sim-lu-header");
            foreach (var (t, c) in new[] { ("#", "sim-c-num"), ("PLAYER", "sim-c-name"), ("POSITION", "sim-c-pos"), ("OVERALL", "sim-c-ovr"), ("FORM", "sim-c-form"), ("FATIGUE", "sim-c-bar"), ("STRESS", "sim-c-bar"), ("MORALE", "sim-c-bar"), ("FITNESS", "sim-c-bar"), ("STATUS", "sim-c-st") })
                hdr.Add(TeamUi.Text(t, "sim-lu-cell", c));
            host.Add(hdr);
            // Starters come first (true before false in descending order), then players by id. The
            // SUBSTITUTES divider is inserted once, before the first non-starter.
            var ordered = team.players.OrderByDescending(p => p.starter).ThenBy(p => p.pid);
            bool benching = false;
            foreach (var pl in ordered)
            {
                if (!pl.starter && !benching) { host.Add(TeamUi.Text("SUBSTITUTES", "sim-lu-sub")); benching = true; }
                host.Add(BuildPlayerRow(pl));
            }
        }

        /// <summary>
        /// Builds a static row from the match info and registers it in _rows under the player id.
        /// Form, bars and status start as placeholders until ApplyStats writes them.
        /// </summary>
        private VisualElement BuildPlayerRow(MatchPlayerInfoDto p)
        {
            var row = TeamUi.Div("sim-lu-row");
            var r = new LineupRow { Root = row };
            row.Add(TeamUi.Text(p.number.ToString(), "sim-lu-cell", "sim-c-num"));
            var name = TeamUi.Div("sim-c-name", "sim-name-cell");
            name.Add(NationPicker.FlagElement(p.nationality, "flag-sm"));
            var nameText = TeamUi.Text(p.name, "sim-lu-name-text", "sim-link");
            // The account id is captured per row so a click on the name opens that player's
            // profile. OpenProfile ignores an empty id.
            string accId = p.accountId;
            nameText.RegisterCallback<ClickEvent>(_ => OpenProfile(accId));
            name.Add(nameText);
            name.tooltip = p.personality + "  |  " + p.playstyle + "  |  " + p.background + "   (click for the profile)";
            row.Add(name);
            var pos = TeamUi.Text(p.position, "tm-pos", "sim-c-pos");
            // The position colour comes from the position's group in game data. An unknown code
            // falls back to the accent colour.
            var posDef = _data.positions.FirstOrDefault(x => x.code == p.position);
            pos.style.backgroundColor = posDef != null ? Palette.GroupColor(posDef.group) : Palette.Accent;
            row.Add(pos);
            var ovr = TeamUi.Text(p.overall.ToString(), "sim-ovr", "sim-c-ovr");
            // Overall 80 and above is green, 65 to 79 yellow, and anything lower grey.
            ovr.style.color = p.overall >= 80 ? Palette.Hex("#00E676") : p.overall >= 65 ? Palette.Hex("#F5C451") : Palette.Hex("#C9D3EA");
            row.Add(ovr);
            r.Form = TeamUi.Text("6.0", "sim-form-val", "sim-c-form");
            row.Add(r.Form);
            r.Fat = MakeBar(row);
            r.Str = MakeBar(row);
            r.Mor = MakeBar(row);
            r.Fit = MakeBar(row);
            var st = TeamUi.Div("sim-c-st", "sim-status-cell");
            r.Status = TeamUi.Text(p.starter ? "ON" : "BENCH", "sim-chip");
            st.Add(r.Status);
            r.Marks = TeamUi.Text("", "sim-marks");
            st.Add(r.Marks);
            row.Add(st);
            _rows[p.pid] = r;
            return row;
        }

        /// <summary>
        /// Bar cell: a fill whose width and colour SetBar sets, with a value label on top that
        /// ignores picking.
        /// </summary>
        private static BarCell MakeBar(VisualElement row)
        {
            var cell = new BarCell();
            cell.Root = TeamUi.Div("sim-c-bar", "sim-cell-bar");
            cell.Fill = TeamUi.Div("sim-bar-fill");
            cell.Value = TeamUi.Text("0", "sim-bar-val");
            cell.Value.pickingMode = PickingMode.Ignore;
            cell.Root.Add(cell.Fill);
            cell.Root.Add(cell.Value);
            row.Add(cell.Root);
            return cell;
        }
        // Match statistics tab

        private VisualElement BuildTeamStatsTab()
        {
            var root = TeamUi.Div("sim-ts2");
            var head = TeamUi.Div("card", "sim-ts2-head");
            var sideA = TeamUi.Div("sim-ts2-side");
            _tsLogoA = new TeamLogo(); _tsLogoA.AddToClassList("sim-th-logo");
            // The team names open the club profile of the current match's side, and do nothing
            // before a match is set.
            _tsNameA = TeamUi.Text("TEAM A", "sim-ts2-name", "sim-link"); _tsNameA.RegisterCallback<ClickEvent>(_ => { if (_info != null) TeamRequested?.Invoke(_info.teamA.id); });
            _tsOvrA = TeamUi.Text("OVERALL -", "sim-ts2-ovr");
            var aa = TeamUi.Div("sim-ts2-col"); aa.Add(_tsNameA); aa.Add(_tsOvrA);
            sideA.Add(_tsLogoA); sideA.Add(aa);
            var sideB = TeamUi.Div("sim-ts2-side", "sim-ts2-side-r");
            _tsLogoB = new TeamLogo(); _tsLogoB.AddToClassList("sim-th-logo");
            _tsNameB = TeamUi.Text("TEAM B", "sim-ts2-name", "sim-ts2-name-r", "sim-link"); _tsNameB.RegisterCallback<ClickEvent>(_ => { if (_info != null) TeamRequested?.Invoke(_info.teamB.id); });
            _tsOvrB = TeamUi.Text("OVERALL -", "sim-ts2-ovr", "sim-ts2-ovr-r");
            var bb = TeamUi.Div("sim-ts2-col", "sim-ts2-col-r"); bb.Add(_tsNameB); bb.Add(_tsOvrB);
            sideB.Add(bb); sideB.Add(_tsLogoB);
            var mid = TeamUi.Div("sim-ts2-mid");
            mid.Add(TeamUi.Text("MATCH STATISTICS", "card-label"));
            _tsScore = TeamUi.Text("0 - 0", "sim-ts2-score");
            mid.Add(_tsScore);
            var posBox = TeamUi.Div("sim-ts2-pos");
            _posA = TeamUi.Text("50%", "sim-ts2-posval");
            _posB = TeamUi.Text("50%", "sim-ts2-posval", "sim-ts2-posval-r");
            var posTrack = TeamUi.Div("sim-ts2-postrack");
            _posFillA = TeamUi.Div("sim-ts2-posa");
            _posFillB = TeamUi.Div("sim-ts2-posb");
            posTrack.Add(_posFillA); posTrack.Add(_posFillB);
            posBox.Add(_posA); posBox.Add(posTrack); posBox.Add(_posB);
            mid.Add(posBox);
            mid.Add(TeamUi.Text("POSSESSION", "sim-ts2-poslabel"));
            head.Add(sideA); head.Add(mid); head.Add(sideB);
            root.Add(head);

            var grid = TeamUi.Div("sim-ts2-grid");
            foreach (var (key, label) in new[] { ("goals", "GOALS"), ("shots", "SHOTS"), ("onTarget", "SHOTS ON TARGET"), ("offTarget", "SHOTS OFF TARGET"), ("shotAcc", "SHOT ACCURACY"), ("passes", "PASSES"), ("passAcc", "PASS ACCURACY"), ("keyPasses", "KEY PASSES"), ("crosses", "CROSSES"), ("tackles", "TACKLES WON"), ("interceptions", "INTERCEPTIONS"), ("saves", "SAVES"), ("fouls", "FOULS COMMITTED"), ("foulsWon", "FOULS WON"), ("yellow", "YELLOW CARDS"), ("red", "RED CARDS"), ("corners", "CORNERS"), ("offsides", "OFFSIDES"), ("freeKicks", "FREE KICKS"), ("distance", "DISTANCE KM") })
            {
                var cell = TeamUi.Div("sim-ts2-cell");
                cell.Add(TeamUi.Text(label, "sim-ts2-label"));
                var line = TeamUi.Div("sim-ts2-line");
                var sr = new StatRow { A = TeamUi.Text("0", "sim-ts2-val"), B = TeamUi.Text("0", "sim-ts2-val", "sim-ts2-val-r") };
                var track = TeamUi.Div("sim-ts2-bars");
                sr.FillA = TeamUi.Div("sim-ts2-fa");
                sr.FillB = TeamUi.Div("sim-ts2-fb");
                track.Add(sr.FillA); track.Add(sr.FillB);
                line.Add(sr.A); line.Add(track); line.Add(sr.B);
                cell.Add(line);
                grid.Add(cell);
                _statRows[key] = sr;
            }
            root.Add(grid);
            return root;
        }
        // Player stats tab

        private VisualElement BuildPlayersTab()
        {
            var g = TeamUi.Div("sim-two");
            _playersA = TeamUi.Div("card", "sim-table-card");
            _playersB = TeamUi.Div("card", "sim-table-card");
            g.Add(_playersA); g.Add(_playersB);
            return g;
        }

        private void BuildPlayersTables()
        {
            // Cleared first for the same reason as _rows: ids from the last match must not point
            // at removed rows.
            _prow.Clear();
            BuildPlayersTable(_playersA, _info.teamA);
            BuildPlayersTable(_playersB, _info.teamB);
        }

        private void BuildPlayersTable(VisualElement host, MatchTeamInfoDto team)
        {
            host.Clear();
            BuildTeamHead(host, team, "PLAYER STATS");
            var hdr = TeamUi.Div("sim-ps-row", "sim-ps-header");
            hdr.Add(TeamUi.Text("#", "sim-ps-cell", "sim-ps-n"));
            hdr.Add(TeamUi.Text("PLAYER", "sim-ps-cell", "sim-ps-name"));
            foreach (var c in new[] { "GOALS", "ASSISTS", "SHOTS", "PASSES", "TACKLES", "FOULS", "CARDS", "SAVES", "DISTANCE", "FORM" }) hdr.Add(TeamUi.Text(c, "sim-ps-cell", "sim-ps-num"));
            host.Add(hdr);
            foreach (var pl in team.players.OrderByDescending(p => p.starter).ThenBy(p => p.pid))
            {
                var row = TeamUi.Div("sim-ps-row");
                var r = new PlayerStatRow { Root = row };
                row.Add(TeamUi.Text(pl.number.ToString(), "sim-ps-cell", "sim-ps-n"));
                var nm = TeamUi.Div("sim-ps-name", "sim-name-cell");
                var nmTxt = TeamUi.Text(pl.name, "sim-ps-text", "sim-link");
                string psAcc = pl.accountId;
                nmTxt.RegisterCallback<ClickEvent>(_ => OpenProfile(psAcc));
                nm.Add(nmTxt);
                row.Add(nm);
                // Local helper that appends one numeric cell to this row. The order of the calls
                // sets the column order, which must follow the header labels above.
                Label Cell() { var l = TeamUi.Text("0", "sim-ps-cell", "sim-ps-num"); row.Add(l); return l; }
                r.G = Cell(); r.A = Cell(); r.Sh = Cell(); r.Pas = Cell(); r.Tkl = Cell(); r.Fls = Cell(); r.Crd = Cell(); r.Sv = Cell(); r.Km = Cell(); r.Form = Cell();
                r.Form.AddToClassList("sim-ps-form");
                host.Add(row);
                _prow[pl.pid] = r;
            }
        }
        // Highlights (filterable event log) and commentary

        private VisualElement BuildHighlightsTab()
        {
            var wrap = TeamUi.Div("card", "sim-paged");
            var head = TeamUi.Div("sim-paged-head");
            head.Add(TeamUi.Text("MATCH HIGHLIGHTS", "card-label"));
            var chips = TeamUi.Div("sim-chips");
            foreach (var (k, l) in new[] { ("all", "ALL"), ("goals", "GOALS"), ("cards", "CARDS"), ("chances", "CHANCES"), ("other", "OTHER") })
            {
                var key = k;
                var chip = TeamUi.Chip(l, () => { _highlightFilter = key; _hlPage = 0; RenderHighlights(); });
                // userData holds the filter key so RenderHighlights can light the active chip.
                chip.userData = key;
                chips.Add(chip);
            }
            head.Add(chips);
            // Only the lower bound is clamped here. RenderHighlights clamps the upper bound
            // against the page count.
            head.Add(Pager(out _hlPageLabel, d => { _hlPage = Mathf.Max(0, _hlPage + d); RenderHighlights(); }, () => { _hlPage = 0; RenderHighlights(); }));
            wrap.Add(head);
            _hlGrid = TeamUi.Div("sim-hl-grid");
            wrap.Add(_hlGrid);
            return wrap;
        }

        /// <summary>
        /// "&lt;" calls move(1), one page further back in time, and "&gt;" calls move(-1), toward
        /// the newest; page 0 holds the newest entries. LATEST jumps straight to page 0.
        /// </summary>
        private VisualElement Pager(out Label label, Action<int> move, Action latest)
        {
            var row = TeamUi.Div("sim-pager");
            row.Add(TeamUi.Btn("<", () => move(1), "icon-btn", "cal-nav"));
            label = TeamUi.Text("1 / 1", "sim-pager-label");
            row.Add(label);
            row.Add(TeamUi.Btn(">", () => move(-1), "icon-btn", "cal-nav"));
            row.Add(TeamUi.Btn("LATEST", latest, "btn-ghost", "btn-sm", "sim-latest"));
            return row;
        }

        /// <summary>
        /// A goal counts both as a goal and as a chance, while a penalty event counts only as a
        /// goal. Kinds not listed, such as the whistle events, appear only under "all".
        /// </summary>
        private static bool PassesFilter(string filter, string kind)
        {
            switch (filter)
            {
                case "goals": return kind == "goal" || kind == "penalty";
                case "cards": return kind == "yellow" || kind == "red";
                case "chances": return kind == "save" || kind == "miss" || kind == "woodwork" || kind == "block" || kind == "goal";
                case "other": return kind == "foul" || kind == "offside" || kind == "corner" || kind == "sub" || kind == "injury";
                default: return true;
            }
        }

        /// <summary>
        /// Redraws the current page from scratch on each call: the event list is filtered newest
        /// first, split into pages of 60, and the chosen page is drawn.
        /// </summary>
        private void RenderHighlights()
        {
            if (_hlGrid == null) return;
            foreach (var b in _tabs["highlights"].Query<Button>(className: "tm-chip").ToList())
                b.EnableInClassList("tm-chip-on", (string)b.userData == _highlightFilter);

            var filtered = new List<MatchEventDto>();
            for (int i = _events.Count - 1; i >= 0; i--) if (PassesFilter(_highlightFilter, _events[i].kind)) filtered.Add(_events[i]);
            // There is always at least one page: 0 events give 1 page, 61 events give 2.
            int pages = Mathf.Max(1, Mathf.CeilToInt(filtered.Count / (float)HlPageSize));
            // Clamped here so switching to a filter with fewer events cannot leave the page past
            // the end.
            _hlPage = Mathf.Clamp(_hlPage, 0, pages - 1);
            _hlPageLabel.text = (_hlPage + 1) + " / " + pages;
            _hlGrid.Clear();
            if (filtered.Count == 0) { _hlGrid.Add(TeamUi.Text("No highlights yet.", "sim-empty")); return; }
            int start = _hlPage * HlPageSize;
            int end = Mathf.Min(filtered.Count, start + HlPageSize);
            for (int i = start; i < end; i++)
            {
                var card = HighlightCard(filtered[i]);
                _hlGrid.Add(card);
                // Cards enter in a stagger of 30 ms plus 25 ms per card, so the 60th card starts
                // at 30 + 59 * 25 = 1505 ms.
                int delay = 30 + (i - start) * 25;
                var cardEl = card;
                cardEl.AddToClassList("sim-card-in");
                cardEl.schedule.Execute(() => cardEl.RemoveFromClassList("sim-card-in")).ExecuteLater((long)delay);
            }
        }

        /// <summary>
        /// The team short name is shown for every event except the phase whistles. A score line is
        /// added for goals and for the half-time and full-time whistles.
        /// </summary>
        private VisualElement HighlightCard(MatchEventDto e)
        {
            var c = KindColor(e.kind);
            var card = TeamUi.Div("sim-hl");
            card.style.borderLeftColor = c;
            var head = TeamUi.Div("sim-hl-top");
            head.Add(TeamUi.Text(e.minute, "sim-hl-min"));
            var tag = TeamUi.Text(KindTag(e.kind), "sim-hl-tag");
            tag.style.color = c;
            tag.style.backgroundColor = new Color(c.r, c.g, c.b, 0.14f);
            head.Add(tag);
            // Side 0 is team A, and any other value is team B.
            var team = _info != null ? (e.team == 0 ? _info.teamA : _info.teamB) : null;
            bool phaseCard = e.kind == "half_time" || e.kind == "full_time" || e.kind == "kick_off" || e.kind == "second_half" || e.kind == "added_time";
            if (team != null && !phaseCard) head.Add(TeamUi.Text(team.shortName, "sim-hl-team"));
            card.Add(head);
            card.Add(TeamUi.Text(Rich(e.text), "sim-hl-text"));
            if (e.kind == "goal" || e.kind == "half_time" || e.kind == "full_time")
                card.Add(TeamUi.Text(e.scoreA + " - " + e.scoreB, "sim-hl-score"));
            return card;
        }

        private static Color KindColor(string kind)
        {
            switch (kind)
            {
                case "goal": return Palette.Hex("#00E676");
                case "yellow": return Palette.Hex("#F5C451");
                case "red": return Palette.Hex("#FF5C6E");
                case "save": case "woodwork": case "block": return Palette.Hex("#3DA5FF");
                case "miss": return Palette.Hex("#8B9DC0");
                case "foul": case "offside": return Palette.Hex("#FF9F43");
                case "penalty": return Palette.Hex("#B58CFF");
                case "sub": return Palette.Hex("#4DD0E1");
                case "injury": return Palette.Hex("#FF5C6E");
                default: return Palette.Hex("#8B9DC0");
            }
        }

        private static string KindTag(string kind)
        {
            switch (kind)
            {
                case "goal": return "GOAL";
                case "yellow": return "YELLOW";
                case "red": return "RED CARD";
                case "save": return "SAVE";
                case "miss": return "MISS";
                case "woodwork": return "WOODWORK";
                case "block": return "BLOCK";
                case "foul": return "FOUL";
                case "offside": return "OFFSIDE";
                case "corner": return "CORNER";
                case "penalty": return "PENALTY";
                case "sub": return "SUBSTITUTION";
                case "injury": return "INJURY";
                case "half_time": case "full_time": case "kick_off": case "second_half": return "WHISTLE";
                case "added_time": return "ADDED TIME";
                // Kinds without a tag of their own show in upper case.
                default: return kind.ToUpperInvariant();
            }
        }

        private VisualElement BuildCommentaryTab()
        {
            var wrap = TeamUi.Div("card", "sim-paged");
            var head = TeamUi.Div("sim-paged-head");
            var title = TeamUi.Div("sim-cm-title");
            title.Add(TeamUi.Text("FULL MATCH COMMENTARY", "card-label"));
            var who = TeamUi.Div("sim-cm-who");
            who.Add(TeamUi.Text("MH", "sim-av", "sim-av-a"));
            who.Add(TeamUi.Text("Martin Hale  commentator", "sim-who-name"));
            who.Add(TeamUi.Text("GB", "sim-av", "sim-av-b"));
            who.Add(TeamUi.Text("Gary Brooks  analyst", "sim-who-name"));
            title.Add(who);
            head.Add(title);
            wrap.Add(head);
            _cmScroll = TeamUi.Scroll("sim-cmscroll");
            wrap.Add(_cmScroll);
            return wrap;
        }

        /// <summary>
        /// Full rebuild: resets the rendered count so AppendComments draws every comment again,
        /// without animation.
        /// </summary>
        private void RenderCommentary()
        {
            if (_cmScroll == null) return;
            _cmScroll.contentContainer.Clear(); _cmRendered = 0;
            if (_comments.Count == 0) { _cmScroll.contentContainer.Add(TeamUi.Text("The commentators are warming up.", "sim-empty")); return; }
            AppendComments(animate: false);
        }

        // Prepend only what is new, but it stays a full transcript: the card renders whatever the stream
        // carries, and the server keeps the transcript rather than a trimmed window.
        private void AppendComments(bool animate = true)
        {
            if (_cmScroll == null || _comments.Count == 0) return;
            var content = _cmScroll.contentContainer;
            // Starting from zero clears any placeholder text first.
            if (_cmRendered == 0) content.Clear();
            for (int i = _cmRendered; i < _comments.Count; i++)
            {
                var card = CommentCard(_comments[i]);
                content.Insert(0, card);
                if (animate)
                {
                    var c = card; c.AddToClassList("sim-card-in");
                    c.schedule.Execute(() => c.RemoveFromClassList("sim-card-in")).ExecuteLater(30);
                }
            }
            _cmRendered = _comments.Count;
        }

        private VisualElement CommentCard(MatchCommentDto c)
        {
            bool an = c.speaker == 1;
            var card = TeamUi.Div("sim-cc");
            card.AddToClassList(an ? "sim-cc-b" : "sim-cc-a");
            if (c.kind == "goal") card.AddToClassList("sim-cc-goal");
            card.Add(TeamUi.Text(Initials(c.name), "sim-av", an ? "sim-av-b" : "sim-av-a"));
            var body = TeamUi.Div("sim-cc-body");
            var head = TeamUi.Div("sim-cc-head");
            head.Add(TeamUi.Text(c.name.ToUpperInvariant() + (an ? "  ANALYST" : ""), "sim-cc-name"));
            head.Add(TeamUi.Text(c.minute, "sim-cc-min"));
            body.Add(head);
            body.Add(TeamUi.Text(Rich(c.text), "sim-cc-text"));
            card.Add(body);
            return card;
        }

        // -- Player profile --------------------------------------------------------------

        private void OpenProfile(string accountId)
        {
            if (string.IsNullOrEmpty(accountId)) return;
            // The load runs without being awaited; its result arrives through a toast or the
            // popup.
            LoadProfileAsync(accountId);
        }

        private async Awaitable LoadProfileAsync(string accountId)
        {
            var res = await _game.GetPlayerProfileAsync(accountId);
            // On failure a toast is shown and no popup opens.
            if (!res.Ok) { Toast(res.ErrorMessage ?? "Could not load the profile."); return; }
            ShowProfile(res.Data);
        }

        /// <summary>
        /// The field is cleared first, so a second close or a new popup does not act on the one
        /// that is closing. The element is removed 200 ms after its exit class is added.
        /// </summary>
        private void CloseProfile()
        {
            var modal = _profileModal;
            _profileModal = null;
            if (modal == null) return;
            modal.AddToClassList("pf-out");
            modal.schedule.Execute(() => modal.RemoveFromHierarchy()).ExecuteLater(200);
        }

        /// <summary>
        /// The visual profile card: an avatar portrait stage with the outfit in it, then the identity,
        /// nationality, position, the overall, the team, and the body facts.
        /// </summary>
        private void ShowProfile(PublicProfileDto p)
        {
            // An open popup is removed at once, without animation, before the new one is built.
            if (_profileModal != null) { _profileModal.RemoveFromHierarchy(); _profileModal = null; }
            // Starts with the exit class and drops it after 30 ms so the popup animates in.
            var modal = TeamUi.Div("pf-modal", "pf-out");
            modal.pickingMode = PickingMode.Position;
            // Only a click on the backdrop itself closes the popup; clicks inside the panel have a
            // different target.
            modal.RegisterCallback<ClickEvent>(e => { if (e.target == modal) CloseProfile(); });

            var panel = TeamUi.Div("card", "pf-panel");
            var top = TeamUi.Div("pf-top");

            // Portrait: the same avatar the other pages use, framed as a stage and given the outfit identity.
            var stage = TeamUi.Div("pf-stage");
            // Portrait layers: a backdrop, the avatar filling the stage, HUD brackets, and then
            // the look styling applied to the whole stage.
            stage.Add(new PitchBackdrop());
            var avatar = new AvatarView { ShowBall = false, ShowHud = true };
            avatar.SetAppearance(p.gender == "female", p.skinTone, p.eyeColor, p.hairStyle, p.hairColor);
            avatar.SetLook(p.look);
            avatar.SetBody(p.heightCm, p.weightKg);
            UiUtil.Fill(stage, avatar);
            stage.Add(new HudBrackets { Size = 14f, Inset = 6f });
            LookStage.Apply(stage, p.look);
            top.Add(stage);

            var info = TeamUi.Div("pf-info");
            info.Add(TeamUi.Text("PLAYER PROFILE", "kicker"));
            info.Add(TeamUi.Text(p.name, "pf-name"));
            if (!string.IsNullOrWhiteSpace(p.nickname)) info.Add(TeamUi.Text("\"" + p.nickname + "\"", "pf-nick"));

            var chips = TeamUi.Div("tm-row", "pf-chips");
            var posDef = _data.positions.FirstOrDefault(x => x.code == p.position);
            var pos = TeamUi.Text(p.position + (posDef != null ? "  " + posDef.name.ToUpperInvariant() : ""), "tm-pos", "pf-pos");
            pos.style.backgroundColor = posDef != null ? Palette.GroupColor(posDef.group) : Palette.Accent;
            chips.Add(pos);
            var nat = TeamUi.Div("tm-league");
            nat.Add(NationPicker.FlagElement(p.nationality, "flag-sm"));
            // An unknown nation code is shown as the raw code.
            var natDef = _data.nations.FirstOrDefault(n => n.code == p.nationality);
            nat.Add(TeamUi.Text(natDef != null ? natDef.name : p.nationality, "tm-league-text"));
            chips.Add(nat);
            info.Add(chips);

            var ovr = TeamUi.Div("pf-ovr");
            ovr.Add(TeamUi.Text(p.overall.ToString(), "pf-ovr-num"));
            ovr.Add(TeamUi.Text("/ " + p.maxOverall, "pf-ovr-max"));
            ovr.Add(TeamUi.Text("OVERALL", "pf-ovr-label"));
            info.Add(ovr);

            if (!string.IsNullOrEmpty(p.teamId))
            {
                var team = TeamUi.Div("pf-team");
                var logo = new TeamLogo(); logo.AddToClassList("tm-logo-sm");
                logo.Set(p.teamShort, p.teamColor1, p.teamColor2, p.teamLogoShape);
                team.Add(logo);
                var ti = TeamUi.Div();
                ti.Add(TeamUi.Text(p.teamName, "pf-team-name"));
                // Any role other than captain or vice shows PLAYER. The jersey number is added
                // only when it is positive.
                string role = p.teamRole == "captain" ? "CAPTAIN" : p.teamRole == "vice" ? "VICE-CAPTAIN" : "PLAYER";
                ti.Add(TeamUi.Text(role + (p.jersey > 0 ? "  |  #" + p.jersey : ""), "tm-meta"));
                team.Add(ti);
                info.Add(team);
            }
            top.Add(info);

            var det = TeamUi.Div("pf-details");
            det.Add(UiUtil.KeyValue("AGE", p.age.ToString()));
            // The first letter is capitalised, so "left" becomes "Left". An empty value shows a
            // dash.
            det.Add(UiUtil.KeyValue("FOOT", string.IsNullOrEmpty(p.preferredFoot) ? "-" : char.ToUpperInvariant(p.preferredFoot[0]) + p.preferredFoot.Substring(1)));
            det.Add(UiUtil.KeyValue("HEIGHT", p.heightCm + " cm  -  " + p.heightType));
            det.Add(UiUtil.KeyValue("WEIGHT", p.weightKg + " kg  -  " + p.weightType));
            top.Add(det);

            panel.Add(top);

            // The preview carries no action buttons: it opens the full profile, or closes.
            var foot = TeamUi.Div("pf-buttons");
            string accId = p.accountId;
            foot.Add(TeamUi.Btn("VIEW FULL PROFILE", () => { CloseProfile(); FullProfileRequested?.Invoke(accId); }, "btn-primary", "btn-sm"));
            foot.Add(TeamUi.Btn("CLOSE", () => CloseProfile(), "btn-ghost", "btn-sm"));
            panel.Add(foot);

            // a click still travelling down from the table row must not close the card it just opened
            panel.SetEnabled(false);
            // The panel's buttons become usable after 450 ms.
            panel.schedule.Execute(() => panel.SetEnabled(true)).ExecuteLater(450);

            modal.Add(panel);
            _root.Add(modal);
            _profileModal = modal;
            modal.schedule.Execute(() => modal.RemoveFromClassList("pf-out")).ExecuteLater(30);
        }
        // start / load

        private async Awaitable StartMatchAsync()
        {
            if (_creating || _options.Length < 2 || _ia == _ib) return;
            _creating = true;
            _startBtn.SetEnabled(false);
            _setupStatus.text = "Building the teams from the database...";
            var res = await _game.CreateMatchAsync(_options[_ia].id, _options[_ib].id, _speed);
            // Cleared before the result is checked, so a failed attempt leaves Start usable again
            // through RefreshSetup.
            _creating = false;
            if (!res.Ok)
            {
                _setupStatus.text = res.ErrorMessage ?? "Could not start the match.";
                RefreshSetup();
                return;
            }
            _watching = false;
            _staticMatch = false;
            ControlsForWatch(false);
            EnterMatchView(res.Data, true);
            // _info was set by EnterMatchView just above. Speed is sent before play so the match
            // starts at the chosen rate.
            await _game.MatchControlAsync(_info.id, "speed", _speed);
            await _game.MatchControlAsync(_info.id, "play", 0);
            _playBtn.text = "PAUSE";
            RefreshSpeedChips();
        }

        /// <summary>
        /// Resets every per-match buffer, cursor, lookup and overlay sentinel, then fills the
        /// lookups and builds the per-match UI from info. The lookups must be filled before
        /// BuildHighlighter, and before ApplyStats and UpdateHolder later read them.
        /// </summary>
        private void EnterMatchView(MatchInfoDto info, bool startAudio)
        {
            _info = info;
            _eventCursor = 0; _commentCursor = 0;
            _events.Clear(); _comments.Clear();
            _last = null; _stats = null;
            _hlPage = 0; _cmPage = 0;
            ResetFeed();
            _cmRendered = 0; _cmScroll?.contentContainer.Clear();
            ClearBubbles();
            _pinfo.Clear(); _pteam.Clear(); _live.Clear();
            // Resets the sentinels: holder -2 forces a redraw, stage "" with value -1 forces the
            // countdown, and a penalty clock of -100 means no recent penalty.
            _holdPid = -2; _lastSide = 0; _cdStage = ""; _cdValue = -1; _lastPenClock = -100f;
            // Records each player id's side, 0 for A and 1 for B. An id present in both squads
            // would end up with side 1.
            foreach (var pl in _info.teamA.players) { _pinfo[pl.pid] = pl; _pteam[pl.pid] = 0; }
            foreach (var pl in _info.teamB.players) { _pinfo[pl.pid] = pl; _pteam[pl.pid] = 1; }
            BuildHighlighter();
            _pitch.Configure(_info);
            _cmd?.Reset(_info.id);
            if (startAudio) _audio.Begin(_info.id);

            _logoA.Set(_info.teamA.shortName, _info.teamA.color1, _info.teamA.color2, 0);
            _logoB.Set(_info.teamB.shortName, _info.teamB.color1, _info.teamB.color2, 0);
            _nameA.text = _info.teamA.name.ToUpperInvariant();
            _nameB.text = _info.teamB.name.ToUpperInvariant();
            _scoreA.text = "0"; _scoreB.text = "0";
            _sbOvrA.text = "OVR " + _info.teamA.overall;
            _sbOvrB.text = "OVR " + _info.teamB.overall;
            _tsOvrA.text = "OVERALL " + _info.teamA.overall;
            _tsOvrB.text = "OVERALL " + _info.teamB.overall;
            _tsNameA.text = _info.teamA.name.ToUpperInvariant();
            _tsNameB.text = _info.teamB.name.ToUpperInvariant();
            _tsLogoA.Set(_info.teamA.shortName, _info.teamA.color1, _info.teamA.color2, 0);
            _tsLogoB.Set(_info.teamB.shortName, _info.teamB.color1, _info.teamB.color2, 0);

            BuildLineups();
            BuildPlayersTables();
            ShowSetup(false);
            ShowTab("live");
        }

        // Sandbox controls vs. watch controls

        private void ControlsForWatch(bool watch)
        {
            // sandbox buttons show only outside a watched match, and only when sandbox controls are on
            var sandbox = watch || !SandboxControls ? DisplayStyle.None : DisplayStyle.Flex;
            _playBtn.style.display = sandbox;
            _newBtn.style.display = sandbox;
            foreach (var b in _speedBtns) b.style.display = sandbox;
            // Back is shown in watch mode and hidden otherwise.
            _backBtn.style.display = watch ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private async Awaitable NewMatchAsync()
        {
            _audio.End();
            if (_info != null)
            {
                // The id is copied before _info is cleared, so the loops stop using the old match
                // while the stop request is still out.
                var id = _info.id;
                _info = null;
                await _game.MatchControlAsync(id, "stop", 0);
            }
            ShowSetup(true);
            RefreshSetup();
        }

        // Controls

        private void OnPlayPause()
        {
            if (_info == null) return;
            // No state yet counts as paused, so the first press sends play.
            bool paused = _last == null || _last.paused;
            _game.MatchControlAsync(_info.id, paused ? "play" : "pause", 0);
            // The label flips at once. The next ApplyState sets it again from the server's paused
            // and finished flags.
            _playBtn.text = paused ? "PAUSE" : "PLAY";
        }

        private void SetSpeed(float s)
        {
            _speed = s;
            RefreshSpeedChips();
            // The result is discarded, and the chip is lit at once whether or not the server
            // accepts the change.
            if (_info != null) _ = _game.MatchControlAsync(_info.id, "speed", s);
        }

        private void RefreshSpeedChips()
        {
            // userData holds the float speed set in Build.
            foreach (var b in _speedBtns) b.EnableInClassList("tm-chip-on", Mathf.Approximately((float)b.userData, _speed));
        }

        /// <summary>Polls the match state from the cursors, never stacks requests, and ignores a result that
        /// lands after the match was left.</summary>
        private async Awaitable PollStateAsync()
        {
            if (_info == null || _busyState || _staticMatch) return;
            _busyState = true;
            try
            {
                var res = await _game.GetMatchStateAsync(_info.id, _eventCursor, _commentCursor);
                // _info is checked again after the await, because LeaveWatch or NewMatchAsync may
                // have cleared it while the request was out.
                if (!res.Ok || res.Data == null || _info == null) return;
                ApplyState(res.Data);
            }
            catch (Exception) { }
            finally { _busyState = false; }
        }

        // Live feed

        private void ResetFeed()
        {
            _tl.Reset();
            _pendEvents.Clear();
            _pendComments.Clear();
            _feedEvents = 0; _feedComments = 0;
            _feedMeta = null;
            _lastUiFrame = -1;
            _lastRender = 0;
        }

        /// <summary>Pulls the ticks after the latest buffered one, plus new events and comments; never stacks a
        /// second request and drops a result that belongs to another match.</summary>
        private async Awaitable PollFeedAsync()
        {
            if (_info == null || _busyFeed || _staticMatch) return;
            _busyFeed = true;
            try
            {
                // The request's send and receive times are handed to the timeline together with
                // the data.
                double t0 = Time.realtimeSinceStartupAsDouble;
                var res = await _game.GetMatchFeedAsync(_info.id, _tl.LatestTick, _feedEvents, _feedComments);
                double t1 = Time.realtimeSinceStartupAsDouble;
                // Dropped if the match was left or switched while the request was out: the
                // response id must equal the current match id.
                if (!res.Ok || res.Data == null || _info == null || res.Data.id != _info.id) return;
                var d = res.Data;
                _tl.Ingest(d, t0, t1);
                _feedMeta = d;
                // The cursors move to the server's values, so the next request asks only for newer
                // events and comments.
                _feedEvents = d.eventCursor;
                _feedComments = d.commentCursor;
                if (d.events != null) _pendEvents.AddRange(d.events);
                if (d.comments != null) _pendComments.AddRange(d.comments);
            }
            catch (Exception) { /* next poll picks up */ }
            finally { _busyFeed = false; }
        }

        /// <summary>The live frame: interpolated pose into the pitch, a synthetic match state rebuilt from
        /// the buffered ticks for the clock, scoreline, holder, toasts and banners. Idempotent per tick.</summary>
        private void RenderLive()
        {
            // Nothing is rendered until the first feed response arrives.
            if (_info == null || _staticMatch || _feedMeta == null) return;
            double now = Time.realtimeSinceStartupAsDouble; // real elapsed, independent of Time.timeScale
            // The step is the real elapsed time, capped at 0.25 s, so a long gap between renders
            // cannot jump the timeline far ahead. The first frame uses 16 ms.
            double dt = _lastRender > 0 ? Math.Min(0.25, now - _lastRender) : 0.016;
            _lastRender = now;
            _tl.Advance(now, dt);
            if (!_tl.Pose(_pose, out var d)) return;  // pre-seed or drained queue: hold the last frame
            _pitch.PushPose(_pose);
            if (d.Tick == _lastUiFrame) return;       // scoreboard only on a new server frame
            _lastUiFrame = d.Tick;

            var f = _synth;
            f.id = _info.id; f.tick = d.Tick; f.clock = d.Clock; f.clockText = d.ClockText; f.phase = d.PhaseName;
            f.scoreA = d.ScoreA; f.scoreB = d.ScoreB;
            // The match shows as finished only once the feed says so and the render tick is within
            // half a tick of the newest buffered tick. With the latest at 900, a render tick of
            // 899.6 counts and 899.4 does not.
            f.speed = _feedMeta.speed; f.paused = _feedMeta.paused; f.finished = _feedMeta.finished && _tl.RenderTick >= _tl.LatestTick - 0.5;
            f.snap = _pose;
            // Copied into the reused arrays; the frame must carry at least 22 flag and slot
            // entries.
            for (int i = 0; i < 22; i++) { f.flags[i] = d.Flags[i]; f.slotPart[i] = d.SlotPart[i]; }
            f.holder = d.Holder;
            // These are the cursors ApplyState stored last, so ApplyState leaves them unchanged
            // and they move only through the feed.
            f.eventCursor = _eventCursor; f.commentCursor = _commentCursor;
            f.crowd = d.CrowdText; f.addedMinutes = d.Added; f.refIcon = d.RefIcon; f.refDir = d.RefDir;
            f.countdown = d.Countdown; f.stage = d.StageText; f.you = _feedMeta.you;
            // The render tick is truncated: an event at tick 300 becomes due once the render tick
            // reaches 300.0.
            int rt = (int)_tl.RenderTick;
            // Drained exactly once, so an accepted segment is applied exactly once.
            f.events = TakeDue(_pendEvents, rt, e => e.tick);
            f.comments = TakeDue(_pendComments, rt, c => c.tick);
            ApplyState(f);
        }

        /// <summary>
        /// Takes the leading run of items whose tick is at or before the given tick and removes
        /// them from the list. It stops at the first later item, so the list must be in tick order;
        /// an earlier item queued behind a later one waits.
        /// </summary>
        private static T[] TakeDue<T>(List<T> pending, int tick, Func<T, int> tickOf)
        {
            int n = 0;
            while (n < pending.Count && tickOf(pending[n]) <= tick) n++;
            if (n == 0) return Array.Empty<T>();
            var due = pending.GetRange(0, n).ToArray();
            pending.RemoveRange(0, n);
            return due;
        }

        /// <summary>Lineups + team-stat comparison: the heavy payload, once a second, separate from the frame feed.</summary>
        private async Awaitable PollStatsAsync()
        {
            if (_info == null || _busyStats || _staticMatch) return;
            _busyStats = true;
            try
            {
                var res = await _game.GetMatchStatsAsync(_info.id);
                if (!res.Ok || res.Data == null) return;
                // The payload is cached before it is drawn, so ShowTab and HandleGoal can use it
                // between polls.
                _stats = res.Data;
                ApplyStats();
            }
            catch (Exception) { }
            finally { _busyStats = false; }
        }

        /// <summary>
        /// Central update for one state. It stores the state, passes it to the pitch, command panel
        /// and audio, and redraws the scoreboard, time bar, countdown and play button. It then
        /// appends new events and comments, firing effects and bubbles.
        /// </summary>
        private void ApplyState(MatchStateDto s)
        {
            _last = s;
            _eventCursor = s.eventCursor;
            _commentCursor = s.commentCursor;
            _pitch.Apply(s);
            _cmd?.Feed(s);
            _audio.Apply(s);
            _scoreA.text = s.scoreA.ToString();
            _scoreB.text = s.scoreB.ToString();
            _clock.text = s.clockText;
            // Any phase other than the four listed reads FULL TIME.
            _phase.text = s.phase == "prematch" ? "PRE-MATCH" : s.phase == "first_half" ? "1ST HALF" : s.phase == "half_time" ? "HALF TIME" : s.phase == "second_half" ? "2ND HALF" : "FULL TIME";
            // Added time shows only during a half: 3 added minutes in the second half shows "+3
            // MIN".
            _added.text = s.addedMinutes > 0 && (s.phase == "first_half" || s.phase == "second_half") ? "+" + s.addedMinutes + " MIN" : "";
            // Progress is against a full 45 minutes a half, so a short prematch spell cannot read as play.
            float fullClock = 5400f;
            // The bar spans 90 minutes (5400 s). The first half and half time cap the clock at
            // 2700 s so stoppage time cannot pass the halfway mark, and prematch shows an empty
            // bar. The second half at 4050 s fills 75 %.
            float shown = (s.phase == "first_half" || s.phase == "half_time") ? Mathf.Min(s.clock, 2700f)
                : (s.phase == "prematch" ? 0f : s.clock);
            _timeFill.style.width = Length.Percent(Mathf.Clamp01(shown / fullClock) * 100f);
            UpdateCountdown(s);
            _playBtn.text = s.finished ? "FINISHED" : (s.paused ? "PLAY" : "PAUSE");
            _playBtn.SetEnabled(!s.finished);

            bool newEvents = false;
            bool newComments = false;
            if (s.events != null)
                foreach (var e in s.events) { _events.Add(e); OnEvent(e); newEvents = true; }
            if (s.comments != null)
                for (int i = 0; i < s.comments.Length; i++)
                {
                    _comments.Add(s.comments[i]);
                    // Only the last three comments of a batch become bubbles, so a large catch-up
                    // batch does not flood the column; every comment still joins the transcript.
                    if (i >= s.comments.Length - 3) PushBubble(s.comments[i]);
                    newComments = true;
                }
            UpdateHolder();
            // Highlights redraw live only while the newest page is shown, so an older page does
            // not shift under the reader.
            if (newEvents && _tab == "highlights" && _hlPage == 0) RenderHighlights();
            if (newComments && _tab == "commentary") AppendComments(animate: true);
        }

        private string PlayerName(int pid)
        {
            return pid >= 0 && _pinfo.TryGetValue(pid, out var p) ? p.name : "";
        }

        /// <summary>
        /// Team colour from the pitch, with the side clamped to 0 or 1. Colours darker than
        /// luminance 0.35 are blended 40 % toward white.
        /// </summary>
        private Color FlashColor(int team)
        {
            var c = _pitch.TeamColor(Mathf.Clamp(team, 0, 1));
            return Lum(c) < 0.35f ? Color.Lerp(c, Color.white, 0.4f) : c;
        }

        /// <summary>
        /// Audio gets every event first, then each kind gets its visual reaction. React takes a
        /// side or -1; fouls react for the other side (1 - team).
        /// </summary>
        private void OnEvent(MatchEventDto e)
        {
            _audio.OnEvent(e);
            switch (e.kind)
            {
                case "goal": HandleGoal(e); break;
                case "penalty":
                    // Every penalty event records its clock for HandleGoal, but only value 0 shows
                    // the flash and the banner.
                    _lastPenClock = e.clock;
                    if (e.value == 0)
                    {
                        var c = Palette.Hex("#B58CFF");
                        Flash(c, 0.28f); Banner("PENALTY!", e.text, c);
                        _pitch.React("penalty", -1);
                    }
                    break;
                case "red":
                    Flash(Palette.Hex("#FF5C6E"), 0.4f); Shake(4f, 0.6f); Banner("RED CARD", e.text, Palette.Hex("#FF5C6E"));
                    _pitch.React("red", -1); break;
                case "yellow": _pitch.React("yellow", -1); break;
                case "woodwork":
                    Flash(Color.white, 0.22f); Shake(3f, 0.4f);
                    _pitch.React("woodwork", -1); break;
                case "save": _pitch.React("save", -1); break;
                case "miss": _pitch.React("miss", e.team); break;
                case "foul": _pitch.React("foul", 1 - e.team); break;
                case "injury": _pitch.React("injury", -1); break;
                case "corner": _pitch.React("corner", e.team); break;
                case "offside": _pitch.React("offside", e.team); break;
                case "sub": _pitch.React("sub", e.team); break;
                // The half-time and full-time banners read the score from the scoreboard labels,
                // which ApplyState updates before it processes events.
                case "half_time": Banner("HALF TIME", _scoreA.text + " - " + _scoreB.text, Palette.Hex("#F5C451")); _pitch.React("whistle", -1); break;
                case "full_time": Banner("FULL TIME", _scoreA.text + " - " + _scoreB.text, Palette.Hex("#F5C451")); _pitch.React("whistle", -1); break;
            }
        }

        /// <summary>
        /// Classifies a goal from the event's score, position and time, the scorer's goals in the
        /// log and the cached stats. It then drives the celebration, flash, shake, banner and score
        /// pop. The first rule that matches picks the title.
        /// </summary>
        private void HandleGoal(MatchEventDto e)
        {
            int st = e.team;
            var tm = st == 0 ? _info.teamA : _info.teamB;
            string who = PlayerName(e.player);
            bool og = e.value == 1;
            int scorerGoals = st == 0 ? e.scoreA : e.scoreB;
            int concededGoals = st == 0 ? e.scoreB : e.scoreA;
            // The scoring side's margin before this goal. At 2-1 after the goal, 2 - 1 - 1 = 0: it
            // was level, so this goal puts them ahead.
            int diff = scorerGoals - 1 - concededGoals;
            // Distance to the centre of the nearer goal, with goals at x 0 and x 105 and the
            // centre at y 34. A goal from (75, 34) measures 30 m to the goal at 105.
            float gx = e.x < 52.5f ? 0f : 105f;
            float dist = Mathf.Sqrt((e.x - gx) * (e.x - gx) + (e.y - 34f) * (e.y - 34f));
            // && binds tighter than ||, so this reads (minute present and containing "+") or clock
            // at least 5100 s, which is 85 minutes.
            bool late = e.minute != null && e.minute.Contains("+") || e.clock >= 5100f;
            // A goal within 30 s of the last penalty event counts as a penalty goal, unless it is
            // an own goal.
            bool pen = !og && e.clock - _lastPenClock < 30f;
            // the scorer's tally so far, counted from the event log
            int prior = 0;
            // Counts this player's non-own goals in _events. ApplyState has already added the
            // current goal, so the count includes it: 3 gives the hat-trick title and 2 the brace
            // line.
            foreach (var ev in _events) if (ev.kind == "goal" && ev.player == e.player && ev.value != 1) prior++;

            float poss = 50f; int shotDiff = 0;
            // Without stats the values stay at 50 and 0, so the against-the-run rule cannot fire.
            if (_stats != null && _stats.teamA != null)
            {
                var own = st == 0 ? _stats.teamA : _stats.teamB;
                var opp = st == 0 ? _stats.teamB : _stats.teamA;
                poss = own.possession;
                shotDiff = own.shots - opp.shots;
            }

            string title = "GOAL!";
            string sub = "";
            bool big = false;
            // Order matters: an own goal never gets another title, and a 30 m strike is named
            // before a penalty, a late goal or a hat-trick.
            if (og) { title = "OWN GOAL"; sub = "Nobody wanted that one"; }
            else if (diff <= -2) { title = "MIRACLE COMEBACK GOAL"; sub = "Two goals down and still fighting"; big = true; }
            else if (dist >= 28f) { title = "WHAT A STRIKE!"; sub = "A miracle goal from " + Mathf.RoundToInt(dist) + " metres"; big = true; }
            else if (pen) { title = "PENALTY GOAL"; sub = "Cool from the spot"; }
            else if (late && diff == 0) { title = "LAST-MINUTE WINNER"; sub = "Dramatic scenes!"; big = true; }
            else if (late && diff == -1) { title = "LATE EQUALISER"; sub = "They never gave up"; big = true; }
            else if (prior >= 3) { title = "HAT-TRICK!"; sub = "Three goals for " + Surname(who); big = true; }
            else if (poss < 35f && shotDiff < -3) { title = "AGAINST THE RUN OF PLAY"; sub = "Unexpected, and so clinical"; big = true; }
            else if (diff == -1) { title = "EQUALISER!"; }
            else if (scorerGoals == 1 && concededGoals == 0) { title = "OPENING GOAL!"; }
            else if (diff == 0) { title = "GOES AHEAD!"; }
            // The brace line only fills an empty subtitle, so a long-range second goal keeps its
            // own line.
            if (prior == 2 && !og && sub.Length == 0) sub = "A brace for " + Surname(who);

            var col = FlashColor(st);
            // The scoring side celebrates and gets the goal reaction, while the other side gets
            // the miss reaction.
            _pitch.Celebrate(st, e.player, big);
            _pitch.React("goal", st);
            _pitch.React("miss", 1 - st);
            Flash(col, big ? 0.5f : 0.32f);
            Shake(big ? 7f : 4f, big ? 1.1f : 0.6f);

            _goalBanner.Clear();
            _goalBanner.style.borderLeftColor = _goalBanner.style.borderRightColor = _goalBanner.style.borderTopColor = _goalBanner.style.borderBottomColor = col;
            var title2 = TeamUi.Text(title, "sim-goal-title");
            title2.style.color = col;
            _goalBanner.Add(title2);
            if (who.Length > 0) _goalBanner.Add(TeamUi.Text(who.ToUpperInvariant(), "sim-goal-name"));
            string line2 = tm.name.ToUpperInvariant() + "   |   " + e.minute;
            string assist = e.player2 >= 0 ? PlayerName(e.player2) : "";
            if (assist.Length > 0) line2 += "   |   assist " + Surname(assist);
            _goalBanner.Add(TeamUi.Text(line2, "sim-goal-text"));
            if (sub.Length > 0) _goalBanner.Add(TeamUi.Text(sub, "sim-goal-sub"));
            // Big moments keep the banner up for 5.2 s, others for 3.8 s.
            ShowBanner(big ? 5200 : 3800);

            var score = st == 0 ? _scoreA : _scoreB;
            score.AddToClassList("sim-score-pop");
            score.schedule.Execute(() => score.RemoveFromClassList("sim-score-pop")).ExecuteLater(1100);
        }

        /// <summary>
        /// Last word of the name, or the whole name when it contains no space.
        /// </summary>
        private static string Surname(string n)
        {
            int sp = n.LastIndexOf(' ');
            return sp < 0 ? n : n.Substring(sp + 1);
        }
        // fx

        private void Flash(Color c, float alpha)
        {
            var f = _fx;
            f.style.backgroundColor = new Color(c.r, c.g, c.b, alpha);
            f.style.borderTopColor = f.style.borderBottomColor = f.style.borderLeftColor = f.style.borderRightColor = new Color(c.r, c.g, c.b, Mathf.Min(1f, alpha * 2.2f));
            f.AddToClassList("sim-fx-on");
            f.schedule.Execute(() => f.RemoveFromClassList("sim-fx-on")).ExecuteLater(110);
        }

        /// <summary>The pitch shakes for the big moments only.</summary>
        private void Shake(float amp, float seconds)
        {
            _pitch.Shake(amp, seconds);
        }

        /// <summary>
        /// Generic banner that replaces whatever the goal banner holds, shown for 3 s.
        /// </summary>
        private void Banner(string title, string text, Color color)
        {
            _goalBanner.Clear();
            var t = TeamUi.Text(title, "sim-goal-title");
            t.style.color = color;
            _goalBanner.style.borderLeftColor = _goalBanner.style.borderRightColor = _goalBanner.style.borderTopColor = _goalBanner.style.borderBottomColor = color;
            _goalBanner.Add(t);
            _goalBanner.Add(TeamUi.Text(text, "sim-goal-text"));
            ShowBanner(3000);
        }

        /// <summary>
        /// The token lets only the latest banner hide the element: an older banner's timer sees a
        /// newer token and does nothing. Hiding happens in two steps, the out class first and
        /// display none 420 ms later.
        /// </summary>
        private void ShowBanner(int ms)
        {
            int token = ++_bannerToken;
            _goalBanner.style.display = DisplayStyle.Flex;
            _goalBanner.RemoveFromClassList("sim-goal-out");
            _goalBanner.AddToClassList("sim-goal-in");
            _goalBanner.schedule.Execute(() => _goalBanner.RemoveFromClassList("sim-goal-in")).ExecuteLater(40);
            _goalBanner.schedule.Execute(() =>
            {
                if (token != _bannerToken) return;
                _goalBanner.AddToClassList("sim-goal-out");
                _goalBanner.schedule.Execute(() => { if (token == _bannerToken) _goalBanner.style.display = DisplayStyle.None; }).ExecuteLater(420);
            }).ExecuteLater((long)ms);
        }
        // Stats -> UI

        private void ApplyStats()
        {
            var s = _stats;
            if (s == null || s.teamA == null || _info == null) return;
            foreach (var p in s.players) _live[p.pid] = p;
            UpdateHolder();

            foreach (var p in s.players)
            {
                if (_rows.TryGetValue(p.pid, out var r))
                {
                    // Form colour: 7.5 and above is green, 6 up to 7.5 yellow, and lower orange.
                    r.Form.text = p.form.ToString("0.0");
                    r.Form.style.color = Palette.Hex(p.form >= 7.5f ? "#00E676" : p.form >= 6f ? "#F5C451" : "#FF9F43");
                    SetBar(r.Fat, p.fatigue, true);
                    SetBar(r.Str, p.stress, true);
                    SetBar(r.Mor, p.morale, false);
                    SetBar(r.Fit, p.fitness, false);
                    // Status 1 is on, 2 off, 3 red, and any other value bench. An injured player
                    // who is still on shows INJ in orange.
                    string st = p.status == 1 ? "ON" : p.status == 2 ? "OFF" : p.status == 3 ? "RED" : "BENCH";
                    var ch = p.status == 1 ? Palette.Hex("#00E676") : p.status == 3 ? Palette.Hex("#FF5C6E") : p.status == 2 ? Palette.Hex("#8B9DC0") : Palette.Hex("#3DA5FF");
                    if (p.injured && p.status == 1) { st = "INJ"; ch = Palette.Hex("#FF9F43"); }
                    r.Status.text = st;
                    r.Status.style.color = ch;
                    r.Status.style.backgroundColor = new Color(ch.r, ch.g, ch.b, 0.14f);
                    r.Root.EnableInClassList("sim-lu-off", p.status == 2 || p.status == 3);
                    r.Root.EnableInClassList("sim-lu-bench", p.status == 0);
                    // Builds marks such as "2G 1A YC", then trims the trailing space.
                    string marks = (p.goals > 0 ? p.goals + "G " : "") + (p.assists > 0 ? p.assists + "A " : "") + (p.yellow > 0 ? "YC " : "") + (p.red > 0 ? "RC" : "");
                    r.Marks.text = marks.Trim();
                }
                if (_prow.TryGetValue(p.pid, out var pr))
                {
                    pr.G.text = p.goals.ToString(); pr.A.text = p.assists.ToString(); pr.Sh.text = p.shots + "/" + p.onTarget;
                    pr.Pas.text = p.passes > 0 ? p.passesOk + "/" + p.passes : "-";
                    pr.Tkl.text = p.tackles.ToString(); pr.Fls.text = p.fouls.ToString();
                    pr.Crd.text = p.red > 0 ? "R" : (p.yellow > 0 ? p.yellow + "Y" : "-");
                    pr.Sv.text = p.saves.ToString(); pr.Km.text = p.distanceKm.ToString("0.0", CultureInfo.InvariantCulture);
                    pr.Form.text = p.form.ToString("0.0");
                    pr.Form.style.color = Palette.Hex(p.form >= 7.5f ? "#00E676" : p.form >= 6f ? "#F5C451" : "#FF9F43");
                    pr.G.EnableInClassList("sim-hot", p.goals > 0); pr.A.EnableInClassList("sim-hot", p.assists > 0);
                    pr.Root.EnableInClassList("sim-lu-bench", p.status == 0);
                    pr.Root.EnableInClassList("sim-lu-off", p.status == 2 || p.status == 3);
                }
            }

            // team totals: key passes, interceptions, fouls won per team
            var kpT = new int[2]; var intT = new int[2]; var fwT = new int[2];
            foreach (var p in s.players)
            {
                // A player missing from _pteam counts for side A.
                int tm = _pteam.TryGetValue(p.pid, out var tt) ? tt : 0;
                kpT[tm] += p.keyPasses; intT[tm] += p.interceptions; fwT[tm] += p.foulsSuffered;
            }
            var A = s.teamA; var B = s.teamB;
            // Zero attempts give 0 %. 45 good passes out of 60 give 75.
            float passA = A.passes > 0 ? 100f * A.passesOk / A.passes : 0f;
            float passB = B.passes > 0 ? 100f * B.passesOk / B.passes : 0f;
            float shotA = A.shots > 0 ? 100f * A.onTarget / A.shots : 0f;
            float shotB = B.shots > 0 ? 100f * B.onTarget / B.shots : 0f;
            // Goals come from the last state's score when there is one, so this row matches the
            // scoreboard rather than the stats payload.
            SetTs("goals", _last != null ? _last.scoreA : A.goals, _last != null ? _last.scoreB : B.goals);
            SetTs("shots", A.shots, B.shots);
            SetTs("onTarget", A.onTarget, B.onTarget);
            SetTs("offTarget", A.shots - A.onTarget, B.shots - B.onTarget);
            SetTs("shotAcc", shotA, shotB, percent: true);
            SetTs("passes", A.passes, B.passes);
            SetTs("passAcc", passA, passB, percent: true);
            SetTs("keyPasses", kpT[0], kpT[1]);
            SetTs("crosses", A.crosses, B.crosses);
            SetTs("tackles", A.tackles, B.tackles);
            SetTs("interceptions", intT[0], intT[1]);
            SetTs("saves", A.saves, B.saves);
            SetTs("fouls", A.fouls, B.fouls, lowerIsBetter: true);
            SetTs("foulsWon", fwT[0], fwT[1]);
            SetTs("yellow", A.yellow, B.yellow, lowerIsBetter: true);
            SetTs("red", A.red, B.red, lowerIsBetter: true);
            SetTs("corners", A.corners, B.corners);
            SetTs("offsides", A.offsides, B.offsides, lowerIsBetter: true);
            SetTs("freeKicks", A.freeKicks, B.freeKicks);
            SetTs("distance", A.distanceKm, B.distanceKm, decimals: true);

            float pa = A.possession, pb = B.possession;
            // A combined possession under 1 falls back to an even split. Otherwise the values are
            // normalised: 30 and 45 show 40 % and 60 %.
            if (pa + pb < 1f) { pa = 50f; pb = 50f; }
            float tot = pa + pb;
            _posA.text = Mathf.RoundToInt(pa / tot * 100f) + "%";
            _posB.text = Mathf.RoundToInt(pb / tot * 100f) + "%";
            // Each fill keeps at least 0.04 of flex so a side with almost no possession stays
            // visible.
            _posFillA.style.flexGrow = Mathf.Max(0.04f, pa / tot);
            _posFillB.style.flexGrow = Mathf.Max(0.04f, pb / tot);
            if (_last != null) _tsScore.text = _last.scoreA + " - " + _last.scoreB;
        }

        /// <summary>
        /// The value is shown rounded, and the width clamps v to 0..100. For lower-is-better bars,
        /// under 45 is green and over 70 red; otherwise over 60 is green and under 35 red;
        /// everything else is yellow.
        /// </summary>
        private static void SetBar(BarCell b, float v, bool lowerBetter)
        {
            b.Value.text = Mathf.RoundToInt(v).ToString();
            b.Fill.style.width = Length.Percent(Mathf.Clamp01(v / 100f) * 100f);
            bool good = lowerBetter ? v < 45f : v > 60f;
            bool bad = lowerBetter ? v > 70f : v < 35f;
            var c = good ? Palette.Hex("#00E676") : bad ? Palette.Hex("#FF5C6E") : Palette.Hex("#F5C451");
            b.Fill.style.backgroundColor = new Color(c.r, c.g, c.b, 0.55f);
        }

        /// <summary>
        /// Writes both values with invariant formatting and sizes each fill by its share of the
        /// total: 0.5 each when the total is 0 or less, and at least 0.04 otherwise. A tie marks
        /// neither side; fouls 5 and 8 with lowerIsBetter mark side A.
        /// </summary>
        private void SetTs(string key, float a, float b, bool percent = false, bool decimals = false,
            bool lowerIsBetter = false)
        {
            if (!_statRows.TryGetValue(key, out var r)) return;
            string fmt = decimals ? "0.0" : "0";
            r.A.text = a.ToString(fmt, CultureInfo.InvariantCulture) + (percent ? "%" : "");
            r.B.text = b.ToString(fmt, CultureInfo.InvariantCulture) + (percent ? "%" : "");
            float tot = a + b;
            r.FillA.style.flexGrow = tot <= 0 ? 0.5f : Mathf.Max(0.04f, a / tot);
            r.FillB.style.flexGrow = tot <= 0 ? 0.5f : Mathf.Max(0.04f, b / tot);
            // the higher value shows in bold white, the lower one stays greyish
            bool leadA = lowerIsBetter ? a < b : a > b;
            bool leadB = lowerIsBetter ? b < a : b > a;
            r.A.EnableInClassList("sim-lead", leadA);
            r.B.EnableInClassList("sim-lead", leadB);
        }

        // Row objects

        private sealed class VoiceCol
        {
            public VisualElement Root;
            public VisualElement Head;
            public VisualElement Bubbles;
            public VisualElement AnalystHead;
            public Label Name, Role;
        }

        /// <summary>
        /// Handles that ApplyStats writes for one lineup row, found through _rows by player id.
        /// </summary>
        private sealed class LineupRow
        {
            public VisualElement Root;
            public Label Form;
            public Label Status, Marks;
            public VisualElement FormFill;
            public BarCell Fat, Str, Mor, Fit;
        }

        /// <summary>
        /// Handles for one player-stats row, found through _prow by player id.
        /// </summary>
        private sealed class PlayerStatRow
        {
            public VisualElement Root;
            public Label G, A, Sh, Pas, Tkl, Fls, Crd, Sv, Km, Form;
        }

        /// <summary>
        /// Values and fills for one team comparison row, written by SetTs.
        /// </summary>
        private sealed class StatRow
        {
            public Label A, B;
            public VisualElement FillA, FillB;
        }

        /// <summary>
        /// The parts of one bar cell that SetBar writes: the fill width and colour, and the value
        /// text.
        /// </summary>
        private sealed class BarCell
        {
            public VisualElement Root;
            public VisualElement Fill;
            public Label Value;
        }
    }
}
