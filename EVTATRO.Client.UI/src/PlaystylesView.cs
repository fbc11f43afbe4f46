/*
 * Shows the playstyles that fit the player's position as a clickable list beside a detail pane and
 * an unlock pane. LoadAsync fetches the info data once, which it needs for trait details, and
 * fetches the playstyle hub on every call. It rebuilds the list only when a signature string built
 * from the hub changes or the list is empty, and it keeps the current selection across reloads
 * when that id still exists. Clicking a row sets _selected, and ShowSelected then clears and
 * refills both panes from the hub entry. Progress bars start at zero width and are widened by
 * scheduled callbacks with staggered delays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Game.Contracts;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    internal sealed class PlaystylesView
    {
        /// <summary>
        /// Green marks active and owned playstyles, Amber marks unlocked ones and rare rarity, and
        /// Muted marks every other status.
        /// </summary>
        private static readonly Color Green = new Color(0f, 0.9f, 0.46f);
        private static readonly Color Amber = new Color(0.96f, 0.77f, 0.32f);
        private static readonly Color Muted = new Color(0.51f, 0.58f, 0.69f);

        private readonly GameApi _game;
        private readonly GameDataDto _data;
        private PlaystyleHubDto _hub;
        private InfoDto _info;
        private TraitView _tv;
        /// <summary>
        /// Id of the playstyle shown in the panes; it stays null until a load picks one.
        /// </summary>
        private string _selected;
        /// <summary>
        /// Set while a load is running, so that overlapping LoadAsync calls return at once instead
        /// of racing.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Stays empty until the first build, so an empty value doubles as the "never built" flag
        /// that turns on the entrance animation.
        /// </summary>
        private string _signature = "";

        public readonly VisualElement Root = TeamUi.Div("ss-page");
        private readonly VisualElement _list = TeamUi.Div("ps-list");
        private readonly VisualElement _detail = TeamUi.Div("card", "ps-card", "ps-detail");
        private readonly VisualElement _unlock = TeamUi.Div("card", "ps-card", "ps-unlock");
        private readonly Label _headline = TeamUi.Text("", "hint");
        /// <summary>
        /// One row per playstyle id, used only to toggle the highlight class on the selected row.
        /// </summary>
        private readonly Dictionary<string, VisualElement> _rows = new Dictionary<string, VisualElement>();

        /// <summary>
        /// Builds the fixed layout once: a header holding the headline, then a body with the list
        /// card, the detail pane and the unlock pane. Their content is filled later by LoadAsync.
        /// </summary>
        public PlaystylesView(GameApi game, GameDataDto data)
        {
            _game = game;
            _data = data;

            var head = TeamUi.Div("ss-page-head");
            head.Add(TeamUi.Text("PLAYSTYLES", "card-label"));
            head.Add(_headline);
            Root.Add(head);

            var body = TeamUi.Div("ps-body");
            var left = TeamUi.Div("card", "ps-card", "ps-left");
            left.Add(TeamUi.Text("YOUR POSITION", "tm-mini-key"));
            left.Add(_list);
            body.Add(left);
            body.Add(_detail);
            body.Add(_unlock);
            Root.Add(body);
        }

        public async Awaitable LoadAsync()
        {
            // The flag is reset in finally, so a failed or throwing request does not block later
            // loads.
            if (_loading) return;
            _loading = true;
            try
            {
                // Info is requested until a call succeeds; while it is missing, the detail pane
                // shows its loading placeholder.
                if (_info == null)
                {
                    var info = await _game.GetInfoAsync();
                    if (info.Ok && info.Data != null) { _info = info.Data; _tv = new TraitView(_info, _data); }
                }

                ApiResult<PlaystyleHubDto> res = await _game.GetPlaystylesAsync();
                if (res.Ok && res.Data != null)
                {
                    _hub = res.Data;
                    string sig = Signature(_hub);
                    // The child-count check forces a build even when the signature has not changed
                    // but the list holds nothing.
                    if (sig != _signature || _list.childCount == 0)
                    {
                        bool animate = _signature.Length == 0;
                        _signature = sig;
                        // Keeps the previous selection if its id is still in the hub; otherwise it
                        // picks the active playstyle, then the first one, and null for an empty
                        // list.
                        if (_selected == null || !_hub.playstyles.Any(p => p.id == _selected))
                            _selected = (_hub.playstyles.FirstOrDefault(p => p.status == "active") ?? _hub.playstyles.FirstOrDefault())?.id;
                        BuildList(animate);
                        // A data refresh rebuilds the panes without the swap animation; only
                        // clicks animate.
                        ShowSelected(false);
                    }
                }
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Joins every field the list shows into one string. Floats are formatted to one decimal
        /// with invariant culture, so progress moving from 42.31 to 42.34 gives "42.3" both times
        /// and causes no rebuild, and the result does not depend on locale.
        /// </summary>
        private static string Signature(PlaystyleHubDto h)
        {
            StringBuilder s = new StringBuilder(h.position).Append(h.activePlaystyle);
            foreach (var p in h.playstyles)
            {
                s.Append(p.id).Append(p.status).Append(p.progress.ToString("0.0", CultureInfo.InvariantCulture)).Append(p.metCount);
                foreach (var r in p.requirements) s.Append(r.current.ToString("0.0", CultureInfo.InvariantCulture));
            }
            return s.ToString();
        }

        /// <summary>
        /// Any rarity other than "rare" or "uncommon", null included, gets the purple default.
        /// </summary>
        private static Color RarityColor(string rarity)
        {
            switch (rarity)
            {
                case "rare": return Amber;
                case "uncommon": return new Color(0.24f, 0.65f, 1f);
                default: return new Color(0.71f, 0.55f, 1f);
            }
        }

        /// <summary>
        /// Tier 5 and any value outside 1 to 4, including 0 or negatives, reads "VERY HARD".
        /// </summary>
        private static string TierName(int tier)
        {
            switch (tier)
            {
                case 1: return "EASY";
                case 2: return "MODERATE";
                case 3: return "DEMANDING";
                case 4: return "HARD";
                default: return "VERY HARD";
            }
        }

        /// <summary>
        /// Training progress is rounded, so 37.6 shows "TRAINING 38%". Any status not listed, not
        /// just "locked", shows met/total, for example "LOCKED 2/3".
        /// </summary>
        private static string StatusText(PlaystyleUnlockDto p)
        {
            switch (p.status)
            {
                case "active": return "ACTIVE";
                case "owned": return "READY TO USE";
                case "unlocked": return "TRAINING " + Mathf.RoundToInt(p.progress) + "%";
                default: return "LOCKED " + p.metCount + "/" + p.total;
            }
        }

        private static Color StatusColor(PlaystyleUnlockDto p)
        {
            switch (p.status)
            {
                case "active": return Green;
                case "owned": return Green;
                case "unlocked": return Amber;
                default: return Muted;
            }
        }

        /// <summary>
        /// Rebuilds every row from the hub; clearing _rows together with _list keeps removed rows
        /// out of the highlight loop.
        /// </summary>
        private void BuildList(bool animate)
        {
            _list.Clear(); _rows.Clear();
            _headline.text = "Playstyles that fit your position (" + _hub.positionName + "). Meet the requirements to unlock one, then train it to use it in matches.";
            int i = 0;
            foreach (var p in _hub.playstyles)
            {
                Color rarity = RarityColor(p.rarity);
                var row = TeamUi.Div("ps-row");
                row.style.borderLeftColor = rarity;
                var top = TeamUi.Div("ps-row-top");
                top.Add(TeamUi.Text(p.name, "ps-row-name"));
                var status = TeamUi.Text(StatusText(p), "ps-row-status");
                status.style.color = StatusColor(p);
                top.Add(status);
                row.Add(top);

                var meta = TeamUi.Div("ps-row-meta");
                var chip = TeamUi.Chip2(p.rarity.ToUpperInvariant(), false);
                chip.style.color = rarity;
                chip.style.backgroundColor = new Color(rarity.r, rarity.g, rarity.b, 0.14f);
                meta.Add(chip);
                meta.Add(TeamUi.Chip2(p.scope.ToUpperInvariant(), false));
                var track = TeamUi.Div("pd-track", "pd-track-thin", "ps-row-track");
                var fill = TeamUi.Div("pd-fill");
                fill.style.width = Length.Percent(0);
                fill.style.backgroundColor = StatusColor(p);
                track.Add(fill);
                meta.Add(track);
                // Locked rows scale the completion fraction, so 0.4 becomes 40. Unlocked rows use
                // progress, which is already a percentage. Every other status fills the bar fully.
                float pct = p.status == "locked" ? p.completion * 100f : (p.status == "unlocked" ? p.progress : 100f);
                // The bar is widened only after a delay that grows by 40 ms per row (row 0 at 60
                // ms, row 2 at 140 ms), so the bars fill one after another.
                fill.schedule.Execute(() => { fill.style.width = Length.Percent(Mathf.Clamp(pct, 0f, 100f)); }).ExecuteLater(60 + 40 * i);
                row.Add(meta);

                // Each row's callback keeps its own id, so a click selects that row's playstyle.
                string id = p.id;
                row.RegisterCallback<PointerDownEvent>(_ => { _selected = id; ShowSelected(true); });
                _rows[id] = row;
                _list.Add(row);
                // The loop counter i is declared outside the loop, so it is copied to n before
                // being captured; otherwise every callback would read its final value. Row n loses
                // "ps-in" after 30 + 45n ms, e.g. 120 ms for row 2.
                if (animate)
                {
                    row.AddToClassList("ps-in");
                    { int n = i; row.schedule.Execute(() => row.RemoveFromClassList("ps-in")).ExecuteLater(30 + 45 * n); }
                }
                i++;
            }
            // With no playstyles, a hint replaces the list, which also leaves the list non-empty
            // for LoadAsync's child-count check.
            if (i == 0) _list.Add(TeamUi.Text("No playstyle fits your position.", "hint"));
        }

        private void ShowSelected(bool animate)
        {
            // Every row is toggled, so a null selection clears all highlights.
            foreach (var kv in _rows) kv.Value.EnableInClassList("ps-row-on", kv.Key == _selected);
            var p = _hub.playstyles.FirstOrDefault(x => x.id == _selected);
            _detail.Clear(); _unlock.Clear();
            // A selection with no matching hub entry leaves both panes empty.
            if (p == null) return;
            BuildDetail(p);
            BuildUnlock(p);
            if (animate)
            {
                // Each pane gets "ps-swap" and loses it 30 ms later; the loop variable is copied
                // before being captured.
                foreach (VisualElement pane in new[] { _detail, _unlock })
                {
                    pane.AddToClassList("ps-swap");
                    VisualElement captured = pane;
                    captured.schedule.Execute(() => captured.RemoveFromClassList("ps-swap")).ExecuteLater(30);
                }
            }
        }

        private void BuildDetail(PlaystyleUnlockDto p)
        {
            Color rarity = RarityColor(p.rarity);
            _detail.style.borderLeftColor = rarity;
            var head = TeamUi.Div("info-card-head");
            head.Add(TeamUi.Text(p.name.ToUpperInvariant(), "info-card-title"));
            var tags = TeamUi.Div("tm-row");
            var chip = TeamUi.Chip2(p.rarity.ToUpperInvariant(), false);
            chip.style.color = rarity;
            chip.style.backgroundColor = new Color(rarity.r, rarity.g, rarity.b, 0.14f);
            tags.Add(chip);
            tags.Add(TeamUi.Chip2(p.scope.ToUpperInvariant(), false));
            head.Add(tags);
            _detail.Add(head);

            // Trait details come from the info data matched by id. If the info is missing or has
            // no match, a placeholder replaces the rest of the pane.
            TraitDto dto = _info == null || _info.playstyles == null ? null : _info.playstyles.FirstOrDefault(x => x.id == p.id);
            if (dto == null || _tv == null)
            {
                _detail.Add(TeamUi.Text("Loading the details...", "hint"));
                return;
            }
            if (!string.IsNullOrEmpty(dto.summary)) _detail.Add(TeamUi.Text(dto.summary, "info-summary"));

            var pos = TeamUi.Div("tm-row", "info-positions");
            foreach (string code in p.positions)
            {
                var chipPos = TeamUi.Text(code, "tm-pos");
                var posInfo = _data.positions.FirstOrDefault(x => x.code == code);
                // Position chips take their group colour from game data, and codes missing from it
                // fall back to the accent colour.
                chipPos.style.backgroundColor = posInfo != null ? Palette.GroupColor(posInfo.group) : Palette.Accent;
                pos.Add(chipPos);
            }
            _detail.Add(pos);

            var cols = TeamUi.Div("ps-cols");
            var left = TeamUi.Div("ps-col");
            var right = TeamUi.Div("ps-col");
            // The lists appear only when both arrays exist and at least one of them has items.
            if (dto.advantages != null && dto.disadvantages != null && (dto.advantages.Length > 0 || dto.disadvantages.Length > 0))
                left.Add(_tv.Lists(dto));
            if (dto.effects != null && dto.effects.Length > 0)
                right.Add(_tv.Meters(dto));
            cols.Add(left);
            cols.Add(right);
            _detail.Add(cols);

            // Match behaviour uses the same condition as the meters and sits below both columns.
            if (dto.effects != null && dto.effects.Length > 0)
                _detail.Add(_tv.MatchBehaviour(dto));
        }

        private void BuildUnlock(PlaystyleUnlockDto p)
        {
            _unlock.Add(TeamUi.Text("HOW TO UNLOCK", "card-label"));

            var diff = TeamUi.Div("ps-diff");
            diff.Add(TeamUi.Text("DIFFICULTY", "tm-mini-key"));
            var pips = TeamUi.Div("ps-pips");
            // Always draws five pips and fills the first p.tier of them. Tiers 1–2 are green, 3–4
            // blue and 5 or more amber, so tier 3 gives three blue pips and two empty ones.
            for (int i = 1; i <= 5; i++)
            {
                var pip = TeamUi.Div("ps-pip");
                if (i <= p.tier)
                    pip.style.backgroundColor = p.tier >= 5 ? Amber : (p.tier >= 3 ? new Color(0.24f, 0.65f, 1f) : Green);
                pips.Add(pip);
            }
            diff.Add(pips);
            diff.Add(TeamUi.Text(TierName(p.tier), "ps-diff-name"));
            _unlock.Add(diff);

            var banner = TeamUi.Div("ps-banner");
            Color sc = StatusColor(p);
            // The status colour is reused at 60% alpha for the border and at 10% for the fill.
            Color scBorder = new Color(sc.r, sc.g, sc.b, 0.6f);
            banner.style.borderLeftColor = scBorder;
            banner.style.borderRightColor = scBorder;
            banner.style.borderTopColor = scBorder;
            banner.style.borderBottomColor = scBorder;
            banner.style.backgroundColor = new Color(sc.r, sc.g, sc.b, 0.1f);
            string title;
            switch (p.status)
            {
                case "active": title = "IN USE IN YOUR MATCHES"; break;
                case "owned": title = "TRAINED: YOU CAN USE IT IN THE LOCKER"; break;
                case "unlocked": title = "UNLOCKED: TRAIN IT TO USE IT"; break;
                // Covers "locked" and any unrecognised status.
                default: title = "LOCKED: " + p.metCount + " OF " + p.total + " REQUIREMENTS MET"; break;
            }
            banner.Add(TeamUi.Text(title, "ps-banner-title"));

            string how;
            switch (p.status)
            {
                case "active": how = "It is your active playstyle."; break;
                case "owned": how = "Fully trained. Choose it as your playstyle on the Locker page."; break;
                // Progress is rounded to a whole number with invariant culture, so 66.7 shows
                // "67%".
                case "unlocked": how = "Open Training > Playstyles. It needs about " + p.sessionsToUnlock + " sessions. Progress " + p.progress.ToString("0", CultureInfo.InvariantCulture) + "%."; break;
                default: how = "After unlocking, about " + p.sessionsToUnlock + " training sessions make it ready to use."; break;
            }
            banner.Add(TeamUi.Text(how, "pd-small"));

            if (p.status == "unlocked")
            {
                var track = TeamUi.Div("pd-track", "pd-track-thin");
                var fill = TeamUi.Div("pd-fill");
                fill.style.width = Length.Percent(0);
                fill.style.backgroundColor = Amber;
                track.Add(fill);
                banner.Add(track);
                // The clamp keeps out-of-range progress inside the track, and the bar fills 80 ms
                // after the pane is built.
                float pct = Mathf.Clamp(p.progress, 0f, 100f);
                fill.schedule.Execute(() => { fill.style.width = Length.Percent(pct); }).ExecuteLater(80);
            }
            _unlock.Add(banner);

            // Requirement rows are drawn only for exactly "locked". Active, owned, unlocked and
            // unknown statuses all get this one line instead.
            if (p.status != "locked")
            {
                _unlock.Add(TeamUi.Text("Requirements are met. Nothing else is needed to keep it.", "pd-small"));
                return;
            }

            int r = 0;
            foreach (var q in p.requirements)
            {
                var req = TeamUi.Div("ps-req");
                req.EnableInClassList("ps-req-met", q.met);
                var head = TeamUi.Div("ps-req-head");
                head.Add(TeamUi.Text(q.met ? "DONE" : "TODO", "ps-req-tag"));
                head.Add(TeamUi.Text(q.label, "ps-req-label"));
                // Requirements with sub-parts show whole numbers; others go through Num, which
                // keeps a decimal below 100.
                string val = (q.parts != null && q.parts.Length > 0)
                    ? q.current.ToString("0", CultureInfo.InvariantCulture) + " / " + q.required.ToString("0", CultureInfo.InvariantCulture)
                    : Num(q.current) + " / " + Num(q.required);
                head.Add(TeamUi.Text(val, "ps-req-value"));
                req.Add(head);
                var track = TeamUi.Div("pd-track", "pd-track-thin");
                var fill = TeamUi.Div("pd-fill");
                fill.style.width = Length.Percent(0);
                fill.style.backgroundColor = q.met ? Green : Amber;
                track.Add(fill);
                req.Add(track);
                // A requirement of zero or less counts as complete, which also avoids dividing by
                // zero. Otherwise 3 of 4 gives 0.75, i.e. a 75% bar, and Clamp01 caps any
                // overshoot at full.
                float frac = q.required <= 0 ? 1f : Mathf.Clamp01(q.current / q.required);
                // Requirement bars are staggered by 50 ms each, starting at 80 ms.
                fill.schedule.Execute(() => { fill.style.width = Length.Percent(frac * 100f); }).ExecuteLater(80 + 50 * r);
                if (q.parts != null && q.parts.Length > 0)
                {
                    var parts = TeamUi.Div("ps-parts");
                    foreach (var part in q.parts)
                    {
                        var chipPart = TeamUi.Text(part.label + "  " + part.current.ToString("0", CultureInfo.InvariantCulture) + "/" + part.required.ToString("0", CultureInfo.InvariantCulture), "ps-part");
                        chipPart.EnableInClassList("ps-part-met", part.met);
                        parts.Add(chipPart);
                    }
                    req.Add(parts);
                }
                // Only unmet requirements that have a hint get a tooltip.
                if (!q.met && !string.IsNullOrEmpty(q.hint)) req.tooltip = q.hint;
                _unlock.Add(req);
                r++;
            }
            _unlock.Add(TeamUi.Text("Hover a requirement for a tip on how to complete it.", "pd-small"));
        }

        /// <summary>
        /// Values of 100 or more show as whole numbers, so 150.4 gives "150". Smaller values keep
        /// at most one decimal and drop a trailing zero, so 7.46 gives "7.5" and 12.0 gives "12".
        /// </summary>
        private static string Num(float v) { return v >= 100f ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.#", CultureInfo.InvariantCulture); }
    }
}
