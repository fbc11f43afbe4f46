/*
 * Builds the home tab and keeps it current: the player card and condition, the training summary,
 * news, stat tiles, the next match, season progress, competitions and a world chat strip with a
 * pop-up window. The constructor finds its elements and wires buttons to events, then renders
 * every section once with no data yet. It then schedules three repeating jobs: a 500 ms clock
 * tick, a 6 s refresh and a 3 s chat reload while the window is open. RefreshAsync stores server
 * results in cached DTO fields and re-renders each section from them, while OnTick reads the same
 * fields against a server-adjusted clock to drive the countdowns and the training bar. Navigation
 * is not handled here: clicks only raise the public events.
 */
using System;
using System.Globalization;
using System.Linq;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Home, the first thing after login: who you are, what to do today and
    /// what is going on in the world. Cards and tiles open the matching tabs.
    /// </summary>
    public sealed class HomeScreen
    {
        /// <summary>
        /// World cup state, fetched only on refresh rounds where _round % 5 == 1. It stays null
        /// until the first such fetch succeeds, and RenderComps leaves out the world cup row while
        /// it is null.
        /// </summary>
        private WcStateDto _wc;
        private readonly VisualElement _root;
        private readonly GameApi _game;
        private readonly GameDataDto _data;
        private readonly string _meId;
        /// <summary>
        /// Latest character shown. RefreshPlayer replaces it, and RenderSeason reads its form for
        /// the FORM row.
        /// </summary>
        private CharacterDto _character;

        private Label _ovrNum;
        private Label _ovrMax;
        private Label _trainStatus;
        private Label _trainText;
        private Label _trainTimer;
        private Label _sub;
        private VisualElement _cond;
        private VisualElement _pips;
        private VisualElement _trainRun;
        private VisualElement _trainFill; // kept for the run indicator width
        private VisualElement _newsList;
        private Button _goTraining;

        /// <summary>
        /// Last training state from the server. OnTick uses its running session to drive the timer
        /// and the fill width.
        /// </summary>
        private TrainingStateDto _state;
        /// <summary>
        /// Blocks overlapping refreshes, since the 6 s timer, SetVisible and OnTick can each start
        /// RefreshAsync while an earlier call is still awaiting.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Counts refresh attempts and is incremented before any fetch. Rounds 1, 6, 11 and so on
        /// also fetch the world cup, inbox and news, and force a table fetch.
        /// </summary>
        private int _round;

        /// <summary>
        /// Created once in BuildPlayer. RefreshPlayer calls into it, so BuildPlayer must run first,
        /// as the constructor ensures.
        /// </summary>
        private AvatarView _figure;
        private VisualElement _stats;
        private VisualElement _matchBody;
        private VisualElement _seasonKv;
        private VisualElement _compsList;
        private VisualElement _chatStrip;
        private VisualElement _chatWindow;
        private Label _matchChip;
        private Label _seasonChip;
        private Label _seasonName;
        private Label _seasonLeft;
        /// <summary>
        /// Created by RenderSeason, so it is null until the first season render. RefreshPlayer
        /// skips the form text while it is null.
        /// </summary>
        private Label _formValue;
        /// <summary>
        /// Kickoff label inside the match card. RenderMatch resets it to null and recreates it only
        /// when there is a next match, and OnTick writes to it only while it is non-null.
        /// </summary>
        private Label _countdown;
        private VisualElement _seasonFill;
        private SeasonStateDto _season;
        private SocialSummaryDto _social;
        private int _friendCount;
        private InboxListDto _inbox;
        private NewsListDto _announcements;
        /// <summary>
        /// Next fixture for the player's team, picked in RefreshAsync: live matches first, then the
        /// earliest kickoff.
        /// </summary>
        private FixtureBriefDto _next;
        /// <summary>
        /// The row flagged as mine in the player's division table. RenderSeason and RenderComps use
        /// it for the position text.
        /// </summary>
        private StandingRowDto _myRow;

        /// <summary>
        /// Server time minus local UTC time, taken from the season's serverNow. Example: server at
        /// 12:00:10 and local at 12:00:00 gives +10 s, which Now adds to every countdown.
        /// </summary>
        private TimeSpan _offset = TimeSpan.Zero;
        /// <summary>
        /// League, tier and division key of the last successful table fetch. Each built key
        /// contains "|", so the empty start value never matches and the first refresh with a league
        /// always fetches.
        /// </summary>
        private string _myRowKey = "";

        /// <summary>
        /// Raised on clicks for whoever has subscribed. With no subscriber, ?.Invoke does nothing.
        /// </summary>
        public event Action OpenTrainingRequested;
        public event Action OpenPlayerRequested;
        public event Action OpenInboxRequested;
        public event Action OpenFriendsRequested;
        public event Action OpenSeasonsRequested;
        public event Action OpenWorldCupRequested;
        public event Action<long> OpenMatchRequested;
        public event Action<string> ProfileRequested;
        public event Action<string> ToastRequested;

        public HomeScreen(VisualElement root, GameApi game, GameDataDto data, CharacterDto c, string meId)
        {
            _root = root;
            _game = game;
            _data = data;
            _character = c;
            _meId = meId;

            // The containers found here are cleared and refilled by the render methods on later
            // refreshes.
            _ovrNum = UiUtil.Req<Label>(_root, "home-ovr-num");
            _ovrMax = UiUtil.Req<Label>(_root, "home-ovr-max");
            _trainStatus = UiUtil.Req<Label>(_root, "home-train-status");
            _trainText = UiUtil.Req<Label>(_root, "home-train-text");
            _trainTimer = UiUtil.Req<Label>(_root, "home-train-timer");
            _sub = UiUtil.Req<Label>(_root, "home-sub");
            _cond = UiUtil.Req<VisualElement>(_root, "home-cond");
            _pips = UiUtil.Req<VisualElement>(_root, "home-train-pips");
            _trainRun = UiUtil.Req<VisualElement>(_root, "home-train-run");
            _trainFill = UiUtil.Req<VisualElement>(_root, "home-train-fill");
            _newsList = UiUtil.Req<VisualElement>(_root, "home-news-list");
            _goTraining = UiUtil.Req<Button>(_root, "home-go-training");
            _stats = UiUtil.Req<VisualElement>(_root, "home-stats");
            _matchBody = UiUtil.Req<VisualElement>(_root, "home-match-body");
            _matchChip = UiUtil.Req<Label>(_root, "home-match-chip");
            _seasonChip = UiUtil.Req<Label>(_root, "home-season-chip");
            _seasonName = UiUtil.Req<Label>(_root, "home-season-name");
            _seasonFill = UiUtil.Req<VisualElement>(_root, "home-season-fill");
            _seasonLeft = UiUtil.Req<Label>(_root, "home-season-left");
            _seasonKv = UiUtil.Req<VisualElement>(_root, "home-season-kv");
            _compsList = UiUtil.Req<VisualElement>(_root, "home-comps-list");
            _chatStrip = UiUtil.Req<VisualElement>(_root, "home-chat");

            // Each button only raises its event. The screen itself does not switch tabs.
            UiUtil.Req<Button>(_root, "home-view-player").clicked += () => OpenPlayerRequested?.Invoke();
            _goTraining.clicked += () => OpenTrainingRequested?.Invoke();
            UiUtil.Req<Button>(_root, "home-open-inbox").clicked += () => OpenInboxRequested?.Invoke();
            UiUtil.Req<Button>(_root, "home-open-seasons").clicked += () => OpenSeasonsRequested?.Invoke();

            // First render with no server data. RenderTraining(null) shows LOADING with three
            // empty pips, and the other sections show their empty or loading text until a refresh
            // fills the cached fields.
            BuildPlayer(c);
            RenderTraining(null);
            RenderNews();
            RenderStats();
            RenderMatch();
            RenderSeason();
            RenderComps();
            BuildChatStrip();

            // Local clock for the countdown and the session run.
            _root.schedule.Execute(OnTick).Every(500);
            // Periodic refresh, skipped while the screen is hidden so hidden tabs make no
            // requests.
            _root.schedule.Execute(() => { if (_visible) RefreshAsync(); }).Every(6000);
            // Keep the open chat window current.
            _root.schedule.Execute(() => { if (_visible && _chatOpen) LoadChatAsync(); }).Every(3000);
        }

        /// <summary>
        /// Starts true. The timers check it, and SetVisible(true) starts an immediate refresh so
        /// the tab is current when shown again.
        /// </summary>
        private bool _visible = true;
        public void SetVisible(bool v)
        {
            _visible = v;
            if (v) RefreshAsync();
        }

        /// <summary>
        /// Builds the avatar scene and the static name labels once. RefreshPlayer then updates the
        /// parts that can change.
        /// </summary>
        private void BuildPlayer(CharacterDto c)
        {
            // Positions are matched by code. For an unknown code, pos is null, the label uses the
            // accent colour and shows no position name.
            var pos = _data.positions.FirstOrDefault(p => p.code == c.position);
            Color group = pos != null ? Palette.GroupColor(pos.group) : Palette.Accent;
            // The greeting prefers the nickname and falls back to the full name when the nickname
            // is blank.
            var display = string.IsNullOrWhiteSpace(c.nickname) ? c.name : c.nickname;
            UiUtil.Req<Label>(_root, "home-title").text = $"WELCOME BACK, {display.ToUpperInvariant()}";
            // Local date in the invariant culture: weekday, day number and month name,
            // upper-cased.
            _sub.text = System.DateTime.Now.ToString("dddd d MMMM", CultureInfo.InvariantCulture).ToUpperInvariant();

            var avatar = UiUtil.Req<VisualElement>(_root, "home-avatar");
            avatar.Add(new PitchBackdrop());
            // HUD on: same figure and never a ball, the scouting overlay around it.
            var figure = new AvatarView { ShowBall = false, ShowHud = true };
            figure.SetAppearance(c.gender == "female", c.skinTone, c.eyeColor, c.hairStyle, c.hairColor);
            figure.SetLook(c.look);
            figure.SetBody(c.heightCm, c.weightKg);
            UiUtil.Fill(avatar, figure);
            _figure = figure;
            avatar.Add(new HudBrackets { Size = 14f, Inset = 6f });

            // The whole scene picks up the colours of what the player wears.
            LookStage.Apply(avatar, c.look);

            var posLabel = UiUtil.Req<Label>(_root, "home-pos");
            posLabel.text = c.position + "  " + (pos != null ? pos.name.ToUpperInvariant() : "");
            posLabel.style.backgroundColor = group;
            UiUtil.Req<Label>(_root, "home-name").text = c.name;
            UiUtil.Req<Label>(_root, "home-nick").text = string.IsNullOrWhiteSpace(c.nickname) ? " " : "\"" + c.nickname + "\"";

            RefreshPlayer(c);
        }

        /// <summary>
        /// Called from BuildPlayer and from each successful training refresh that carries a
        /// character. A null argument is ignored, so the previous display stays.
        /// </summary>
        public void RefreshPlayer(CharacterDto c)
        {
            if (c == null) return;
            _character = c;
            // The restroom changes the look and the colours.
            _figure.SetAppearance(c.gender == "female", c.skinTone, c.eyeColor, c.hairStyle, c.hairColor);
            _figure.SetLook(c.look);
            LookStage.Apply(UiUtil.Req<VisualElement>(_root, "home-avatar"), c.look);
            // Overall and max are rewritten on each call because training can change both.
            _ovrNum.text = c.overall.ToString();
            var pos = _data.positions.FirstOrDefault(p => p.code == c.position);
            if (pos != null)
            {
                var posLabel = UiUtil.Req<Label>(_root, "home-pos");
                posLabel.text = c.position + "  " + pos.name.ToUpperInvariant();
                posLabel.style.backgroundColor = Palette.GroupColor(pos.group);
            }
            _ovrMax.text = "/ " + c.maxOverall;

            // Before RenderSeason has built the form label this update is skipped. RenderSeason
            // reads _character itself, so the value still appears.
            if (_formValue != null) _formValue.text = c.form.ToString("0.0") + " / 10";

            // The condition list is rebuilt from scratch on each call rather than updated in
            // place.
            _cond.Clear();
            // Morale or fitness codes that PlayerCondition does not recognise fall back to "high"
            // and "match_ready", so the chips always show a label.
            string mo = Game.Core.PlayerCondition.IsMorale(c.morale) ? c.morale : "high";
            string fi = Game.Core.PlayerCondition.IsFitness(c.fitness) ? c.fitness : "match_ready";
            _cond.Add(CondChip("MORALE", Game.Core.PlayerCondition.MoraleLabel(mo), ConditionStrip.MoraleColor(mo)));
            // Any remaining injury days override the fitness chip, showing INJURED in red whatever
            // the fitness code is.
            _cond.Add(CondChip("FITNESS",
                c.injuryDays > 0 ? "INJURED" : Game.Core.PlayerCondition.FitnessLabel(fi),
                c.injuryDays > 0 ? Palette.Hex("#FF5C6E") : ConditionStrip.FitnessColor(fi)));
            _cond.Add(CondBar("FATIGUE", c.fatigue, Palette.Hex("#FF9F43")));
            _cond.Add(CondBar("STRESS", c.stress, Palette.Hex("#B58CFF")));
        }

        private static VisualElement CondChip(string key, string value, Color color)
        {
            var row = new VisualElement();
            row.AddToClassList("home-cond-row");
            var k = new Label(key) { pickingMode = PickingMode.Ignore };
            k.AddToClassList("home-cond-key");
            var v = new Label(value.ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
            v.AddToClassList("home-cond-val");
            v.style.color = color;
            row.Add(k);
            row.Add(v);
            return row;
        }

        /// <summary>
        /// Builds a labelled bar. The fill starts at 0 width and is set to the target 120 ms later,
        /// not at creation.
        /// </summary>
        private static VisualElement CondBar(string key, float value, Color color)
        {
            var row = new VisualElement();
            row.AddToClassList("home-cond-row");
            var k = new Label(key) { pickingMode = PickingMode.Ignore };
            k.AddToClassList("home-cond-key");
            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.AddToClassList("home-cond-track");
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("home-cond-fill");
            fill.style.backgroundColor = color;
            fill.style.width = Length.Percent(0);
            track.Add(fill);
            // The percent label shows the rounded raw value, but the bar uses the clamped one.
            // Example: 104.6 gives a full bar and the text "105%".
            var pct = new Label(Mathf.RoundToInt(value) + "%") { pickingMode = PickingMode.Ignore };
            pct.AddToClassList("home-cond-pct");
            row.Add(k);
            row.Add(track);
            row.Add(pct);
            float target = Mathf.Clamp(value, 0f, 100f);
            fill.schedule.Execute(() => fill.style.width = Length.Percent(target)).ExecuteLater(120);
            return row;
        }

        /// <summary>
        /// Fetches run one after another. A failed call (Ok false) leaves that cached field as it
        /// was and the rest still run. An exception abandons the remaining fetches and all renders,
        /// and fields already updated in this round keep their new values.
        /// </summary>
        public async Awaitable RefreshAsync()
        {
            if (_loading) return;
            _loading = true;
            try
            {
                _round++;
                // Training comes first, so the condition card and the run timer update before the
                // slower calls.
                var st = await _game.GetTrainingStateAsync();
                if (st.Ok)
                {
                    _state = st.Data;
                    RenderTraining(st.Data);
                    if (st.Data.character != null) RefreshPlayer(st.Data.character);
                }

                var season = await _game.GetSeasonStateAsync();
                if (season.Ok)
                {
                    _season = season.Data;
                    // RoundtripKind keeps the zone marker of the server string, so ToUniversalTime
                    // converts correctly. If serverNow does not parse, the previous offset stays.
                    if (DateTime.TryParse(season.Data.serverNow, null, DateTimeStyles.RoundtripKind, out var sv))
                        _offset = sv.ToUniversalTime() - DateTime.UtcNow;
                }
                var social = await _game.GetSocialSummaryAsync();
                if (social.Ok) _social = social.Data;
                var friends = await _game.GetFriendsAsync();
                // The friend count changes only when a list arrives. A failed call keeps the old
                // count.
                if (friends.Ok && friends.Data?.friends != null) _friendCount = friends.Data.friends.Length;

                // _round is 1 on the first refresh, so the slow fetches happen immediately and
                // then every fifth round (1, 6, 11...).
                if (_round % 5 == 1)
                {
                    var wc = await _game.GetWcStateAsync();
                    if (wc.Ok) _wc = wc.Data;
                    var inbox = await _game.GetInboxAsync("", "all");
                    if (inbox.Ok) _inbox = inbox.Data;
                    var news = await _game.GetNewsAsync();
                    if (news.Ok) _announcements = news.Data;
                }

                // The next match for MY team, live ones first.
                _next = null;
                // With no season or no team, _next stays null from the reset above and the table
                // row is cleared below.
                if (_season != null && !string.IsNullOrEmpty(_season.myTeamId))
                {
                    // Only live or scheduled fixtures with both teams set are kept. Live sorts
                    // before scheduled, then kickoffAt is compared as ordinal text. Example:
                    // scheduled games at T18:00 and T20:00 give T18:00, but any live game wins
                    // over both.
                    var fx = await _game.GetTeamSeasonFixturesAsync(_season.myTeamId);
                    if (fx.Ok && fx.Data.matches != null)
                        _next = fx.Data.matches
                            .Where(f => (f.status == "live" || f.status == "scheduled") &&
                                        !string.IsNullOrEmpty(f.homeId) && !string.IsNullOrEmpty(f.awayId))
                            .OrderBy(f => f.status == "live" ? 0 : 1).ThenBy(f => f.kickoffAt,
                                System.StringComparer.Ordinal)
                            .FirstOrDefault();

                    // Where I am in the table. Fetched when the spot changes
                    // and every few refreshes otherwise.
                    string rowKey = _season.myLeagueKey + "|" + _season.myTier + "|" + _season.myDiv;
                    // The table is refetched when the league, tier or division changes, and on the
                    // slow rounds otherwise.
                    if (!string.IsNullOrEmpty(_season.myLeagueKey)
                        && (rowKey != (_myRowKey) || _round % 5 == 1))
                    {
                        var div = await _game.GetDivisionAsync(_season.myLeagueKey,
                            _season.myTier, _season.myDiv, "table", 0);
                        if (div.Ok)
                        {
                            // A missing table counts as empty, which leaves _myRow null. The key
                            // is stored only after success, so a failed fetch is retried on the
                            // next refresh.
                            _myRow = System.Linq.Enumerable.FirstOrDefault(
                                div.Data.table ?? System.Array.Empty<StandingRowDto>(), r => r.mine);
                            _myRowKey = rowKey;
                        }
                    }
                }
                else
                {
                    // Without a team there is no table spot, so the row and its key are cleared.
                    _myRow = null;
                    _myRowKey = "";
                }

                // Every section renders after all fetches, from the cached fields. RenderMatch and
                // RenderSeason each call OnTick at the end, so their new labels get countdown text
                // at once.
                RenderNews();
                RenderStats();
                RenderMatch();
                RenderSeason();
                RenderComps();
                RenderChatStrip();
            }
            catch (Exception) { /* keep last shown state */ }
            finally { _loading = false; }
        }

        /// <summary>
        /// A session counts as present only if it exists and has a non-empty id.
        /// </summary>
        private static bool Has(TrainingSessionDto r) => r != null && !string.IsNullOrEmpty(r.id);

        /// <summary>
        /// Draws one pip per allowed session. A running session is already counted in sessionsUsed.
        /// Example: max 3, used 2, running gives pip 0 done, pip 1 active and pip 2 empty. Not
        /// running, pips 0 and 1 are both done.
        /// </summary>
        private void RenderTraining(TrainingStateDto st)
        {
            _pips.Clear();
            int max = st != null ? st.sessionsMax : 3;
            int used = st != null ? st.sessionsUsed : 0;
            bool running = st != null && Has(st.running);
            for (int i = 0; i < max; i++)
            {
                var pip = new VisualElement();
                pip.AddToClassList("trn-pip");
                pip.EnableInClassList("trn-pip-done", i < used - (running ? 1 : 0));
                pip.EnableInClassList("trn-pip-active", running && i == used - 1);
                _pips.Add(pip);
            }

            // The run row shows only while a session runs. OnTick fills its timer and width.
            _trainRun.style.display = running ? DisplayStyle.Flex : DisplayStyle.None;

            if (st == null)
            {
                _trainStatus.text = "LOADING";
                _trainText.text = "Checking your sessions...";
            }
            else if (running)
            {
                _trainStatus.text = "IN PROGRESS";
                // While running, used equals the running session's number, hence "Session used of
                // max".
                _trainText.text = "Session " + used + " of " + max + " is running. It keeps going even if you log out.";
            }
            else if (used >= max)
            {
                _trainStatus.text = "DONE FOR TODAY";
                _trainText.text = "All " + max + " sessions are used. Rest up: recovery happens overnight.";
            }
            else
            {
                _trainStatus.text = "READY";
                _trainText.text = (max - used) + " of " + max + " sessions left today. " +
                    (st.injuryDays > 0 ? "You are injured: choose a recovery regime." : "Pick your modules and train.");
            }
            // The button text follows the same three states: running, all used, or sessions left.
            _goTraining.text = running ? "WATCH SESSION" : (used >= max ? "OPEN TRAINING" : "START TRAINING");
        }

        /// <summary>
        /// Server-aligned current time, in UTC, used by every countdown.
        /// </summary>
        private DateTime Now => DateTime.UtcNow + _offset;

        /// <summary>
        /// Runs every 500 ms and also straight after RenderMatch and RenderSeason. Each block
        /// checks its own data, so missing or unparseable times leave that label unchanged.
        /// </summary>
        private void OnTick()
        {
            // Countdown to the next kickoff.
            if (_countdown != null && _next != null && DateTime.TryParse(_next.kickoffAt, null, DateTimeStyles.RoundtripKind, out var ko))
            {
                // A live match shows the server's clock text instead of a countdown. A kickoff
                // already past that is not yet live shows STARTING.
                var diff = ko.ToUniversalTime() - Now;
                if (_next.status == "live") _countdown.text = "LIVE  " + _next.clock;
                else if (diff.TotalSeconds <= 0) _countdown.text = "STARTING...";
                else _countdown.text = Span(diff);
            }
            // Season or break countdown.
            if (_season != null && _season.notStarted
                && DateTime.TryParse(_season.seasonStartsAt, null, DateTimeStyles.RoundtripKind, out var st))
            {
                // Before the season starts, the start countdown takes priority over the phase end.
                var diff = st.ToUniversalTime() - Now;
                _seasonLeft.text = "Season " + _season.seasonNo + " starts in " + (diff.TotalSeconds <= 0 ? "a moment" : Span(diff));
            }
            else if (_season != null && DateTime.TryParse(_season.phaseEndsAt, null, DateTimeStyles.RoundtripKind, out var en))
            {
                var diff = en.ToUniversalTime() - Now;
                string tail = diff.TotalSeconds <= 0 ? "ending now" : Span(diff);
                // During the break the phase end is the next season's start, so only the prefix
                // changes.
                string prefix = _season.phase == "break" ? "Next season starts in " : "Season ends in ";
                _seasonLeft.text = prefix + tail;
            }
            // Training clock.
            if (_state == null || !Has(_state.running)) return;
            // The training timer below runs only when a running session exists and both of its
            // times parse.
            var run = _state.running;
            if (!DateTime.TryParse(run.endsAt, null, DateTimeStyles.RoundtripKind, out var ends)) return;
            if (!DateTime.TryParse(run.startedAt, null, DateTimeStyles.RoundtripKind, out var start)) return;
            // The total is at least 1 s, so equal start and end times cannot divide by zero.
            // Example: a 30 min session with 18 min left gives total 1800, left 1080, a 40% fill
            // and the text "18:00 left".
            double total = Math.Max(1d, (ends - start).TotalSeconds);
            double left = Math.Max(0d, (ends - Now).TotalSeconds);
            _trainFill.style.width = Length.Percent((float)(Math.Clamp(1d - left / total, 0d, 1d) * 100f));
            // The cast truncates, so 59.9 s left shows 00:59.
            int minutes = (int)left / 60;
            int seconds = (int)left % 60;
            _trainTimer.text = minutes.ToString("00") + ":" + seconds.ToString("00") + " left";
            // At zero a refresh fetches the finished state. While the cached session is past its
            // end, every tick asks again, and _loading keeps the calls from stacking.
            if (left <= 0 && _visible) RefreshAsync();
        }

        /// <summary>
        /// Picks the format by size. 1 d 2 h 5 m gives "1d 02h 05m" with seconds dropped, 3 h 4 m 5
        /// s gives "3:04:05", and 4 m 5 s gives "04:05".
        /// </summary>
        private static string Span(TimeSpan t)
        {
            if (t.TotalDays >= 1) return ((int)t.TotalDays) + "d " + t.Hours.ToString("00") + "h " + t.Minutes.ToString("00") + "m";
            if (t.TotalHours >= 1) return ((int)t.TotalHours) + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
            return t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
        }

        /// <summary>
        /// Rebuilds the four tiles from the cached social and season data. Every count is 0 before
        /// that data has loaded.
        /// </summary>
        private void RenderStats()
        {
            _stats.Clear();
            int mail = _social?.unreadMail ?? 0;
            // Friend requests and friend messages are summed into one badge count. The badge reads
            // "9+" above 9, and the tooltip keeps the exact sum.
            int dms = (_social?.friendRequests ?? 0) + (_social?.friendMessages ?? 0);
            int likes = _social?.likes ?? 0;
            int live = _season?.liveNow ?? 0;
            _stats.Add(Tile("MAIL", mail.ToString(), mail > 0, () => OpenInboxRequested?.Invoke()));
            // Friends, with the same red counter the nav bar uses for requests
            // and new messages so the two never disagree.
            var friendsTile = Tile("FRIENDS", _friendCount.ToString(), dms > 0,
                () => OpenFriendsRequested?.Invoke());
            if (dms > 0)
            {
                var b = UI.TeamUi.Text(dms > 9 ? "9+" : dms.ToString(), "nav-badge", "home-tile-badge");
                b.tooltip = dms + " new friend request(s) or message(s)";
                friendsTile.Add(b);
            }
            _stats.Add(friendsTile);
            _stats.Add(Tile("LIKES", likes.ToString(), false, () => OpenPlayerRequested?.Invoke()));
            _stats.Add(Tile("LIVE MATCHES", live.ToString(), live > 0, () => OpenSeasonsRequested?.Invoke()));
        }

        /// <summary>
        /// A hot tile gets an extra style class. A click plays the UI sound and then runs the
        /// action.
        /// </summary>
        private static VisualElement Tile(string key, string value, bool hot, Action click)
        {
            var tile = UI.TeamUi.Div("card", "home-tile");
            tile.EnableInClassList("home-tile-hot", hot);
            tile.Add(UI.TeamUi.Text(value, "home-tile-value"));
            tile.Add(UI.TeamUi.Text(key, "home-tile-key"));
            tile.RegisterCallback<ClickEvent>(ce => { AudioManager.Play(Sfx.UiClick, 0.6f, 1f); click?.Invoke(); });
            return tile;
        }

        /// <summary>
        /// Signature of what the match card last showed. An unchanged card is not rebuilt on each 6
        /// s refresh, which keeps its _countdown label alive between ticks.
        /// </summary>
        private string _matchSig = "";

        private void RenderMatch()
        {
            // Without a fixture, the signature holds the team, join state and phase, so the empty
            // message is redrawn when any of them changes.
            string sig = _next != null
                ? _next.id + "|" + _next.status + "|" + _next.kickoffAt
                : "none|" + _season?.myTeamId + "|" + (_season?.canJoin ?? false) + "|" + _season?.phase;
            if (sig == _matchSig) return;
            _matchSig = sig;
            _matchBody.Clear();
            // Cleared before the rebuild. In the no-match branch it stays null, so OnTick stops
            // writing a countdown.
            _countdown = null;
            if (_next == null)
            {
                _matchChip.text = "";
                // The first matching case picks the message: no season data yet, no team, no
                // league (with a hint if joining is possible), season break, and otherwise no
                // fixtures left.
                string none = _season == null ? "Loading your fixtures..."
                    : string.IsNullOrEmpty(_season.myTeamId) ? "Join a team to see your next match here."
                    : string.IsNullOrEmpty(_season.myLeagueKey) ? (_season.canJoin ? "Your team is not in a league yet. Open Seasons to enter one." : "Your team is not in a league yet.")
                    : _season.phase == "break" ? "Season break. The next fixtures appear when the new season starts."
                    : "No more matches for your team this season.";
                _matchBody.Add(UI.TeamUi.Text(none, "card-hint", "home-center"));
                return;
            }
            bool live = _next.status == "live";
            _matchChip.text = live ? "LIVE" : "UPCOMING";
            _matchChip.EnableInClassList("chip-accent", live);

            var row = UI.TeamUi.Div("home-match-row");
            row.Add(Side(_next.homeShort, _next.homeColor1, _next.homeColor2, _next.homeName, _next.homeId));
            var vs = UI.TeamUi.Div("home-vs");
            vs.Add(UI.TeamUi.Text(CompText(_next), "home-vs-comp"));
            _countdown = UI.TeamUi.Text("", "home-kickoff");
            vs.Add(_countdown);
            vs.Add(UI.TeamUi.Text(UI.SeasonUi.LocalTime(_next.kickoffAt, "ddd dd MMM  HH:mm"), "home-vs-time"));
            row.Add(vs);
            row.Add(Side(_next.awayShort, _next.awayColor1, _next.awayColor2, _next.awayName, _next.awayId));
            _matchBody.Add(row);
            // The id is copied when the card is built, so the button opens the match it shows even
            // after _next changes.
            long id = _next.id;
            var go = UI.TeamUi.Btn(live ? "WATCH LIVE" : "MATCH DETAILS",
                () => OpenMatchRequested?.Invoke(id), live ? "btn-primary" : "btn-ghost", "btn-sm", "home-btn");
            _matchBody.Add(go);
            OnTick();
        }

        /// <summary>
        /// League games show LEAGUE. Other competitions use SeasonUi's name for the competition
        /// key, followed by the stage.
        /// </summary>
        private static string CompText(Game.Contracts.FixtureBriefDto f)
            => (f.competition == "league" ? "LEAGUE" : UI.SeasonUi.CompName(f.competition).ToUpperInvariant())
               + "  -  " + f.stage.ToUpperInvariant();

        /// <summary>
        /// One team column: crest and name. The name gets an extra class when the team id matches
        /// the player's own team.
        /// </summary>
        private VisualElement Side(string shortName, string c1, string c2, string name, string teamId)
        {
            var side = UI.TeamUi.Div("home-side");
            side.Add(UI.SeasonUi.Crest(shortName, c1, c2, 0, "home-crest-logo"));
            var nm = UI.TeamUi.Text(name, "home-side-name");
            if (teamId == (_season?.myTeamId ?? "")) nm.AddToClassList("home-side-mine");
            side.Add(nm);
            return side;
        }

        /// <summary>
        /// Progress uses the break counters during the break and the season days otherwise, each
        /// divided by at least 1. Example: day 7 of 30 gives a 23.3% fill.
        /// </summary>
        private void RenderSeason()
        {
            _seasonKv.Clear();
            if (_season == null) { _seasonName.text = "Season"; _seasonChip.text = ""; return; }
            bool onBreak = _season.phase == "break";
            _seasonName.text = "Season " + _season.seasonNo;
            _seasonChip.text = onBreak
                ? "BREAK  " + _season.breakDay + " / " + _season.breakDays
                : "DAY " + _season.day + " / " + _season.daysTotal;
            float frac = onBreak
                ? (float)_season.breakDay / Mathf.Max(1, _season.breakDays)
                : (float)_season.day / Mathf.Max(1, _season.daysTotal);
            _seasonFill.style.width = Length.Percent(Mathf.Clamp01(frac) * 100f);

            KvPair("DIVISION", string.IsNullOrEmpty(_season.myPlace) ? "Not in a league" : _season.myPlace);
            // Matchday is one per three season days, rounded up and clamped to 0 to 30. Example:
            // day 7 gives 3. During the break it shows 0.
            int matchday = onBreak ? 0 : Mathf.Clamp(Mathf.CeilToInt(_season.day / 3f), 0, 30);
            KvPair("MATCHDAY", matchday + " / 30");
            // Where the club sits right now, refreshed with the rest of the tab.
            if (_myRow != null)
                KvPair("TABLE POSITION", Ordinal(_myRow.pos) + "  -  " + _myRow.points + " pts  (" + _myRow.won + "W " + _myRow.drawn + "D " + _myRow.lost + "L)");
            else KvPair("TABLE POSITION", "--");
            KvPair("TODAY", _season.matchesToday + " matches" + (_season.liveNow > 0 ? "  -  " + _season.liveNow + " live" : ""));
            var fm = UI.TeamUi.Div("kv-row");
            fm.Add(UI.TeamUi.Text("FORM", "kv-key"));
            // Recreated on each season render and stored so RefreshPlayer can update the form
            // without a full rerender.
            _formValue = UI.TeamUi.Text((_character != null ? _character.form : 0f).ToString("0.0") + " / 10", "kv-val");
            fm.Add(_formValue);
            _seasonKv.Add(fm);
            OnTick();
        }

        // "1" becomes "1st", "2" becomes "2nd" and so on, including the teens.
        private static string Ordinal(int n)
        {
            // Positions of zero or less, meaning no place yet, show "--".
            if (n <= 0) return "--";
            // 11, 12 and 13 take "th" whatever the last digit, and so do 111 to 113. Otherwise the
            // last digit decides: 21 gives 21st and 112 gives 112th.
            int mod100 = n % 100;
            if (mod100 >= 11 && mod100 <= 13) return n + "th";
            return (n % 10) switch { 1 => n + "st", 2 => n + "nd", 3 => n + "rd", _ => n + "th" };
        }

        /// <summary>
        /// Lists up to three rows: the league, the world cup once it is loaded, and either the
        /// first other competition or a placeholder. Nothing is drawn before season data arrives.
        /// </summary>
        private void RenderComps()
        {
            _compsList.Clear();
            if (_season == null) return;

            // The domestic ladder.
            if (string.IsNullOrEmpty(_season.myLeagueKey))
            {
                // Without a league, the row gets the JOIN accent only if the team can enter one.
                // Either way a click opens Seasons.
                AddComp("L", "LEAGUE",
                    _season.canJoin ? "Your team can enter a league" : "Not entered yet",
                    _season.canJoin ? "JOIN" : "-", _season.canJoin, () => OpenSeasonsRequested?.Invoke());
            }
            else
            {
                AddComp("L", "LEAGUE", _season.myPlace + (_myRow != null ? "  -  " + Ordinal(_myRow.pos) : ""), "ACTIVE", true, () => OpenSeasonsRequested?.Invoke());
            }
            if (_wc != null)
            {
                string wcSub = _wc.phaseTitle + (string.IsNullOrEmpty(_wc.myNationName) ? "" : "  -  " + _wc.myNationName);
                // The chip reads OVER once finished and SOON before any phase. Otherwise it shows
                // QUALIFIED if the player's nation qualified, or OPEN.
                string wcChip = _wc.phase == "finished" ? "OVER" : _wc.phase == "none" ? "SOON" : _wc.myNationQualified ? "QUALIFIED" : "OPEN";
                AddComp("W", _wc.name.ToUpperInvariant(), wcSub, wcChip, _wc.myNationQualified, () => OpenWorldCupRequested?.Invoke());
            }
            // The first other competition the team is in.
            int comps = 0;
            // Only the first competition from the social summary is shown.
            if (_social?.competitions != null)
                foreach (var c in _social.competitions.Take(1))
                {
                    string icon = c.kind == "tournament" ? "T" : "C";
                    AddComp(icon, UI.SeasonUi.CompName(c.key).ToUpperInvariant(), c.sub, c.status, true,
                        () => OpenSeasonsRequested?.Invoke());
                    comps++;
                }
            // The placeholder row has no click action. Its text depends on whether tournaments are
            // active this season.
            if (comps == 0)
                AddComp("T", "TOURNAMENTS AND CUPS",
                    _season.tournamentsActive ? "Not qualified this season" : "Open after the first season ends", "-", false);
        }

        /// <summary>
        /// Collects items in order: social news, up to three non-personal inbox messages, then
        /// announcements, and shows only the first three overall. Three social items therefore hide
        /// all the others.
        /// </summary>
        private void RenderNews()
        {
            _newsList.Clear();
            var items = new System.Collections.Generic.List<VisualElement>();
            // World news from the server.
            if (_social?.news != null)
                foreach (var n in _social.news)
                    items.Add(NewsItem(n.tag, n.title, n.body, ""));
            // Inbox items without a kind are tagged REPORT. Unread ones get a NEW badge.
            if (_inbox != null)
                foreach (var m in _inbox.items.Where(i => i.kind != "personal").Take(3))
                    items.Add(NewsItem(string.IsNullOrEmpty(m.kind) ? "REPORT" : m.kind.ToUpperInvariant(), m.title, m.preview, m.read ? "" : "NEW"));
            // Announcements, folded in here so the home screen is the one
            // place to read what is going on.
            if (_announcements?.items != null)
                foreach (var a in _announcements.items)
                    items.Add(NewsItem(a.tag, a.title, a.body, ""));
            if (items.Count == 0)
                _newsList.Add(UI.TeamUi.Text("Nothing new yet. Season, cup and tournament news will appear here.", "hint"));
            foreach (var it in items.Take(3)) _newsList.Add(it);
        }

        /// <summary>
        /// Builds a news row: tag, then title and body, and a badge chip only when the badge is
        /// non-empty.
        /// </summary>
        private static VisualElement NewsItem(string tag, string title, string body, string badge)
        {
            var item = new VisualElement();
            item.AddToClassList("home-news-item");
            var t = new Label(tag) { pickingMode = PickingMode.Ignore };
            t.AddToClassList("home-news-tag");
            var col = new VisualElement { pickingMode = PickingMode.Ignore };
            col.AddToClassList("home-news-text");
            var ti = new Label(title) { pickingMode = PickingMode.Ignore };
            ti.AddToClassList("home-news-title");
            var body_ = new Label(body) { pickingMode = PickingMode.Ignore };
            body_.AddToClassList("home-news-body");
            col.Add(ti);
            col.Add(body_);
            item.Add(t);
            item.Add(col);
            if (!string.IsNullOrEmpty(badge))
            {
                var b = new Label(badge) { pickingMode = PickingMode.Ignore };
                b.AddToClassList("chip");
                b.AddToClassList("chip-accent");
                item.Add(b);
            }
            return item;
        }

        // ---------------- chat ----------------

        private void BuildChatStrip()
        {
            // Built once in the constructor. Later refreshes only change the text of _stripText.
            _chatStrip.Clear();
            var left = UI.TeamUi.Div("home-chat-left");
            left.Add(UI.TeamUi.Text("WORLD CHAT", "card-label"));
            _stripText = UI.TeamUi.Text("Loading the latest messages...", "home-chat-text");
            left.Add(_stripText);
            _chatStrip.Add(left);
            _chatStrip.Add(UI.TeamUi.Btn("EXPAND", OpenChat, "btn-primary", "btn-sm", "home-chat-btn"));
        }

        private Label _stripText;

        /// <summary>
        /// Shows the last element of the social chat array, or a prompt when it is missing or
        /// empty.
        /// </summary>
        private void RenderChatStrip()
        {
            if (_stripText == null) return;
            var msgs = _social?.chat;
            if (msgs == null || msgs.Length == 0)
            {
                _stripText.text = "No messages yet. Open the chat and say hello to the world.";
                return;
            }
            var last = msgs[msgs.Length - 1];
            _stripText.text = last.name + ":  " + last.text;
        }

        private bool _chatOpen;

        /// <summary>
        /// Opening again while the window is open does nothing. The window is added with
        /// "wc-window-in", which is removed 30 ms later. CloseChat adds the class back before
        /// removing the element.
        /// </summary>
        private void OpenChat()
        {
            if (_chatOpen) return;
            _chatOpen = true;
            AudioManager.Play(Sfx.UiOpen, 0.8f, 1f);
            _chatWindow = UI.TeamUi.Div("card", "wc-window", "wc-window-in");
            var head = UI.TeamUi.Div("wc-window-head");
            var titles = UI.TeamUi.Div();
            _chatTitle = UI.TeamUi.Text("WORLD CHAT", "card-label");
            titles.Add(_chatTitle);
            titles.Add(UI.TeamUi.Text("Only the latest 100 messages are kept.", "hint", "wc-window-sub"));
            head.Add(titles);
            head.Add(UI.TeamUi.Btn("CLOSE", CloseChat, "btn-ghost", "btn-sm"));
            _chatWindow.Add(head);
            _chat = new ChatView(true, _meId, "Say something to the world...");
            // Send and react are forwarded to the server. Both reload the chat afterwards.
            _chat.SendRequested += (text, reply) => SendChatAsync(text, reply);
            _chat.ReactRequested += (id, code) => ReactAsync(id, code);
            _chat.PlayerRequested += id => ProfileRequested?.Invoke(id);
            _chatWindow.Add(_chat);
            _root.Add(_chatWindow);
            _chatWindow.schedule.Execute(() => _chatWindow?.RemoveFromClassList("wc-window-in")).ExecuteLater(30);
            LoadChatAsync();
        }

        /// <summary>
        /// The fields are cleared at once, so chat loads that finish later find _chat null and are
        /// dropped. The element itself is removed from the tree after 200 ms.
        /// </summary>
        private void CloseChat()
        {
            if (!_chatOpen) return;
            _chatOpen = false;
            AudioManager.Play(Sfx.UiClose, 0.7f, 1f);
            var win = _chatWindow;
            _chatWindow = null;
            _chat = null;
            if (win == null) return;
            win.AddToClassList("wc-window-in");
            win.schedule.Execute(() => win.RemoveFromHierarchy()).ExecuteLater(200);
        }

        private ChatView _chat;
        private Label _chatTitle;

        /// <summary>
        /// _chat is checked after the await because the window may have been closed while the
        /// request was in flight.
        /// </summary>
        private async Awaitable LoadChatAsync()
        {
            var res = await _game.GetWorldChatAsync();
            if (!res.Ok || _chat == null) return;
            _chat.Set(res.Data.messages);
        }

        /// <summary>
        /// On failure, the server's message is shown, or a generic one if it is empty. The chat
        /// reloads either way.
        /// </summary>
        private async Awaitable SendChatAsync(string text, long replyTo)
        {
            var res = await _game.SendWorldChatAsync(text, replyTo);
            if (!res.Ok)
            {
                ToastRequested?.Invoke(string.IsNullOrEmpty(res.ErrorMessage) ? "Could not send." : res.ErrorMessage);
                AudioManager.Play(Sfx.UiError, 0.6f, 1f);
            }
            await LoadChatAsync();
        }

        /// <summary>
        /// The reaction result is not checked. The reload shows whatever the server now has.
        /// </summary>
        private async Awaitable ReactAsync(long id, string code)
        {
            await _game.ReactWorldChatAsync(id, code);
            await LoadChatAsync();
        }

        /// <summary>
        /// Appends a key and value row to _seasonKv, so it belongs between RenderSeason's Clear and
        /// its end.
        /// </summary>
        private void KvPair(string k, string v, Label store = null)
        {
            var row = UI.TeamUi.Div("kv-row");
            row.Add(UI.TeamUi.Text(k, "kv-key"));
            row.Add(UI.TeamUi.Text(v, "kv-val"));
            _seasonKv.Add(row);
        }

        /// <summary>
        /// Adds a competition row with an icon, title, subtitle and chip. A row is clickable only
        /// when an action is given, and unlike the tiles it plays no sound.
        /// </summary>
        private void AddComp(string icon, string title, string sub, string chip, bool accent, Action click = null)
        {
            var comp = UI.TeamUi.Div("home-comp");
            comp.Add(UI.TeamUi.Text(icon, "home-comp-icon"));
            var txt = UI.TeamUi.Div("home-comp-text");
            txt.Add(UI.TeamUi.Text(title, "home-comp-title"));
            txt.Add(UI.TeamUi.Text(sub, "home-comp-sub"));
            comp.Add(txt);
            var ch = UI.TeamUi.Text(chip, "chip");
            if (accent) ch.AddToClassList("chip-accent");
            comp.Add(ch);
            if (click != null) comp.RegisterCallback<ClickEvent>(ce => click());
            _compsList.Add(comp);
        }
    }
}
