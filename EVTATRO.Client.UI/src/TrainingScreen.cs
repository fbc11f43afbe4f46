/*
 * Runs the training page. It builds module cards from the static catalog, adds proficiency and
 * playstyle focus modules fetched from the server, lets the player fill ordered session slots by
 * dragging or clicking, and shows a preview computed by the server. The selection lives in
 * _selected, and every change to it goes through OnSelectionChanged, which redraws the slots, the
 * card markings and the preview. RefreshAsync loads the training state first and then the
 * progression data that rebuilds the focus modules; ApplyState redraws the day, the session pips
 * and the run list, and clears the selection when a session ends. A 250 ms scheduled tick animates
 * the running session against server time and, once the end time passes, polls the server until
 * the session is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Game.Contracts;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;

namespace EVTATRO.Client.UI
{
    // ====================================================================
    // The training page: sessions of up to five modules in ordered slots.
    // Players drag modules (or tap one) into the slots, or pick a single
    // whole-session regime; the session preview shows condition changes,
    // warnings and a skill report rendered from the server's data.
    // ====================================================================
    public sealed class TrainingScreen
    {
        private static readonly Color Muted = new Color(0.55f, 0.62f, 0.75f);

        /// <summary>
        /// Page root. Every Req lookup starts here, and the drag ghost is added to it so it floats
        /// above the grid.
        /// </summary>
        private readonly VisualElement _root;
        private readonly GameApi _game;
        private readonly GameDataDto _data;
        /// <summary>
        /// Catalog part of the game data, kept for modulesPerSession (slot count) and
        /// slotEfficiency (per-slot percentage).
        /// </summary>
        private readonly TrainingCatalogDto _cat;

        // Catalog. The catalog's categories plus two server-driven ones:
        // proficiency focuses (from the player's roster position) and
        // playstyle focuses (only playstyles still on offer). Focus modules
        // are "special" (they take the whole session, like recovery) and
        // are refetched on every refresh.
        private readonly List<TrainingCategoryDto> _categories = new List<TrainingCategoryDto>();
        /// <summary>
        /// Every module that can be shown, focus modules included; a module's position here is the
        /// index BuildCard gets. _byId mirrors this list, so anything removed here must also be
        /// removed there.
        /// </summary>
        private readonly List<TrainingModuleDto> _modules = new List<TrainingModuleDto>();
        /// <summary>
        /// Filled only by RebuildFocusModules for focus modules the server marks untrainable.
        /// PlaceInSlot turns the stored reason into a toast instead of placing the module, and
        /// BuildFocusCard uses it for the locked style and tooltip.
        /// </summary>
        private readonly Dictionary<string, string> _locked = new Dictionary<string, string>();   // id -> reason
        /// <summary>
        /// Display data for each focus module, keyed by the same "PROF:" or "STYLE:" id as the
        /// module. BuildCard only draws a focus card when an entry exists here.
        /// </summary>
        private readonly Dictionary<string, FocusInfo> _focus = new Dictionary<string, FocusInfo>();
        /// <summary>
        /// Last successful progression snapshot; it is replaced only when a fetch succeeds with
        /// data.
        /// </summary>
        private ProgressionStateDto _prog;

        /// <summary>
        /// Built only by RebuildFocusModules; carries what a focus card needs beyond the module
        /// DTO.
        /// </summary>
        private sealed class FocusInfo
        {
            public string Kind;      // "proficiency" or "playstyle"
            public float Value;      // current %
            public float Cap;        // proficiency limit (100 for playstyles)
            public string Group;     // attribute group (proficiency) or rarity (playstyle)
            public string Subtitle;  // e.g. "OFFENSE" or "RARE  UNIQUE"
            public Color Color;
            public int Tier;         // playstyle tier 0..4
            public int SessionsLeft;
        }
        private readonly Dictionary<string, TrainingModuleDto> _byId = new Dictionary<string, TrainingModuleDto>();
        /// <summary>
        /// One card per module id, kept across tab switches. LayoutGrid detaches cards and re-adds
        /// the current tab's cards to fresh rows instead of building new ones.
        /// </summary>
        private readonly Dictionary<string, VisualElement> _cards = new Dictionary<string, VisualElement>();
        /// <summary>
        /// Tab buttons by category id, replaced wholesale each time BuildTabs runs.
        /// </summary>
        private readonly Dictionary<string, Button> _tabs = new Dictionary<string, Button>();
        /// <summary>
        /// One element per session slot, created once by BuildSlots; list index equals slot
        /// position, which SlotAt and RefreshSlots rely on.
        /// </summary>
        private readonly List<VisualElement> _slotEls = new List<VisualElement>();
        /// <summary>
        /// Module ids, filled from index 0 with no gaps, so entry i is what slot i shows. A special
        /// module is always the only entry.
        /// </summary>
        private readonly List<string> _selected = new List<string>();   // slot order

        // Panel references.
        private VisualElement _grid, _slots, _preview, _running, _runList, _pips, _ringHost, _gridScroll;
        private Label _sub, _sessionText, _timer, _timerSub, _message, _tabHint, _orderHint;
        private Button _start, _clear, _devNext;
        private ProgressRing _ring;

        /// <summary>
        /// Id of the tab on screen; RebuildFocusModules uses it to re-mark the tab and lay the grid
        /// out again.
        /// </summary>
        private string _category;
        /// <summary>
        /// Last training state from the server, null until the first success. PlaceInSlot and
        /// RefreshSlots treat null as allowing training.
        /// </summary>
        private TrainingStateDto _state;
        /// <summary>
        /// Server clock minus local UTC clock, added to DateTime.UtcNow in OnTick; for example a
        /// server 5 s ahead gives +5 s. An unparsable serverNow keeps the previous value.
        /// </summary>
        private TimeSpan _serverOffset = TimeSpan.Zero;
        /// <summary>
        /// True while StartAsync waits for the server; blocks drag starts, placement and a second
        /// start.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Guards OnTick so only one PollUntilCompleteAsync loop runs at a time.
        /// </summary>
        private bool _polling;
        /// <summary>
        /// Incremented for each preview request; a response that comes back with an older token is
        /// dropped.
        /// </summary>
        private int _previewToken;
        /// <summary>
        /// Whether the previous ApplyState saw a running session, so the next one can detect the
        /// switch from running to finished.
        /// </summary>
        private bool _wasRunning;
        /// <summary>
        /// Handle of the repeating 250 ms OnTick schedule set up in the constructor.
        /// </summary>
        private IVisualElementScheduledItem _timerTick;

        // Drag and drop state.
        private string _dragId;
        private bool _dragging;
        /// <summary>
        /// Slot under the dragged pointer, or -1 for none; compared against so the hover sound
        /// plays only when the slot changes.
        /// </summary>
        private int _lastHoverSlot = -1;
        /// <summary>
        /// Pointer-down position in panel coordinates, used for the 8 px drag threshold.
        /// </summary>
        private Vector2 _downPos;
        /// <summary>
        /// Floating label that follows the pointer during a drag; null at all other times.
        /// </summary>
        private VisualElement _ghost;

        // ------------------------------------------------------------ events
        public event Action<CharacterDto> CharacterChanged;
        public event Action<int> UnreadChanged;
        public event Action<string> ToastRequested;
        public event Action OpenInboxRequested;

        // --------------------------------------------------------- lifecycle
        public TrainingScreen(VisualElement root, GameApi game, GameDataDto data)
        {
            _root = root;
            _game = game;
            _data = data;
            // All catalog data (categories, modules, slot count, slot efficiency) comes from this
            // object.
            _cat = data.training;

            // Catalog, plus the two focus categories.
            _categories.AddRange(_cat.categories);
            // The two focus categories come after the catalog's, so _categories[0] (the default
            // tab) is still a catalog category. They start with no modules until
            // RebuildFocusModules adds them.
            _categories.Add(new TrainingCategoryDto { id = "PROFICIENCY", label = "Proficiency", color = "#F5C451", special = true });
            _categories.Add(new TrainingCategoryDto { id = "PLAYSTYLE", label = "Playstyles", color = "#B58CFF", special = true });
            _modules.AddRange(_cat.modules);
            // Index by id; if the catalog repeated an id, the last module with it wins.
            foreach (TrainingModuleDto m in _modules) { _byId[m.id] = m; }

            // Each lookup names an element of the page layout; the fields below keep them for
            // later redraws.
            _grid = root.Req<VisualElement>("trn-grid");
            _gridScroll = root.Req<VisualElement>("trn-grid-scroll");
            _slots = root.Req<VisualElement>("trn-slots");
            _preview = root.Req<VisualElement>("trn-preview");
            _running = root.Req<VisualElement>("trn-running");
            _runList = root.Req<VisualElement>("trn-run-list");
            _pips = root.Req<VisualElement>("trn-pips");
            _ringHost = root.Req<VisualElement>("trn-ring-host");
            _sub = root.Req<Label>("trn-sub");
            _sessionText = root.Req<Label>("trn-session-text");
            _timer = root.Req<Label>("trn-timer");
            _timerSub = root.Req<Label>("trn-timer-sub");
            _message = root.Req<Label>("trn-message");
            _tabHint = root.Req<Label>("trn-tab-hint");
            _orderHint = root.Req<Label>("trn-order-hint");
            _start = root.Req<Button>("trn-start");
            _clear = root.Req<Button>("trn-clear");
            _devNext = root.Req<Button>("trn-dev-next");

            // The ring is stretched over its host with zero absolute offsets. Inserting it at
            // index 0 draws it first, behind the host's other children.
            _ring = new ProgressRing();
            _ring.style.position = Position.Absolute;
            _ring.style.left = 0;
            _ring.style.top = 0;
            _ring.style.right = 0;
            _ring.style.bottom = 0;
            _ringHost.Insert(0, _ring);

            _devNext.style.display = DisplayStyle.None;   // shown from the state response in dev mode
            // The discard starts the async call without awaiting it, so the click handler returns
            // at once.
            _devNext.clicked += () => _ = DevNextDayAsync();

            _start.clicked += () => _ = StartAsync();
            // Clearing is ignored while a session runs, matching the disabled state RefreshSlots
            // gives the button.
            _clear.clicked += () => { if (!IsRunning) { _selected.Clear(); OnSelectionChanged(); } };

            // Order matters: LayoutGrid inside SelectCategory looks cards up in _cards, so tabs
            // and cards must exist first, and RefreshSlots needs the slot elements from
            // BuildSlots.
            BuildTabs();
            BuildCards();
            BuildSlots();
            SelectCategory(_categories[0].id);
            RefreshSlots();
            RefreshPreview();

            // OnTick returns at once when no session is running, so the tick can stay scheduled
            // for the life of the page.
            _timerTick = root.schedule.Execute(OnTick).Every(250);
            UiUtil.TrimLastMargins(root);
        }

        // ------------------------------------------------------------ state
        private static bool Has(TrainingSessionDto r) => r != null && !string.IsNullOrEmpty(r.id);

        private bool IsRunning => Has(_state?.running);

        // One tab per category, with its module count.
        private void BuildTabs()
        {
            // Rebuilt from scratch each time. Counts are taken at build time, which is why
            // RebuildFocusModules calls this again once the focus modules change.
            VisualElement tabs = _root.Req<VisualElement>("trn-tabs");
            tabs.Clear();
            _tabs.Clear();
            foreach (TrainingCategoryDto c in _categories)
            {
                // Per-iteration copy of the id, so each tab's click handler selects its own
                // category.
                string id = c.id;
                int count = _modules.Count(m => m.category == id);
                Button tab = new Button();
                tab.AddToClassList("trn-tab");
                var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                dot.AddToClassList("trn-tab-dot");
                dot.style.backgroundColor = Palette.Hex(c.color);
                var lbl = new Label(c.label.ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
                lbl.AddToClassList("trn-tab-label");
                var cnt = new Label(count.ToString()) { pickingMode = PickingMode.Ignore };
                cnt.AddToClassList("trn-tab-count");
                tab.Add(dot);
                tab.Add(lbl);
                tab.Add(cnt);
                tab.clicked += () => SelectCategory(id);
                tabs.Add(tab);
                _tabs[id] = tab;
            }
        }

        /// <summary>
        /// Marks the tab, lays out that category's cards and sets the hint text. First throws if
        /// the id is not a known category, so callers pass ids from _categories.
        /// </summary>
        private void SelectCategory(string id)
        {
            _category = id;
            foreach (var kv in _tabs)
            {
                kv.Value.EnableInClassList("trn-tab-active", kv.Key == id);
            }
            LayoutGrid(id);
            // Special is true for the two focus categories and for any catalog category the server
            // flags, which the hint treats as recovery regimes.
            bool special = _categories.First(c => c.id == id).special;
            _tabHint.text = id == "PROFICIENCY"
                ? "Proficiency training takes the whole session (90 min). Pick one position. Progress is slow and capped by your position."
                : id == "PLAYSTYLE"
                    ? "Playstyle training takes the whole session (90 min). A playstyle unlocks at 100%. Your condition decides the progress."
                    : special ? "Recovery regimes take the whole session. Pick one on its own." : "Drag a card into a slot, or click it to add it to the next free slot.";
        }

        /// <summary>
        /// Also called after RebuildFocusModules has removed the old focus cards from _cards, so
        /// focus modules get fresh cards built from the new data.
        /// </summary>
        private void BuildCards()
        {
            int i = 0;
            // Cards that already exist are kept; only new modules get a card,
            // while the index still counts every module.
            foreach (TrainingModuleDto m in _modules.ToList())
            {
                if (_cards.ContainsKey(m.id)) { i++; continue; }
                _cards[m.id] = BuildCard(m, i++);
                WireCard(_cards[m.id], m.id);
            }
        }

        // Proficiency focuses are compact cards laid out 5 per row; recovery
        // regimes get 2 big cards per row, everything else 4 per row.
        private void LayoutGrid(string category)
        {
            // Both focus tabs count as compact layouts, but only PROFICIENCY gets five per row and
            // the compact card class; PLAYSTYLE uses four per row and normal cards.
            bool compactLayout = category == "PROFICIENCY" || category == "PLAYSTYLE";
            bool big = _categories.First(c => c.id == category).special && !compactLayout;
            // Example: 7 playstyle modules at 4 per row give rows = ceil(7/4) = 2, with 4 cards in
            // the first row and 3 cards plus 1 spacer in the second.
            int perRow = big ? 2 : (category == "PROFICIENCY" ? 5 : 4);
            List<TrainingModuleDto> shown = _modules.Where(m => m.category == category).ToList();

            // The focus categories render a note when nothing is listed.
            if (compactLayout && shown.Count == 0)
            {
                // Before the first progression fetch no proficiency modules exist yet, hence the
                // loading text; an empty playstyle list means everything is unlocked.
                foreach (VisualElement vc in _cards.Values) { vc.RemoveFromHierarchy(); }
                _grid.Clear();
                var note = new Label(category == "PLAYSTYLE"
                    ? "No more playstyles to train. Every trainable playstyle is already unlocked."
                    : "Loading proficiency...");
                note.AddToClassList("hint");
                _grid.Add(note);
                return;
            }

            // Cards are detached from their old rows so each can join a new row; Clear then
            // discards the old rows.
            foreach (VisualElement c in _cards.Values) { c.RemoveFromHierarchy(); }
            _grid.Clear();
            int rows = Mathf.CeilToInt((float)shown.Count / perRow);
            for (int row = 0; row < rows; row++)
            {
                var rowEl = new VisualElement();
                rowEl.AddToClassList("trn-grid-row");
                for (int k = 0; k < perRow; k++)
                {
                    // Flat index into the shown list; the break stops the last row at the end of
                    // the list.
                    int idx = row * perRow + k;
                    if (idx >= shown.Count) { break; }
                    VisualElement card = _cards[shown[idx].id];
                    // Both classes are set on every layout because the same card objects are
                    // reused each time.
                    card.EnableInClassList("mod-card-big", big);
                    card.EnableInClassList("mod-card-compact", category == "PROFICIENCY");
                    rowEl.Add(card);
                }
                // Pad the row with invisible cells so the cards the row
                // does have keep their width instead of stretching to fill
                // the row when there are fewer than perRow of them.
                for (int pad = rowEl.childCount; pad < perRow; pad++)
                {
                    var spacer = new VisualElement { pickingMode = PickingMode.Ignore };
                    spacer.AddToClassList("mod-card-spacer");
                    rowEl.Add(spacer);
                }
                _grid.Add(rowEl);
            }
            UiUtil.TrimLastMargins(_grid);
        }

        /// <summary>
        /// PRO and SEMI_PRO have their own colours; any other level, null included, gets the
        /// default.
        /// </summary>
        private static Color LevelColor(string level)
        {
            switch (level)
            {
                case "PRO": return Palette.Hex("#F5C451");
                case "SEMI_PRO": return Palette.Hex("#3DA5FF");
                default: return Palette.Hex("#8B9DC0");
            }
        }

        /// <summary>
        /// HARD and MEDIUM have their own colours; any other intensity, such as EASY, gets the
        /// default.
        /// </summary>
        private static Color IntensityColor(string i)
        {
            switch (i)
            {
                case "HARD": return Palette.Hex("#FF5C6E");
                case "MEDIUM": return Palette.Hex("#F5C451");
                default: return Palette.Hex("#00E676");
            }
        }

        private static string LevelText(string l) => l == "SEMI_PRO" ? "SEMI PRO" : l;

        /// <summary>
        /// Focus modules that have display data get the focus card; every other module, including a
        /// focus module without a FocusInfo entry, gets the generic card.
        /// </summary>
        private VisualElement BuildCard(TrainingModuleDto m, int index)
        {
            if (m.kind == "FOCUS" && _focus.TryGetValue(m.id, out FocusInfo fi))
            {
                return BuildFocusCard(m, index, fi);
            }
            Color accent = Palette.Hex(m.color);
            var card = new VisualElement();
            card.AddToClassList("mod-card");
            if (m.special) { card.AddToClassList("mod-card-special"); }
            // Top border in the module colour at 55% opacity; the art background below is the same
            // colour scaled to 16% brightness.
            card.style.borderTopColor = new Color(accent.r, accent.g, accent.b, 0.55f);

            var art = new ModuleArt { pickingMode = PickingMode.Ignore };
            // The third argument is index * 0.37, so neighbouring cards pass different values to
            // the art.
            art.Set(m.motif, accent, index * 0.37f);
            art.AddToClassList("mod-art");
            art.style.backgroundColor = new Color(accent.r * 0.16f, accent.g * 0.16f, accent.b * 0.16f, 1f);
            card.Add(art);

            var body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("mod-body");
            var title = new Label(m.displayName) { pickingMode = PickingMode.Ignore };
            title.AddToClassList("mod-title");
            body.Add(title);

            var chips = new VisualElement { pickingMode = PickingMode.Ignore };
            chips.AddToClassList("mod-chips");
            chips.Add(MiniChip(LevelText(m.level), LevelColor(m.level)));
            chips.Add(MiniChip(m.intensity, IntensityColor(m.intensity)));
            body.Add(chips);

            // Special modules describe themselves in text instead of listing attribute targets.
            if (m.special)
            {
                var desc = new Label(m.description) { pickingMode = PickingMode.Ignore };
                desc.AddToClassList("mod-desc");
                body.Add(desc);
            }
            else
            {
                var targets = new VisualElement { pickingMode = PickingMode.Ignore };
                targets.AddToClassList("mod-targets");
                // At most three targets, heaviest weight first. OrderByDescending is stable, so
                // equal weights keep catalog order.
                foreach (TrainingAttributeDto t in m.attributes.OrderByDescending(x => x.weight).Take(3))
                {
                    var chip = new Label(StatLabel(t.key).ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
                    chip.AddToClassList("mod-target");
                    chip.style.color = accent;
                    chip.style.backgroundColor = new Color(accent.r, accent.g, accent.b, 0.14f);
                    targets.Add(chip);
                }
                body.Add(targets);
            }

            var foot = new VisualElement { pickingMode = PickingMode.Ignore };
            foot.AddToClassList("mod-foot");
            // Positive fatigue or stress is coloured as a cost; zero or negative is coloured
            // green.
            foot.Add(FootStat("FAT", Signed(m.fatigue), m.fatigue > 0f ? "#FF9F43" : "#00E676"));
            foot.Add(FootStat("STR", Signed(m.stress), m.stress > 0f ? "#B58CFF" : "#00E676"));
            foot.Add(FootStat("EXP", Signed(m.exp), "#F5C451"));
            foot.Add(FootStat("MIN", m.duration.ToString(), "#8B9DC0"));
            body.Add(foot);
            card.Add(body);
            return card;
        }

        /// <summary>
        /// Falls back to the raw key when no stat definition matches. This is a linear search
        /// through the stat list on each call.
        /// </summary>
        private string StatLabel(string key)
        {
            StatDefDto s = _data.stats.FirstOrDefault(x => x.key == key);
            return s != null ? s.label : key;
        }

        /// <summary>
        /// Rounds to one decimal and adds "+" only to positive values: 2.5 gives "+2.5", 3.04 gives
        /// "+3", -1 gives "-1", 0 gives "0".
        /// </summary>
        private static string Signed(float v) => (v > 0f ? "+" : "") + v.ToString("0.#");

        private static Label MiniChip(string text, Color c)
        {
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.AddToClassList("mod-chip");
            l.style.color = c;
            l.style.backgroundColor = new Color(c.r, c.g, c.b, 0.14f);
            return l;
        }

        private static VisualElement FootStat(string key, string value, string hex)
        {
            var s = new VisualElement { pickingMode = PickingMode.Ignore };
            s.AddToClassList("mod-stat");
            var k = new Label(key) { pickingMode = PickingMode.Ignore };
            k.AddToClassList("mod-stat-key");
            var v = new Label(value) { pickingMode = PickingMode.Ignore };
            v.AddToClassList("mod-stat-val");
            v.style.color = Palette.Hex(hex);
            s.Add(k);
            s.Add(v);
            return s;
        }

        // --------------------------------------------- server driven focuses
        private async Awaitable RefreshFocusAsync()
        {
            ApiResult<ProgressionStateDto> r = await _game.GetProgressionAsync();
            if (!r.Ok || r.Data == null) { return; }
            _prog = r.Data;
            RebuildFocusModules();
        }

        /// <summary>
        /// Rare and uncommon have their own colours; any other rarity falls to the default.
        /// </summary>
        private static Color RarityColor(string rarity)
        {
            switch (rarity)
            {
                case "rare": return Palette.Hex("#F5C451");
                case "uncommon": return Palette.Hex("#3DA5FF");
                default: return Palette.Hex("#B58CFF");
            }
        }

        /// <summary>
        /// Maps rarity and scope to 0..4: rare is 4 whatever the scope, uncommon is 3 when unique
        /// and 2 otherwise, and anything else is 1 when unique and 0 otherwise.
        /// </summary>
        private static int Tier(string rarity, string scope)
        {
            if (rarity == "rare") { return 4; }
            if (rarity == "uncommon") { return scope == "unique" ? 3 : 2; }
            return scope == "unique" ? 1 : 0;
        }

        // Replaces the synthetic PROF:/STYLE: modules with the ones the
        // server reports: proficiency rows capped by the player's position,
        // playstyles not yet owned or active.
        private void RebuildFocusModules()
        {
            // The ids are copied with ToList before the loop so the removals below do not change
            // the sequence being read.
            foreach (string id in _modules.Where(m => m.kind == "FOCUS").Select(m => m.id).ToList())
            {
                if (_cards.TryGetValue(id, out VisualElement old)) { old.RemoveFromHierarchy(); }
                _cards.Remove(id);
                _byId.Remove(id);
            }
            // Only focus modules are removed; catalog modules and their cards stay.
            _modules.RemoveAll(m => m.kind == "FOCUS");
            _focus.Clear();
            // Only focus modules are ever added to _locked, so clearing it whole loses nothing.
            _locked.Clear();

            // Only called after RefreshFocusAsync stored non-null data, so p is set here.
            ProgressionStateDto p = _prog;
            // Every focus module uses the one session length reported with the progression data.
            int dur = p.sessionMinutes;

            foreach (ProficiencyEntryDto e in p.proficiency)
            {
                string id = "PROF:" + e.code;
                Color c = Palette.GroupColor(e.group);
                // Every focus module takes the shared focus condition effects from the progression
                // data. It has no attributes, and fixed EASY/AMATEUR values so the ghost, slot
                // labels and colour lookups still have something to show.
                var m = new TrainingModuleDto
                {
                    id = id, shortName = e.code, fullName = e.name, displayName = e.name,
                    category = "PROFICIENCY", kind = "FOCUS", special = true,
                    duration = dur, color = "#" + ColorUtility.ToHtmlStringRGB(c),
                    fatigue = p.focusFatigue, stress = p.focusStress, morale = p.focusMorale,
                    fitness = p.focusFitness, exp = p.focusExp,
                    attributes = new TrainingAttributeDto[0], intensity = "EASY", level = "AMATEUR",
                };
                _modules.Add(m); _byId[id] = m;
                _focus[id] = new FocusInfo
                {
                    Kind = "proficiency", Value = e.value, Cap = e.cap, Group = e.group, Color = c,
                    Subtitle = e.isPrimary ? "YOUR POSITION" : e.group,
                };
                // A locked primary position is full; a locked other position has reached the cap
                // that the player's position allows.
                if (!e.trainable)
                {
                    _locked[id] = e.isPrimary
                        ? e.name + ": you are already fully proficient."
                        : e.name + ": you reached your limit (" + e.cap + "%) at your position. Change position to train further.";
                }
            }

            foreach (PlaystyleEntryDto e in p.playstyles)
            {
                // Owned and active playstyles are left out entirely, so the tab count only counts
                // playstyles still on offer.
                if (e.status == "owned" || e.status == "active") { continue; }
                string id = "STYLE:" + e.id;
                Color c = RarityColor(e.rarity);
                var m = new TrainingModuleDto
                {
                    id = id, shortName = e.name, fullName = e.name, displayName = e.name,
                    category = "PLAYSTYLE", kind = "FOCUS", special = true,
                    duration = dur, color = "#" + ColorUtility.ToHtmlStringRGB(c),
                    fatigue = p.focusFatigue, stress = p.focusStress, morale = p.focusMorale,
                    fitness = p.focusFitness, exp = p.focusExp,
                    attributes = new TrainingAttributeDto[0], intensity = "EASY", level = "AMATEUR",
                };
                _modules.Add(m); _byId[id] = m;
                _focus[id] = new FocusInfo
                {
                    Kind = "playstyle", Value = e.progress, Cap = 100f, Group = e.rarity, Color = c,
                    Tier = Tier(e.rarity, e.scope), SessionsLeft = e.sessionsLeft,
                    Subtitle = (e.rarity + "  " + e.scope).ToUpperInvariant(),
                };
                if (!e.trainable)
                {
                    // Uses the server's reason text when one is given.
                    _locked[id] = e.name + ": " + (string.IsNullOrEmpty(e.reason) ? "not available." : e.reason);
                }
            }

            // Rebuild order: tabs for the new counts, cards for the new focus modules, re-mark the
            // active tab on the fresh buttons, lay out the current tab, then re-mark selected
            // cards, since new cards lack the used class.
            BuildTabs();
            BuildCards();
            foreach (KeyValuePair<string, Button> kv in _tabs)
            {
                kv.Value.EnableInClassList("trn-tab-active", kv.Key == _category);
            }
            LayoutGrid(_category);
            RefreshCardStates();
            UiUtil.TrimLastMargins(_grid);
        }

        // Proficiency and playstyle focuses get their own card: art, a
        // value bar against the cap, and progress numbers.
        private VisualElement BuildFocusCard(TrainingModuleDto m, int index, FocusInfo fi)
        {
            Color accent = fi.Color;
            // Blocked cards still get drawn; PlaceInSlot is what refuses them.
            bool blocked = _locked.ContainsKey(m.id);
            var card = new VisualElement();
            card.AddToClassList("mod-card");
            card.AddToClassList("mod-card-special");
            card.AddToClassList("mod-card-focus");
            card.EnableInClassList("mod-card-locked", blocked);
            card.style.borderTopColor = new Color(accent.r, accent.g, accent.b, 0.55f);
            if (blocked && _locked.TryGetValue(m.id, out string reason)) { card.tooltip = reason; }

            var art = new FocusArt { pickingMode = PickingMode.Ignore };
            art.AddToClassList("mod-art");
            art.style.backgroundColor = new Color(accent.r * 0.14f, accent.g * 0.14f, accent.b * 0.14f, 1f);
            // Proficiency art gets the position code, value and cap; playstyle art gets value and
            // tier.
            if (fi.Kind == "proficiency")
            {
                art.SetPosition(m.shortName, accent, fi.Value, fi.Cap);
            }
            else
            {
                art.SetPlaystyle(accent, fi.Value, fi.Tier);
            }
            card.Add(art);

            var body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("mod-body");
            var title = new Label(m.displayName) { pickingMode = PickingMode.Ignore };
            title.AddToClassList("mod-title");
            body.Add(title);

            var chips = new VisualElement { pickingMode = PickingMode.Ignore };
            chips.AddToClassList("mod-chips");
            if (fi.Kind == "proficiency")
            {
                chips.Add(MiniChip(m.shortName, accent));
                chips.Add(MiniChip("LIMIT " + Mathf.RoundToInt(fi.Cap) + "%", Palette.Hex("#8B9DC0")));
            }
            else
            {
                chips.Add(MiniChip(fi.Group.ToUpperInvariant(), accent));
                // Removes the rarity prefix from the subtitle: "RARE  UNIQUE" with group "rare" (4
                // characters) leaves "  UNIQUE", trimmed to "UNIQUE". This relies on
                // RebuildFocusModules having started the subtitle with the group.
                chips.Add(MiniChip(fi.Subtitle.Substring(fi.Group.Length).Trim(), Palette.Hex("#8B9DC0")));
            }
            body.Add(chips);

            // Value bar: the fill animates in shortly after the card is
            // built, the tinted band behind it marks the cap.
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("focus-bar");
            var barCap = new VisualElement { pickingMode = PickingMode.Ignore };
            barCap.AddToClassList("focus-bar-cap");
            // The cap band spans 0% to the cap, clamped to 0..100, so a 75% limit tints three
            // quarters of the bar.
            barCap.style.width = Length.Percent(Mathf.Clamp(fi.Cap, 0f, 100f));
            barCap.style.backgroundColor = new Color(accent.r, accent.g, accent.b, 0.22f);
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("focus-bar-fill");
            fill.style.backgroundColor = accent;
            // The fill starts empty and is set to its value later.
            fill.style.width = Length.Percent(0f);
            bar.Add(barCap);
            bar.Add(fill);
            body.Add(bar);
            float pct = Mathf.Clamp(fi.Value, 0f, 100f);
            // Delay is 80 ms plus 30 ms per module index, so index 3 fills after 170 ms and cards
            // fill one after another.
            fill.schedule.Execute(() => { fill.style.width = Length.Percent(pct); }).ExecuteLater(80 + index * 30);

            string valueText = fi.Kind == "proficiency"
                ? fi.Value.ToString("0.0") + "%  /  " + Mathf.RoundToInt(fi.Cap) + "%"
                : fi.Value.ToString("0.0") + "%  -  about " + fi.SessionsLeft + " sessions";
            // Within 0.05 of the cap counts as reached: cap 75 with value 74.96 shows "AT LIMIT
            // 75%".
            if (blocked && fi.Kind == "proficiency" && fi.Value >= fi.Cap - 0.05f) { valueText = "AT LIMIT  " + Mathf.RoundToInt(fi.Cap) + "%"; }
            var value = new Label(valueText) { pickingMode = PickingMode.Ignore };
            value.AddToClassList("focus-value");
            body.Add(value);

            var foot = new VisualElement { pickingMode = PickingMode.Ignore };
            foot.AddToClassList("mod-foot");
            // Focus cards colour fatigue and stress the same way whatever their sign.
            foot.Add(FootStat("FAT", Signed(m.fatigue), "#FF9F43"));
            foot.Add(FootStat("STR", Signed(m.stress), "#B58CFF"));
            foot.Add(FootStat("EXP", Signed(m.exp), "#F5C451"));
            foot.Add(FootStat("MIN", m.duration.ToString(), "#8B9DC0"));
            body.Add(foot);
            card.Add(body);
            return card;
        }

        // ------------------------------------------------------ input & drag
        private void WireCard(VisualElement card, string id)
        {
            // Left button only, and ignored while a session runs or a start is in flight.
            // Capturing the pointer keeps move and up events coming to this card after the pointer
            // leaves it.
            card.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0 || IsRunning || _busy) { return; }
                _dragId = id;
                _dragging = false;
                _downPos = e.position;
                card.CapturePointer(e.pointerId);
                e.StopPropagation();
            }, TrickleDown.NoTrickleDown);

            card.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (_dragId != id || !card.HasPointerCapture(e.pointerId)) { return; }
                // Less than 8 px of movement is still a click; past that the drag begins and the
                // ghost appears.
                if (!_dragging && ((Vector2)e.position - _downPos).magnitude > 8f) { BeginDrag(id); }
                if (_dragging)
                {
                    MoveGhost(e.position);
                    HighlightSlots(e.position);
                }
            }, TrickleDown.NoTrickleDown);

            // Drag state is cleared before acting. An up without a drag counts as a click and
            // appends the module to the next free slot.
            card.RegisterCallback<PointerUpEvent>(e =>
            {
                if (_dragId != id) { return; }
                if (card.HasPointerCapture(e.pointerId)) { card.ReleasePointer(e.pointerId); }
                bool wasDrag = _dragging;
                _dragId = null;
                _dragging = false;
                if (wasDrag) { EndDrag(e.position); }
                else { AddToNextSlot(id); }
            }, TrickleDown.NoTrickleDown);

            // Releasing capture in the up handler also raises this event, but by then _dragging is
            // already false, so only a drag interrupted by lost capture is cancelled.
            card.RegisterCallback<PointerCaptureOutEvent>(e =>
            {
                if (_dragging) { CancelDrag(); }
                _dragId = null;
            }, TrickleDown.NoTrickleDown);
        }

        /// <summary>
        /// Builds the ghost from the module's name, level and intensity, and marks the source card
        /// with a class.
        /// </summary>
        private void BeginDrag(string id)
        {
            AudioManager.Play(Sfx.DragPick, 1f, 1f);
            _lastHoverSlot = -1;
            _dragging = true;
            TrainingModuleDto m = _byId[id];
            Color c = Palette.Hex(m.color);
            _ghost = new VisualElement { pickingMode = PickingMode.Ignore };
            _ghost.AddToClassList("trn-ghost");
            _ghost.style.borderLeftColor = c;
            var gt = new Label(m.displayName);
            gt.AddToClassList("trn-ghost-title");
            var gs = new Label(LevelText(m.level) + "  |  " + m.intensity);
            gs.AddToClassList("trn-ghost-sub");
            _ghost.Add(gt);
            _ghost.Add(gs);
            // Added as the root's last child, so it is drawn above the grid and slots.
            _root.Add(_ghost);
            // This class is how EndDrag finds the dragged module, since _dragId is already null by
            // then.
            _cards[id].AddToClassList("mod-card-dragging");
        }

        /// <summary>
        /// Converts the panel position to root-local coordinates and offsets by (-90, -24), so the
        /// ghost sits up and to the left of the pointer.
        /// </summary>
        private void MoveGhost(Vector2 panelPos)
        {
            if (_ghost == null) { return; }
            Vector2 local = _root.WorldToLocal(panelPos);
            _ghost.style.left = local.x - 90f;
            _ghost.style.top = local.y - 24f;
        }

        /// <summary>
        /// worldBound is in panel space, the same space as pointer positions. Returns the first
        /// slot containing the point, or -1.
        /// </summary>
        private int SlotAt(Vector2 panelPos)
        {
            for (int i = 0; i < _slotEls.Count; i++)
            {
                if (_slotEls[i].worldBound.Contains(panelPos)) { return i; }
            }
            return -1;
        }

        private void HighlightSlots(Vector2 panelPos)
        {
            int hover = SlotAt(panelPos);
            if (hover != _lastHoverSlot)
            {
                // Drag-over tick only on a real slot change.
                if (hover >= 0) { AudioManager.Play(Sfx.UiHover, 0.8f, 1.15f); }
                _lastHoverSlot = hover;
            }
            for (int i = 0; i < _slotEls.Count; i++)
            {
                _slotEls[i].EnableInClassList("trn-slot-hover", i == hover);
            }
        }

        /// <summary>
        /// Finds the dragged id by the dragging class, then tears down the ghost and highlights
        /// before placing, so a refused placement leaves no drag leftovers.
        /// </summary>
        private void EndDrag(Vector2 panelPos)
        {
            int slot = SlotAt(panelPos);
            string id = null;
            foreach (KeyValuePair<string, VisualElement> kv in _cards)
            {
                if (kv.Value.ClassListContains("mod-card-dragging")) { id = kv.Key; break; }
            }
            CancelDrag();
            if (id == null) { return; }
            if (slot >= 0)
            {
                AudioManager.Play(Sfx.DragDrop, 1f, 1f);
                PlaceInSlot(id, slot);
            }
            else
            {
                // A drop outside any slot changes nothing and only plays a softer sound.
                AudioManager.Play(Sfx.UiTab, 0.6f, 1f);
            }
        }

        private void CancelDrag()
        {
            _dragging = false;
            _ghost?.RemoveFromHierarchy();
            _ghost = null;
            foreach (KeyValuePair<string, VisualElement> kv in _cards) { kv.Value.RemoveFromClassList("mod-card-dragging"); }
            foreach (VisualElement s in _slotEls) { s.RemoveFromClassList("trn-slot-hover"); }
        }

        // ----------------------------------------------------- slot handling
        private void BuildSlots()
        {
            for (int i = 0; i < _cat.modulesPerSession; i++)
            {
                var slot = new VisualElement();
                slot.AddToClassList("trn-slot");
                _slots.Add(slot);
                _slotEls.Add(slot);
            }
        }

        /// <summary>
        /// Special modules are only ever selected alone, so a single entry is enough to check.
        /// </summary>
        private bool SelectedIsSpecial => _selected.Count == 1 && _byId[_selected[0]].special;

        private TrainingModuleDto SelectedSingle => _selected.Count == 1 ? _byId[_selected[0]] : null;

        /// <summary>
        /// Button text for a selection: drills, or a whole-session focus or recovery regime by
        /// category.
        /// </summary>
        private string StartLabel()
        {
            TrainingModuleDto s = SelectedSingle;
            if (s == null || !s.special) { return "START SESSION"; }
            if (s.category == "PROFICIENCY") { return "START PROFICIENCY SESSION"; }
            if (s.category == "PLAYSTYLE") { return "START PLAYSTYLE SESSION"; }
            return "START RECOVERY SESSION";
        }

        /// <summary>
        /// Slot index equals the selection count, which is the first empty slot. The click sound
        /// plays even if PlaceInSlot refuses.
        /// </summary>
        private void AddToNextSlot(string id)
        {
            AudioManager.Play(Sfx.UiClick, 1f, 1f);
            PlaceInSlot(id, _selected.Count);
        }

        /// <summary>
        /// Checks run in order: running or busy, server says no training, locked focus, special
        /// rules, then injury. Only non-special modules are blocked by injury.
        /// </summary>
        private void PlaceInSlot(string id, int slotIndex)
        {
            if (IsRunning || _busy) { return; }
            if (_state != null && !_state.canTrain && !IsRunning)
            {
                ToastRequested?.Invoke(_state.reason ?? "You cannot start a session right now.");
                return;
            }
            TrainingModuleDto m = _byId[id];
            if (_locked.TryGetValue(id, out string whyLocked))
            {
                ToastRequested?.Invoke(whyLocked);
                return;
            }

            // A special module replaces whatever special module was selected, but is refused while
            // drills are selected.
            if (m.special)
            {
                if (_selected.Count > 0 && !SelectedIsSpecial)
                {
                    ToastRequested?.Invoke("Recovery regimes take the whole session. Clear the slots first.");
                    return;
                }
                _selected.Clear();
                _selected.Add(id);
                OnSelectionChanged();
                return;
            }

            if (SelectedIsSpecial)
            {
                ToastRequested?.Invoke("A recovery regime fills the whole session. Remove it to train drills.");
                return;
            }
            if (_state != null && _state.injuryDays > 0)
            {
                ToastRequested?.Invoke("You are injured. Only recovery regimes are available.");
                return;
            }

            // Dropping an already selected module moves it. For example [A,B,C] with A dropped on
            // slot 2 becomes [B,C] and then [B,C,A]; a target past the end is clamped to the end.
            int existing = _selected.IndexOf(id);
            if (existing >= 0)
            {
                _selected.RemoveAt(existing);
                if (slotIndex > _selected.Count) { slotIndex = _selected.Count; }
                _selected.Insert(slotIndex, id);
            }
            else
            {
                // Only a drop past the last slot is refused when full. A drop onto an occupied
                // slot replaces it: [A,B,C,D,E] with F on slot 1 becomes [A,F,C,D,E], and B leaves
                // the selection.
                if (_selected.Count >= _cat.modulesPerSession && slotIndex >= _cat.modulesPerSession)
                {
                    ToastRequested?.Invoke("All five slots are full. Replace one by dropping onto it.");
                    return;
                }
                // Any target at or past the count appends, so dropping on a far empty slot fills
                // the next free one and no gaps appear.
                if (slotIndex >= _selected.Count) { _selected.Add(id); }
                else { _selected[slotIndex] = id; }
            }
            OnSelectionChanged();
        }

        /// <summary>
        /// Removing shifts every later module up one slot, which also changes the efficiency each
        /// one gets.
        /// </summary>
        private void RemoveAt(int index)
        {
            if (IsRunning || index < 0 || index >= _selected.Count) { return; }
            _selected.RemoveAt(index);
            OnSelectionChanged();
        }

        private void OnSelectionChanged()
        {
            RefreshSlots();
            RefreshCardStates();
            RefreshPreview();
        }

        /// <summary>
        /// Marks every card whose id is selected; cards for ids not in _cards are not touched.
        /// </summary>
        private void RefreshCardStates()
        {
            foreach (KeyValuePair<string, VisualElement> kv in _cards)
            {
                kv.Value.EnableInClassList("mod-card-used", _selected.Contains(kv.Key));
            }
        }

        /// <summary>
        /// Redraws every slot from _selected, then sets the order hint and the enabled state and
        /// text of both buttons.
        /// </summary>
        private void RefreshSlots()
        {
            bool special = SelectedIsSpecial;
            for (int i = 0; i < _slotEls.Count; i++)
            {
                VisualElement slot = _slotEls[i];
                slot.Clear();
                bool filled = i < _selected.Count;
                // Only the slot right after the last filled one is open; later ones are locked.
                // With 2 selected in 5 slots: 0 and 1 filled, 2 open, 3 and 4 locked. A special
                // selection locks all empty slots.
                bool open = i <= _selected.Count && !special;
                slot.EnableInClassList("trn-slot-filled", filled);
                slot.EnableInClassList("trn-slot-open", !filled && open);
                slot.EnableInClassList("trn-slot-locked", !filled && !open);

                var num = new Label((i + 1).ToString()) { pickingMode = PickingMode.Ignore };
                num.AddToClassList("trn-slot-num");
                slot.Add(num);

                var content = new VisualElement { pickingMode = PickingMode.Ignore };
                content.AddToClassList("trn-slot-content");
                if (filled)
                {
                    TrainingModuleDto m = _byId[_selected[i]];
                    Color c = Palette.Hex(m.color);
                    var art = new ModuleArt { pickingMode = PickingMode.Ignore };
                    art.AddToClassList("trn-slot-art");
                    art.Set(m.motif, c, i * 0.5f);
                    art.style.backgroundColor = new Color(c.r * 0.16f, c.g * 0.16f, c.b * 0.16f, 1f);
                    slot.Add(art);
                    var t = new Label(special ? "FULL SESSION  -  " + m.displayName : m.displayName) { pickingMode = PickingMode.Ignore };
                    t.AddToClassList("trn-slot-title");
                    var s = new Label(LevelText(m.level) + "  |  " + m.intensity + "  |  " + m.duration + " MIN") { pickingMode = PickingMode.Ignore };
                    s.AddToClassList("trn-slot-sub");
                    content.Add(t);
                    content.Add(s);
                }
                else if (special)
                {
                    var t = new Label("COVERED BY THE RECOVERY REGIME") { pickingMode = PickingMode.Ignore };
                    t.AddToClassList("trn-slot-empty");
                    content.Add(t);
                }
                else if (open)
                {
                    var t = new Label("DROP A MODULE HERE") { pickingMode = PickingMode.Ignore };
                    t.AddToClassList("trn-slot-empty");
                    t.style.color = Palette.Accent;
                    content.Add(t);
                }
                else
                {
                    var t = new Label("LOCKED  -  FILL THE PREVIOUS SLOT") { pickingMode = PickingMode.Ignore };
                    t.AddToClassList("trn-slot-empty");
                    content.Add(t);
                }
                slot.Add(content);

                // Drills use the catalog efficiency for the slot, and the last entry repeats when
                // there are more slots than entries. A special selection shows 100% on the first
                // slot only.
                float eff = special ? 1f : _cat.slotEfficiency[Mathf.Min(i, _cat.slotEfficiency.Length - 1)];
                var effEl = new Label(special && i > 0 ? "" : Mathf.RoundToInt(eff * 100f) + "%") { pickingMode = PickingMode.Ignore };
                effEl.AddToClassList("trn-slot-eff");
                slot.Add(effEl);

                if (filled)
                {
                    // Copy of the loop index so each remove button removes its own slot.
                    int idx = i;
                    Button rm = new Button { text = "X" };
                    rm.AddToClassList("trn-slot-remove");
                    rm.clicked += () => RemoveAt(idx);
                    slot.Add(rm);
                }
            }

            TrainingModuleDto single = SelectedSingle;
            _orderHint.text = special
                ? (single != null && single.category == "PROFICIENCY" ? "Proficiency training uses the full session."
                  : (single != null && single.category == "PLAYSTYLE" ? "Playstyle training uses the full session."
                  : "A recovery regime uses the full session."))
                : "Drag modules into the slots. Earlier slots train better.";
            // Start needs a selection, no running session, no start in flight, and either no state
            // yet or a state that allows training.
            _start.SetEnabled(_selected.Count > 0 && !IsRunning && !_busy && (_state == null || _state.canTrain));
            _clear.SetEnabled(_selected.Count > 0 && !IsRunning);
            _start.text = _selected.Count == 0 ? "PICK MODULES" : StartLabel();
        }

        // -------------------------------------------------------------- preview
        private void RefreshPreview()
        {
            if (_selected.Count == 0)
            {
                _preview.Clear();
                var l = new Label("Choose modules to see what this session will do to your skills and condition.");
                l.AddToClassList("hint");
                _preview.Add(l);
                return;
            }
            _ = LoadPreviewAsync(++_previewToken);
        }

        /// <summary>
        /// Both the short wait and the request are followed by a token check, so only the latest
        /// selection gets drawn. If two modules are clicked quickly, tokens 1 and 2 are issued and
        /// the first load returns after its wait.
        /// </summary>
        private async Awaitable LoadPreviewAsync(int token)
        {
            await Awaitable.WaitForSecondsAsync(0.12f);   // debounce clicking two modules
            if (token != _previewToken) { return; }
            // Sends the selection as it is after the wait, in slot order.
            ApiResult<TrainingReportDto> r = await _game.PreviewTrainingAsync(_selected.ToArray());
            if (token != _previewToken) { return; }
            if (!r.Ok)
            {
                _preview.Clear();
                var e = new Label(r.ErrorMessage ?? "Preview unavailable."); e.AddToClassList("hint");
                _preview.Add(e);
                return;
            }
            RenderPreview(r.Data);
        }

        /// <summary>
        /// Draws condition chips, injury risk, then either the focus block (returning early) or the
        /// skill-gain bars, followed by the warnings.
        /// </summary>
        private void RenderPreview(TrainingReportDto r)
        {
            _preview.Clear();
            var chips = new VisualElement();
            chips.AddToClassList("pv-chips");
            chips.Add(PvChip("DURATION", r.totalMinutes + " min", "#8B9DC0"));
            foreach (ConditionChangeDto c in r.condition)
            {
                string goodHex = "#00E676";
                string badHex = "#FF9F43";
                // For fatigue and stress a drop is good; for every other condition a rise is good.
                // Zero counts as good either way.
                bool good = (c.name == "Fatigue" || c.name == "Stress") ? c.delta <= 0f : c.delta >= 0f;
                // Zero and positive deltas get "+": 0 shows "+0.0", -2.35 shows "-2.4".
                chips.Add(PvChip(c.name.ToUpperInvariant(), (c.delta >= 0 ? "+" : "") + c.delta.ToString("0.0"), good ? goodHex : badHex));
            }
            _preview.Add(chips);
            // Shown only above 0.05%. Above 8% it is red, above 3% amber, otherwise grey; 0.05
            // shows "5.0%" in amber.
            if (r.injuryChance > 0.0005f)
            {
                _preview.Add(PvLine("Injury risk this session", (r.injuryChance * 100f).ToString("0.0") + "%",
                    r.injuryChance > 0.08f ? "#FF5C6E" : (r.injuryChance > 0.03f ? "#F5C451" : "#8B9DC0")));
            }

            // A focus session reports one value before and after instead of stat gains, so this
            // branch returns before the skill list.
            if (!string.IsNullOrEmpty(r.focusKind))
            {
                var head = new Label(r.focusKind == "proficiency" ? "EXPECTED PROFICIENCY" : "EXPECTED PLAYSTYLE PROGRESS");
                head.AddToClassList("pv-head");
                _preview.Add(head);
                _preview.Add(PvLine(r.focusName, r.focusBefore.ToString("0.0") + "%  >  " + r.focusAfter.ToString("0.0") + "%", "#F5C451"));
                if (r.focusKind == "proficiency")
                {
                    _preview.Add(PvLine("Limit at your position", r.focusLimit.ToString("0") + "%", "#8B9DC0"));
                }
                // Quality comes from the first module's efficiency, or 100 when the report has no
                // modules. At 90 or more it is green, at 70 or more amber, below that orange.
                int condition = r.modules != null && r.modules.Length > 0 ? r.modules[0].efficiencyPercent : 100;
                _preview.Add(PvLine("Session quality (condition)", condition.ToString() + "%",
                    condition >= 90 ? "#00E676" : (condition >= 70 ? "#F5C451" : "#FF9F43")));
                foreach (string w in r.warnings)
                {
                    var wl = new Label(w);
                    wl.AddToClassList("pv-warning");
                    _preview.Add(wl);
                }
                return;
            }

            var rh = new Label("EXPECTED SKILL GAINS");
            rh.AddToClassList("pv-head");
            _preview.Add(rh);
            // An empty list means either a recovery regime or stats already at their limit, told
            // apart by r.special.
            if (r.statChanges.Length == 0)
            {
                var none = new Label(r.special ? "Recovery regimes restore condition instead of skills." : "No skill gains: these stats are at their limit.");
                none.AddToClassList("hint");
                _preview.Add(none);
            }
            else
            {
                // Bars scale against the largest gain: with top 0.8, a gain of 0.4 fills 50%. At
                // most eight rows are shown, in the server's order.
                float top = r.statChanges.Max(s => s.delta);
                foreach (StatDeltaDto s in r.statChanges.Take(8))
                {
                    var row = new VisualElement();
                    row.AddToClassList("pv-row");
                    var n = new Label(s.label) { pickingMode = PickingMode.Ignore };
                    n.AddToClassList("pv-name");
                    var track = new VisualElement { pickingMode = PickingMode.Ignore };
                    track.AddToClassList("pv-track");
                    var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                    fill.AddToClassList("pv-fill");
                    fill.style.width = Length.Percent(Mathf.Clamp01(s.delta / top) * 100f);
                    track.Add(fill);
                    var v = new Label("+" + s.delta.ToString("0.00")) { pickingMode = PickingMode.Ignore };
                    v.AddToClassList("pv-val");
                    row.Add(n);
                    row.Add(track);
                    row.Add(v);
                    _preview.Add(row);
                }
            }
            foreach (string w in r.warnings)
            {
                var wl = new Label(w);
                wl.AddToClassList("pv-warning");
                _preview.Add(wl);
            }
        }

        private static VisualElement PvChip(string key, string value, string hex)
        {
            var c = new VisualElement();
            c.AddToClassList("pv-chip");
            var k = new Label(key) { pickingMode = PickingMode.Ignore };
            k.AddToClassList("pv-chip-key");
            var v = new Label(value) { pickingMode = PickingMode.Ignore };
            v.AddToClassList("pv-chip-val");
            v.style.color = Palette.Hex(hex);
            c.Add(k);
            c.Add(v);
            return c;
        }

        private static VisualElement PvLine(string key, string value, string hex)
        {
            var c = new VisualElement();
            c.AddToClassList("pv-line");
            var k = new Label(key);
            k.AddToClassList("pv-line-key");
            var v = new Label(value);
            v.AddToClassList("pv-line-val");
            v.style.color = Palette.Hex(hex);
            c.Add(k);
            c.Add(v);
            return c;
        }

        // ----------------------------------------------------------- refresh
        public async Awaitable RefreshAsync()
        {
            ApiResult<TrainingStateDto> res = await _game.GetTrainingStateAsync();
            if (!res.Ok)
            {
                _message.text = res.ErrorMessage ?? "Could not load training.";
                _message.EnableInClassList("message-error", true);
                return;
            }
            ApplyState(res.Data);
            await RefreshFocusAsync();
        }

        private void ApplyState(TrainingStateDto st)
        {
            // Read before this call overwrites it, so the running-to-finished change can be
            // detected below.
            bool wasRunning = _wasRunning;
            _state = st;
            // Round-trip parsing keeps the offset or UTC marker, so ToUniversalTime gives the real
            // server time to compare with local UTC.
            if (DateTime.TryParse(st.serverNow, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime sn))
            {
                _serverOffset = sn.ToUniversalTime() - DateTime.UtcNow;
            }

            _sub.text = ("Day " + st.day + (st.injuryDays > 0 ? "   |   INJURED: " + st.injuryDays + " day(s) left" : "")).ToUpperInvariant();
            _devNext.style.display = st.devMode ? DisplayStyle.Flex : DisplayStyle.None;

            _pips.Clear();
            for (int i = 0; i < st.sessionsMax; i++)
            {
                var pip = new VisualElement();
                pip.AddToClassList("trn-pip");
                // sessionsUsed already counts a running session. With 3 max, 2 used and one
                // running: pip 0 done, pip 1 active, pip 2 empty.
                bool done = i < st.sessionsUsed - (Has(st.running) ? 1 : 0);
                bool active = Has(st.running) && i == st.sessionsUsed - 1;
                pip.EnableInClassList("trn-pip-done", done);
                pip.EnableInClassList("trn-pip-active", active);
                _pips.Add(pip);
            }
            _sessionText.text = Has(st.running)
                ? "SESSION " + st.sessionsUsed + " OF " + st.sessionsMax + " RUNNING"
                : (st.sessionsUsed >= st.sessionsMax ? "ALL " + st.sessionsMax + " SESSIONS USED" : "NEXT: SESSION " + (st.sessionsUsed + 1) + " OF " + st.sessionsMax);

            _message.text = st.canTrain ? "" : (st.reason ?? "");
            _message.EnableInClassList("message-error", false);

            // The running panel is hidden when no session runs; the run list is only rebuilt while
            // one does.
            _running.EnableInClassList("trn-running-hidden", !Has(st.running));
            _wasRunning = Has(st.running);
            if (Has(st.running)) { BuildRunList(st.running); }

            // Completion is taken from the server flag or from seeing a running session vanish;
            // either way the selection is dropped and the player is pointed to the inbox.
            if (st.justCompleted || (wasRunning && !Has(st.running)))
            {
                _selected.Clear();
                RefreshCardStates();
                ToastRequested?.Invoke("Session complete. Your training report is in the inbox.");
            }
            // When injured, a leftover drill selection is dropped, since PlaceInSlot would no
            // longer allow it.
            if (!Has(st.running) && _selected.Count > 0 && st.injuryDays > 0 && !SelectedIsSpecial)
            {
                _selected.Clear();
                RefreshCardStates();
            }
            RefreshSlots();
            RefreshPreview();

            if (st.character != null) { CharacterChanged?.Invoke(st.character); }
            UnreadChanged?.Invoke(st.unreadMessages);
            UiUtil.TrimLastMargins(_root);
        }

        /// <summary>
        /// Rows and state labels are named by module index so OnTick can find them. Ids not in
        /// _byId get no row, and OnTick skips that index.
        /// </summary>
        private void BuildRunList(TrainingSessionDto s)
        {
            _runList.Clear();
            for (int i = 0; i < s.modules.Length; i++)
            {
                if (!_byId.TryGetValue(s.modules[i], out TrainingModuleDto m)) { continue; }
                var row = new VisualElement();
                row.AddToClassList("trn-run-row");
                row.name = "run-row-" + i;
                Color c = Palette.Hex(m.color);
                var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                dot.AddToClassList("trn-run-dot");
                dot.style.backgroundColor = c;
                var nm = new Label(m.displayName) { pickingMode = PickingMode.Ignore };
                nm.AddToClassList("trn-run-name");
                var st = new Label("") { pickingMode = PickingMode.Ignore };
                st.AddToClassList("trn-run-state");
                st.name = "run-state-" + i;
                row.Add(dot);
                row.Add(nm);
                row.Add(st);
                _runList.Add(row);
            }
        }

        /// <summary>
        /// Recomputes everything from server-adjusted time on each tick; it stops if either
        /// timestamp fails to parse.
        /// </summary>
        private void OnTick()
        {
            if (!Has(_state?.running)) { return; }
            TrainingSessionDto r = _state.running;
            if (!DateTime.TryParse(r.endsAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime end)) { return; }
            if (!DateTime.TryParse(r.startedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime start)) { return; }
            DateTime now = DateTime.UtcNow + _serverOffset;
            // Total is at least 1 s, so progress never divides by zero; remaining never drops
            // below 0.
            double total = Math.Max(1, (end - start).TotalSeconds);
            double remaining = Math.Max(0, (end - now).TotalSeconds);
            // A 5400 s session with 1350 s left gives progress 1 - 1350/5400 = 0.75.
            double progress = Math.Clamp(1d - remaining / total, 0d, 1d);

            _ring.SetValue((float)progress);
            // Whole minutes and seconds of what is left: 1350 s shows "22:30".
            _timer.text = ((int)remaining / 60).ToString("00") + ":" + ((int)remaining % 60).ToString("00");
            _timerSub.text = remaining > 0 ? "remaining" : "finishing...";

            int n = r.modules.Length;
            // Each module's share of the bar is weighted by its duration; unknown ids weigh 1.
            float[] dur = r.modules.Select(id => _byId.TryGetValue(id, out TrainingModuleDto m) ? m.duration : 1f).ToArray();
            float totalDur = Mathf.Max(1f, dur.Sum());
            float acc = 0f;
            for (int i = 0; i < n; i++)
            {
                // Durations [30,30,30] at progress 0.5: module 0 ends at 1/3 and is done; module 1
                // spans 1/3 to 2/3 and shows (0.5-0.333)/0.333, about 50%; module 2 is waiting.
                float from = acc / totalDur;
                float to = (acc + dur[i]) / totalDur;
                acc += dur[i];
                var state = _runList.Q<Label>("run-state-" + i);
                var row = _runList.Q<VisualElement>("run-row-" + i);
                if (state == null || row == null) { continue; }
                // The small tolerance lets the last module reach DONE even with rounding error at
                // progress 1.
                bool done = progress >= to - 0.0001;
                bool active = !done && progress >= from;
                state.text = done ? "DONE" : (active ? Mathf.RoundToInt((float)((progress - from) / (to - from) * 100f)) + "%" : "WAITING");
                row.EnableInClassList("trn-run-done", done);
                row.EnableInClassList("trn-run-active", active);
            }

            // Once the end time has passed, the server is asked until it reports the session
            // finished; _polling keeps later ticks from starting a second loop.
            if (remaining <= 0 && !_polling) { _ = PollUntilCompleteAsync(); }
        }

        /// <summary>
        /// Refreshes up to 30 times, about a second apart, and stops early once no session is
        /// running. The finally block clears the flag even if a refresh throws.
        /// </summary>
        private async Awaitable PollUntilCompleteAsync()
        {
            _polling = true;
            try
            {
                for (int i = 0; i < 30; i++)
                {
                    await RefreshAsync();
                    if (!Has(_state?.running)) { break; }
                    await Awaitable.WaitForSecondsAsync(1.0f);
                }
            }
            finally
            {
                _polling = false;
            }
        }

        // ------------------------------------------------------------ api
        private async Awaitable StartAsync()
        {
            // Repeats the button's conditions, because the click can arrive before the button's
            // disabled state is redrawn.
            if (_busy || _selected.Count == 0 || IsRunning) { return; }
            _busy = true;
            _start.SetEnabled(false);
            _start.text = "STARTING...";
            try
            {
                // Sends the ids in slot order; the server answers with the new training state.
                ApiResult<TrainingStateDto> r = await _game.StartTrainingAsync(_selected.ToArray());
                if (!r.Ok)
                {
                    _message.text = r.ErrorMessage ?? "Could not start the session.";
                    _message.EnableInClassList("message-error", true);
                    // Returning here still runs the finally block, which restores the button; the
                    // selection stays so the player can retry.
                    return;
                }
                // Cleared before ApplyState so its redraw of slots and preview already shows an
                // empty selection.
                _selected.Clear();
                RefreshCardStates();
                ApplyState(r.Data);
                ToastRequested?.Invoke("Session started. It keeps running even if you log out.");
            }
            finally
            {
                // RefreshSlots replaces the "STARTING..." text and re-evaluates whether Start is
                // enabled.
                _busy = false;
                RefreshSlots();
            }
        }

        /// <summary>
        /// Advances the server day, then reloads state and focus data so the page shows the new
        /// day.
        /// </summary>
        private async Awaitable DevNextDayAsync()
        {
            await _game.DevAdvanceDayAsync();
            await RefreshAsync();
            ToastRequested?.Invoke("Dev: moved the server clock one day forward.");
        }
    }
}
