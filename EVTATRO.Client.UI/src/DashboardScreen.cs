/*
 * Builds and runs the main dashboard shown after login. It binds the account labels, maps each
 * menu key to a section element and a nav button, and renders the player card through Populate.
 * Sub-screens are created the first time their section is shown; training and inbox are also built
 * on short timers. Each sub-screen's events are wired back into ShowSection, OpenProfileOf,
 * OpenTeamOf, UpdateBadge or Refresh, so one screen can open another. ShowSection owns the
 * `_current` key and animates between sections, while a 15-second poll keeps the unread badge and
 * the character snapshot current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVTATRO.Client.Net;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI {

    /// <summary>
    /// Owns the shared section/nav maps and one lazily created instance of each sub-screen; every
    /// other class reaches this one only through its events or the public Refresh.
    /// </summary>
    public sealed class DashboardScreen {
        readonly VisualElement _root;
        readonly AccountDto _account;
        readonly GameApi _game;
        readonly GameDataDto _data;
        /// <summary>
        /// Latest character snapshot; Refresh replaces it, and RefreshTeamInfoAsync reads its
        /// account id for the profile request.
        /// </summary>
        CharacterDto _character;
        /// <summary>
        /// Each sub-screen stays null until its Create method runs; ShowSection tests for null to
        /// decide creation and uses `?.` so uncreated screens are skipped when visibility changes.
        /// </summary>
        HomeScreen _home;
        TrainingScreen _training;
        TeamScreen _team;
        LockerScreen _locker;
        InfoScreen _info;
        SimulationScreen _sim;
        SeasonsScreen _seasons;
        RankingsScreen _rankings;
        SupportScreen _support;
        WorldCupScreen _worldCup;
        ArenaScreen _arena;
        SocietyScreen _society;
        ProficiencyPitch _profPitch;
        /// <summary>
        /// Same RadarChart instance as `_radar`, assigned in Populate; the proficiency toggle
        /// switches its display against the pitch view.
        /// </summary>
        RadarChart _radarRef;
        InboxScreen _inbox;
        Label _badge;
        /// <summary>
        /// Keys here must match the names passed to ShowSection and the entries of Order; an
        /// unknown key makes the dictionary lookup throw.
        /// </summary>
        readonly Dictionary<string, VisualElement> _sections = new();
        /// <summary>
        /// Menu order used only to choose the slide direction; a name missing from it gets index -1
        /// and so always counts as moving back.
        /// </summary>
        static readonly string[] Order = { "home", "myplayer", "training", "team", "seasons", "worldcup", "arena",
            "match", "rankings", "locker", "society", "inbox", "info", "support" };
        readonly Dictionary<string, Button> _nav = new();
        /// <summary>
        /// Starts at "home" because the constructor builds and intros the home section directly;
        /// ShowSection returns early when asked for the section already current.
        /// </summary>
        string _current = "home";
        /// <summary>
        /// -1 means no count has been seen yet, so the first UpdateBadge call never plays the
        /// notification sound.
        /// </summary>
        int _lastUnread = -1;
        StatsPanel _statsPanel;
        RadarChart _radar;
        VisualElement _summaryHost, _conditionHost, _infoHost; Label _overallLabel, _titleLabel, _subLabel;
        AvatarView _avatar; Label _teamValue, _jerseyValue, _styleValue, _natValue;
        public event Action LogoutRequested, SwitchPlayerRequested, HelpRequested,
            SettingsRequested; // account chip -> Settings section
        /// <summary>Status message for the dashboard's top-right notification.</summary>
        public event Action<string> ToastRequested;

        /// <summary>
        /// Every element is fetched with UiUtil.Req, so the visual tree in `root` must already
        /// contain all the named elements before construction.
        /// </summary>
        public DashboardScreen(VisualElement root, AccountDto account, CharacterDto c, GameDataDto data, GameApi game) {
            _root = root; _account = account; _character = c; _data = data; _game = game;
            UiUtil.Req<Label>(_root, "avatar-text").text = account.username.Substring(0, 1).ToUpperInvariant();
            UiUtil.Req<Label>(_root, "account-name").text = account.username;
            // Shows at most the first 8 characters of the account id in upper case, e.g.
            // "a1b2c3d4e5" becomes "A1B2C3D4"; shorter ids are shown unchanged.
            string accShort = account.accountId.Length >= 8 ? account.accountId.Substring(0,8).ToUpperInvariant() : account.accountId;
            UiUtil.Req<Label>(_root, "account-id").text = "ID " + accShort;
            _badge = UiUtil.Req<Label>(_root, "inbox-badge");

            UiUtil.Req<Button>(_root, "btn-logout").clicked += () => LogoutRequested?.Invoke();
            DiscordLink.Attach(UiUtil.Req<Button>(_root, "btn-discord-side"));
            UiUtil.Req<Button>(_root, "btn-switch-player").clicked += () => SwitchPlayerRequested?.Invoke();
            UiUtil.Req<VisualElement>(_root, "account-chip").RegisterCallback<ClickEvent>(ce => SettingsRequested?.Invoke());

            // Registers every section host and nav button under the same key; some button names
            // differ from their key ("home" uses nav-dashboard, "myplayer" uses nav-player).
            _sections["home"] = UiUtil.Req<VisualElement>(_root, "section-home");
            _sections["myplayer"] = UiUtil.Req<VisualElement>(_root, "section-myplayer");
            _sections["training"] = UiUtil.Req<VisualElement>(_root, "section-training");
            _sections["inbox"] = UiUtil.Req<VisualElement>(_root, "section-inbox");
            _sections["team"] = UiUtil.Req<VisualElement>(_root, "section-team");
            _sections["locker"] = UiUtil.Req<VisualElement>(_root, "section-locker");
            _nav["locker"] = UiUtil.Req<Button>(_root, "nav-locker");
            _sections["info"] = UiUtil.Req<VisualElement>(_root, "section-info");
            _nav["info"] = UiUtil.Req<Button>(_root, "nav-info");
            _sections["seasons"] = UiUtil.Req<VisualElement>(_root, "section-seasons");
            _nav["seasons"] = UiUtil.Req<Button>(_root, "nav-seasons");
            _sections["worldcup"] = UiUtil.Req<VisualElement>(_root, "section-worldcup");
            _nav["worldcup"] = UiUtil.Req<Button>(_root, "nav-worldcup");
            _sections["arena"] = UiUtil.Req<VisualElement>(_root, "section-arena");
            _nav["arena"] = UiUtil.Req<Button>(_root, "nav-arena");
            _sections["support"] = UiUtil.Req<VisualElement>(_root, "section-support");
            _nav["support"] = UiUtil.Req<Button>(_root, "nav-support"); // Help & Support
            _sections["rankings"] = UiUtil.Req<VisualElement>(_root, "section-rankings");
            _nav["rankings"] = UiUtil.Req<Button>(_root, "nav-rankings");
            _sections["society"] = UiUtil.Req<VisualElement>(_root, "section-society");
            _nav["society"] = UiUtil.Req<Button>(_root, "nav-society");
            _sections["match"] = UiUtil.Req<VisualElement>(_root, "section-match");
            _nav["match"] = UiUtil.Req<Button>(_root, "nav-match");
            _nav["team"] = UiUtil.Req<Button>(_root, "nav-team");
            _nav["home"] = UiUtil.Req<Button>(_root, "nav-dashboard");
            _nav["myplayer"] = UiUtil.Req<Button>(_root, "nav-player");
            _nav["training"] = UiUtil.Req<Button>(_root, "nav-training");
            _nav["inbox"] = UiUtil.Req<Button>(_root, "nav-inbox");
            // Each handler passes a literal key, so adding a menu entry needs a section, a nav
            // button, a key in Order and a line here.
            _nav["home"].clicked += () => ShowSection("home");
            _nav["myplayer"].clicked += () => ShowSection("myplayer");
            _nav["training"].clicked += () => ShowSection("training");
            _nav["inbox"].clicked += () => ShowSection("inbox");
            _nav["team"].clicked += () => ShowSection("team");
            _nav["locker"].clicked += () => ShowSection("locker");
            _nav["info"].clicked += () => ShowSection("info");
            _nav["seasons"].clicked += () => ShowSection("seasons");
            _nav["match"].clicked += () => ShowSection("match");
            _nav["rankings"].clicked += () => ShowSection("rankings");
            _nav["support"].clicked += () => ShowSection("support");
            _nav["worldcup"].clicked += () => ShowSection("worldcup");
            _nav["arena"].clicked += () => ShowSection("arena");
            _nav["society"].clicked += () => ShowSection("society");

            // Sections not built yet: a single toast instead of a whole screen.
            foreach (var sg in new[] { "nav-fixtures", "nav-competitions" })
                UiUtil.Req<Button>(_root, sg).clicked += () => ToastRequested?.Invoke("This section unlocks in a future update.");

            // Populate must run first because it assigns the hosts and labels that Refresh and
            // RefreshTeamInfoAsync check; `_home` is still null during that first Refresh, so
            // HomeScreen instead receives the character in its constructor.
            Populate(c, data);
            // Replaces the "..." placeholders that Populate puts in the team and jersey cells.
            RefreshTeamInfoAsync();
            UiUtil.TrimLastMargins(_root);
            CreateHome();
            ScrollArrows.AttachAll(_root);
            // Home is the starting section and is never shown through ShowSection at startup, so
            // its entrance is played here.
            PlayIntro("home");

            // Training and inbox are built shortly after start if not visited yet.
            _root.schedule.Execute(() => { if (_training == null) CreateTraining(); }).ExecuteLater(1100);
            _root.schedule.Execute(() => { if (_inbox == null) CreateInbox(); }).ExecuteLater(1700);
            // Repeats every 15 s starting after 0.5 s; the returned awaitable is discarded, and
            // PollInboxAsync handles its own failures.
            _root.schedule.Execute(() => _ = PollInboxAsync()).Every(15000).StartingIn(500);
        }

        /// <summary>
        /// Switches sections in a fixed order: update `_current`, create the target screen if
        /// needed, start the slide, highlight the nav, set sub-screen visibility, then refresh the
        /// screens that fetch on entry.
        /// </summary>
        void ShowSection(string name) {
            if (name == _current) return;
            string from = _current;
            _current = name;
            // Creation happens after `_current` is set, so each Create method's
            // `SetVisible(_current == ...)` sees its own section as current.
            if (name == "training" && _training == null) CreateTraining();
            if (name == "inbox" && _inbox == null) CreateInbox();
            if (name == "team" && _team == null) CreateTeam();
            if (name == "locker" && _locker == null) CreateLocker();
            if (name == "info" && _info == null) CreateInfo();
            if (name == "match" && _sim == null) CreateSim();
            if (name == "seasons" && _seasons == null) CreateSeasons();
            if (name == "rankings" && _rankings == null) CreateRankings();
            if (name == "support" && _support == null) CreateSupport();
            if (name == "worldcup" && _worldCup == null) CreateWorldCup();
            if (name == "arena" && _arena == null) CreateArena();
            if (name == "society" && _society == null) CreateSociety();
            EVTATRO.Client.Audio.AudioManager.Play(EVTATRO.Client.Audio.Sfx.UiWhoosh, 0.35f);

            // The panel slides along the menu order: forward moves the content
            // out to the left, back moves it out to the right.
            bool forward = System.Array.IndexOf(Order, name) > System.Array.IndexOf(Order, from);
            string outCls = forward ? "sec-out-left" : "sec-out-right";
            string inCls = forward ? "sec-in-right" : "sec-in-left";

            // After 200 ms the old section is marked section-gone, unless the user has already
            // switched back to it, in which case it is left visible.
            var outEl = _sections[from];
            outEl.AddToClassList(outCls);
            outEl.schedule.Execute(() => {
                if (_current == from) return;
                outEl.AddToClassList("section-gone");
                outEl.RemoveFromClassList(outCls);
            }).ExecuteLater(200);

            var inEl = _sections[name];
            // After 120 ms the new section is revealed only if it is still current; the out
            // classes are removed in case it was mid-exit from a quick back-and-forth.
            inEl.schedule.Execute(() => {
                if (_current != name) return;
                inEl.RemoveFromClassList("section-hidden");
                inEl.RemoveFromClassList("sec-out-left");
                inEl.RemoveFromClassList("sec-out-right");
                inEl.AddToClassList(inCls);
                inEl.RemoveFromClassList("section-gone");
                PlayIntro(name);
                // The in class is dropped 40 ms later so the section transitions from its offset
                // start to its rest position.
                inEl.schedule.Execute(() => inEl.RemoveFromClassList(inCls)).ExecuteLater(40);
            }).ExecuteLater(120);
            // Exactly one nav button carries nav-item-active: the one whose key equals `name`.
            foreach (var kv in _nav) kv.Value.EnableInClassList("nav-item-active", kv.Key == name);
            _home?.SetVisible(name == "home");
            _team?.SetVisible(name == "team");
            _locker?.SetVisible(name == "locker");
            _info?.SetVisible(name == "info");
            _sim?.SetVisible(name == "match");
            _seasons?.SetVisible(name == "seasons");
            _rankings?.SetVisible(name == "rankings");
            _support?.SetVisible(name == "support");
            _worldCup?.SetVisible(name == "worldcup");
            _arena?.SetVisible(name == "arena");
            _society?.SetVisible(name == "society");
            _inbox?.SetVisible(name == "inbox");
            // `_training` and `_inbox` are non-null here because the creation step above runs for
            // those names first.
            if (name == "training") _training.RefreshAsync();
            if (name == "inbox") _inbox.RefreshAsync();
            // The player page re-reads team and jersey from the server on each visit.
            if (name == "myplayer") _ = RefreshTeamInfoAsync();
        }

        /// <summary>
        /// Home loads its layout from a UXML resource, unlike most other sections whose screens
        /// build their own content into a cleared host.
        /// </summary>
        void CreateHome() {
            var host = _sections["home"];
            Instantiate("EVTATRO/UI/Home", host);
            _home = new HomeScreen(host, _game, _data, _character, _account.accountId);
            _home.OpenTrainingRequested += () => ShowSection("training");
            _home.OpenPlayerRequested += () => ShowSection("myplayer");
            _home.OpenInboxRequested += () => ShowSection("inbox");
            // ShowSection creates the inbox before SetTab runs, so the friends tab is selected on
            // a live screen.
            _home.OpenFriendsRequested += () => { ShowSection("inbox"); _inbox?.SetTab("friends"); };
            _home.OpenSeasonsRequested += () => ShowSection("seasons");
            _home.OpenWorldCupRequested += () => ShowSection("worldcup");
            // ShowSection creates `_sim` before WatchFixture is called, so the match id is not
            // lost on a first visit.
            _home.OpenMatchRequested += id => { ShowSection("match"); _sim?.WatchFixture(id); };
            _home.ProfileRequested += OpenProfileOf;
            _home.ToastRequested += t => ToastRequested?.Invoke(t);
            UiUtil.TrimLastMargins(host);
            ScrollArrows.AttachAll(host);
        }

        /// <summary>
        /// Clears the host, then clones the named UXML asset from Resources into it; if the asset
        /// is missing it logs an error and returns the host left empty.
        /// </summary>
        static VisualElement Instantiate(string resource, VisualElement host) {
            host.Clear();
            var asset = Resources.Load<VisualTreeAsset>(resource);
            if (asset == null) { Debug.LogError("[EVTATRO] Missing " + resource); return host; }
            asset.CloneTree(host);
            return host;
        }

        void CreateTraining() {
            var host = _sections["training"];
            Instantiate("EVTATRO/UI/Training", host);
            _training = new TrainingScreen(host, _game, _data);
            // Training results feed back into the player card and the unread badge.
            _training.CharacterChanged += Refresh;
            _training.UnreadChanged += UpdateBadge;
            _training.ToastRequested += t => ToastRequested?.Invoke(t);
            ScrollArrows.AttachAll(host);
        }

        void CreateInbox() {
            var host = _sections["inbox"];
            Instantiate("EVTATRO/UI/Inbox", host);
            _inbox = new InboxScreen(host, _game, _account.accountId);
            _inbox.UnreadChanged += UpdateBadge;
            _inbox.ToastRequested += t => ToastRequested?.Invoke(t);
            _inbox.ProfileRequested += OpenProfileOf;
            // Social changes trigger an immediate poll instead of waiting for the next 15-second
            // tick.
            _inbox.SocialChanged += () => _ = PollInboxAsync(); // keep social counts fresh
            ScrollArrows.AttachAll(host);
        }

        /// <summary>
        /// Called from ShowSection after `_current` is updated, so SetVisible receives true on the
        /// first visit.
        /// </summary>
        void CreateSeasons() { var host = _sections["seasons"]; host.Clear();
            _seasons = new SeasonsScreen(host, _game, _data);
            _seasons.ToastRequested += t => ToastRequested?.Invoke(t);
            _seasons.OpenMatchRequested += id => { ShowSection("match"); _sim?.WatchFixture(id); };
            _seasons.TeamRequested += OpenTeamOf;            _seasons.PlayerRequested += OpenProfileOf;
            _seasons.SetVisible(_current == "seasons"); }

        void CreateArena() { var host = _sections["arena"]; host.Clear();
            _arena = new ArenaScreen(host, _game, _account.accountId);
            _arena.ToastRequested += t => ToastRequested?.Invoke(t);
            // Arena matches open through WatchArena, while season and world-cup matches use
            // WatchFixture.
            _arena.OpenMatchRequested += id => { ShowSection("match"); _sim?.WatchArena(id); };
            _arena.SetVisible(_current == "arena"); }

        void CreateWorldCup() { var host = _sections["worldcup"]; host.Clear();
            _worldCup = new WorldCupScreen(host, _game, _data, _account.accountId);
            _worldCup.ToastRequested += t => ToastRequested?.Invoke(t);
            _worldCup.OpenMatchRequested += id => { ShowSection("match"); _sim?.WatchFixture(id); };
            _worldCup.PlayerRequested += OpenProfileOf;
            // Compose opens the inbox with the recipient's id and name and an empty third
            // argument.
            _worldCup.ComposeRequested += (id, nm) => { ShowSection("inbox"); _inbox?.OpenCompose(id, nm, ""); };
            _worldCup.InboxMayHaveChanged += () => _ = PollInboxAsync();
            _worldCup.SetVisible(_current == "worldcup"); }

        void CreateSupport() { var host = _sections["support"]; host.Clear();
            _support = new SupportScreen(host, _game);
            _support.ToastRequested += t => ToastRequested?.Invoke(t);
            _support.SetVisible(_current == "support"); }

        /// <summary>
        /// Shows a player profile inside the team section, with a back action to the section the
        /// user came from; empty or null ids are ignored.
        /// </summary>
        void OpenProfileOf(string id) {
            if (string.IsNullOrEmpty(id)) return;
            // Captured before ShowSection overwrites `_current`. Example: from "rankings" the back
            // action returns to rankings, and from "team" no back action is passed.
            string from = _current;                                // back target is the previous section
            ShowSection("team");
            _team?.OpenPlayerProfile(id, from == "team" ? null : () => ShowSection(from));
        }

        void OpenTeamOf(string id) {
            if (string.IsNullOrEmpty(id)) return;
            // Same flow as OpenProfileOf, but it opens a team page instead of a player profile.
            string from = _current;
            ShowSection("team");
            _team?.OpenTeamPageExternal(id, from == "team" ? null : () => ShowSection(from));
        }

        void CreateRankings() {
            var host = _sections["rankings"]; host.Clear();
            _rankings = new RankingsScreen(host, _game);
            _rankings.PlayerRequested += OpenProfileOf;
            _rankings.TeamRequested += OpenTeamOf;
            _rankings.SetVisible(_current == "rankings");
        }

        void CreateSociety() { var host = _sections["society"]; host.Clear();
            _society = new SocietyScreen(host, _game);
            _society.ToastRequested += t => ToastRequested?.Invoke(t);
            _society.PlayerRequested += id => OpenProfileOf(id);
            _society.SetVisible(_current == "society"); }

        void CreateSim() {
            var host = _sections["match"]; host.Clear();
            _sim = new SimulationScreen(host, _game, _data);
            _sim.ToastRequested += t => ToastRequested?.Invoke(t);
            // Back from the match viewer always lands on seasons, whatever section opened the
            // match.
            _sim.BackRequested += () => ShowSection("seasons");
            _sim.TeamRequested += OpenTeamOf;
            _sim.FullProfileRequested += id => OpenProfileOf(id);
            _sim.SetVisible(_current == "match");
        }
        void CreateInfo() { var host = _sections["info"]; host.Clear();
            _info = new InfoScreen(host, _game, _data);    _info.SetVisible(_current == "info"); }
        void CreateLocker() { var host = _sections["locker"]; host.Clear();
            _locker = new LockerScreen(host, _game, _data);
            _locker.ToastRequested += t => ToastRequested?.Invoke(t);
            _locker.SetAccount(_account.accountId);
            _locker.CharacterChanged += c => Refresh(c);
            _locker.SetVisible(_current == "locker"); }
        void CreateTeam() { var host = _sections["team"]; host.Clear();
            // The final `false` argument is passed to TeamScreen as written.
            _team = new TeamScreen(host, _game, _data, _account.accountId, false);
            _team.ToastRequested += t => ToastRequested?.Invoke(t);
            _team.InboxMayHaveChanged += () => _ = PollInboxAsync();
            _team.ComposeRequested += (id, nm) => { ShowSection("inbox"); _inbox?.OpenCompose(id, nm, ""); };
            _team.SetVisible(_current == "team"); }

        /// <summary>
        /// Plays the notify sound only when a previous count is known, the count rose and the
        /// preference allows it: 3 to 5 plays, 5 to 2 does not. Counts above 99 show "99+", and
        /// zero or below hides the badge.
        /// </summary>
        void UpdateBadge(int unread) {
            if (_lastUnread >= 0 && unread > _lastUnread && UiPrefs.NotifySound)
                EVTATRO.Client.Audio.AudioManager.Play(EVTATRO.Client.Audio.Sfx.UiNotify, 0.8f);
            _lastUnread = unread;
            _badge.text = unread > 99 ? "99+" : unread.ToString();
            _badge.EnableInClassList("nav-badge-hidden", unread <= 0);
        }

        /// <summary>Background check so the unread badge and friend-request
        /// counts stay current even when the inbox is not the open menu.</summary>
        async Awaitable PollInboxAsync() {
            // Any exception is swallowed and the next 15-second tick tries again; a failed inbox
            // result returns before the training fetch runs.
            try {
                // Only the unread count from this response is used here.
                var r = await _game.GetInboxAsync("", "all");
                if (!r.Ok) return;
                UpdateBadge(r.Data.unread);
                var t = await _game.GetTrainingStateAsync();
                // Re-renders the card from the server character so changes made elsewhere show up
                // without a manual refresh.
                if (t.Ok && t.Data.character != null) Refresh(t.Data.character);
            } catch { } // next tick retries
        }

        /// <summary>True for any element rendered inside one of the overlay
        /// popups (profile, team page, inbox modal, world-cup window); those
        /// keep their own fade animation and are skipped here.</summary>
        static bool InsidePopup(VisualElement e) {
            // Walks from the element itself up through every ancestor to the root, returning true
            // at the first popup class it finds.
            for (var x = e; x != null; x = x.parent)
                if (x.ClassListContains("pf-modal") || x.ClassListContains("tm-overlay")
                    || x.ClassListContains("wc-window") || x.ClassListContains("pf-panel"))
                    return true;
            return false;
        }

        /// <summary>Plays the menu-page entrance: every card of the shown section
        /// rises and fades in one after the next, so flipping menus builds the
        /// page up rather than snapping its content in.</summary>
        void PlayIntro(string section) {
            var cards = new List<VisualElement>();
            // Collects every element with class "card" in the section, including summary cards
            // added by AddSummary, and skips those inside popups.
            _sections[section].Query<VisualElement>(className: "card").ForEach(c => {
                if (InsidePopup(c)) return;   // popups run their own intro
                cards.Add(c);
            });
            for (int i = 0; i < cards.Count; i++) {
                var c = cards[i];
                c.AddToClassList("card-in");
                // Staggered release: card 0 at 80 ms, card 3 at 290 ms, and cards 10 and beyond
                // all at 780 ms, so long pages do not wait indefinitely.
                c.schedule.Execute(() => c.RemoveFromClassList("card-in"))
                    .ExecuteLater(80 + Math.Min(i, 10) * 70);
            }
        }

        /// <summary>
        /// Falls back to the raw code when the nation list has no match.
        /// </summary>
        static string Nation(GameDataDto data, string code) {
            var n = data.nations.FirstOrDefault(x => x.code == code);
            return n == null ? code : n.name;
        }

        /// <summary>
        /// Builds the player card once: it adds stage layers, chips and info cells to hosts without
        /// clearing them, and later updates go through Refresh instead.
        /// </summary>
        void Populate(CharacterDto c, GameDataDto data) {
            var posObj = data.positions.FirstOrDefault(p => p.code == c.position);
            string posFull = posObj != null ? posObj.name : c.position;
            var posColor = posObj != null ? Palette.GroupColor(posObj.group) : Palette.Accent;
            // Uses the real name when the nickname is blank or whitespace.
            string nick = string.IsNullOrWhiteSpace(c.nickname) ? c.name : c.nickname;

            _titleLabel = UiUtil.Req<Label>(_root, "dash-title");
            _subLabel = UiUtil.Req<Label>(_root, "dash-sub");
            _titleLabel.text = "WELCOME, " + nick.ToUpperInvariant();
            _subLabel.text = (posFull + "  |  " + Nation(data, c.nationality) + "  |  Age " + c.age)
                .ToUpperInvariant();

            // Stage: spot and pitch behind, the avatar, then HUD brackets and
            // scan line over everything.
            var stage = UiUtil.Req<VisualElement>(_root, "dash-avatar-stage");
            var ground = new VisualElement { pickingMode = PickingMode.Ignore };
            ground.AddToClassList("stage-spot");
            // Insertion indices 0 to 4 set the stacking from back to front: spot, pitch, avatar,
            // brackets, then scan line.
            stage.Insert(0, ground);              // spot first: behind the model
            stage.Insert(1, new PitchBackdrop()); // pitch image over the spot
            _avatar = new AvatarView { ShowHud = true };
            _avatar.SetAppearance(c.gender == "female", c.skinTone, c.eyeColor, c.hairStyle, c.hairColor);
            _avatar.SetLook(c.look);
            _avatar.SetBody(c.heightCm, c.weightKg);
            _avatar.AddToClassList("avatar-fill");
            stage.Insert(2, _avatar);
            stage.Insert(3, new HudBrackets());
            stage.Insert(4, new ScanLine());
            LookStage.Apply(stage, c.look);

            var chip = UiUtil.Req<Label>(_root, "dp-pos");
            chip.text = c.position;
            chip.style.backgroundColor = posColor;
            _overallLabel = UiUtil.Req<Label>(_root, "dp-overall");
            _overallLabel.text = c.overall.ToString();
            UiUtil.Req<Label>(_root, "dp-name").text = c.name;
            // Shows a single space when there is no nickname; otherwise the nickname in quotes.
            UiUtil.Req<Label>(_root, "dp-nick").text = string.IsNullOrWhiteSpace(c.nickname) ? " " : "\"" + c.nickname + "\"";

            var chips = UiUtil.Req<VisualElement>(_root, "dp-chips");
            // Order matters: Refresh finds the position chip at index 0 and the nationality chip
            // at index 1.
            chips.Add(UiUtil.Chip(posFull.ToUpperInvariant(), posColor));
            chips.Add(UiUtil.Chip(c.nationality + "  " + Nation(data, c.nationality).ToUpperInvariant(), null));

            // Player info grid.
            _infoHost = UiUtil.Req<VisualElement>(_root, "dp-info");
            AddInfo(_infoHost, "AGE", c.age.ToString());
            AddInfo(_infoHost, "FOOT", Cap(c.preferredFoot));
            AddInfo(_infoHost, "HEIGHT", c.heightCm + " cm  -  " + c.heightType);
            AddInfo(_infoHost, "WEIGHT", c.weightKg + " kg  -  " + c.weightType);
            AddInfo(_infoHost, "BACKGROUND", c.backgroundName);
            AddInfo(_infoHost, "PERSONALITY", c.personalityName);
            // The returned value labels are kept so Refresh and RefreshTeamInfoAsync can rewrite
            // them in place.
            _styleValue = AddInfo(_infoHost, "PLAYSTYLE", c.playstyleName);
            _teamValue = AddInfo(_infoHost, "TEAM", "...");
            _jerseyValue = AddInfo(_infoHost, "JERSEY NUMBER", "...");
            // Nationality last: flag + name
            var natCell = new VisualElement(); natCell.AddToClassList("info-cell");
            var key = new Label("NATIONALITY"); key.AddToClassList("info-key");
            var nat = c.nationality;
            var row = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.Center } };
            row.Add(NationPicker.FlagElement(nat, "flag"));
            var natName = _natValue = new Label(Nation(data, nat)) { style = { marginLeft = 8 } };
            natName.AddToClassList("info-val"); row.Add(natName);
            natCell.Add(key); natCell.Add(row);
            _infoHost.Add(natCell);

            // Summary + condition
            _summaryHost = UiUtil.Req<VisualElement>(_root, "dp-summary");
            _conditionHost = UiUtil.Req<VisualElement>(_root, "dp-condition");

            // Right: stats panel + radar
            _statsPanel = new StatsPanel(data, null);
            UiUtil.Req<VisualElement>(_root, "dp-stats-host").Add(_statsPanel);
            _radar = new RadarChart(data);
            _radar.SetAccent(posColor);
            var radarHost = UiUtil.Req<VisualElement>(_root, "dp-radar-host");
            radarHost.Add(_radar); _radarRef = _radar;
            AttachProficiencyToggle(radarHost);
            // Runs last because it needs `_summaryHost`, `_statsPanel`, `_radar`, `_avatar` and
            // `_profPitch` to be set.
            Refresh(c);
        }

        async Awaitable RefreshTeamInfoAsync() {
            // Returns early if Populate has not created the team label yet.
            if (_teamValue == null || _character == null) return;
            // Always from the server: local copies go stale (roles, renames).
            try {
                // Looks up the profile by the character's account id; a failed result leaves the
                // current text as it is.
                var pr = await _game.GetPlayerProfileAsync(_character.accountId);
                if (!pr.Ok) return;
                var pp = pr.Data;
                if (string.IsNullOrEmpty(pp.teamId)) {
                    _teamValue.text = "No team"; _jerseyValue.text = "-"; return;
                }
                // Appends a role suffix for "captain" or "vice"; any other role adds nothing.
                string star = pp.teamRole == "captain" ? "  (Captain)"
                            : pp.teamRole == "vice" ? "  (Vice-captain)" : "";
                _teamValue.text = pp.teamName + star;
                // A jersey of zero or below shows "Not assigned".
                _jerseyValue.text = pp.jersey > 0 ? "#" + pp.jersey : "Not assigned";
            } catch (Exception) { /* keep what is shown */ }
        }

        /// <summary>
        /// The single re-render path for the player card; it is ignored until Populate has set
        /// `_summaryHost`, and it is called by training, the locker, the poll and Populate.
        /// </summary>
        public void Refresh(CharacterDto c) {
            if (c == null || _summaryHost == null) return;
            _character = c;
            var posObj = _data.positions.FirstOrDefault(p => p.code == c.position);
            // Position maxStats act as the ceiling for the bars and radar; for an unknown position
            // the character's own stats are used as the ceiling.
            var eff = posObj != null ? posObj.maxStats : c.stats;
            if (posObj != null) {
                // Position-dependent labels and colours follow the current position.
                var col = Palette.GroupColor(posObj.group);
                var chip = _root.Q<Label>("dp-pos");
                if (chip != null) { chip.text = c.position; chip.style.backgroundColor = col; }
                var sub = _root.Q<Label>("dash-sub");
                if (sub != null) sub.text = (posObj.name + "  |  " + Nation(_data, c.nationality) + "  |  Age " + c.age)
                    .ToUpperInvariant();
                var chips = _root.Q<VisualElement>("dp-chips");
                // The position chip is tinted with the group colour as text and the same colour at
                // 0.14 alpha as background.
                if (chips != null && chips.childCount > 0 && chips[0] is Label posChip) {
                    posChip.text = posObj.name.ToUpperInvariant();
                    posChip.style.color = col;
                    posChip.style.backgroundColor = new Color(col.r, col.g, col.b, 0.14f);
                }
                _radar?.SetAccent(col);
            }
            _profPitch?.SetData(ProficiencyEntries(c));
            _overallLabel.text = c.overall.ToString();
            // The locker changes the playstyle and the nationality too.
            _styleValue.text = c.playstyleName;
            _natValue.text = Nation(_data, c.nationality);
            // Updates the nationality chip only if at least two chips exist and the second one is
            // a Label.
            if (_root.Q<VisualElement>("dp-chips") is { childCount: > 1 } natChips && natChips[1] is Label natChip)
                natChip.text = c.nationality + "  " + Nation(_data, c.nationality).ToUpperInvariant();
            // The restroom changes the look and the colours.
            _avatar.SetAppearance(c.gender == "female", c.skinTone, c.eyeColor, c.hairStyle, c.hairColor);
            _avatar.SetLook(c.look);
            LookStage.Apply(_root.Q<VisualElement>("dash-avatar-stage"), c.look);
            _home?.RefreshPlayer(c);

            _summaryHost.Clear();
            // With an unknown position the summary stays empty after the Clear above.
            if (posObj != null) {   // no summary rows for an unknown position
                AddSummary(_summaryHost, "OVERALL", c.overall, c.maxOverall, Palette.Hex("#F5C451"));
                // Each group shows the character's group total against the position's maximum for
                // that group.
                foreach (var g in new[] { "physical", "technical", "cognitive" })
                    AddSummary(_summaryHost, g.ToUpperInvariant(), StatsPanel.GroupTotal(_data, g, c.stats),
                        StatsPanel.GroupTotal(_data, g, posObj.maxStats), Palette.GroupColor(g));
            }
            UiUtil.TrimLastMargins(_summaryHost);
            ConditionStrip.Build(_conditionHost, c);
            // Exact values are passed on only when they line up one to one with `stats`; otherwise
            // null.
            var exact = c.statsExact != null && c.statsExact.Length == c.stats.Length ? c.statsExact : null;
            _statsPanel.SetValues(c.stats, eff, exact);
            // The radar is told when the position belongs to the GK group.
            _radar.SetValues(c.stats, eff, posObj != null && posObj.group == "GK", exact);
        }

        /// <summary>
        /// Produces one entry per position in `data.positions` order; missing values default to 0
        /// and missing caps to 100. An entry is trainable when value + 0.05 is below its cap, e.g.
        /// 99.9 with cap 100 is trainable but 99.96 is not.
        /// </summary>
        public static ProficiencyEntryDto[] ProficiencyEntries(GameDataDto data, string position,
                                                               float[] values, int[] caps) {
            var list = new ProficiencyEntryDto[data.positions.Length];
            for (int i = 0; i < list.Length; i++) {
                var p = data.positions[i];
                float v = values != null && i < values.Length ? values[i] : 0f;
                int cap = caps != null && i < caps.Length ? caps[i] : 100;
                list[i] = new ProficiencyEntryDto { code = p.code, name = p.name,
                    group = p.group, value = v, cap = cap,
                    isPrimary = p.code == position, trainable = v + 0.05f < cap };
            }
            return list;
        }

        /// <summary>
        /// Instance overload that reads position, proficiency and caps from the character.
        /// </summary>
        ProficiencyEntryDto[] ProficiencyEntries(CharacterDto c) =>
            ProficiencyEntries(_data, c.position, c.proficiency, c.proficiencyCaps);

        /// <summary>
        /// Adds a two-button switch to the radar's parent card, replacing its title; the attribute
        /// web starts active and the proficiency pitch starts hidden.
        /// </summary>
        void AttachProficiencyToggle(VisualElement radarHost) {
            var host = radarHost.parent;
            var title = host.Q<Label>(className: "card-title");
            if (title != null) title.style.display = DisplayStyle.None; // the toggle replaces it
            _profPitch = new ProficiencyPitch();
            _profPitch.style.display = DisplayStyle.None;
            radarHost.Add(_profPitch);

            var sw = new VisualElement();
            sw.AddToClassList("pf-switch");
            var web = new Button { text = "ATTRIBUTE WEB" };
            var prof = new Button { text = "PROFICIENCY" };
            web.AddToClassList("pf-switch-btn"); web.AddToClassList("pf-switch-on");
            prof.AddToClassList("pf-switch-btn");
            web.clicked += () => {
                web.AddToClassList("pf-switch-on"); prof.RemoveFromClassList("pf-switch-on");
                _radarRef.style.display = DisplayStyle.Flex; _profPitch.style.display = DisplayStyle.None;
            };
            prof.clicked += () => {
                prof.AddToClassList("pf-switch-on"); web.RemoveFromClassList("pf-switch-on");
                _radarRef.style.display = DisplayStyle.None; _profPitch.style.display = DisplayStyle.Flex;
            };
            sw.Add(web); sw.Add(prof);
            // Placed first in the card so it sits where the hidden title was.
            host.Insert(0, sw);
        }

        /// <summary>
        /// Upper-cases only the first character, e.g. "left" becomes "Left"; null or empty input is
        /// returned unchanged.
        /// </summary>
        static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>
        /// Appends a key/value cell and returns the value label; an empty or null value shows "-".
        /// </summary>
        static Label AddInfo(VisualElement host, string key, string value) {
            var cell = new VisualElement(); cell.AddToClassList("info-cell");
            var k = new Label(key); k.AddToClassList("info-key");
            var v = new Label(string.IsNullOrEmpty(value) ? "-" : value); v.AddToClassList("info-val");
            cell.Add(k); cell.Add(v); host.Add(cell);
            return v;
        }

        /// <summary>
        /// The "card" class makes PlayIntro animate these summary blocks along with the rest of the
        /// section.
        /// </summary>
        static void AddSummary(VisualElement host, string title, int current, int max, Color color) {
            var card = new VisualElement(); card.AddToClassList("card"); card.AddToClassList("summary-card");
            card.Add(UiUtil.SummaryBlock(title, current, max, color));
            host.Add(card);
        }
    }
}
