/*
 * A tabbed player guide screen built with UI Toolkit. The constructor builds the header, one
 * button per tab and a host that holds a loading label. Calling SetVisible(true) starts a fetch
 * through GameApi.GetInfoAsync, which runs until one succeeds. On success the effect keys are
 * indexed by id into a TraitView that renders trait details, and the overview tab is shown. Each
 * tab view is built on its first selection, cached in _views and then only shown or hidden, so
 * filters, search text and open cards inside a tab survive tab switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Net;
using EVTATRO.Client.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>Read-only player guide: what every background, personality, playstyle, height, weight and
    /// foot type means, and how it changes the way a player plays in a match.</summary>
    public sealed class InfoScreen
    {
        private readonly VisualElement _root;
        private readonly GameApi _game;
        private readonly GameDataDto _data;

        /// <summary>
        /// Sets the order of the tab buttons. Each key is also the id passed to ShowTab and
        /// BuildTab, and it needs an entry in TabTitle or the lookup in BuildShell throws.
        /// </summary>
        private static readonly string[] TabOrder =
        {
            "overview", "backgrounds", "personalities", "playstyles", "body"
        };

        private static readonly Dictionary<string, string> TabTitle = new()
        {
            { "overview", "OVERVIEW" },
            { "backgrounds", "BACKGROUNDS" },
            { "personalities", "PERSONALITIES" },
            { "playstyles", "PLAYSTYLES" },
            { "body", "BODY & FOOT" },
        };

        /// <summary>
        /// Stays null until a load succeeds. ShowTab refuses to run while it is null, and every tab
        /// builder reads it without a check.
        /// </summary>
        private InfoDto _info;
        /// <summary>
        /// Effect keys by id, fed to TraitView. ToDictionary throws on duplicate ids, and
        /// LoadAsync's catch turns that into the error status text.
        /// </summary>
        private Dictionary<string, EffectKeyDto> _keys;
        /// <summary>
        /// Starts as "overview" while _views is empty, so the first ShowTab still builds the
        /// overview instead of taking the early return.
        /// </summary>
        private string _tab = "overview";
        private bool _visible;
        /// <summary>
        /// Guards against a second overlapping request if SetVisible(true) is called again while a
        /// fetch is still pending.
        /// </summary>
        private bool _loading;
        private VisualElement _host;
        private Label _status;
        /// <summary>
        /// Created only after a successful load, because it needs the key dictionary; the detail
        /// renderers below forward to it.
        /// </summary>
        private TraitView _tv;
        /// <summary>
        /// Shared between BuildPlaystyles and its Filter closure, which rewrites the shown/total
        /// count each time a filter changes.
        /// </summary>
        private Label _playstyleCount;

        /// <summary>
        /// Tab buttons by tab key, used only to move the "tm-tab-on" highlight to the selected tab.
        /// </summary>
        private readonly Dictionary<string, Button> _tabButtons = new();
        /// <summary>
        /// Built views by tab key. An entry means the tab was built once and is now only toggled
        /// through display style.
        /// </summary>
        private readonly Dictionary<string, VisualElement> _views = new();

        /// <summary>
        /// Builds the static shell at once. No data is requested until SetVisible(true).
        /// </summary>
        public InfoScreen(VisualElement root, GameApi game, GameDataDto data)
        {
            _root = root;
            _game = game;
            _data = data;
            BuildShell();
        }

        /// <summary>
        /// Fetches only while _info is null. A failed load retries the next time the screen is
        /// shown, and a successful one is never repeated. The task is discarded because LoadAsync
        /// handles its own errors.
        /// </summary>
        public void SetVisible(bool v)
        {
            _visible = v;
            if (v && _info == null) _ = LoadAsync();
        }

        private void BuildShell()
        {
            _root.AddToClassList("info-root");
            var header = TeamUi.Div("tm-header");
            var head = TeamUi.Div();
            head.Add(TeamUi.Text("PLAYER GUIDE", "kicker"));
            head.Add(TeamUi.Text("INFORMATION", "dash-title"));
            head.Add(TeamUi.Text("How background, personality, playstyle, body and foot change the way you play", "dash-sub"));
            header.Add(head);
            _root.Add(header);

            var tabRow = TeamUi.Div("tm-tabs");
            foreach (var t in TabOrder)
            {
                var key = t;
                var b = new Button(() => ShowTab(key));
                b.AddToClassList("tm-tab");
                b.Add(TeamUi.Text(TabTitle[t], "tm-tab-text"));
                _tabButtons[t] = b;
                tabRow.Add(b);
            }
            _root.Add(tabRow);

            // Holds the status label until a load succeeds, then one child view for each tab that
            // has been visited.
            _host = TeamUi.Div("tm-tab-host");
            _root.Add(_host);
            _status = TeamUi.Text("Loading information...", "hint");
            _host.Add(_status);
        }

        private async Awaitable LoadAsync()
        {
            // A call made while a request is pending returns at once and does not queue another
            // fetch.
            if (_loading) return;
            _loading = true;
            try
            {
                var r = await _game.GetInfoAsync();
                // Treats the load as failed if the request is not Ok, the data is null or its keys
                // list is null. The keys must be present for ToDictionary and TraitView.
                if (!r.Ok || r.Data is not { keys: not null })
                {
                    // Prefers the server's error message. The status label stays in place, so a
                    // later retry can replace the text.
                    _status.text = r.ErrorMessage ?? "Could not load the information.";
                    return;
                }
                _info = r.Data;
                _keys = _info.keys.ToDictionary(k => k.id);
                _tv = new TraitView(_keys, _data);
                // The loading label is removed only on success. From then on the host holds
                // nothing but tab views.
                _status.RemoveFromHierarchy();
                // force skips ShowTab's same-tab shortcut, since _tab is already "overview" at
                // this point.
                ShowTab("overview", force: true);
            }
            catch (Exception)
            {
                // Any exception from the request or from building the first view ends here with a
                // generic message.
                _status.text = "Could not load the information.";
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Unless forced, clicking the tab that is already showing and built does nothing, so its
        /// enter animation is not replayed.
        /// </summary>
        private void ShowTab(string tab, bool force = false)
        {
            if (_info == null) return;
            if (!force && tab == _tab && _views.ContainsKey(tab)) return;
            _tab = tab;
            foreach (var kv in _tabButtons) kv.Value.EnableInClassList("tm-tab-on", kv.Key == tab);
            // Builds a tab the first time it is selected. It is added to the host once and reused
            // on later visits.
            if (!_views.TryGetValue(tab, out var view))
            {
                view = BuildTab(tab);
                view.AddToClassList("tm-tab-view");
                _views[tab] = view;
                _host.Add(view);
                ScrollArrows.AttachAll(view);
            }
            // Other views are hidden rather than removed, which keeps their filter chips, search
            // text and expanded cards as they were.
            foreach (var kv in _views) kv.Value.style.display = kv.Key == tab ? DisplayStyle.Flex : DisplayStyle.None;
            view.AddToClassList("tm-tab-enter");
            // The enter class is added and then removed 30 ms later, so the view starts in the
            // entry state and switches back on the next scheduled tick.
            view.schedule.Execute(() => view.RemoveFromClassList("tm-tab-enter")).ExecuteLater(30);
            AnimateCards(view);
        }

        /// <summary>
        /// Staggers a short "info-card-in" state across the cards of a view. Only the first 24
        /// cards take part. For example, card 0 clears at 40 ms, card 3 at 40 + 3·45 = 175 ms and
        /// card 23 at 1075 ms. This runs on every tab switch, including cards hidden by a filter.
        /// </summary>
        private static void AnimateCards(VisualElement view)
        {
            var cards = new List<VisualElement>();
            view.Query<VisualElement>(className: "info-card").ForEach(c => cards.Add(c));
            var n = Math.Min(cards.Count, 24);
            for (var i = 0; i < n; i++)
            {
                var c = cards[i];
                c.AddToClassList("info-card-in");
                c.schedule.Execute(() => c.RemoveFromClassList("info-card-in")).ExecuteLater(40 + i * 45);
            }
        }

        /// <summary>
        /// Any key not listed, including "overview", falls through to the overview page.
        /// </summary>
        private VisualElement BuildTab(string tab) => tab switch
        {
            "backgrounds" => BuildBackgrounds(),
            "personalities" => BuildPersonalities(),
            "playstyles" => BuildPlaystyles(),
            "body" => BuildBody(),
            _ => BuildOverview(),
        };

        /// <summary>
        /// Any group other than player, condition or game gets the team green.
        /// </summary>
        private static Color GroupColor(string group) => group switch
        {
            "player" => Palette.Hex("#3DA5FF"),
            "condition" => Palette.Hex("#FF9F43"),
            "game" => Palette.Hex("#F5C451"),
            _ => Palette.Hex("#00E676"),
        };

        private static string GroupTitle(string group) => group switch
        {
            "player" => "PLAYER ACTIONS",
            "condition" => "CONDITION",
            "game" => "GAME FLOW",
            _ => "TEAM",
        };

        /// <summary>
        /// Builds the overview: a grid of rule cards from the server, then one card per effect
        /// group listing that group's keys. Keys are matched by exact group name, so a key whose
        /// group is none of the four listed appears in no card.
        /// </summary>
        private VisualElement BuildOverview()
        {
            var scroll = TeamUi.Scroll("info-scroll");
            var page = TeamUi.Div("info-page");
            var grid = TeamUi.Div("info-grid", "info-grid-3");
            foreach (var r in _info.rules)
            {
                var card = TeamUi.Div("card", "info-card", "info-rule");
                card.Add(TeamUi.Text(r.title.ToUpperInvariant(), "card-label"));
                card.Add(TeamUi.Text(r.text, "info-text"));
                grid.Add(card);
            }
            page.Add(grid);

            page.Add(TeamUi.Text("EFFECT GUIDE", "info-section"));
            // This hint text states that the simulation reads the same key list shown here.
            page.Add(TeamUi.Text("Every trait is written with these modifiers. The match simulation reads exactly the same list.", "hint"));

            var groups = TeamUi.Div("info-grid", "info-grid-2");
            foreach (var group in new[] { "player", "condition", "game", "team" })
            {
                var card = TeamUi.Div("card", "info-card");
                var title = TeamUi.Text(GroupTitle(group), "card-label");
                title.style.color = GroupColor(group);
                card.Add(title);
                foreach (var k in _info.keys.Where(k => k.group == group))
                {
                    var row = TeamUi.Div("info-key-row");
                    var name = TeamUi.Text(k.label, "info-key-name");
                    row.Add(name);
                    // Adds a "(lower is better)" suffix to the description for keys flagged
                    // lowerIsBetter.
                    row.Add(TeamUi.Text(k.description + (k.lowerIsBetter ? " (lower is better)" : ""), "info-key-desc"));
                    card.Add(row);
                }
                groups.Add(card);
            }
            page.Add(groups);
            scroll.Add(page);
            return scroll;
        }

        /// <summary>
        /// An unknown or missing rarity gets the same green as the default effect group.
        /// </summary>
        private static Color RarityColor(string rarity) => rarity switch
        {
            "rare" => Palette.Hex("#F5C451"),
            "uncommon" => Palette.Hex("#3DA5FF"),
            "common" => Palette.Hex("#B58CFF"),
            _ => Palette.Hex("#00E676"),
        };

        // Shared renderer for trait modifiers and the situation/effect and sensitivity readouts.
        private bool IsGood(EffectDto e) => _tv.IsGood(e);

        /// <summary>
        /// These wrappers forward to _tv, which exists only after a successful load. They are
        /// reached only from tab builders, which ShowTab runs once _info is set.
        /// </summary>
        private VisualElement Meters(TraitDto t) => _tv.Meters(t);

        private VisualElement Lists(TraitDto t) => _tv.Lists(t);

        private VisualElement MatchBehaviour(TraitDto t) => _tv.MatchBehaviour(t);

        private static VisualElement Gauge(string label, int score, string level, Color color) => TraitView.Gauge(label, score, level, color);

        private static VisualElement Sensitivity(SensitivityDto s) => TraitView.Sensitivity(s);

        private VisualElement Situations(TraitDto t) => _tv.Situations(t);

        private VisualElement AttributeMods(TraitDto t) => _tv.AttributeMods(t);

        /// <summary>
        /// Background cards are always fully expanded: the optional identity line, summary, lists,
        /// meters and match behaviour, with no fold or filter.
        /// </summary>
        private VisualElement BuildBackgrounds()
        {
            var scroll = TeamUi.Scroll("info-scroll");
            var page = TeamUi.Div("info-page");
            page.Add(TeamUi.Text("Your background is permanent. It gives three strengths and three weaknesses that apply in every match.", "hint"));
            var grid = TeamUi.Div("info-grid", "info-grid-2");
            foreach (var t in _info.backgrounds)
            {
                var card = TeamUi.Div("card", "info-card");
                var head = TeamUi.Div("info-card-head");
                head.Add(TeamUi.Text(t.name.ToUpperInvariant(), "info-card-title"));
                head.Add(TeamUi.Chip2("BACKGROUND", true));
                card.Add(head);
                if (!string.IsNullOrEmpty(t.identity)) card.Add(TeamUi.Text(t.identity, "info-text"));
                card.Add(TeamUi.Text(t.summary, "info-summary"));
                card.Add(Lists(t));
                card.Add(Meters(t));
                card.Add(MatchBehaviour(t));
                grid.Add(card);
            }
            page.Add(grid);
            scroll.Add(page);
            return scroll;
        }

        /// <summary>
        /// Personality cards are foldable and filtered by a rarity chip row. The filter value lives
        /// in a local variable captured by the chip callbacks and ApplyFilter.
        /// </summary>
        private VisualElement BuildPersonalities()
        {
            var scroll = TeamUi.Scroll("info-scroll");
            var page = TeamUi.Div("info-page");
            page.Add(TeamUi.Text("Personality shapes how he reacts, how much risk he takes and how his condition affects his game. Common is safe and steady, uncommon is balanced, rare is high risk and high reward. Click a card for the full details.", "hint"));

            var cards = new List<(VisualElement Card, string Rarity)>();
            var chips = TeamUi.Div("tm-chip-row");
            var filter = "all";
            // Highlights the chip whose userData equals the current filter. It shows a card when
            // the filter is "all" or its rarity matches exactly, so a personality with no rarity
            // appears only under ALL.
            void ApplyFilter()
            {
                foreach (var chip in chips.Children()) chip.EnableInClassList("tm-chip-on", (string)chip.userData == filter);
                foreach (var (card, rarity) in cards) card.style.display = filter == "all" || rarity == filter ? DisplayStyle.Flex : DisplayStyle.None;
            }
            foreach (var (key, label) in new[] { ("all", "ALL"), ("common", "COMMON"), ("uncommon", "UNCOMMON"), ("rare", "RARE") })
            {
                var c = key;
                var chip = TeamUi.Chip(label, () => { filter = c; ApplyFilter(); });
                // userData carries the filter key so ApplyFilter can find the active chip without
                // a separate lookup.
                chip.userData = c;
                chips.Add(chip);
            }
            page.Add(chips);

            var grid = TeamUi.Div("info-grid", "info-grid-2");
            foreach (var p in _info.personalities)
            {
                // The details body and the header row are passed as builders. ExpandableCard calls
                // both while building the card, not when it is first opened.
                var card = ExpandableCard(p, includeTier: true, details:
                    () =>
                    {
                        var d = TeamUi.Div("info-details");
                        d.Add(Lists(p));
                        d.Add(Meters(p));
                        d.Add(Sensitivity(p.sensitivity));
                        d.Add(Situations(p));
                        d.Add(MatchBehaviour(p));
                        return d;
                    },
                    header: () =>
                    {
                        var row = TeamUi.Div("info-head-extra");
                        var rarityColor = RarityColor(p.rarity);
                        // Risk colour comes from the score: 7 or more is red, 4 to 6 amber, below
                        // 4 green. For example, a riskScore of 5 gives amber. Efficiency uses the
                        // card's rarity colour instead.
                        row.Add(Gauge("RISK", p.riskScore, p.riskLevel,
                            p.riskScore >= 7 ? Palette.Hex("#FF5C6E") : p.riskScore >= 4 ? Palette.Hex("#F5C451") : Palette.Hex("#00E676")));
                        row.Add(Gauge("EFFICIENCY", p.efficiencyScore, p.efficiencyLevel, rarityColor));
                        return row;
                    });
                cards.Add((card, p.rarity));
                grid.Add(card);
            }
            page.Add(grid);
            // Runs once after all cards exist so that the ALL chip starts highlighted.
            ApplyFilter();
            scroll.Add(page);
            return scroll;
        }

        /// <summary>
        /// Builds a foldable trait card: a rarity-coloured left border, a title with tier and scope
        /// chips, the summary, an optional extra header row, position badges, and a hidden details
        /// body toggled by clicking the card.
        /// </summary>
        private VisualElement ExpandableCard(TraitDto t, bool includeTier, Func<VisualElement> details, Func<VisualElement> header = null)
        {
            var card = TeamUi.Div("card", "info-card", "info-fold");
            var rarityColor = RarityColor(t.rarity);
            card.style.borderLeftColor = rarityColor;
            var head = TeamUi.Div("info-card-head");
            head.Add(TeamUi.Text(t.name.ToUpperInvariant(), "info-card-title"));
            var chips = TeamUi.Div("tm-row");
            if (!string.IsNullOrEmpty(t.rarity))
            {
                var tier = TeamUi.Chip2(t.rarity.ToUpperInvariant(), false);
                tier.style.color = rarityColor;
                // The tier chip uses the rarity colour for its text and the same colour at 0.14
                // alpha as its background.
                tier.style.backgroundColor = new Color(rarityColor.r, rarityColor.g, rarityColor.b, 0.14f);
                chips.Add(tier);
            }
            if (!string.IsNullOrEmpty(t.scope)) chips.Add(TeamUi.Chip2(t.scope.ToUpperInvariant(), false));
            head.Add(chips);
            card.Add(head);
            card.Add(TeamUi.Text(t.summary, "info-summary"));
            if (header != null) card.Add(header());
            // Position badges are added only when positions is non-null and non-empty.
            if (t.positions is { Length: > 0 })
            {
                var row = TeamUi.Div("tm-row", "info-positions");
                foreach (var code in t.positions)
                {
                    var pos = TeamUi.Text(code, "tm-pos");
                    // Each code is looked up in the shared game data. A code with no match falls
                    // back to Palette.Accent instead of a group colour.
                    var dto = _data.positions.FirstOrDefault(p => p.code == code);
                    pos.style.backgroundColor = dto != null ? Palette.GroupColor(dto.group) : Palette.Accent;
                    row.Add(pos);
                }
                card.Add(row);
            }
            var body = details();
            body.style.display = DisplayStyle.None;
            card.Add(body);
            var more = TeamUi.Text("SHOW DETAILS", "info-more");
            card.Add(more);
            // The click handler is on the whole card, so a click inside the open details body also
            // collapses it.
            card.RegisterCallback<ClickEvent>(_ =>
            {
                AudioManager.Play(Sfx.UiHover);
                // The next state is read from the body's current display, so the card, its label
                // and "info-open" always flip together.
                var open = body.style.display == DisplayStyle.None;
                body.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
                more.text = open ? "HIDE DETAILS" : "SHOW DETAILS";
                card.EnableInClassList("info-open", open);
            });
            return card;
        }

        /// <summary>
        /// Playstyle cards are filtered by tier, scope, position group and a name search, all
        /// combined with AND. A count label shows how many cards are currently visible.
        /// </summary>
        private VisualElement BuildPlaystyles()
        {
            var scroll = TeamUi.Scroll("info-scroll");
            var page = TeamUi.Div("info-page");
            page.Add(TeamUi.Text("Common playstyles are simple and efficient. Uncommon playstyles are complex: they create chances but tire and stress the player. Rare playstyles are risky and rewarding. A playstyle works in matches only after it is unlocked by training.", "hint"));

            var tier = "all";
            var scope = "all";
            var group = "all";
            var cards = new List<(VisualElement Card, TraitDto P, HashSet<string> Groups)>();
            var search = new TextField { maxLength = 24 };
            search.AddToClassList("field");
            search.AddToClassList("tm-search");
            search.textEdition.placeholder = "Search playstyle";
            var row1 = TeamUi.Div("tm-chip-row");
            var row2 = TeamUi.Div("tm-chip-row");
            var row3 = TeamUi.Div("tm-chip-row");
            void Filter()
            {
                foreach (var c in row1.Children()) c.EnableInClassList("tm-chip-on", (string)c.userData == tier);
                foreach (var c in row2.Children()) c.EnableInClassList("tm-chip-on", (string)c.userData == scope);
                foreach (var c in row3.Children()) c.EnableInClassList("tm-chip-on", (string)c.userData == group);
                // The search is trimmed and case-insensitive, and it matches any substring of the
                // name. An empty query matches every card.
                var q = (search.value ?? "").Trim().ToLowerInvariant();
                var shown = 0;
                foreach (var (card, p, groups) in cards)
                {
                    var match = (tier == "all" || p.rarity == tier) &&
                                (scope == "all" || p.scope == scope) &&
                                (group == "all" || groups.Contains(group)) &&
                                (q.Length == 0 || p.name.ToLowerInvariant().Contains(q));
                    card.style.display = match ? DisplayStyle.Flex : DisplayStyle.None;
                    if (match) shown++;
                }
                // For example, 7 matching cards out of 40 reads "7 OF 40".
                _playstyleCount.text = shown + " OF " + cards.Count;
            }
            // Adds one chip per item to a row. A click stores the item key through set and then
            // refilters.
            void Row(VisualElement row, (string Key, string Label)[] items, Action<string> set)
            {
                foreach (var item in items)
                {
                    var key = item.Key;
                    var chip = TeamUi.Chip(item.Label, () => { set(key); Filter(); });
                    chip.userData = key;
                    row.Add(chip);
                }
            }
            Row(row1, new[] { ("all", "ALL TIERS"), ("common", "COMMON"), ("uncommon", "UNCOMMON"), ("rare", "RARE") }, v => tier = v);
            Row(row2, new[] { ("all", "SHARED + UNIQUE"), ("shared", "SHARED"), ("unique", "UNIQUE") }, v => scope = v);
            // These keys are compared with the group values of the game data positions, gathered
            // per card below.
            Row(row3, new[] { ("all", "ALL POSITIONS"), ("GK", "GK"), ("DEF", "DEFENCE"), ("MID", "MIDFIELD"), ("FWD", "ATTACK") }, v => group = v);
            var tools = TeamUi.Div("info-filters");
            tools.Add(search);
            _playstyleCount = TeamUi.Text("", "tm-meta");
            tools.Add(_playstyleCount);
            page.Add(tools);
            page.Add(row1);
            page.Add(row2);
            page.Add(row3);
            search.RegisterValueChangedCallback((ChangeEvent<string> _) => Filter());
            var grid = TeamUi.Div("info-grid", "info-grid-3");
            // Sorts by rarity rank (common 0, uncommon 1, rare 2, any other value 3), then by
            // scope, then by name.
            var order = new Dictionary<string, int> { { "common", 0 }, { "uncommon", 1 }, { "rare", 2 } };
            foreach (var p in _info.playstyles.OrderBy(x => order.TryGetValue(x.rarity, out var o) ? o : 3).ThenBy(x => x.scope).ThenBy(x => x.name))
            {
                // Turns the card's position codes into their position groups. An unknown code adds
                // an empty string, so a card whose codes are all unknown shows only under ALL
                // POSITIONS.
                var groups = new HashSet<string>(p.positions.Select(c => _data.positions.FirstOrDefault(x => x.code == c)?.group ?? ""));
                var card = ExpandableCard(p, includeTier: true,
                    details: () =>
                    {
                        var d = TeamUi.Div("info-details");
                        d.Add(Lists(p));
                        d.Add(Meters(p));
                        d.Add(MatchBehaviour(p));
                        return d;
                    });
                cards.Add((card, p, groups));
                grid.Add(card);
            }
            page.Add(grid);
            // Called once after every card exists, to set the chip highlights and the first count
            // before the tab is shown.
            Filter();
            scroll.Add(page);
            return scroll;
        }

        /// <summary>
        /// Builds three sections in the fixed order height, weight, foot. Each section is a title
        /// followed by a grid of always-expanded cards.
        /// </summary>
        private VisualElement BuildBody()
        {
            var scroll = TeamUi.Scroll("info-scroll");
            var page = TeamUi.Div("info-page");
            page.Add(TeamUi.Text("Height type, weight type and preferred foot are fixed when the player is created. They change attributes and match behaviour in every game.", "hint"));

            // Appends directly to page, so the order of the Section calls below is the order on
            // screen. The grid argument is an extra class for that section's grid.
            void Section(string title, TraitDto[] items, string grid)
            {
                page.Add(TeamUi.Text(title, "info-section"));
                var row = TeamUi.Div("info-grid", grid);
                foreach (var t in items)
                {
                    var card = TeamUi.Div("card", "info-card");
                    var head = TeamUi.Div("info-card-head");
                    head.Add(TeamUi.Text(t.name.ToUpperInvariant(), "info-card-title"));
                    card.Add(head);
                    card.Add(TeamUi.Text(t.summary, "info-summary"));
                    card.Add(Lists(t));
                    card.Add(Meters(t));
                    // Attribute modifiers appear only on body cards, not on background,
                    // personality or playstyle cards.
                    card.Add(AttributeMods(t));
                    card.Add(MatchBehaviour(t));
                    row.Add(card);
                }
                page.Add(row);
            }
            Section("HEIGHT TYPE", _info.heights, "info-grid-3");
            Section("WEIGHT TYPE", _info.weights, "info-grid-2");
            Section("PREFERRED FOOT", _info.feet, "info-grid-3");
            scroll.Add(page);
            return scroll;
        }
    }
}
