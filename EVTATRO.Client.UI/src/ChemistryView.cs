/*
 * Builds a three-card page for team chemistry: a pitch network with a colour legend, a score ring
 * with factor bars, and a pair matrix with the strongest and weakest links. LoadAsync fetches the
 * data through GameApi and stores it in _d. When the content signature has changed, it calls
 * Render to refill every widget. Pitch selection and matrix hover events rewrite the _focus and
 * _hover labels from _d. Until a load has succeeded, those handlers do nothing.
 */
using System;
using System.Globalization;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The squad's chemistry, laid out in three cards:
    ///
    ///     [ pitch + legend ] [ number + what builds it ] [ every pair + links ]
    ///
    /// Only the team can see this.
    /// </summary>
    internal sealed class ChemistryView
    {
        readonly GameApi _game;
        /// <summary>
        /// Null until the first successful load, so both event handlers check it before indexing
        /// into players or the matrix.
        /// </summary>
        ChemistryDto _d;
        /// <summary>
        /// Set while a fetch is awaiting, so a second LoadAsync call returns at once instead of
        /// queueing another request.
        /// </summary>
        bool _loading;

        public readonly VisualElement Root = TeamUi.Div("ss-page");

        readonly ChemistryPitch _pitch = new ChemistryPitch();
        readonly ChemistryMatrix _matrix = new ChemistryMatrix();
        readonly DriftRing _ring = new DriftRing();

        readonly VisualElement _factors = TeamUi.Div("ch-factors");
        readonly VisualElement _links = TeamUi.Div("ch-links");
        readonly Label _label = TeamUi.Text("", "ch-label");
        readonly Label _summary = TeamUi.Text("", "pd-small");
        readonly Label _hover = TeamUi.Text("Hover a square to read a pair. Click a player on the pitch to see his links.", "pd-small");
        readonly Label _focus = TeamUi.Text("", "ch-focus");

        /// <summary>
        /// Signature of the last rendered data. The first successful load always differs from this
        /// empty start, because the signature always contains the formatted team value.
        /// </summary>
        string _sig = "";

        public ChemistryView(GameApi game)
        {
            _game = game;

            var head = TeamUi.Div("ss-page-head");
            head.Add(TeamUi.Text("TEAM CHEMISTRY", "card-label"));
            head.Add(TeamUi.Text(
                "How well your players work together. Players who know each other pass " +
                "more cleanly and the team defends as a unit. Only your team can see this.",
                "hint"));
            Root.Add(head);

            var body = TeamUi.Div("ch-body");

            // Left - the pitch with its legend under it.
            var left = TeamUi.Div("card", "ch-card", "ch-left");
            left.Add(TeamUi.Text("LINEUP NETWORK", "card-label"));
            left.Add(_focus);
            left.Add(_pitch);
            var legend = TeamUi.Div("ch-legend");
            legend.Add(Dot(ChemColor.Of(25f), "WEAK"));
            legend.Add(Dot(ChemColor.Of(50f), "BUILDING"));
            legend.Add(Dot(ChemColor.Of(85f), "STRONG"));
            left.Add(legend);
            body.Add(left);

            // Middle - the number, then what builds it.
            var mid = TeamUi.Div("card", "ch-card", "ch-mid");
            mid.Add(TeamUi.Text("TEAM CHEMISTRY", "card-label"));
            var top = TeamUi.Div("ch-top");
            top.Add(_ring);
            var topText = TeamUi.Div("ch-top-info");
            topText.Add(_label);
            topText.Add(_summary);
            top.Add(topText);
            mid.Add(top);
            mid.Add(TeamUi.Text("WHAT BUILDS IT", "pd-mini"));
            mid.Add(_factors);
            body.Add(mid);

            // Right - every pair, and a plain list of the extremes.
            var right = TeamUi.Div("card", "ch-card", "ch-right");
            right.Add(TeamUi.Text("EVERY PAIR", "card-label"));
            right.Add(_matrix);
            right.Add(_hover);
            right.Add(TeamUi.Text("STRONGEST AND WEAKEST LINKS", "pd-mini"));
            right.Add(_links);
            body.Add(right);

            Root.Add(body);

            // Subscribed once here, so the handlers read whichever _d the latest Render left.
            _pitch.Selected += OnSelected;
            _matrix.Hover += OnHover;
        }

        static VisualElement Dot(Color c, string t)
        {
            var row = TeamUi.Div("pd-legend-item");
            var d = TeamUi.Div("pd-dot");
            d.style.backgroundColor = c;
            row.Add(d);
            row.Add(TeamUi.Text(t, "pd-legend-text"));
            return row;
        }

        public async Awaitable LoadAsync()
        {
            if (_loading) return;
            _loading = true;
            try
            {
                var r = await _game.GetChemistryAsync();
                // A failed or empty response returns without touching _d, so the view keeps
                // showing the last data it rendered.
                if (!r.Ok || r.Data == null) return;
                var d = r.Data;
                // Joins the team value to one decimal, the player ids and the rounded matrix
                // cells. A cell moving from 61.2 to 61.4 rounds to 61 both times, so it alone does
                // not re-render. Changes only to factors, labels or links are not part of the
                // signature either.
                string sig = d.teamValue.ToString("0.0", CultureInfo.InvariantCulture) +
                             string.Join(",", d.players.Select(p => p.id)) +
                             string.Join(",", d.matrix.Select(v => Mathf.RoundToInt(v)));
                if (sig == _sig) return;
                _sig = sig;
                _d = d;
                Render();
            }
            finally
            {
                // Runs on the early returns and on exceptions too, so a failed fetch never blocks
                // later loads.
                _loading = false;
            }
        }

        void Render()
        {
            var d = _d;
            // The ring takes a fraction, so a team value of 68 fills 0.68 of it and shows "68".
            _ring.Set(d.teamValue / 100f, ChemColor.Of(d.teamValue),
                Mathf.RoundToInt(d.teamValue).ToString(), "OUT OF 100");
            _label.text = d.label.ToUpperInvariant();
            _label.style.color = ChemColor.Of(d.teamValue);
            _summary.text = d.summary + (d.hasLineup ? "" : " Save a lineup to see the chemistry of your real eleven.");

            _pitch.Set(d);
            _matrix.Set(d);

            // Reset on every render, so a name shown from an earlier selection does not outlive
            // new data.
            _focus.text = "Click a player to see his links.";

            // Factor list with animated bars.
            _factors.Clear();
            int i = 0;
            foreach (var f in d.factors)
            {
                var row = TeamUi.Div("ch-factor");
                var head = TeamUi.Div("ch-factor-head");
                head.Add(TeamUi.Text(f.name, "ch-factor-name"));
                head.Add(TeamUi.Text($"{Mathf.RoundToInt(f.value)}", "ch-factor-value"));
                row.Add(head);

                var track = TeamUi.Div("pd-track", "pd-track-thin");
                var fill = TeamUi.Div("pd-fill");
                // Starts empty so the scheduled width change below animates the bar growing.
                fill.style.width = Length.Percent(0);
                fill.style.backgroundColor = ChemColor.Of(f.value);
                track.Add(fill);
                row.Add(track);
                row.tooltip = f.text;

                float v = Mathf.Clamp(f.value, 0f, 100f);
                // Delays are staggered per row: the third factor (i = 2) grows at 60 + 100 = 160
                // ms. The i++ runs when ExecuteLater is called, not inside the closure. The 2%
                // floor keeps a zero factor visible as a sliver.
                fill.schedule.Execute(() => fill.style.width = Length.Percent(Mathf.Max(2f, v)))
                    .ExecuteLater(60 + 50 * i++);
                _factors.Add(row);
            }

            // Strongest and weakest, both ends of the network.
            _links.Clear();
            // Up to three links from each end, strongest listed first. Shorter lists just give
            // fewer rows.
            foreach (var l in d.strongest.Take(3)) AddLink(l, true);
            foreach (var l in d.weakest.Take(3)) AddLink(l, false);
        }

        /// <summary>
        /// Keeps the last space-separated word of a name; a name with no space comes back whole.
        /// </summary>
        static string Short(string name)
        {
            var p = name.Split(' ');
            return p[p.Length - 1];
        }

        void AddLink(ChemistryLinkDto l, bool good)
        {
            var row = TeamUi.Div("ch-link");
            var dot = TeamUi.Div("ch-link-dot");
            dot.style.backgroundColor = ChemColor.Of(l.value);
            row.Add(dot);

            var text = TeamUi.Div("ch-link-text");
            // a and b are indexes into _d.players, the same indexing the matrix uses.
            text.Add(TeamUi.Text($"{Short(_d.players[l.a].name)}  -  {Short(_d.players[l.b].name)}", "ch-link-names"));
            text.Add(TeamUi.Text(l.reason, "ch-link-reason"));
            row.Add(text);

            row.Add(TeamUi.Text($"{Mathf.RoundToInt(l.value)}", "ch-link-value"));
            _links.Add(row);
        }

        void OnSelected(int i)
        {
            if (_d == null) return;
            // A negative index means the pitch cleared its selection, so the prompt returns.
            if (i < 0)
            {
                _focus.text = "Click a player to see his links.";
                return;
            }
            var p = _d.players[i];
            _focus.text = $"{p.name}   -   average chemistry {Mathf.RoundToInt(p.average)}   ({p.position})";
        }

        void OnHover(int x, int y)
        {
            // A negative x means the pointer left the matrix, which restores the default hint.
            if (_d == null || x < 0) { _hover.text = "Hover a square to read a pair. Click a player on the pitch to see his links."; return; }
            int n = _d.players.Length;
            // Links are matched with a as the smaller index, so the lookup normalises the hovered
            // pair. Only pairs in the strongest or weakest lists carry a reason.
            var link = _d.strongest.Concat(_d.weakest)
                .FirstOrDefault(l => l.a == Mathf.Min(x, y) && l.b == Mathf.Max(x, y));
            // The matrix is row-major n by n, so with 11 players, row y = 2 and column x = 5 read
            // cell 2 × 11 + 5 = 27.
            _hover.text = $"{_d.players[y].name}  -  {_d.players[x].name}:  " +
                          $"{Mathf.RoundToInt(_d.matrix[y * n + x])}" +
                          (link != null ? $"   ({link.reason})" : "");
        }
    }
}
