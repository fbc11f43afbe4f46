using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
	// The store: one wallet (coins), buyable cosmetics fitted over the current look, and kits.
	// This screen never deducts locally; it re-renders when StoreModel raises Changed.
	internal sealed class StoreView
	{
		public readonly VisualElement Root = TeamUi.Div("ss-page");

		private readonly StoreModel _m;
		private readonly Action<string> _toast;

		private readonly VisualElement _sectionRow = TeamUi.Div("st-tabs");
		private readonly VisualElement _slotRow = TeamUi.Div("st-tabs", "st-slots");
		private readonly VisualElement _grid = TeamUi.Div("st-grid");
		private readonly Label _count = TeamUi.Text("", "hint");

		private string _section = "avatar";
		private string _slot = "model";
		private bool _built;

		// The look the cards are being fitted over - the grid rebuilds when equipping changes it.
		private string _lastLook = "";
		private readonly Dictionary<string, Card> _cards = new Dictionary<string, Card>();

		public StoreView(StoreModel model, Action<string> toast)
		{
			_m = model;
			_toast = toast;

			var head = TeamUi.Div("ss-page-head");
			head.Add(TeamUi.Text("STORE", "card-label"));
			head.Add(TeamUi.Text("Spend your coins on looks for your player and on kits. What you buy is worn from the Restroom.",
				"hint"));
			Root.Add(head);

			Root.Add(_sectionRow);
			Root.Add(_slotRow);
			Root.Add(_count);

			var scroll = TeamUi.Scroll("ss-scroll");
			scroll.Add(_grid);
			Root.Add(scroll);

			_m.Changed += OnChanged;
		}

		public void Show()
		{
			// The load is not awaited. When the catalogue arrives, OnChanged builds the screen.
			_m.LoadAsync();
			// If the catalogue is already here, build now rather than waiting for the next Changed.
			if (_m.State != null && !_built)
				BuildAll();
		}

		private void OnChanged()
		{
			if (_m.State == null)
				return;
			if (!_built)
			{
				BuildAll();
				return;
			}
			// A new look changes every cosmetic preview, because each one is fitted over it, so
			// the grid is rebuilt without the entrance animation. Otherwise cards are refreshed in
			// place.
			if (_lastLook != (_m.State.look ?? ""))
			{
				_lastLook = _m.State.look ?? "";
				BuildGrid(false);
				return;
			}
			foreach (var kv in _cards)
			{
				// A card whose item is no longer found keeps its last rendered state.
				var item = _m.Find(kv.Key);
				if (item != null)
					Refresh(kv.Value, item);
			}
			ShowCount(_cards.Values.Select(c => c.Item).ToList());
		}

		private void BuildAll()
		{
			// This is flagged before building, so a Changed raised during the build does not start
			// a second full build.
			_built = true;
			_lastLook = _m.State.look ?? "";
			// Present is set from the catalogue's slots before ActiveSections and SlotsOf are read
			// here.
			StoreUi.Present = new HashSet<string>(_m.State.items.Select(i => i.slot));
			var sections = StoreUi.ActiveSections();
			// This assumes at least one active section and one slot in it, because index 0 is
			// taken directly.
			if (!sections.Contains(_section))
				_section = sections[0];
			_slot = StoreUi.SlotsOf(_section)[0];

			BuildSections();
			BuildSlots();
			BuildGrid(true);
		}

		private void BuildSections()
		{
			_sectionRow.Clear();
			foreach (var s in StoreUi.ActiveSections())
			{
				// The loop value is copied so each button's closure keeps its own id.
				var id = s;
				var b = TeamUi.Btn(StoreUi.SectionName(s), () => SelectSection(id), "st-tab");
				b.name = "sec-" + s;
				b.EnableInClassList("st-tab-on", s == _section);
				_sectionRow.Add(b);
			}
		}

		private void BuildSlots()
		{
			_slotRow.Clear();
			var slots = StoreUi.SlotsOf(_section);
			_slotRow.style.display = slots.Length > 1 ? DisplayStyle.Flex : DisplayStyle.None;
			foreach (var s in slots)
			{
				var id = s;
				var b = TeamUi.Btn(StoreUi.SlotName(s), () => SelectSlot(id), "st-tab", "st-tab-small");
				b.EnableInClassList("st-tab-on", s == _slot);
				_slotRow.Add(b);
			}
		}

		private void SelectSection(string s)
		{
			if (s == _section)
				return;
			_section = s;
			_slot = StoreUi.SlotsOf(s)[0];
			foreach (var c in _sectionRow.Children())
				c.EnableInClassList("st-tab-on", c.name == "sec-" + s);
			BuildSlots();
			BuildGrid(true);
		}

		private void SelectSlot(string s)
		{
			if (s == _slot)
				return;
			_slot = s;
			var slots = StoreUi.SlotsOf(_section);
			int i = 0;
			foreach (var c in _slotRow.Children())
				c.EnableInClassList("st-tab-on", slots[i++] == s);
			BuildGrid(true);
		}

		private void BuildGrid(bool animate)
		{
			_grid.Clear();
			_cards.Clear();
			var items = _m.State.items.Where(i => i.section == _section && i.slot == _slot).ToList();
			ShowCount(items);

			int n = 0;
			foreach (var item in items)
			{
				var c = Build(item);
				_cards[item.id] = c;
				_grid.Add(c.Root);
				if (animate)
				{
					c.Root.AddToClassList("st-in");
					var el = c.Root;
					// Cards fade in one after another: card n drops "st-in" after 20 + 35n ms, so
					// the fifth card (n = 4) settles at 160 ms. n only advances when animating.
					el.schedule.Execute(() => el.RemoveFromClassList("st-in")).ExecuteLater(20 + 35 * n++);
				}
			}
		}

		// This uses the same ownership rule as Refresh, so the header count matches the cards.
		private void ShowCount(List<StoreItemDto> items)
		{
			int owned = items.Count(i => i.slot == "kit" ? i.count > 0 : i.owned);
			_count.text = _slot == "kit" ? items.Count + " KITS" : owned + " OF " + items.Count + " OWNED";
		}

		private Card Build(StoreItemDto item)
		{
			var c = new Card { Item = item };
			c.Root = TeamUi.Div("st-card");
			var rarity = StoreUi.Rarity(item.rarity);
			c.Root.style.borderTopColor = rarity;

			if (item.slot == "kit")
			{
				// A kit has no 3D preview to fit - it would be an empty player dressed in a flag.
				var art = new FocusArt { pickingMode = PickingMode.Ignore };
				art.AddToClassList("st-kit-art");
				// The art is the rarity colour at 14% brightness, e.g. (1, 0.5, 0) becomes (0.14,
				// 0.07, 0).
				art.style.backgroundColor = new Color(rarity.r * 0.14f, rarity.g * 0.14f, rarity.b * 0.14f, 1f);
				// The third argument grows with rarity: rare 4, uncommon 2, anything else 1.
				art.SetPlaystyle(rarity, 100, item.rarity == "rare" ? 4 : item.rarity == "uncommon" ? 2 : 1);
				c.Preview = art;
			}
			else
			{
				var look = AvatarLook.With(_m.State.look, item.slot, item.value);
				c.Preview = StoreUi.Preview(_m.State, look, item.slot, item.value);
			}
			c.Root.Add(c.Preview);

			var info = TeamUi.Div("st-info");
			string name = item.name;
			if (item.slot == "hair")
				// Show the cut of this preset's gender, so a shared image doesn't show the wrong one.
				name = StoreUi.HairName(_m.State.female, int.Parse(item.value.Split(',')[0])) + " "
					+ item.name.Substring(item.name.LastIndexOf(' ') + 1);
			info.Add(TeamUi.Text(name, "st-name"));
			var meta = TeamUi.Div("tm-row");
			var rar = TeamUi.Chip2(item.rarity.ToUpperInvariant());
			rar.style.color = rarity;
			rar.style.backgroundColor = new Color(rarity.r, rarity.g, rarity.b, 0.14f);
			meta.Add(rar);
			c.Status = TeamUi.Chip2("");
			meta.Add(c.Status);
			info.Add(meta);
			if (item.slot == "kit")
				info.Add(TeamUi.Text(item.desc, "st-desc"));
			c.Root.Add(info);

			// The foot holds the price and the owned count, then the buy button.
			var foot = TeamUi.Div("st-foot");
			c.Price = TeamUi.Text(item.price.ToString("N0", CultureInfo.InvariantCulture) + " COINS", "lk-price");
			foot.Add(c.Price);
			c.Owned = TeamUi.Text("", "tm-meta", "tm-meta-flat");
			foot.Add(c.Owned);
			c.Root.Add(foot);

			// Only the id is captured, so the purchase looks the item up fresh instead of using
			// the snapshot this card was built from.
			var id = item.id;
			c.Buy = TeamUi.Btn("BUY", () => BuyAsync(id), "btn-primary", "btn-block");
			c.Root.Add(c.Buy);

			Refresh(c, item);
			return c;
		}

		private void Refresh(Card c, StoreItemDto item)
		{
			c.Item = item;
			bool kit = item.slot == "kit";
			// Kits count as owned once count is above zero. Cosmetics use the owned flag.
			bool owned = kit ? item.count > 0 : item.owned;
			// A max of 0 or less means the kit has no cap.
			bool capped = kit && item.max > 0 && item.count >= item.max;
			bool afford = _m.State.coins >= item.price;

			c.Root.EnableInClassList("st-card-owned", owned && !kit);

			// A cosmetic's status reads WEARING / OWNED. A kit has no equipped state, so instead of a
			// status the foot carries its count or the licence it reads against.
			c.Status.text = kit ? "" : item.equipped ? "WEARING" : owned ? "OWNED" : "";
			// An empty status chip is hidden instead of leaving a blank pill.
			c.Status.style.display = c.Status.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
			c.Status.EnableInClassList("chip-accent", item.equipped);

			c.Price.text = item.price.ToString("N0", CultureInfo.InvariantCulture) + " COINS";
			// An owned cosmetic hides its price. Kits always show it because they can be bought
			// again.
			c.Price.style.display = owned && !kit ? DisplayStyle.None : DisplayStyle.Flex;

			if (kit)
			{
				// A kit is bought once or extra (up to `max`), so the owned count is the useful fact
				// rather than "OWNED" - a cap would otherwise have no reason on screen. The team kit
				// is the exception: it is one licence held, never stacked, so it says so.
				string licence = item.id == "team_kit"
					? (item.count > 0 ? "LICENSE HELD" : "NO LICENSE")
					: item.max > 0 ? "OWNED " + item.count + " / " + item.max : "OWNED " + item.count;
				c.Owned.text = licence;
			}
			else
				c.Owned.text = "";

			if (!kit && owned)
			{
				// One of a kind: telling someone to buy what they own would be the store lying.
				c.Buy.text = item.equipped ? "WORN - CHANGE IN RESTROOM" : "OWNED - WEAR IN RESTROOM";
				c.Buy.SetEnabled(false);
			}
			else if (capped || (item.id == "team_kit" && item.count > 0))
			{
				c.Buy.text = item.id == "team_kit" ? "LICENSE HELD" : "MAXIMUM OWNED";
				c.Buy.SetEnabled(false);
			}
			else if (!afford)
			{
				c.Buy.text = "NOT ENOUGH COINS";
				c.Buy.SetEnabled(false);
			}
			else
			{
				c.Buy.text = "BUY";
				c.Buy.SetEnabled(true);
			}
		}

		private async Awaitable BuyAsync(string id)
		{
			var item = _m.Find(id);
			if (item != null && await _m.BuyAsync(id))
				_toast?.Invoke(item.name + " bought.");
			// The coins and the owned state re-render from StoreModel.Changed.
		}

		private sealed class Card
		{
			public StoreItemDto Item;
			public VisualElement Root;
			public VisualElement Preview;
			public Label Status;
			public Label Price;
			public Label Owned;
			public Button Buy;
		}
	}
}
