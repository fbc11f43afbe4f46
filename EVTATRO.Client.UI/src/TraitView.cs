using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The single, reusable view of a trait / aura / condition. It reads everything from the server's
    /// InfoDto — the advantages & disadvantages, the Risk / Efficiency readouts and the effect keys,
    /// each colour-coded good↔bad — and renders it.
    ///
    /// Three surfaces are built from the same data:
    ///   Detail(…)       the detail block: the row under a traits section and the selected-condition row;
    ///   Popup(…)        a framed, scrollable card with a title, a close button, and the same body;
    ///   MatchBehaviour()  the plain-language "in a match" lookup, inside the body Detail returns.
    ///
    /// Colour convention (never change): green = good, red = bad; a negative on a "higher is good"
    /// key is drawn red, and "lower is better" keys are inverted.
    /// </summary>
    internal sealed class TraitView
    {
        private readonly Dictionary<string, EffectKeyDto> _keys;

        private readonly GameDataDto _data;

        public TraitView(InfoDto info, GameDataDto data)
        {
            // Key ids must be unique; a duplicate id makes ToDictionary throw, so the view is
            // never built.
            _keys = info.keys.ToDictionary(k => k.id);
            _data = data;
        }

        public TraitView(Dictionary<string, EffectKeyDto> keys, GameDataDto data)
        {
            _keys = keys;
            _data = data;
        }

        // ------------------------------------------------------------------ shared

        public bool IsGood(EffectDto e)
        {
            // Without a known key the effect is judged "higher is good". With lowerIsBetter, −5
            // counts as good and +5 as bad.
            return _keys.TryGetValue(e.key, out var k) && k.lowerIsBetter ? e.value < 0 : e.value > 0;
        }

        /// <summary>An effect as a centred −30…+30 progress bar: the label, the track, and the signed
        /// percentage; the fill sweeps from the centre shortly after it is built. Good = green,
        /// bad = red, "lower is better" keys inverted.</summary>
        public VisualElement Meter(EffectDto e)
        {
            // The indexer throws on an unknown key, so callers must only pass effects whose key is
            // in the table; Meters filters for this.
            var k = _keys[e.key];
            var item = TeamUi.Div("info-meter");

            item.Add(TeamUi.Text(k.label, "info-meter-name"));

            var track = TeamUi.Div("info-meter-track");
            track.Add(TeamUi.Div("info-meter-mid"));

            var fill = TeamUi.Div("info-meter-fill");
            var fillColor = IsGood(e) ? Palette.Hex("#00E676") : Palette.Hex("#FF9F43");
            fill.style.backgroundColor = fillColor;

            // The bar half is 50% of the track and ±30 fills it, so value 12 gives 12/30·50 = 20%
            // width; anything beyond ±30 is capped at the full half.
            float ratio = Mathf.Clamp01(Mathf.Abs(e.value) / 30f) * 50f;
            // Positive values grow right from the centre line and negative values grow left from
            // it. Zero anchors right with no fill.
            if (e.value >= 0) fill.style.left = Length.Percent(50f);
            else fill.style.right = Length.Percent(50f);
            // The fill starts at zero width so the later width change, after the element is laid
            // out, reads as a sweep from the centre.
            fill.style.width = Length.Percent(0f);
            track.Add(fill);
            item.Add(track);

            // Only strictly positive values get a "+"; negatives carry their own "−", and zero
            // prints as "0%".
            var val = TeamUi.Text((e.value > 0 ? "+" : "") + e.value + "%", "info-meter-val");
            val.style.color = fillColor;
            item.Add(val);

            // The target width is captured when the meter is built; the 120 ms delay lets the
            // first frame draw the empty track before the width changes.
            fill.schedule.Execute(() => fill.style.width = Length.Percent(ratio)).ExecuteLater(120);
            return item;
        }

        /// <summary>The effects as a vertical stack of meters: good ones on top, bad ones below,
        /// the strongest first within each.</summary>
        public VisualElement Meters(TraitDto t)
        {
            var wrap = TeamUi.Div("info-meters");
            wrap.Add(TeamUi.Text("EFFECTS", "tm-mini-key"));
            // Effects with unknown keys are dropped here so Meter's key lookup cannot fail.
            foreach (var e in t.effects.Where(x => _keys.ContainsKey(x.key))
                                       .OrderByDescending(x => IsGood(x) ? 1 : 0)
                                       .ThenByDescending(x => Mathf.Abs(x.value)))
                wrap.Add(Meter(e));
            return wrap;
        }
        // -------------------------------------------------- the detail block

        /// <summary>Advantages-and-disadvantages lookup, side by side — green pros, red cons, each a
        /// bulleted line.</summary>
        public VisualElement Lists(TraitDto t)
        {
            var wrap = TeamUi.Div("info-lists");

            var pros = TeamUi.Div("info-list");
            pros.Add(TeamUi.Text("ADVANTAGES", "tm-mini-key"));
            // Both lists are iterated without a null check; Detail and Popup only call this when
            // both are non-null.
            foreach (var p in t.advantages) pros.Add(TeamUi.Text("+  " + p, "info-pro"));

            var cons = TeamUi.Div("info-list");
            cons.Add(TeamUi.Text("DISADVANTAGES", "tm-mini-key"));
            foreach (var c in t.disadvantages) cons.Add(TeamUi.Text("-  " + c, "info-con"));

            wrap.Add(pros);
            wrap.Add(cons);
            return wrap;
        }

        /// <summary>Effects → in-match behaviour, in plain language, green for good / red for ill. The
        /// prose lines come from the server's effect keys (up/down) — the client never writes one.</summary>
        public VisualElement MatchBehaviour(TraitDto t)
        {
            var wrap = TeamUi.Div("info-match");
            wrap.Add(TeamUi.Text("IN A MATCH", "tm-mini-key"));

            // The "condition" group is folded into the PLAYER column. Keys whose group is in no
            // list never appear here.
            var sections = new[] { ("PLAYER", new[] { "player", "condition" }), ("GAME", new[] { "game" }), ("TEAM", new[] { "team" }) };
            foreach (var sec in sections)
            {
                var rows = t.effects.Where(e => _keys.TryGetValue(e.key, out var k) && sec.Item2.Contains(k.group))
                    .OrderByDescending(e => Mathf.Abs(e.value)).ToList();
                // Empty sections are skipped entirely, so no title is shown without lines under
                // it.
                if (rows.Count == 0) continue;
                var col = TeamUi.Div("info-match-col");
                col.Add(TeamUi.Text(sec.Item1, "info-match-title"));
                foreach (var e in rows)
                {
                    var k = _keys[e.key];
                    // A zero value takes the "down" text. The server text's {0} gets the
                    // magnitude, and the sign is carried by choosing up or down.
                    var line = (e.value > 0 ? k.up : k.down).Replace("{0}", Mathf.Abs(e.value).ToString());
                    col.Add(TeamUi.Text(line, "info-match-line", IsGood(e) ? "info-pro" : "info-con"));
                }
                wrap.Add(col);
            }
            return wrap;
        }

        /// <summary>A Risk / Efficiency gauge: a labelled bar of ten segments with the level name below.
        /// Both run 1–10, so one widget serves both.</summary>
        public static VisualElement Gauge(string label, int score, string level, Color color)
        {
            var wrap = TeamUi.Div("info-gauge");
            wrap.Add(TeamUi.Text(label, "info-gauge-name"));

            var segs = TeamUi.Div("info-gauge-segs");
            // Segments are numbered 1–10, so a score of 0 or less lights none and 10 or more
            // lights all; a score is never rejected.
            for (int i = 1; i <= 10; i++)
            {
                var seg = TeamUi.Div("info-seg");
                if (i <= score) seg.style.backgroundColor = color;
                segs.Add(seg);
            }
            wrap.Add(segs);

            // A null level shows as an empty label rather than throwing.
            var lvl = TeamUi.Text((level ?? "").ToUpperInvariant(), "info-gauge-level");
            lvl.style.color = color;
            wrap.Add(lvl);
            return wrap;
        }

        /// <summary>How strongly the player's condition loads onto this personality — a fatigue /
        /// stress / morale multiplier chip each. x1.0 is neutral; below is green (the condition hits him
        /// less than usual), above is red (it hits him harder).</summary>
        public static VisualElement Sensitivity(SensitivityDto s)
        {
            var wrap = TeamUi.Div("info-sens");
            wrap.Add(TeamUi.Text("CONDITION SENSITIVITY", "tm-mini-key"));
            var row = TeamUi.Div("tm-row");
            foreach (var (name, mult) in new[] { ("FATIGUE", s.fatigue), ("STRESS", s.stress), ("MORALE", s.morale) })
            {
                var chip = TeamUi.Text($"{name}  x{mult:0.0}", "chip");
                // There is a ±0.05 dead band around x1.0 so values like 0.98 stay neutral grey.
                // 0.95 and below is green; 1.05 and above is red.
                var color = mult <= 0.95f ? Palette.Hex("#00E676") : mult >= 1.05f ? Palette.Hex("#FF9F43") : Palette.Hex("#8B9DC0");
                chip.style.color = color;
                chip.style.backgroundColor = new Color(color.r, color.g, color.b, 0.14f);
                chip.style.marginRight = 6;
                row.Add(chip);
            }
            wrap.Add(row);
            wrap.Add(TeamUi.Text("Below 1.0 the condition hurts him less; above 1.0 it hurts him more.", "info-note"));
            return wrap;
        }

        /// <summary>How the player reads specific situations given this personality, each a short
        /// label → text pair.</summary>
        public VisualElement Situations(TraitDto t)
        {
            var wrap = TeamUi.Div("info-situations");
            wrap.Add(TeamUi.Text("HOW HE REACTS", "tm-mini-key"));
            foreach (var sit in t.situations)
            {
                var box = TeamUi.Div("info-sit");
                box.Add(TeamUi.Text(sit.label, "info-sit-label"));
                box.Add(TeamUi.Text(sit.text, "info-sit-text"));
                wrap.Add(box);
            }
            return wrap;
        }

        /// <summary>What picking this personality changes on the player: one chip per attribute mod,
        /// value and display label both from the server. Applied when the player is created.</summary>
        public VisualElement AttributeMods(TraitDto t)
        {
            var wrap = TeamUi.Div("info-attr");
            // An empty container is returned rather than null so callers can always Add the
            // result.
            if (t.attributeMods == null || t.attributeMods.Length == 0) return wrap; // nothing to show
            wrap.Add(TeamUi.Text("ATTRIBUTE CHANGES  (applied to your player when he is created)", "tm-mini-key"));
            var row = TeamUi.Div("info-chip-wrap");
            // Chips are ordered with the largest bonus first and the deepest penalty last.
            foreach (var m in t.attributeMods.OrderByDescending(x => x.value))
            {
                // A mod whose key has no stat definition falls back to showing the raw key.
                var def = _data.stats.FirstOrDefault(s => s.key == m.key);
                var chip = TeamUi.Text((def != null ? def.label : m.key) + "  " + (m.value > 0 ? "+" : "") + m.value, "chip");
                // A zero mod is drawn in the penalty colour, because only values above 0 count as
                // green.
                var color = m.value > 0 ? Palette.Hex("#00E676") : Palette.Hex("#FF9F43");
                chip.style.color = color;
                chip.style.backgroundColor = new Color(color.r, color.g, color.b, 0.14f);
                chip.style.marginRight = 6;
                chip.style.marginBottom = 6;
                row.Add(chip);
            }
            wrap.Add(row);
            return wrap;
        }

        /// <summary>The whole body of a traits-section detail row: identity and summary, the gauges
        /// for a personality, the advantages/disadvantages, the effect meters, sensitivity, situations,
        /// the attribute mods (optional), and the in-match behaviour.</summary>
        public VisualElement Detail(TraitDto t, bool includeMods = true)
        {
            var wrap = TeamUi.Div("info-details", "tv-detail");
            if (!string.IsNullOrEmpty(t.identity)) wrap.Add(TeamUi.Text(t.identity, "info-text"));
            if (!string.IsNullOrEmpty(t.summary)) wrap.Add(TeamUi.Text(t.summary, "info-summary"));

            if (t.kind == "personality")
            {
                var heads = TeamUi.Div("info-head-extra");
                // Risk colour bands: 7–10 red, 4–6 amber, and below 4 green.
                heads.Add(Gauge("RISK", t.riskScore, t.riskLevel, t.riskScore >= 7 ? Palette.Hex("#FF5C6E") : t.riskScore >= 4 ? Palette.Hex("#F5C451") : Palette.Hex("#00E676")));
                heads.Add(Gauge("EFFICIENCY", t.efficiencyScore, t.efficiencyLevel, Palette.Hex("#3DA5FF")));
                wrap.Add(heads);
            }

            // Both lists must be present; if only one exists, neither is shown.
            if (t.advantages != null && t.disadvantages != null) wrap.Add(Lists(t));
            if (t.effects != null && t.effects.Length > 0) wrap.Add(Meters(t));
            if (t.kind == "personality" && t.sensitivity != null) wrap.Add(Sensitivity(t.sensitivity));
            if (t.kind == "personality" && t.situations != null && t.situations.Length > 0) wrap.Add(Situations(t));
            if (includeMods && t.attributeMods != null && t.attributeMods.Length > 0) wrap.Add(AttributeMods(t));
            if (t.effects != null && t.effects.Length > 0) wrap.Add(MatchBehaviour(t));
            return wrap;
        }

        /// <summary>
        /// Unknown or missing rarities fall through to the green default.
        /// </summary>
        private static Color RarityColor(string rarity)
        {
            return rarity == "rare" ? Palette.Hex("#F5C451")
                : rarity == "uncommon" ? Palette.Hex("#3DA5FF")
                : rarity == "common" ? Palette.Hex("#B58CFF")
                : Palette.Hex("#00E676");
        }

        /// <summary>A framed, scrollable popup that details a personality / aura / condition: kind,
        /// rarity and scope chips, identity, the Risk/Efficiency gauges, the positions, then the detail
        /// block (lists, meters, sensitivity, situations, attribute mods, in-match behaviour). Closing
        /// is delegated to the caller via <paramref name="close"/>.</summary>
        public VisualElement Popup(TraitDto t, string kindLabel, Action close)
        {
            var card = TeamUi.Div("card", "info-card", "tv-panel");
            var rc = RarityColor(t.rarity);
            card.style.borderLeftColor = rc;

            var head = TeamUi.Div("info-card-head");
            // Name is upper-cased without a null check, so a popup needs a named trait.
            head.Add(TeamUi.Text(t.name.ToUpperInvariant(), "info-card-title"));
            var tags = TeamUi.Div("tm-row");
            tags.Add(TeamUi.Chip2(kindLabel, true));
            if (!string.IsNullOrEmpty(t.rarity))
            {
                var rare = TeamUi.Chip2(t.rarity.ToUpperInvariant(), false);
                rare.style.color = rc;
                rare.style.backgroundColor = new Color(rc.r, rc.g, rc.b, 0.14f);
                tags.Add(rare);
            }
            if (!string.IsNullOrEmpty(t.scope)) tags.Add(TeamUi.Chip2(t.scope.ToUpperInvariant(), false));
            tags.Add(TeamUi.Btn("X", close, "icon-btn", "tv-close"));
            head.Add(tags);
            card.Add(head);

            var scroll = TeamUi.Scroll("tv-scroll");
            var body = TeamUi.Div("tv-body");
            if (!string.IsNullOrEmpty(t.identity)) body.Add(TeamUi.Text(t.identity, "info-text"));
            if (!string.IsNullOrEmpty(t.summary)) body.Add(TeamUi.Text(t.summary, "info-summary"));

            if (t.kind == "personality")
            {
                var heads = TeamUi.Div("info-head-extra");
                heads.Add(Gauge("RISK", t.riskScore, t.riskLevel,
                    t.riskScore >= 7 ? Palette.Hex("#FF5C6E") : t.riskScore >= 4 ? Palette.Hex("#F5C451") : Palette.Hex("#00E676")));
                // In the popup, efficiency takes the rarity colour, unlike the fixed blue used in
                // Detail.
                heads.Add(Gauge("EFFICIENCY", t.efficiencyScore, t.efficiencyLevel, rc));
                body.Add(heads);
            }

            if (t.positions != null && t.positions.Length > 0)
            {
                var pos = TeamUi.Div("tm-row", "info-positions");
                foreach (var code in t.positions)
                {
                    var c = TeamUi.Text(code, "tm-pos");
                    // A position code with no definition still shows, but in the accent colour.
                    var p = _data.positions.FirstOrDefault(q => q.code == code);
                    c.style.backgroundColor = p != null ? Palette.GroupColor(p.group) : Palette.Accent;
                    pos.Add(c);
                }
                body.Add(pos);
            }

            var detail = TeamUi.Div("info-details");
            if (t.advantages != null && t.disadvantages != null) detail.Add(Lists(t));
            if (t.effects != null && t.effects.Length > 0) detail.Add(Meters(t));
            if (t.kind == "personality" && t.sensitivity != null) detail.Add(Sensitivity(t.sensitivity));
            if (t.kind == "personality" && t.situations != null && t.situations.Length > 0) detail.Add(Situations(t));
            // The popup always includes attribute mods; only Detail lets the caller suppress them.
            if (t.attributeMods != null && t.attributeMods.Length > 0) detail.Add(AttributeMods(t));
            if (t.effects != null && t.effects.Length > 0) detail.Add(MatchBehaviour(t));
            body.Add(detail);

            scroll.Add(body);
            card.Add(scroll);
            return card;
        }

        /// <summary>The small "i" button; a press calls <paramref name="onClick"/> and goes no further.</summary>
        public static Label InfoIcon(Action onClick)
        {
            var icon = new Label("i");
            icon.AddToClassList("tv-info");
            icon.RegisterCallback<PointerDownEvent>(e =>
            {
                // The press is stopped here so it does not also trigger a click handler on the
                // surrounding row or card.
                e.StopPropagation();
                onClick?.Invoke();
            });
            return icon;
        }

        /// <summary>A "show details" / "hide details" control that drops what <paramref name="build"/>
        /// returns into the given container the first time it's pressed and toggles its visibility afterwards.</summary>
        public static Label Toggle(VisualElement body, Func<VisualElement> build)
        {
            var more = TeamUi.Text("SHOW DETAILS", "info-more", "tv-toggle");
            // The content is built lazily and at most once; later presses only flip its display,
            // so build is never called again.
            VisualElement detail = null;
            more.RegisterCallback<PointerDownEvent>(e =>
            {
                e.StopPropagation();
                // The first press both builds and shows the content, then returns so it is not
                // immediately toggled hidden.
                if (detail == null)
                {
                    detail = build();
                    body.Add(detail);
                    more.text = "HIDE DETAILS";
                    return;
                }
                // Any display other than None counts as showing, so a style that was never set
                // counts as visible.
                bool showing = detail.style.display != DisplayStyle.None;
                detail.style.display = showing ? DisplayStyle.None : DisplayStyle.Flex;
                more.text = showing ? "SHOW DETAILS" : "HIDE DETAILS";
            });
            return more;
        }
    }
}
