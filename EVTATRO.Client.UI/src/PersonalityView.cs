/*
 * Fetches the team's personality state through GameApi and builds a three-column page of cards
 * from it. The page keeps the compare selection and the chosen log tab in fields, so both carry
 * over when the page is rebuilt. LoadAsync blocks overlapping loads and drops a compare id that is
 * no longer among the candidates. It rebuilds only when a text signature of the shown values
 * changes. Render recreates every card, and the cards refill the goal-tick and candidate-row
 * collections that ApplyCompare then paints from the compared or leading candidate. Clicking a
 * candidate calls ApplyCompare directly without a rebuild, and the animations are scheduled
 * callbacks that change widths or classes after a delay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using EVTATRO.Client.Net;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI {
    /// <summary>
    /// The personality page: a radar graph of the team's behaviour axes, the identity
    /// and stability, how close a drift is and what the player could switch to, the
    /// axes in plain words, and the recent influences and changes.
    /// </summary>
    internal sealed class PersonalityView {
        private readonly GameApi _game;
        public readonly VisualElement Root = TeamUi.Div("ss-page");
        private readonly VisualElement _body = TeamUi.Div("pd-body");
        /// <summary>
        /// Which log tab is open, true for changes; LogCard restores it on every rebuild through
        /// SetLogTab(_showChanges).
        /// </summary>
        private bool _showChanges;
        /// <summary>
        /// False until the first successful render; that render alone plays the card rise-in, and
        /// after it unchanged signatures skip rebuilding.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Signature of the last rendered state, compared only once _built is set.
        /// </summary>
        private string _signature = "";
        /// <summary>
        /// One goal tick per axis in axis order, filled by AxesCard, so index i lines up with a
        /// candidate's profile[i].
        /// </summary>
        private readonly List<VisualElement> _axisTicks = new List<VisualElement>();
        /// <summary>
        /// Candidate rows keyed by id for highlighting; a repeated id keeps only the later row.
        /// </summary>
        private readonly Dictionary<string, VisualElement> _candRows = new Dictionary<string, VisualElement>();
        /// <summary>
        /// Set by RadarCard on each render and null before the first one, hence the null check in
        /// ApplyCompare.
        /// </summary>
        private VisualElement _legend;
        private VisualElement _logInfluences, _logChanges;
        private Label _tabInfluences, _tabChanges;
        /// <summary>
        /// The radar and ring are created once and re-added to fresh cards on every render, so
        /// their state carries across rebuilds.
        /// </summary>
        private readonly PersonalityRadar _radar = new PersonalityRadar();
        private readonly DriftRing _ring = new DriftRing();

        private static readonly Color Green = new Color(0f, 0.9f, 0.46f);
        private static readonly Color Amber = new Color(0.96f, 0.77f, 0.32f);
        private static readonly Color Blue = new Color(0.24f, 0.65f, 1f);
        private static readonly Color Purple = new Color(0.71f, 0.55f, 1f);
        private static readonly Color Red = new Color(1f, 0.36f, 0.43f);

        /// <summary>
        /// Null until a load succeeds; everything below except LoadAsync reads it unchecked and
        /// runs only after that.
        /// </summary>
        private PersonalityStateDto _state;
        private string _compare;             // candidate id being compared, or null

        public PersonalityView(GameApi game) {
            _game = game;
            var head = TeamUi.Div("ss-page-head");
            head.Add(TeamUi.Text("PERSONALITY", "card-label"));
            head.Add(TeamUi.Text("How your behaviour in matches and training slowly shapes who you are. Changes are gradual and never sudden.", "hint"));
            Root.Add(head);
            Root.Add(_body);
        }

        /// <summary>
        /// True while a fetch is awaited; a second LoadAsync call during that time returns at once
        /// instead of queuing.
        /// </summary>
        private bool _loading;

        public async Awaitable LoadAsync() {
            if (_loading) return;
            _loading = true;
            try {
                var r = await _game.GetPersonalityAsync();
                // On a failed or empty response the previous state and page stay as they are.
                if (!r.Ok || r.Data == null) return;
                _state = r.Data;
                // Clearing a vanished compare id makes Shown fall back to the leading candidate.
                if (_compare != null && !_state.candidates.Any(c => c.id == _compare)) _compare = null;
                var sig = Signature(_state);
                if (_built && sig == _signature) return;       // nothing the page shows changed
                _signature = sig;
                // Later rebuilds skip the card rise-in, but bars still grow from zero because
                // every fill starts at width 0.
                Render(animate: !_built);
                _built = true;
            } finally { _loading = false; }
        }

        /// <summary>
        /// Joins the displayed values into one string with numbers rounded to one decimal, so a
        /// value moving from 51.23 to 51.24 gives the same "51.2" and no rebuild. Logs count only
        /// by length, and fields not appended here, such as stability or statusText, do not affect
        /// the result.
        /// </summary>
        private static string Signature(PersonalityStateDto s) {
            var b = new StringBuilder();
            b.Append(s.personality).Append(s.status).Append(s.hold).Append(s.matchesSinceSwitch).Append(s.leadingId).Append(s.cooldownLeft);
            foreach (var a in s.axes) b.Append(a.value.ToString("0.0", CultureInfo.InvariantCulture)).Append(a.change7.ToString("0.0", CultureInfo.InvariantCulture));
            foreach (var c in s.candidates) b.Append(c.distance.ToString("0.0", CultureInfo.InvariantCulture));
            b.Append(s.log != null ? s.log.Length : 0).Append(s.switches != null ? s.switches.Length : 0);
            return b.ToString();
        }

        /// <summary>
        /// "rare" maps to amber and "uncommon" to blue; any other value, null included, gets
        /// purple.
        /// </summary>
        private static Color RarityColor(string rarity) =>
            rarity == "rare" ? Amber : rarity == "uncommon" ? Blue : Purple;

        /// <summary>
        /// Adds a plus for zero and positive values, so 1.26 becomes "+1.3" and -2 becomes "-2.0".
        /// </summary>
        private static string Sign(float v) => (v >= 0 ? "+" : "") + v.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Null when no candidate carries the leadingId, which NextCard reads as no change under
        /// way.
        /// </summary>
        private PersonalityCandidateDto Leading() =>
            _state.candidates.FirstOrDefault(c => c.id == _state.leadingId);

        private void Render(bool animate) {
            var s = _state;
            // The lists are cleared before the cards refill them so tick indices and row keys
            // match the new axes and candidates.
            _body.Clear(); _axisTicks.Clear(); _candRows.Clear();

            var left = TeamUi.Div("pd-col", "pd-col-left");
            left.Add(RadarCard(s));
            left.Add(IdentityCard(s));
            var mid = TeamUi.Div("pd-col", "pd-col-mid");
            mid.Add(AxesCard(s));
            var right = TeamUi.Div("pd-col", "pd-col-right");
            right.Add(NextCard(s));
            right.Add(CandidatesCard(s));
            right.Add(LogCard(s));
            _body.Add(left); _body.Add(mid); _body.Add(right);

            // Runs after all cards exist because it needs the new legend, goal ticks and candidate
            // rows.
            ApplyCompare();

            if (!animate) return;
            // Cards rise and fade in on first open.
            int k = 0;
            // Cards are found in tree order, and card k loses pd-in after 40 + 70k ms, so the
            // third card (k = 2) starts at 180 ms.
            foreach (var card in _body.Query<VisualElement>(className: "pd-card").ToList()) {
                card.AddToClassList("pd-in");
                int dl = 40 + 70 * k++;
                card.schedule.Execute(() => card.RemoveFromClassList("pd-in")).ExecuteLater(dl);
            }
        }

        /// <summary>
        /// The compared candidate if it is still listed, otherwise the leading one, or null when
        /// neither exists.
        /// </summary>
        private PersonalityCandidateDto Shown() =>
            (_compare != null ? _state.candidates.FirstOrDefault(c => c.id == _compare) : null) ?? Leading();

        private void ApplyCompare() {
            var s = _state;
            var shown = Shown();

            // The radar shows the player together with the compared candidate, or with
            // the drift target when none is compared.
            _radar.SetAccent(Green);
            // With nothing shown, the second radar profile is null and amber is passed as its
            // colour.
            _radar.Set(s.axes, shown?.profile, shown != null ? RarityColor(shown.rarity) : Amber);
            if (_legend != null) {
                _legend.Clear();
                _legend.Add(LegendDot(Green, "NOW"));
                // The legend always lists NOW and the current personality, and adds the shown
                // candidate in its rarity colour.
                _legend.Add(LegendDot(new Color(1, 1, 1, 0.7f), s.personalityName.ToUpperInvariant()));
                if (shown != null) _legend.Add(LegendDot(RarityColor(shown.rarity), shown.name.ToUpperInvariant()));
            }

            // The goal marker on each bar follows whichever one is shown.
            for (int i = 0; i < _axisTicks.Count; i++) {
                var tick = _axisTicks[i];
                // A goal tick is hidden when nothing is shown, the profile is null, or the profile
                // is shorter than the axis list; shown values are clamped to 0–100 percent.
                if (shown != null && shown.profile != null && i < shown.profile.Length) {
                    tick.style.display = DisplayStyle.Flex;
                    tick.style.left = Length.Percent(Mathf.Clamp(shown.profile[i], 0, 100));
                    tick.style.backgroundColor = RarityColor(shown.rarity);
                } else tick.style.display = DisplayStyle.None;
            }

            // Only the row whose key equals _compare is highlighted; none is highlighted when
            // _compare is null.
            foreach (var kv in _candRows)
                kv.Value.EnableInClassList("pd-cand-on", kv.Key == _compare);
        }

        // ---------------------------------------------------------------- graph -

        private VisualElement RadarCard(PersonalityStateDto s) {
            // A new legend element replaces _legend on each render, so ApplyCompare always fills
            // the one on screen.
            var card = TeamUi.Div("card", "pd-card", "pd-radar-card");
            card.Add(TeamUi.Text("AFFINITY GRAPH", "card-label"));
            card.Add(_radar);
            _legend = TeamUi.Div("pd-legend");
            card.Add(_legend);
            return card;
        }

        private static VisualElement LegendDot(Color c, string text) {
            var item = TeamUi.Div("pd-legend-item");
            var dot = TeamUi.Div("pd-dot");
            dot.style.backgroundColor = c;
            item.Add(dot);
            item.Add(TeamUi.Text(text, "pd-legend-text"));
            return item;
        }

        private VisualElement IdentityCard(PersonalityStateDto s) {
            var card = TeamUi.Div("card", "pd-card", "pd-fixed");
            var row = TeamUi.Div("pd-id-row");
            row.Add(TeamUi.Text(s.personalityName.ToUpperInvariant(), "pd-name"));
            var rarityColor = RarityColor(s.rarity);
            var rchip = TeamUi.Chip2(s.rarity.ToUpperInvariant(), false);
            // Chips use the tint as text colour and the same colour at 14% alpha as background;
            // the status chip below follows the same pattern.
            rchip.style.color = rarityColor; rchip.style.backgroundColor = new Color(rarityColor.r, rarityColor.g, rarityColor.b, 0.14f);
            row.Add(rchip);
            // Drifting is amber, blocked blue and cooldown purple; any other status is green.
            var statusColor = s.status == "drifting" ? Amber : s.status == "blocked" ? Blue : s.status == "cooldown" ? Purple : Green;
            var schip = TeamUi.Chip2(s.status.ToUpperInvariant(), false);
            schip.style.color = statusColor; schip.style.backgroundColor = new Color(statusColor.r, statusColor.g, statusColor.b, 0.14f);
            schip.style.marginLeft = 6;
            row.Add(schip);
            card.Add(row);
            card.Add(TeamUi.Text(s.statusText, "pd-status"));
            card.Add(TeamUi.Text("STABILITY  " + s.stability.ToString("0", CultureInfo.InvariantCulture) + "%", "pd-mini"));
            // Stability is read as a percentage, and Bar clamps the fraction, so 120 fills the bar
            // and a negative value leaves it empty.
            card.Add(Bar(s.stability / 100f, Green));
            return card;
        }

        private VisualElement NextCard(PersonalityStateDto s) {
            var card = TeamUi.Div("card", "pd-card", "pd-fixed");
            card.Add(TeamUi.Text("NEXT PERSONALITY", "card-label"));
            var lead = Leading();
            var row = TeamUi.Div("pd-next");
            var info = TeamUi.Div("pd-next-info");
            if (lead != null) {
                // Fraction of hold days done; held 3 of 5 gives 0.6, and a holdDays of 0 gives 0
                // instead of dividing by zero.
                var f = lead.holdDays > 0 ? Mathf.Clamp01((float)lead.held / lead.holdDays) : 0f;
                _ring.Set(f, RarityColor(lead.rarity), lead.held + "/" + lead.holdDays, "DAYS HELD");
                info.Add(TeamUi.Text(lead.name.ToUpperInvariant() + "  -  " + lead.rarity.ToUpperInvariant(), "pd-next-name"));
                info.Add(TeamUi.Text("Distance " + lead.distance.ToString("0.0", CultureInfo.InvariantCulture) + " (in reach below " + lead.reach.ToString("0.0", CultureInfo.InvariantCulture) + ")", "pd-small"));
                info.Add(TeamUi.Text("Matches since last change: " + s.matchesSinceSwitch + " / " + s.matchesNeeded, "pd-small"));
            } else {
                _ring.Set(0f, Green, "-", "SETTLED");
                // The first listed candidate is labelled closest; no sorting is done here.
                var near = s.candidates.Length > 0 ? s.candidates[0] : null;
                info.Add(TeamUi.Text("NO CHANGE UNDER WAY", "pd-next-name"));
                if (near != null)
                    info.Add(TeamUi.Text("Closest: " + near.name + " (distance " + near.distance.ToString("0.0", CultureInfo.InvariantCulture) + ", needs below " + near.reach.ToString("0.0", CultureInfo.InvariantCulture) + ")", "pd-small"));
                // The cooldown line appears only while days remain.
                if (s.cooldownLeft > 0)
                    info.Add(TeamUi.Text("Next change possible in " + s.cooldownLeft + " days.", "pd-small"));
            }
            row.Add(_ring);
            row.Add(info);
            card.Add(row);
            return card;
        }

        private VisualElement AxesCard(PersonalityStateDto s) {
            var card = TeamUi.Div("card", "pd-card", "pd-axes-card");
            card.Add(TeamUi.Text("AFFINITY AXES", "card-label"));
            card.Add(TeamUi.Text("White tick: your personality. Coloured tick: the personality you compare or drift towards. Hover an axis for its meaning.", "pd-small"));
            var axes = TeamUi.Div("pd-axes");
            for (int i = 0; i < s.axes.Length; i++) {
                var a = s.axes[i];
                var box = TeamUi.Div("pd-axis");
                var head = TeamUi.Div("pd-axis-head");
                head.Add(TeamUi.Text(a.name.ToUpperInvariant(), "pd-axis-name"));
                head.Add(TeamUi.Text(a.low + "  -  " + a.high, "pd-axis-ends"));
                var ch = TeamUi.Text(Sign(a.change7) + " /7d", "pd-axis-change");
                // Weekly changes under 0.15 in size are dimmed, so 0.1 is grey, 0.2 green and -0.3
                // red.
                ch.style.color = Mathf.Abs(a.change7) < 0.15f ? new Color(1, 1, 1, 0.45f) : a.change7 > 0 ? Green : Red;
                head.Add(ch);
                head.Add(TeamUi.Text(a.value.ToString("0.0", CultureInfo.InvariantCulture), "pd-axis-value"));
                box.Add(head);

                var track = TeamUi.Div("pd-track");
                var fill = TeamUi.Div("pd-fill"); fill.style.width = Length.Percent(0); fill.style.backgroundColor = Green;
                track.Add(fill);
                // The white tick marks the axis anchor of the current personality.
                track.Add(Tick(a.anchor, new Color(1, 1, 1, 0.85f)));
                // Created at the anchor and hidden; ApplyCompare moves, recolours and shows it
                // when a candidate is shown.
                var goal = Tick(a.anchor, Amber);           // the drift target, shown when one is being compared
                goal.style.display = DisplayStyle.None;
                track.Add(goal);
                _axisTicks.Add(goal);
                box.Add(track);

                float target = Mathf.Clamp(a.value, 0, 100);
                // Each fill grows after 60 + 40i ms, so the fourth axis (i = 3) starts at 180 ms;
                // target is a per-iteration local captured by the callback.
                fill.schedule.Execute(() => fill.style.width = Length.Percent(target)).ExecuteLater(60 + 40 * i);
                box.tooltip = a.info;
                axes.Add(box);
            }
            card.Add(axes);
            return card;
        }

        /// <summary>
        /// Positions a marker at value percent along a track, clamped to 0–100.
        /// </summary>
        private static VisualElement Tick(float value, Color c) {
            var t = TeamUi.Div("pd-tick");
            t.style.left = Length.Percent(Mathf.Clamp(value, 0, 100));
            t.style.backgroundColor = c;
            return t;
        }

        /// <summary>
        /// Turns a 0–1 fraction into a percentage width that grows from zero after 80 ms.
        /// </summary>
        private VisualElement Bar(float frac, Color c) {
            var track = TeamUi.Div("pd-track", "pd-track-thin");
            var fill = TeamUi.Div("pd-fill"); fill.style.width = Length.Percent(0); fill.style.backgroundColor = c;
            track.Add(fill);
            float target = Mathf.Clamp01(frac) * 100;
            fill.schedule.Execute(() => fill.style.width = Length.Percent(target)).ExecuteLater(80);
            return track;
        }

        private VisualElement CandidatesCard(PersonalityStateDto s) {
            var card = TeamUi.Div("card", "pd-card", "pd-fixed");
            card.Add(TeamUi.Text("OTHER PERSONALITIES", "card-label"));
            card.Add(TeamUi.Text("Closer is easier. Click one to compare it on the graph; click again to clear.", "pd-small"));

            // Incremented before use, so the first row's fill starts at 110 ms and each later row
            // 30 ms after the previous one.
            int shown = 0;
            foreach (var c in s.candidates) {
                shown++;
                var rarityColor = RarityColor(c.rarity);
                var box = TeamUi.Div("pd-cand");
                if (c.leading) box.AddToClassList("pd-cand-lead");
                box.Add(TeamUi.Text(c.name, "pd-cand-name"));
                // The chip shows the first letter of the rarity, so rarity must have at least one
                // character.
                var rarityChip = TeamUi.Chip2(c.rarity.Substring(0, 1).ToUpperInvariant(), false);
                rarityChip.style.color = rarityColor; rarityChip.style.backgroundColor = new Color(rarityColor.r, rarityColor.g, rarityColor.b, 0.14f);
                rarityChip.tooltip = c.rarity;
                box.Add(rarityChip);
                var track = TeamUi.Div("pd-track", "pd-track-thin", "pd-cand-track");
                var fill = TeamUi.Div("pd-fill"); fill.style.width = Length.Percent(0);
                // Candidates in reach get full colour and the rest get the same colour at 55%
                // alpha.
                fill.style.backgroundColor = c.inReach ? rarityColor : new Color(rarityColor.r, rarityColor.g, rarityColor.b, 0.55f);
                track.Add(fill);
                // The reach marker sits at (1 − reach/40) × 100 percent, so reach 10 lands at 75%;
                // reach 40 or more clamps to 0 and a negative reach clamps to 100.
                track.Add(Tick(Mathf.Clamp((1f - c.reach / 40f) * 100f, 0, 100), new Color(1, 1, 1, 0.7f)));
                box.Add(track);
                float target = Mathf.Clamp(c.closeness, 0, 100);
                fill.schedule.Execute(() => fill.style.width = Length.Percent(target)).ExecuteLater(80 + 30 * shown);
                box.Add(TeamUi.Text(c.distance.ToString("0.0", CultureInfo.InvariantCulture), "pd-cand-dist"));

                var id = c.id;
                // Clicking the compared row clears the comparison and any other row replaces it.
                // ApplyCompare repaints in place, and the selection carries into later loads while
                // that candidate stays listed.
                box.RegisterCallback<PointerDownEvent>(_ => { _compare = _compare == id ? null : id; ApplyCompare(); });
                _candRows[id] = box;
                card.Add(box);
            }
            return card;
        }

        /// <summary>
        /// Both log lists are built on every render with only one displayed, so the tabs switch
        /// without reloading.
        /// </summary>
        private VisualElement LogCard(PersonalityStateDto s) {
            var card = TeamUi.Div("card", "pd-card", "pd-log-card");
            var tabs = TeamUi.Div("pd-log-tabs");
            _tabInfluences = TeamUi.Text("RECENT INFLUENCES", "pd-log-tab");
            _tabChanges = TeamUi.Text("CHANGES SO FAR", "pd-log-tab");
            _tabInfluences.RegisterCallback<PointerDownEvent>(_ => SetLogTab(false));
            _tabChanges.RegisterCallback<PointerDownEvent>(_ => SetLogTab(true));
            tabs.Add(_tabInfluences); tabs.Add(_tabChanges);
            card.Add(tabs);

            _logInfluences = TeamUi.Div("pd-log-list");
            if (s.log == null || s.log.Length == 0)
                _logInfluences.Add(TeamUi.Text("Nothing yet. Play matches and train: every session and every game nudges your axes.", "pd-small"));
            else foreach (var l in s.log.Take(6)) {
                var row = TeamUi.Div("pd-log");
                var tag = TeamUi.Text(l.source.ToUpperInvariant(), "pd-log-tag");
                // Switch entries are amber, training entries blue and all other sources green.
                tag.style.color = l.source == "switch" ? Amber : l.source == "training" ? Blue : Green;
                row.Add(tag);
                row.Add(TeamUi.Text(l.text, "pd-log-text"));
                _logInfluences.Add(row);
            }
            _logChanges = TeamUi.Div("pd-log-list");
            if (s.switches == null || s.switches.Length == 0)
                _logChanges.Add(TeamUi.Text("No personality change yet.", "pd-small"));
            else foreach (var sw in s.switches.Take(6)) {
                // The timestamp is parsed with RoundtripKind and shown in local time as day, month
                // and year; text that fails to parse leaves the tag empty.
                string date = DateTime.TryParse(sw.at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt) ? dt.ToLocalTime().ToString("dd MMM yyyy", CultureInfo.InvariantCulture) : "";
                var row = TeamUi.Div("pd-log");
                row.Add(TeamUi.Text(date, "pd-log-tag"));
                row.Add(TeamUi.Text(sw.fromName + "  >  " + sw.toName, "pd-log-text"));
                _logChanges.Add(row);
            }
            card.Add(_logInfluences);
            card.Add(_logChanges);
            // Restores the tab that was open before the rebuild, which also sets which list is
            // visible.
            SetLogTab(_showChanges);
            return card;
        }

        /// <summary>
        /// Keeps the selected tab style and the visible list in step and records the choice for the
        /// next render.
        /// </summary>
        private void SetLogTab(bool changes) {
            _showChanges = changes;
            _tabInfluences.EnableInClassList("pd-log-tab-on", !changes);
            _tabChanges.EnableInClassList("pd-log-tab-on", changes);
            _logInfluences.style.display = changes ? DisplayStyle.None : DisplayStyle.Flex;
            _logChanges.style.display = changes ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
