/*
 * Builds and drives the player locker screen: a header wallet with coin, position-kit and visa-kit
 * counts, a tab strip, and one view per tab, of which only the selected one is displayed. The
 * locker tab's playstyle, position and nationality columns are rebuilt from a progression state
 * fetched from GameApi, both on demand and by an 8-second timer while the screen is visible. Each
 * mutating action (use playstyle, change position, change nationality) sets a shared busy flag,
 * stores the progression state the server returns, re-reads the character and then re-renders.
 * Position and nationality changes use a two-click confirm whose armed state clears itself after 4
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>Player locker: wallet at the top; tabs for the locker (playstyles, position, nationality), playstyles, personality, career, awards, store and restroom.</summary>
    public sealed class LockerScreen
    {
        private readonly VisualElement _root;
        private readonly GameApi _game;
        private readonly GameDataDto _data;
        /// <summary>
        /// Last progression state from the server; it stays null until the first successful
        /// refresh, and every Render method reads it without a null check.
        /// </summary>
        private ProgressionStateDto _state;
        /// <summary>
        /// _busy blocks overlapping mutating calls and pauses the timer refresh, _loading stops a
        /// second RefreshAsync from starting while one is in flight, and _visible gates the timer.
        /// </summary>
        private bool _visible, _busy, _loading;
        /// <summary>
        /// Position code the player has picked to preview, or null for none; it is kept distinct
        /// from the current position, so clicking the current chip clears it.
        /// </summary>
        private string _selectedPosition;
        /// <summary>
        /// True after the first click on the change-position button, until the second click, a
        /// failed or finished change, or the 4-second timeout.
        /// </summary>
        private bool _confirmArmed;
        private Label _coins, _kits;
        private Label _sub;
        private CareerView _career;
        private AwardsView _awardsView;
        private PersonalityView _persView;
        private PlaystylesView _styleView;
        private StoreModel _storeModel;
        private StoreView _storeView;
        private RestroomView _restroomView;
        private VisualElement _lkBody;
        private string _accountId;
        private VisualElement _styles;
        private VisualElement _positions;
        private VisualElement _store;
        private VisualElement _nationBox;
        private NationPicker _nationPicker;
        /// <summary>
        /// Same two-click arming as the position change, but for the change-nationality button.
        /// </summary>
        private bool _nationArmed;
        private Label _visas;
        public event System.Action<string> ToastRequested;
        /// <summary>Fired when the character has been re-read after a change.</summary>
        public event System.Action<CharacterDto> CharacterChanged;
        public void SetAccount(string accountId) { _accountId = accountId; }
        /// <summary>
        /// Switching tabs toggles each tab button's highlight and each view's display by matching
        /// keys, so a key must exist in both dictionaries to work fully.
        /// </summary>
        private void ShowLockerTab(string key)
        {
            _lkTab = key;
            foreach (var b in _lkTabs) { b.Value.EnableInClassList("tm-tab-on", b.Key == key); }
            foreach (var v in _lkViews) { bool on = v.Key == key; v.Value.style.display = on ? DisplayStyle.Flex : DisplayStyle.None; if (on) { SeasonUi.AnimateIn(v.Value); } }
            // Each content tab reloads on every switch rather than once, so returning to a tab
            // shows fresh data.
            if (key == "career") _ = _career.LoadAsync(_accountId);
            if (key == "awards") _ = _awardsView.LoadAsync(_accountId);
            if (key == "personality") _ = _persView.LoadAsync();
            if (key == "playstyles") _ = _styleView.LoadAsync();
            if (key == "store") _storeView.Show();
            if (key == "restroom") _restroomView.Show();
            if (key == "locker") _ = RefreshAsync();
        }
        private string _lkTab = "locker";
        private readonly System.Collections.Generic.Dictionary<string, Button> _lkTabs = new System.Collections.Generic.Dictionary<string, Button>();
        private readonly System.Collections.Generic.Dictionary<string, VisualElement> _lkViews = new System.Collections.Generic.Dictionary<string, VisualElement>();

        /// <summary>
        /// Nation chosen in the picker but not yet applied; empty means no pending choice, so the
        /// picker follows the character's nationality.
        /// </summary>
        private string _pickedNation = "";

        public LockerScreen(VisualElement root, GameApi game, GameDataDto data)
        {
            _root = root;
            _game = game;
            _data = data;
            Build();
            // The timer fires every 8000 ms for the screen's lifetime but only refreshes while the
            // screen is visible and no change request is running.
            _root.schedule.Execute(() =>
            {
                if (_visible && !_busy) { _ = RefreshAsync(); }
            }).Every(8000);
        }

        /// <summary>
        /// Showing the screen triggers an immediate refresh; hiding it only stops the timer from
        /// refreshing.
        /// </summary>
        public void SetVisible(bool v) { _visible = v; if (v) { _ = RefreshAsync(); } }
        private void Toast(string t) { ToastRequested?.Invoke(t); }

        private void Build()
        {
            _root.AddToClassList("lk-root");

            // Header with the wallet at the top.
            var header = Div("tm-header");
            var left = Div();
            left.Add(Text("PLAYER LOCKER", "kicker"));
            left.Add(Text("LOCKER", "dash-title"));
            _sub = Text("Playstyles, position and nationality, the store and the restroom", "dash-sub");
            left.Add(_sub);
            header.Add(left);

            // Wallet labels start at "0" and are filled by Render once progression data arrives.
            var wallet = Div("lk-wallet");
            var coin = Div("lk-coin");
            wallet.Add(coin);
            var bal = Div();
            _coins = Text("0", "lk-coins");
            bal.Add(_coins);
            bal.Add(Text("COINS", "tm-mini-key"));
            wallet.Add(bal);
            var kit = Div("lk-kits");
            _kits = Text("0", "lk-kits-num");
            kit.Add(_kits);
            kit.Add(Text("POSITION KITS", "tm-mini-key"));
            wallet.Add(kit);
            var visaBox = Div("lk-kits");
            _visas = Text("0", "lk-kits-num");
            visaBox.Add(_visas);
            visaBox.Add(Text("VISA KITS", "tm-mini-key"));
            wallet.Add(visaBox);
            header.Add(wallet);
            _root.Add(header);

            var body = Div("lk-body");
            _lkBody = body;

            // LEFT column: playstyle grid.
            var styleCol = Div("card", "lk-col");
            styleCol.Add(Text("PLAYSTYLES", "card-label"));
            styleCol.Add(Text("Choose the playstyle you use in matches. More unlock through training.", "hint"));
            var styleScroll = TeamUi.Scroll("lk-scroll");
            _styles = Div();
            styleScroll.Add(_styles);
            styleCol.Add(styleScroll);
            body.Add(styleCol);

            // RIGHT column: position proficiency + change.
            var posCol = Div("card", "lk-col", "lk-col-wide");
            posCol.Add(Text("POSITION", "card-label"));
            posCol.Add(Text("Changing position uses one Position Kit. Skills above the new position's maximum are reduced.", "hint"));
            _positions = Div("lk-positions");
            posCol.Add(_positions);
            body.Add(posCol);

            // Nationality column.
            var nationCol = Div("card", "lk-col");
            _nationBox = Div("lk-nation");
            nationCol.Add(_nationBox);
            body.Add(nationCol);

            // Views of the other tabs.
            _career = new CareerView(_game);
            _awardsView = new AwardsView(_game);
            _persView = new PersonalityView(_game);
            _styleView = new PlaystylesView(_game, _data);
            _storeModel = new StoreModel(_game);
            // Store failures surface through the same toast event as the locker's own messages.
            _storeModel.Failed += Toast;
            // Keeps the coin label in step with store purchases between progression refreshes; it
            // skips the update while the store has no state.
            _storeModel.Changed += () => { if (_storeModel.State != null) _coins.text = _storeModel.State.coins.ToString("N0"); };
            _storeView = new StoreView(_storeModel, Toast);
            // The restroom gets a callback that re-reads the character, since what it does can
            // alter character values.
            _restroomView = new RestroomView(_storeModel, Toast, () => _ = ReloadCharacterAsync());

            // Keys here must match the tab definitions below so ShowLockerTab can pair each button
            // with its view.
            _lkViews["locker"] = body;
            _lkViews["personality"] = _persView.Root;
            _lkViews["playstyles"] = _styleView.Root;
            _lkViews["store"] = _storeView.Root;
            _lkViews["restroom"] = _restroomView.Root;
            _lkViews["career"] = _career.Root;
            _lkViews["awards"] = _awardsView.Root;
            // Tab strip in tm-* style.
            var tabs = Div("tm-tabs");
            foreach (var defn in new[] { ("locker", "LOCKER"), ("playstyles", "PLAYSTYLES"),
                    ("personality", "PERSONALITY"), ("career", "CAREER"),
                    ("awards", "AWARDS"), ("store", "STORE"), ("restroom", "RESTROOM") })
            {
                // Copying the key into a local gives each button's closure its own value.
                string key = defn.Item1;
                var b = new Button(() => ShowLockerTab(key));
                b.AddToClassList("tm-tab"); b.Add(Text(defn.Item2, "tm-tab-text"));
                _lkTabs[key] = b;
                tabs.Add(b);
            }
            _root.Add(tabs);
            // Every tab view is attached to the root up front; visibility is handled purely by
            // display toggling in ShowLockerTab.
            _root.Add(_styleView.Root);
            _root.Add(_storeView.Root);
            _root.Add(_restroomView.Root);
            _root.Add(_persView.Root);
            _root.Add(_career.Root);
            _root.Add(_awardsView.Root);
            _root.Add(body);
            // Selecting the locker tab last hides all other views and starts the first progression
            // load.
            ShowLockerTab("locker");
            // Carousels show arrows.
            ScrollArrows.AttachAll(_root);
        }

        private static VisualElement Div(params string[] cls) => TeamUi.Div(cls);
        private static Label Text(string t, params string[] cls) => TeamUi.Text(t, cls);

        /// <summary>
        /// Fetches progression and re-renders the locker columns; a failed response or an exception
        /// leaves the previous state and UI untouched.
        /// </summary>
        public async Awaitable RefreshAsync()
        {
            if (_loading) return;
            _loading = true;
            try
            {
                var r = await _game.GetProgressionAsync();
                if (!r.Ok) return;
                _state = r.Data;
                // If the server now reports the previewed position as the current one, the preview
                // is dropped so the detail panel returns to "YOUR POSITION".
                if (_selectedPosition != null && _selectedPosition == _state.position) _selectedPosition = null;
                Render();
            }
            catch (Exception) { }
            finally { _loading = false; }
        }

        /// <summary>
        /// Returns null for a code missing from the static game data; callers then show the raw
        /// code instead of a name.
        /// </summary>
        private PositionDto Pos(string code) => _data.positions.FirstOrDefault(p => p.code == code);

        private void Render()
        {
            _coins.text = _state.coins.ToString("N0");
            _kits.text = _state.positionKits.ToString();
            _visas.text = _state.visaKits.ToString();
            RenderStyles();
            RenderPositions();
            RenderNationality();
        }

        private static Color RarityColor(string rarity)
        {
            // Only "rare" and "uncommon" have their own colours; common and any other value share
            // the default.
            switch (rarity) { case "rare": return Palette.Hex("#F5C451"); case "uncommon": return Palette.Hex("#3DA5FF"); default: return Palette.Hex("#B58CFF"); }
        }

        /// <summary>Rarity tier for the focus art: 0 common, 1 unique, 2 uncommon, 3 unique uncommon, 4 rare.</summary>
        private static int Tier(string rarity, string scope)
        {
            // For example rarity "uncommon" with scope "unique" gives 3, while "rare" gives 4
            // whatever the scope.
            if (rarity == "rare") return 4;
            if (rarity == "uncommon") return scope == "unique" ? 3 : 2;
            return scope == "unique" ? 1 : 0;
        }

        private void RenderStyles()
        {
            _styles.Clear();
            // Only active and owned playstyles get rows; the active one is marked and the others
            // offer a USE button.
            var owned = _state.playstyles.Where(s => s.status == "active" || s.status == "owned").ToList();
            if (owned.Count == 0)
                _styles.Add(Text("No playstyle unlocked yet.", "hint"));

            int anim = 0;
            foreach (var s in owned)
            {
                Color rc = RarityColor(s.rarity);
                var row = Div("lk-style");
                row.EnableInClassList("lk-style-active", s.status == "active");
                // Playstyles that do not fit the current position are dimmed and their USE button
                // is disabled, but they stay listed.
                row.EnableInClassList("lk-style-dim", !s.fitsPosition);
                row.style.borderLeftColor = rc;

                var art = new FocusArt { pickingMode = PickingMode.Ignore };
                art.AddToClassList("lk-style-art");
                // The art background is the rarity colour with each channel scaled to 14%, so a
                // channel of 1.0 becomes 0.14, with full opacity.
                art.style.backgroundColor = new Color(rc.r * 0.14f, rc.g * 0.14f, rc.b * 0.14f, 1);
                art.SetPlaystyle(rc, 100f, Tier(s.rarity, s.scope));
                row.Add(art);

                var info = Div("lk-style-info");
                info.Add(Text(s.name, "lk-style-name"));
                var meta = Div("tm-row");
                meta.Add(TeamUi.Chip2(s.rarity.ToUpperInvariant()));
                meta.Add(TeamUi.Chip2(s.scope.ToUpperInvariant()));
                info.Add(meta);
                if (!s.fitsPosition)
                    info.Add(Text("Not usable at your position", "tm-meta", "tm-meta-flat"));
                row.Add(info);

                if (s.status == "active")
                {
                    row.Add(Text("ACTIVE", "chip", "chip-accent", "lk-active"));
                }
                else
                {
                    // Copied to a local so each USE button's closure sends its own playstyle id.
                    string id = s.id;
                    var use = TeamUi.Btn("USE", () => _ = UseStyleAsync(id), "btn-primary", "btn-sm", "lk-use");
                    use.SetEnabled(s.fitsPosition);
                    row.Add(use);
                }
                // Stagger the slide-in so the list assembles one row at a time.
                row.AddToClassList("lk-in");
                // Row n loses the entry class after 30 + n*60 ms, so rows 0, 1 and 2 settle at 30,
                // 90 and 150 ms.
                row.schedule.Execute(() => row.RemoveFromClassList("lk-in"))
                    .ExecuteLater(30 + anim * 60);
                anim++;
                _styles.Add(row);
            }

            // Only styles in training with more than 0.05 progress are shown, so barely started
            // ones stay hidden.
            var training = _state.playstyles.Where(s => s.status == "training" && s.progress > 0.05f).ToList();
            if (training.Count > 0)
            {
                _styles.Add(Text("IN TRAINING", "tm-mini-key", "lk-section"));
                foreach (var s in training)
                {
                    var pr = Div("lk-training");
                    pr.Add(Text(s.name, "lk-training-name"));
                    var track = Div("tm-count-track");
                    var fill = Div("tm-count-fill");
                    // Progress is a percentage; the bar width is clamped to 0..100 while the label
                    // shows the raw value to one decimal, for example 42.37 as "42.4%".
                    fill.style.width = Length.Percent(Mathf.Clamp(s.progress, 0f, 100f));
                    track.Add(fill);
                    pr.Add(track);
                    pr.Add(Text(s.progress.ToString("0.0") + "%", "tm-meta", "tm-meta-flat"));
                    _styles.Add(pr);
                }
            }
        }

        private void RenderPositions()
        {
            _positions.Clear();
            var current = Pos(_state.position);

            // One block per group, its positions side by side, each marked with the group colour.
            foreach (string group in new[] { "FWD", "MID", "DEF", "GK" })
            {
                var row = Div("lk-group");
                row.Add(Text(group, "lk-group-label"));
                var chips = Div("lk-chips");
                foreach (var p in _state.proficiency.Where(p => p.group == group))
                {
                    Color gc = Palette.GroupColor(group);
                    string code = p.code;
                    var chip = new Button(() =>
                    {
                        // Clicking the current position clears the preview and clicking another
                        // selects it; any armed confirm is cancelled and the chips redraw.
                        _selectedPosition = code == _state.position ? null : code;
                        _confirmArmed = false;
                        RenderPositions();
                    });
                    chip.AddToClassList("lk-chip");
                    chip.EnableInClassList("lk-chip-current", code == _state.position);
                    chip.EnableInClassList("lk-chip-on", code == _selectedPosition);
                    chip.style.borderBottomColor = gc;
                    var codeLabel = Text(p.code, "lk-chip-code");
                    codeLabel.pickingMode = PickingMode.Ignore;
                    // The percentage is rounded to a whole number for the chip, while the detail
                    // panel shows one decimal.
                    var pct = Text(Mathf.RoundToInt(p.value) + "%", "lk-chip-pct");
                    pct.pickingMode = PickingMode.Ignore;
                    pct.style.color = gc;
                    chip.Add(codeLabel); chip.Add(pct);
                    chips.Add(chip);
                }
                row.Add(chips);
                _positions.Add(row);
            }

            var detail = Div("lk-detail");
            if (_selectedPosition == null)
            {
                detail.Add(Text("YOUR POSITION", "tm-mini-key"));
                detail.Add(Text(current != null ? current.name : _state.position, "lk-detail-title"));
                detail.Add(Text("Pick another position above to see what changing would do.", "hint"));
            }
            else
            {
                var target = Pos(_selectedPosition);
                var character = _game.Character;
                int above = 0;
                // Counts the skills that would be cut: stats are compared index by index up to the
                // shorter array, so stats [80, 60] against maxima [70, 70] give 1; with no
                // character, target or stats the count stays 0.
                if (character != null && target != null && character.stats != null)
                    for (int i = 0; i < character.stats.Length && i < target.maxStats.Length; i++)
                        if (character.stats[i] > target.maxStats[i]) above++;
                var proficiency = _state.proficiency.First(p => p.code == _selectedPosition);

                detail.Add(Text("CHANGE POSITION TO", "tm-mini-key"));
                detail.Add(Text(target != null ? target.name : _selectedPosition, "lk-detail-title"));
                detail.Add(Text("Your proficiency there: " + proficiency.value.ToString("0.0") + "%  (it becomes the 100% position)", "lk-line"));
                detail.Add(Text(above == 0
                    ? "No skill is above the new maximum: your skills stay as they are."
                    : above + " skill(s) are above the new maximum and will be reduced to it.",
                    above == 0 ? "lk-line" : "lk-line-warn"));
                detail.Add(Text("Proficiency in every position is limited again by the new position.", "lk-line"));

                // The button is enabled only with at least one kit, no training session running
                // and no request in flight; the label tells which case applies, kit shortage
                // first.
                bool hasKit = _state.positionKits > 0;
                string btnLabel = !hasKit ? "NEEDS A POSITION KIT"
                    : (_confirmArmed ? "CLICK AGAIN TO CONFIRM" : "CHANGE POSITION (1 KIT)");
                // When armed, the button switches to the danger style and asks for a second click.
                var btn = TeamUi.Btn(btnLabel, () => OnChangeClicked(), _confirmArmed ? "btn-danger" : "btn-primary", "btn-block");
                btn.SetEnabled(hasKit && !_state.trainingRunning && !_busy);
                btn.style.marginTop = 10;
                detail.Add(btn);
                if (_state.trainingRunning)
                    detail.Add(Text("Wait for your training session to finish first.", "lk-line-warn"));
                if (!hasKit)
                    detail.Add(Text("Buy a Position Kit in the store.", "hint"));
            }
            _positions.Add(detail);
        }

        private async Awaitable UseStyleAsync(string id)
        {
            // Shares the busy flag with the position and nationality changes, so only one mutating
            // request runs at a time.
            if (_busy) return;
            _busy = true;
            try
            {
                var r = await _game.SetPlaystyleAsync(id);
                if (!r.Ok) { Toast(r.ErrorMessage); return; }
                // The server response is the new progression state, so it replaces _state without
                // a separate refresh.
                _state = r.Data;
                Toast("Playstyle changed.");
                // The skill sliders and the overall read the active playstyle, so the character has to be re-read.
                await ReloadCharacterAsync();
                Render();
            }
            finally { _busy = false; }
        }

        /// <summary>Rebuild the NATIONALITY box.</summary>
        private void RenderNationality()
        {
            _nationBox.Clear();
            string current = _game.Character != null ? _game.Character.nationality : "";
            _nationBox.Add(Text("NATIONALITY", "card-label"));
            _nationBox.Add(Text("A Visa Kit changes the nation your player represents, also in the World Cup. You cannot change it while you are in a World Cup squad.", "hint"));
            // The picker is built once; its arrows keep the selection, the country card outside it
            // stays put while you flick through them.
            if (_nationPicker == null)
            {
                // The picker is created and wired on the first render only; later renders re-add
                // the same instance.
                _nationPicker = new NationPicker(_data.nations);
                // Picking a nation stores it, cancels any armed confirm and redraws the box so the
                // button label follows the pick.
                _nationPicker.Changed += code => { _pickedNation = code; _nationArmed = false; RenderNationality(); };
                _ = LoadNationCountsAsync();
            }
            // Without a pending pick, the picker is moved back to the character's current
            // nationality.
            if (string.IsNullOrEmpty(_pickedNation)) _nationPicker.SetValue(current, false);
            _nationBox.Add(_nationPicker);

            // A change is pending only when a nation is picked and it differs from the current
            // one; the label checks that first, then the visa kit count, then the armed state.
            bool changing = !string.IsNullOrEmpty(_pickedNation) && _pickedNation != current;
            bool hasKit = _state.visaKits > 0;
            string btnLabel = !changing ? "CHOOSE ANOTHER NATION"
                : !hasKit ? "NEEDS A VISA KIT"
                : (_nationArmed ? "CLICK AGAIN TO CONFIRM" : "CHANGE NATIONALITY (1 KIT)");
            var btn = TeamUi.Btn(btnLabel, OnNationClicked, _nationArmed ? "btn-danger" : "btn-primary", "btn-block");
            btn.SetEnabled(changing && hasKit && !_busy);
            btn.style.marginTop = 10;
            _nationBox.Add(btn);
        }

        /// <summary>
        /// Loads how many players each nation has and hands the counts to the picker; on failure or
        /// missing data the picker gets no counts.
        /// </summary>
        private async Awaitable LoadNationCountsAsync()
        {
            var counts = await _game.GetNationCountsAsync();
            if (!counts.Ok || counts.Data?.nations == null) return;
            var d = new Dictionary<string, int>();
            // If a nation code repeats, the last entry's count wins.
            foreach (var n in counts.Data.nations) d[n.code] = n.players;
            _nationPicker?.SetCounts(d);
        }

        private void OnNationClicked()
        {
            // First click arms and redraws; the scheduled check disarms after 4000 ms only if no
            // second click or change has already cleared the armed state.
            if (!_nationArmed)
            {
                _nationArmed = true;
                RenderNationality();
                _nationBox.schedule.Execute(() => { if (_nationArmed) { _nationArmed = false; RenderNationality(); } }).ExecuteLater(4000);
                return;
            }
            _ = ChangeNationalityAsync(_pickedNation);
        }

        private async Awaitable ChangeNationalityAsync(string code)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                var r = await _game.ChangeNationalityAsync(code);
                // The armed state is cleared whatever the outcome; on failure the box is redrawn
                // so the button shows its unarmed label again.
                _nationArmed = false;
                if (!r.Ok) { Toast(r.ErrorMessage); RenderNationality(); return; }
                _state = r.Data;
                // Clearing the pick lets the next render sync the picker to the character's
                // nationality.
                _pickedNation = "";
                Toast("Nationality changed.");
                await ReloadCharacterAsync();
                Render();
            }
            finally { _busy = false; }
        }

        private void OnChangeClicked()
        {
            // The first click arms and redraws the button, with a 4000 ms timeout that disarms
            // only if still armed; a second click inside that window sends the change.
            if (_selectedPosition == null) return;
            if (!_confirmArmed) { _confirmArmed = true; RenderPositions(); _positions.schedule.Execute(() => { if (_confirmArmed) { _confirmArmed = false; RenderPositions(); } }).ExecuteLater(4000); return; }
            _ = ChangePositionAsync(_selectedPosition);
        }

        private async Awaitable ChangePositionAsync(string code)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                var r = await _game.ChangePositionAsync(code);
                _confirmArmed = false;
                // On failure the error is shown and the panel redrawn so the button leaves its
                // confirm state; the preview is kept.
                if (!r.Ok) { Toast(r.ErrorMessage); RenderPositions(); return; }
                _state = r.Data;
                // On success the preview is dropped, so the detail panel shows the new position as
                // current.
                _selectedPosition = null;
                Toast("Position changed.");
                // The character is updated too: maxed stats come down to the new position maximum.
                await ReloadCharacterAsync();
                Render();
            }
            finally { _busy = false; }
        }

        /// <summary>Re-reads the player's character so skill values match the balance in force.</summary>
        private async Awaitable ReloadCharacterAsync()
        {
            // Listeners get the character only when the load succeeds; on failure nothing is
            // raised.
            var r = await _game.LoadMyCharacterAsync();
            if (r.Ok) CharacterChanged?.Invoke(r.Data);
        }
    }
}
