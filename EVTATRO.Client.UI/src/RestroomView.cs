/*
 * Shows the Restroom page: a stage previewing the player, one tab per slot, a grid of owned items
 * for the chosen slot, and a Makeup Kit colour panel, all read from the StoreModel's State. Show
 * starts a load, and the model's Changed event builds everything the first time State is non-null;
 * after that it rebuilds only the grid and the makeup panel. Tapping a tile redraws the look and
 * badge at once, asks the model to equip, and reverts both if that fails. Swatch picks are held as
 * pending colours that the preview uses until they are applied, which spends a kit and rebuilds
 * the whole page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static EVTATRO.Client.UI.AvatarLook;
using Game.Contracts;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;
namespace EVTATRO.Client.UI
{
    // The Restroom: where owned items are worn. Only owned items are listed per slot,
    // plus a DEFAULT tile to take the slot's item off; a Makeup Kit changes colours.
    internal sealed class RestroomView
    {        readonly StoreModel _m;
        readonly Action<string> _toast;
        /// <summary>
        /// Invoked after a successful equip or makeup apply, so other views can refresh the
        /// character.
        /// </summary>
        readonly Action _afterCharacterChange;

        public readonly VisualElement Root = TeamUi.Div("ss-page");
        readonly VisualElement _stageHost = TeamUi.Div("rr-stage-host");
        readonly VisualElement _slotRow = TeamUi.Div("st-tabs", "st-slots");
        readonly VisualElement _grid = TeamUi.Div("st-grid");
        readonly VisualElement _makeup = TeamUi.Div("card", "rr-makeup");
        readonly Label _count = TeamUi.Text("", "hint");

        /// <summary>
        /// Tells the Changed handler whether to build the whole page or only refresh the grid and
        /// makeup panel.
        /// </summary>
        bool _built;
        AvatarView _av;
        VisualElement _stage;
        /// <summary>
        /// Starts on the first entry of AllSlots, and BuildSlots highlights that tab.
        /// </summary>
        string _slot = "model";
        /// <summary>
        /// Pending makeup picks, held as indices into the AvatarPainter colour arrays; used only
        /// while _makeupInit is true.
        /// </summary>
        int _skin, _eyes, _hair;
        /// <summary>
        /// Set when the makeup panel first seeds the pending colours, and cleared after a
        /// successful apply so the next refresh reseeds from the saved State.
        /// </summary>
        bool _makeupInit;
        static readonly string[] AllSlots =
            new[] { "model", "hair", "face", "shirt", "pants", "hat", "socks", "shoes", "gloves", "accessory", "frame", "background" };
        // tile per item id, for the "WEARING" badge
        readonly Dictionary<string, VisualElement> _tiles = new();
        public RestroomView(StoreModel model,
                               Action<string> toast, Action afterCharacterChange)
        {
            _m = model;            _toast = toast;
            _afterCharacterChange = afterCharacterChange;
            var head = TeamUi.Div("ss-page-head");
            head.Add(TeamUi.Text("RESTROOM", "card-label"));
            head.Add(TeamUi.Text("Change how your player looks. Pick any item you own, or take it off to go back to the default.", "hint"));
            Root.Add(head);
            var body = TeamUi.Div("rr-body");
            var left = TeamUi.Div("card", "rr-left");
            left.Add(_stageHost);
            left.Add(_makeup);
            body.Add(left);
            var right = TeamUi.Div("card", "rr-right");
            right.Add(_slotRow);
            right.Add(_count);
            var scroll = TeamUi.Scroll("ss-scroll");
            scroll.Add(_grid);
            right.Add(scroll);
            body.Add(right);
            Root.Add(body);
            // A purchase or an equip elsewhere re-counts what you own; the grid should too.
            _m.Changed += () => { if (_m.State == null) return; if (!_built) BuildAll(); else { BuildGrid(); RefreshMakeup(); } };
        }
        public void Show()
        {
            // The load is not awaited: if State is already present the page builds now, otherwise
            // the Changed handler builds it once State arrives.
            _m.LoadAsync();
            if (_m.State != null && !_built) BuildAll();
        }

        /// <summary>
        /// The stage comes first because ApplyLook needs _av and _stage, and later makeup previews
        /// redraw through them.
        /// </summary>
        void BuildAll() { _built = true; BuildStage(); BuildSlots(); BuildGrid(); RefreshMakeup(); }

        // The player, standing on the pitch backdrop with HUD brackets around him.
        void BuildStage()
        {
            // Clearing the host lets BuildAll run again after makeup without stacking a second
            // stage.
            _stageHost.Clear();            _stage = TeamUi.Div("st-stage", "rr-stage");
            _stage.Add(new PitchBackdrop());
            _av = new AvatarView { ShowBall = false, ShowHud = true };
            _av.AddToClassList("avatar-fill");
            _stage.Add(_av);
            _stage.Add(new HudBrackets { Size = 16, Inset = 8 });
            _stageHost.Add(_stage);
            ApplyLook(_m.State.look);
        }

        void ApplyLook(string look)
        {
            var s = _m.State;
            // While makeup colours are being chosen, the preview shows the picked colours, not the saved ones.
            _av.SetAppearance(s.female, _makeupInit ? _skin : s.skinTone,
                                        _makeupInit ? _eyes : s.eyeColor,
                                        s.hairStyle,
                                        _makeupInit ? _hair : s.hairColor);
            _av.SetLook(look);
            LookStage.Apply(_stage, look);
        }

        // ---- slots ----

        void BuildSlots()
        {
            _slotRow.Clear();
            foreach (var raw in AllSlots)
            {
                var slot = raw;                var b = TeamUi.Btn(StoreUi.SlotName(raw), () => SelectSlot(slot), "st-tab", "st-tab-small");
                // The name lets SelectSlot find and highlight this tab among the row's children.
                b.name = "slot-" + raw;
                b.EnableInClassList("st-tab-on", raw == _slot);
                _slotRow.Add(b);
            }
        }

        void SelectSlot(string s)
        {
            // Re-picking the open slot skips a needless grid rebuild.
            if (s == _slot) return;
            _slot = s;
            foreach (var b in _slotRow.Children())
                b.EnableInClassList("st-tab-on", b.name == "slot-" + s);
            BuildGrid();
        }

        // Which item this player is wearing in the slot; "" for the default.
        string CurrentOf(string slot)
            => _m.State.items.FirstOrDefault(i => i.slot == slot && i.equipped)?.id ?? "";

        void BuildGrid()
        {
            _grid.Clear();
            _tiles.Clear();
            // Every item in the slot counts toward the total, but only owned ones get tiles, e.g.
            // 3 owned of 10 reads "3 OF 10 OWNED - BUY MORE IN THE STORE".
            var all = _m.State.items.Where(i => i.slot == _slot).ToList();
            var owned = all.Where(i => i.owned).ToList();
            _count.text = owned.Count + " OF " + all.Count + " OWNED - BUY MORE IN THE STORE";

            // With nothing owned in the slot, point to the Store instead of leaving only the default tile.
            _grid.Add(Tile(null, "DEFAULT", ""));
            foreach (var i in owned) _grid.Add(Tile(i, i.name, i.id));
            if (owned.Count == 0)
                _grid.Add(TeamUi.Text("You do not own anything for this slot yet. Open the Store to buy items.", "hint"));
        }

        VisualElement Tile(StoreItemDto item, string title, string id)
        {
            var tile = TeamUi.Div("st-card", "rr-tile");
            // The preview is the saved look passed through With with this tile's value for the
            // open slot; the default tile passes null.
            var look = With(_m.State.look, _slot, item?.value);
            tile.Add(StoreUi.Preview(_m.State, look, _slot, item?.value ?? ""));
            var info = TeamUi.Div("st-info");
            // Hair tiles read as the style name followed by the last word of the item name (its colour).
            var title2 = title;
            if (item != null && item.slot == "hair")
            {
                var pair = item.value.Split(',');
                // The first comma-separated part of the value is the style index for HairName,
                // e.g. value "2,…" with name "Short Red" gives the style-2 name plus "Red"; a name
                // with no space yields the whole name, since LastIndexOf returns -1 and the slice
                // starts at 0.
                title2 = StoreUi.HairName(_m.State.female, int.Parse(pair[0])) + " " + item.name[(item.name.LastIndexOf(' ') + 1)..];
            }

            info.Add(TeamUi.Text(title2, "st-name"));
            if (item != null)
            {
                var col = StoreUi.Rarity(item.rarity);
                var chip = TeamUi.Chip2(item.rarity.ToUpperInvariant());
                // The chip text uses the rarity colour and its background is the same colour at
                // 14% alpha.
                chip.style.color = col; chip.style.backgroundColor = new Color(col.r, col.g, col.b, 0.14f);
                var bonus = TeamUi.Div("tm-row"); bonus.Add(chip);
                info.Add(bonus);
            }
            tile.Add(info);
            var state = TeamUi.Text("", "rr-state");
            tile.Add(state);
            // The default tile carries id "", so tapping it asks the model to take the slot's item
            // off.
            tile.RegisterCallback<PointerDownEvent>(e => _ = EquipAsync(id));
            _tiles[id] = tile;
            // CurrentOf returns "" when nothing is equipped, so in that case the default tile
            // starts as WEARING.
            SetTileState(tile, state, CurrentOf(_slot) == id);
            return tile;
        }

        static void SetTileState(VisualElement tile, Label state, bool on)
        {
            tile.EnableInClassList("rr-on", on);
            state.text = on ? "WEARING" : "TAP TO WEAR";
        }
        async Awaitable EquipAsync(string id)
        {            if (_m.Busy) return;
            // Taps are ignored while the model is busy; the current id is kept so a failed equip
            // can be reverted.
            var prev = CurrentOf(_slot);
            if (prev == id) return;
            // The default tile takes an empty value; other ids look up their item's value through
            // the model.
            var value = id.Length == 0 ? "" : _m.Find(id).value;

            // Drawn now, not when the store confirms; put back if the equip fails.
            MarkTiles(id); ApplyLook(With(_m.State.look, _slot, value));
            // On failure the badge goes back to the previous item and the stage is redrawn from
            // the saved look.
            if (!await _m.EquipAsync(_slot, id)) { MarkTiles(prev); ApplyLook(_m.State.look); return; }
            // After success the stage is redrawn from State.look rather than from the optimistic
            // value.
            ApplyLook(_m.State.look); _afterCharacterChange?.Invoke();
        }
        // Every tile is set on or off, so only one in the slot wears the badge.
        void MarkTiles(string id)
        {
            foreach (var kv in _tiles)
            {
                // The badge label is found by its rr-state class; a tile without one is left
                // unchanged.
                var state = kv.Value.Q<Label>(null, "rr-state");
                if (state != null) SetTileState(kv.Value, state, kv.Key == id);
            }
        }

        // ---- makeup: changes your hair, eyes and skin colour. One kit per change. ----

        void RefreshMakeup()
        {
            // A missing kit item counts as zero kits.
            int kits = _m.Find("makeup_kit")?.count ?? 0;
            _makeup.Clear();
            _makeup.Add(TeamUi.Text("MAKEUP KIT", "card-label"));
            // With no kits, only the explanation is shown and no swatches or button are added.
            if (kits <= 0)
            {                _makeup.Add(TeamUi.Text("A Makeup Kit lets you change your hair colour, eye colour and skin colour once. Buy one in the Store, under Items.", "hint"));
                return;
            }
            // The plural is added only above one, e.g. 1 gives "1 kit" and 2 gives "2 kits".
            _makeup.Add(TeamUi.Text("You have " + kits + " kit" + (kits > 1 ? "s" : "") + ". Choose the colours and apply: each kit works once.", "hint"));
            // Seeding only once keeps unapplied picks when Changed rebuilds this panel.
            if (!_makeupInit) { _skin = _m.State.skinTone; _eyes = _m.State.eyeColor; _hair = _m.State.hairColor; _makeupInit = true; }

            _makeup.Add(Swatches("SKIN", AvatarPainter.SkinTones, _skin, v => { _skin = v; PreviewMakeup(); }));
            _makeup.Add(Swatches("EYES", AvatarPainter.EyeColors, _eyes, v => { _eyes = v; PreviewMakeup(); }));
            _makeup.Add(Swatches("HAIR", AvatarPainter.HairColors, _hair, v => { _hair = v; PreviewMakeup(); }));
            // The button is enabled only when at least one pending colour differs from the saved
            // one.
            bool changed = _skin != _m.State.skinTone || _eyes != _m.State.eyeColor || _hair != _m.State.hairColor;
            var apply = TeamUi.Btn(changed ? "APPLY (USES 1 KIT)" : "CHOOSE NEW COLOURS", () => _ = ApplyMakeupAsync(), "btn-primary", "btn-block");
            apply.SetEnabled(changed);
            _makeup.Add(apply);
        }

        VisualElement Swatches(string label, Color[] colors, int selected, Action<int> pick)
        {
            var row = TeamUi.Div("rr-sw-row");
            row.Add(TeamUi.Text(label, "tm-mini-key", "rr-sw-label"));
            var wrap = TeamUi.Div("rr-sw");
            for (int i = 0; i < colors.Length; i++)
            {
                // The loop variable is shared across iterations, so each handler needs its own
                // copy; otherwise every swatch would pick colors.Length.
                int idx = i;
                var s = new VisualElement();
                s.AddToClassList("rr-swatch");                s.style.backgroundColor = colors[i];
                s.EnableInClassList("rr-swatch-on", i == selected);
                s.RegisterCallback<PointerDownEvent>(_ =>
                {
                    // Only this row's marker moves, so picking a skin colour leaves the eye and
                    // hair rows as they are.
                    foreach (var c in wrap.Children()) c.RemoveFromClassList("rr-swatch-on");
                    s.AddToClassList("rr-swatch-on");
                    pick(idx);
                });
                wrap.Add(s);
            }
            row.Add(wrap);
            return row;
        }

        void PreviewMakeup()
        {
            // ApplyLook shows the pending colours because _makeupInit is true at this point; the
            // first Button in the panel is the apply button, since it is the only one added there.
            ApplyLook(_m.State.look);            var apply = _makeup.Q<Button>();
            if (apply != null)
            {
                bool changed = _skin != _m.State.skinTone || _eyes != _m.State.eyeColor || _hair != _m.State.hairColor;
                apply.text = changed ? "APPLY (USES 1 KIT)" : "CHOOSE NEW COLOURS";
                apply.SetEnabled(changed);
            }
        }

        async Awaitable ApplyMakeupAsync()
        {
            // If the apply fails, nothing is reset and the pending picks stay in place.
            if (await _m.MakeupAsync(_skin, _eyes, _hair))            {
                _makeupInit = false;
                _toast?.Invoke("Your new look is applied.");
                _afterCharacterChange?.Invoke();
                // BuildAll redraws the stage, slots, grid and makeup panel from the updated State.
                BuildAll();            }
        }
    }
}
