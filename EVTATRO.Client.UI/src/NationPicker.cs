/*
 * A nationality selector: a button that shows the chosen nation and opens a modal overlay with a
 * search field, confederation chips and a grid of nation tiles. The constructor builds every
 * element once, including one tile per nation. Open resets the filters, attaches the modal to the
 * root of the panel and fades it in, and Close fades it out and detaches it after a delay. Search
 * text and the selected chip both feed ApplyFilter, which shows or hides tiles. SetValue updates
 * the button and the tile highlight and can raise Changed. Flag textures are loaded from Resources
 * and cached in a static map shared by all pickers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using EVTATRO.Client.Audio;
using Game.Contracts;
namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Nationality selector: a button that opens a searchable modal grid of nations.
    /// </summary>
    public sealed class NationPicker : VisualElement
    {
        /// <summary>
        /// Shared by every picker. It stores null results too, so a code with no flag resource is
        /// looked up in Resources only once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> FlagCache = new();
 
        /// <summary>Flag texture for a country code, or null if there is no such resource.</summary>
        public static Texture2D Flag(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            // Lower-casing makes "BRA" and "bra" share one cache entry and one resource path.
            var key = code.ToLowerInvariant();
            if (FlagCache.TryGetValue(key, out var cached)) return cached;
            var tex = Resources.Load<Texture2D>($"EVTATRO/Flags/{key}");
            FlagCache[key] = tex;
            return tex;
        }
 
        /// <summary>Element that paints a country flag.</summary>
        public static VisualElement FlagElement(string code, string cls = "flag")
        {
            // Ignoring picks lets clicks on the flag reach the tile or button that contains it.
            var f = new VisualElement { pickingMode = PickingMode.Ignore };
            f.AddToClassList(cls);
            var tex = Flag(code);
            // With no texture the background stays unset and the style class alone decides how the
            // element looks.
            if (tex != null) f.style.backgroundImage = new StyleBackground(tex);
            return f;
        }
 
        /// <summary>Player counts keyed by nation code; a missing or zero count reads as no players yet.</summary>
        public void SetCounts(IDictionary<string, int> counts)
        {
            // Walks only the tiles built by the constructor, so codes in counts that have no tile
            // are ignored. A null dictionary sets every tile to zero.
            foreach (var kv in _counts)
            {
                var n = counts != null && counts.TryGetValue(kv.Key, out var c) ? c : 0;
                // For example 1234 becomes "1,234 PLAYERS"; N0 adds the current culture's
                // thousands separator.
                kv.Value.text = n == 1 ? "1 PLAYER" : n == 0 ? "NO PLAYERS YET" : $"{n:N0} PLAYERS";
                kv.Value.EnableInClassList("nation-tile-count-empty", n == 0);
            }
        }

        private readonly NationDto[] _nations;
        private readonly Button _button;
        private readonly VisualElement _buttonFlag;
        private readonly Label _buttonCode;
        private readonly Label _buttonName;
        private readonly VisualElement _modal;
        private readonly TextField _search;
        private readonly List<(NationDto dto, Button el)> _items = new();
        /// <summary>
        /// Keyed by nation code; if two nations share a code, only the tile built last is kept
        /// here.
        /// </summary>
        private readonly Dictionary<string, Label> _counts = new();
        private readonly ScrollView _list;
        private readonly Label _count;
        private readonly Dictionary<string, Button> _confedChips = new();
        /// <summary>
        /// "ALL" is the chip value that turns off confederation filtering.
        /// </summary>
        private string _confed = "ALL";
        /// <summary>
        /// Guards against opening twice and lets a delayed close notice that the modal was
        /// reopened.
        /// </summary>
        private bool _open;
        private VisualElement _host;
        private bool _sheetsAdded;
 
        public string Value { get; private set; }
        public event System.Action<string> Changed;

        public NationPicker(NationDto[] nations)
        {


            _nations = nations;
            AddToClassList("nation-picker");
 
            // ── the picker button
            _button = new Button();
            _button.AddToClassList("nation-button");
            _buttonFlag = new VisualElement { pickingMode = PickingMode.Ignore };
            _buttonFlag.AddToClassList("flag");
            _buttonName = new Label("Choose nationality") { pickingMode = PickingMode.Ignore };
            _buttonName.AddToClassList("nation-name");
            _buttonCode = new Label("---") { pickingMode = PickingMode.Ignore };
            _buttonCode.AddToClassList("nation-code");
            var caret = new Label("CHANGE") { pickingMode = PickingMode.Ignore };
            caret.AddToClassList("nation-caret");
            _button.Add(_buttonFlag);
            _button.Add(_buttonName);
            _button.Add(_buttonCode);
            _button.Add(caret);
            _button.clicked += Open;
            Add(_button);
 
            // ── the modal: dimmed backdrop + centred panel
            _modal = new VisualElement();
            _modal.AddToClassList("nation-modal");
            _modal.AddToClassList("nation-modal-closed");
            _modal.style.display = DisplayStyle.None;
            // Only a press on the backdrop itself closes the modal; a press inside the panel has a
            // descendant as its target.
            _modal.RegisterCallback<PointerDownEvent>(e => { if (e.target == _modal) Close(); });
            // Registered for trickle-down so Escape is handled before the focused search field
            // gets the key, and stopping propagation keeps it from reaching anything else.
            _modal.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Escape) { Close(); e.StopPropagation(); } },
                TrickleDown.TrickleDown);
 
            var panel = new VisualElement();
            panel.AddToClassList("nation-panel");
            _modal.Add(panel);
 
            // header
            var head = new VisualElement();
            head.AddToClassList("nation-head");
            var title = new Label("SELECT NATIONALITY");
            title.AddToClassList("nation-title");
            var close = new Button();
            close.text = "X";
            close.AddToClassList("icon-btn");
            close.clicked += Close;
            head.Add(title);
            head.Add(close);
            panel.Add(head);
 
            // ── top row: search on the left, count on the right
            var top = new VisualElement();
            top.AddToClassList("nation-top");
            _search = new TextField("") { };
            _search.AddToClassList("field");
            _search.AddToClassList("nation-search");
            _search.RegisterValueChangedCallback(e => ApplyFilter());
            _count = new Label("") { pickingMode = PickingMode.Ignore };
            _count.AddToClassList("nation-count");
            top.Add(_search);
            top.Add(_count);
            panel.Add(top);
 
            // ── confederation chips: one tap instead of typing "asia" into a search box
            var chips = new VisualElement();
            chips.AddToClassList("chip-row");
            foreach (var c in new[] { "ALL", "UEFA", "CONMEBOL", "CAF", "AFC", "CONCACAF", "OFC" })
            {
                var conf = c;
                var chip = new Button { text = c };
                chip.AddToClassList("chip-btn");
                chip.clicked += () => { _confed = conf; ApplyFilter(); };
                chips.Add(chip);
                // Kept so ApplyFilter can highlight the chip that matches _confed.
                _confedChips[c] = chip;
            }
            panel.Add(chips);
 
            // ── list
            _list = new ScrollView(ScrollViewMode.Vertical);
            _list.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            _list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _list.AddToClassList("nation-list");
            var grid = new VisualElement();
            grid.AddToClassList("nation-grid");
            _list.Add(grid);
            panel.Add(_list);
            ScrollArrows.Attach(_list);
 
            foreach (var n in nations)
            {
                var tile = new Button();
                tile.AddToClassList("nation-tile");
                tile.Add(FlagElement(n.code, "flag-big"));
                var tn = new Label(n.name) { pickingMode = PickingMode.Ignore };
                tn.AddToClassList("nation-tile-name");
                var meta = new VisualElement { pickingMode = PickingMode.Ignore };
                meta.AddToClassList("nation-tile-meta");
                var tc = new Label(n.code) { pickingMode = PickingMode.Ignore };
                tc.AddToClassList("nation-tile-code");
                var cf = new Label(n.confed) { pickingMode = PickingMode.Ignore };
                cf.AddToClassList("nation-tile-confed");
                meta.Add(tc); meta.Add(cf);
                tile.Add(tn);
                tile.Add(meta);
                var tcount = new Label("") { pickingMode = PickingMode.Ignore };
                tcount.AddToClassList("nation-tile-count");
                tile.Add(tcount);
                // Lets SetCounts find this tile's count label by nation code.
                _counts[n.code] = tcount;
                var nation = n;
                // A tile click commits the value with notification and then closes the modal.
                tile.clicked += () => { SetValue(nation.code, true); Close(); };
                grid.Add(tile);
                _items.Add((n, tile));
            }
        }
 
        /// <summary>
        /// Value is stored even when the code matches no nation; in that case the button shows the
        /// placeholder text and gets the "nation-empty" class. Pass notify false when setting the
        /// value from code so Changed is not raised.
        /// </summary>
        public void SetValue(string code, bool notify)
        {
            Value = code;
            NationDto n = null;
            foreach (var x in _nations) if (x.code == code) { n = x; break; }
            _buttonCode.text = n != null ? n.code : "---";
            _buttonName.text = n != null ? n.name : "Choose nationality";
            var flag = n != null ? Flag(n.code) : null;
            _buttonFlag.style.backgroundImage = flag != null ? new StyleBackground(flag) : new StyleBackground();
            _button.EnableInClassList("nation-empty", n == null);
 
            foreach (var (dto, el) in _items)
                el.EnableInClassList("nation-tile-selected", dto.code == code);
 
            if (notify) Changed?.Invoke(code);
        }
 
        // ── open / close ────────────────────────────────────────────────
        private void Open()
        {
            if (_open) return;
            _open = true;
            // SetValueWithoutNotify does not fire the value-changed callback, so the filter is
            // applied explicitly on the next line.
            _search.SetValueWithoutNotify("");
            _confed = "ALL";
            ApplyFilter();
            // fill the whole screen so the modal reads as modal
            _host = panel != null ? panel.visualTree : this;
            // Needed because a modal on the root does not inherit the style sheets applied to the
            // picker's ancestors.
            EnsureSheets();
            _host.Add(_modal);
            _modal.style.display = DisplayStyle.Flex;
            // The closed class comes off shortly after the modal is shown, so its closed styling
            // is applied first and then switched.
            _modal.schedule.Execute(() => _modal.RemoveFromClassList("nation-modal-closed")).ExecuteLater(20);

            // Runs after the opening delay; it focuses the search field and scrolls the selected
            // tile into view.
            _modal.schedule.Execute(() =>
            {
                _search.Focus();
                foreach (var (dto, el) in _items)
                    if (dto.code == Value) { _list.ScrollTo(el); break; }
            }).ExecuteLater(120);
        }
 
        /// <summary>The picker can be open on its own, so it must supply the game sheets a flag needs.</summary>
        private void EnsureSheets()
        {
            // Runs once per picker; sheets that fail to load are skipped and already attached ones
            // are not added again.
            if (_sheetsAdded) return;
            _sheetsAdded = true;
            foreach (var sheetName in new[] { "Game", "Game2", "Game3", "Game4", "Game9" })
            {
                var sheet = Resources.Load<StyleSheet>($"EVTATRO/UI/{sheetName}");
                if (sheet != null && !_modal.styleSheets.Contains(sheet)) _modal.styleSheets.Add(sheet);
            }
        }
 
        private void Close()
        {
            if (!_open) return;
            _open = false;
            _modal.AddToClassList("nation-modal-closed");
            // Hides and detaches only after the closing delay, and does nothing if Open ran in the
            // meantime.
            _modal.schedule.Execute(() =>
            {
                if (_open) return;
                _modal.style.display = DisplayStyle.None;
                _modal.RemoveFromHierarchy();
            }).ExecuteLater(220);
        }
 
        private void ApplyFilter()
        {
            // The query is matched case-insensitively as a substring of the nation's name, code or
            // confederation, and it must also match the selected chip. For example "br" with the
            // CONMEBOL chip shows only nations that contain "br" in one of those fields and whose
            // confed is exactly "CONMEBOL".
            var q = (_search.value ?? "").Trim();
            int shown = 0;
            foreach (var (dto, el) in _items)
            {
                bool match = q.Length == 0
                          || dto.name.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0
                          || dto.code.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0
                          || (dto.confed ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0;
                // The chip comparison is exact and case-sensitive, unlike the text search.
                bool conf = _confed == "ALL" || dto.confed == _confed;
                var vis = match && conf;
                el.style.display = vis ? DisplayStyle.Flex : DisplayStyle.None;
                if (vis) shown++;
            }
            // Counts only the tiles left visible by both filters.
            _count.text = shown + " NATIONS";
            foreach (var kv in _confedChips)
                kv.Value.EnableInClassList("chip-btn-selected", kv.Key == _confed);
        }
    }
}
