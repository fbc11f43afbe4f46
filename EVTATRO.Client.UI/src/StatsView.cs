/*
 * Builds two pages of player statistics: a career page with filter chips, summary tiles and a
 * season-by-season table, and an awards page grouped by season. StatFilters holds the chosen
 * season and competition type, redraws its own chips on each click and then calls back, so
 * CareerView fetches again with the new values. CareerView and AwardsView each fetch through
 * GameApi in LoadAsync, guarded by a loading flag, then clear and rebuild their elements; the
 * career response also feeds its season list back into the filters. AwardsView keeps the last
 * fetched awards and filters them locally, so switching its chips redraws without a request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;
using Contracts = Game.Contracts;

namespace EVTATRO.Client.UI
{
    // Player statistics and awards.

    internal sealed class StatFilters
    {
        /// <summary>
        /// Zero means lifetime and is the starting value; any other value is a season number passed
        /// to GetCareerAsync.
        /// </summary>
        public int Season;
        /// <summary>
        /// Competition key sent with the career request; it must match one of the chip keys for a
        /// chip to show as selected.
        /// </summary>
        public string Type = "all";

        /// <summary>
        /// Called after a chip click has already updated Season or Type and redrawn the chips.
        /// </summary>
        private readonly Action _changed;
        /// <summary>
        /// Seasons from the last career response; only the first 12, in the order given, get chips.
        /// </summary>
        private int[] _available = Array.Empty<int>();

        private readonly VisualElement _types = TeamUi.Div("ss-filter-row");
        private readonly VisualElement _seasons = TeamUi.Div("ss-filter-row");

        public readonly VisualElement Root = TeamUi.Div("ss-filters");

        public StatFilters(Action changed)
        {
            _changed = changed;
            Root.Add(_types);
            Root.Add(_seasons);
            // At construction no seasons are known yet, so the season row shows only LIFETIME.
            RenderTypes();
            RenderSeasons();
        }

        private void RenderTypes()
        {
            _types.Clear();
            _types.Add(TeamUi.Text("COMPETITION", "tm-mini-key", "ss-filter-key"));
            (string Key, string Label)[] pairs =
            {
                ("all", "ALL"),
                ("league", "LEAGUES"),
                ("tournament", "TOURNAMENTS"),
                ("cup", "CUPS"),
                ("worldcup", "WORLD CUP"),
                ("friendly", "FRIENDLIES"),
            };
            foreach (var kind in pairs)
            {
                string key = kind.Key;
                // A click stores the key, redraws so the highlight moves to this chip, then
                // notifies the owner, which in CareerView starts a reload.
                Button chip = TeamUi.Chip(kind.Label, () => { Type = key; RenderTypes(); _changed(); });
                chip.EnableInClassList("tm-chip-on", Type == key);
                _types.Add(chip);
            }
        }

        public void SetSeasons(int[] seasons)
        {
            // A null list is treated as no seasons, leaving only the LIFETIME chip.
            _available = seasons ?? Array.Empty<int>();
            RenderSeasons();
        }

        private void RenderSeasons()
        {
            _seasons.Clear();
            _seasons.Add(TeamUi.Text("SEASON", "tm-mini-key", "ss-filter-key"));
            Button life = TeamUi.Chip("LIFETIME", () => { Season = 0; RenderSeasons(); _changed(); });
            life.EnableInClassList("tm-chip-on", Season == 0);
            _seasons.Add(life);
            // If the selected season is not among the first 12, it stays selected but no chip in
            // this row is highlighted.
            foreach (int s in _available.Take(12))
            {
                int season = s;
                Button chip = TeamUi.Chip("SEASON " + s, () => { Season = season; RenderSeasons(); _changed(); });
                chip.EnableInClassList("tm-chip-on", Season == s);
                _seasons.Add(chip);
            }
        }
    }

    internal static class StatTiles
    {
        /// <summary>
        /// The value goes first, then the label, then the sub line, which is left out when null or
        /// empty; accent is a hex colour string for the value only.
        /// </summary>
        public static VisualElement Tile(string label, string value, string sub = null, string accent = null)
        {
            VisualElement tile = TeamUi.Div("card", "ss-tile");
            Label val = TeamUi.Text(value, "ss-tile-val");
            if (accent != null) val.style.color = Palette.Hex(accent);
            tile.Add(val);
            tile.Add(TeamUi.Text(label, "ss-tile-key"));
            if (!string.IsNullOrEmpty(sub))
                tile.Add(TeamUi.Text(sub, "ss-tile-sub"));
            return tile;
        }

        /// <summary>
        /// Rounded whole percentage, or "-" when the total is zero or negative; for example Pct(2,
        /// 3) gives 66.67, shown as "67%".
        /// </summary>
        public static string Pct(int a, int b) => b <= 0 ? "-" : Mathf.RoundToInt(100f * a / b) + "%";
    }

    internal sealed class CareerView
    {
        private readonly GameApi _game;
        private readonly StatFilters _filters;
        /// <summary>
        /// Remembered so that filter-triggered reloads, which pass no id, query the same player.
        /// </summary>
        private string _accountId;
        /// <summary>
        /// While a request is pending, further LoadAsync calls return at once without fetching.
        /// </summary>
        private bool _loading;

        public readonly VisualElement Root = TeamUi.Div("ss-page");

        private readonly VisualElement _tiles = TeamUi.Div("ss-tiles");
        private readonly VisualElement _table = TeamUi.Div("card", "ss-season-table");

        public CareerView(GameApi game)
        {
            _game = game;

            VisualElement head = TeamUi.Div("ss-page-head");
            head.Add(TeamUi.Text("PLAYER CAREER", "card-label"));
            head.Add(TeamUi.Text("Every match of this player. Results, goals and statistics stay after a season ends.", "hint"));
            Root.Add(head);

            // The returned Awaitable is discarded; the click handler does not wait for the reload.
            _filters = new StatFilters(() => LoadAsync());
            Root.Add(_filters.Root);

            ScrollView scroll = TeamUi.Scroll("ss-scroll");
            VisualElement body = TeamUi.Div("ss-body");
            body.Add(_tiles);
            body.Add(_table);
            scroll.Add(body);
            Root.Add(scroll);
        }

        public async Awaitable LoadAsync(string accountId = null)
        {
            // A null argument keeps the previous account; loading does nothing until some account
            // has been set.
            if (accountId != null) _accountId = accountId;
            if (_loading || string.IsNullOrEmpty(_accountId)) return;
            _loading = true;
            try
            {
                var r = await _game.GetCareerAsync(_accountId, _filters.Season, _filters.Type);
                // On a failed response the page keeps whatever it showed before.
                if (!r.Ok) return;
                Render(r.Data);
            }
            finally { _loading = false; }
        }

        private void Render(Contracts.CareerDto d)
        {
            // Runs before the tiles so the season chips reflect the seasons in this response.
            _filters.SetSeasons(d.seasons);
            Contracts.CareerRowDto s = d.stats;

            _tiles.Clear();
            // Pass accuracy from completed over attempted passes, e.g. 412 of 500 gives "82%".
            string accuracy = StatTiles.Pct(s.passesOk, s.passes);
            var tiles = new List<VisualElement>
            {
                StatTiles.Tile("MATCHES", s.matches.ToString(), s.starts + " starts", "#ECF1FF"),
                StatTiles.Tile("MINUTES", s.minutes.ToString("N0"), null, null),
                StatTiles.Tile("RECORD", s.wins + "-" + s.draws + "-" + s.losses, "W-D-L", null),
                StatTiles.Tile("AVERAGE FORM", s.matches > 0
                    ? s.avgRating.ToString("0.00", CultureInfo.InvariantCulture) : "-", null, "#F5C451"),
                StatTiles.Tile("GOALS", s.goals.ToString(), null, "#00E676"),
                StatTiles.Tile("ASSISTS", s.assists.ToString(), null, "#3DA5FF"),
                StatTiles.Tile("SHOTS", s.shots.ToString(), s.onTarget + " on target", null),
                StatTiles.Tile("PASSES", s.passes.ToString("N0"), accuracy + " accuracy", null),
                StatTiles.Tile("KEY PASSES", s.keyPasses.ToString(), null, null),
                StatTiles.Tile("TACKLES", s.tackles.ToString(), null, null),
                StatTiles.Tile("INTERCEPTIONS", s.interceptions.ToString(), null, null),
                StatTiles.Tile("SAVES", s.saves.ToString(), null, null),
                StatTiles.Tile("CLEAN SHEETS", s.cleanSheets.ToString(), null, null),
                StatTiles.Tile("FOULS", s.fouls.ToString(), null, null),
                StatTiles.Tile("YELLOW CARDS", s.yellow.ToString(), null, "#F5C451"),
                StatTiles.Tile("RED CARDS", s.red.ToString(), null, "#FF5C6E"),
                StatTiles.Tile("DISTANCE", s.distanceKm.ToString("0.0", CultureInfo.InvariantCulture) + " km", null, null),
                StatTiles.Tile("GOALS / MATCH",
                    s.matches > 0 ? ((float)s.goals / s.matches).ToString("0.00", CultureInfo.InvariantCulture) : "-", null, null),
            };
            // Cards land one after another rather than all at once.
            for (int i = 0; i < tiles.Count; i++)
            {
                // Each of the 18 tiles starts with the entry class, which is removed 30 + 25·i ms
                // later, so the last tile (i = 17) settles at 455 ms.
                VisualElement tile = tiles[i];
                tile.AddToClassList("ss-row-in");
                _tiles.Add(tile);
                VisualElement el = tile;
                // The delay is computed from i when scheduled; the closure captures only the
                // element.
                el.schedule.Execute(() => el.RemoveFromClassList("ss-row-in")).ExecuteLater(30 + i * 25);
            }

            _table.Clear();
            _table.Add(TeamUi.Text("SEASON BY SEASON", "card-label"));
            VisualElement header = TeamUi.Div("ss-tr", "ss-th");
            header.Add(TeamUi.Text("SEASON", "ss-c-season"));
            // Column order must match the 14 integers written per row below, with FORM as the
            // fifteenth column.
            foreach (string h in new[] { "M", "MIN", "W", "D", "L", "G", "A", "SH", "PAS", "TKL", "SV", "CS", "YC", "RC", "FORM" })
                header.Add(TeamUi.Text(h, "ss-c-num"));
            _table.Add(header);

            // The header row is kept even when there are no seasons, followed by the empty
            // message.
            if (d.perSeason == null || d.perSeason.Length == 0)
            {
                _table.Add(TeamUi.Text("No matches played yet.", "ss-empty"));
                return;
            }
            foreach (Contracts.CareerRowDto row in d.perSeason)
            {
                VisualElement tr = TeamUi.Div("ss-tr");
                tr.Add(TeamUi.Text("SEASON " + row.season, "ss-c-season"));
                foreach (int v in new[] { row.matches, row.minutes, row.wins, row.draws, row.losses, row.goals,
                                          row.assists, row.shots, row.passes, row.tackles, row.saves, row.cleanSheets, row.yellow, row.red })
                    tr.Add(TeamUi.Text(v.ToString(), "ss-c-num"));
                // Per-season form uses one decimal, while the lifetime tile uses two; "-" when the
                // season has no matches.
                tr.Add(TeamUi.Text(row.matches > 0 ? row.avgRating.ToString("0.0", CultureInfo.InvariantCulture) : "-",
                    "ss-c-num", "ss-pts"));
                _table.Add(tr);
            }
        }
    }

    internal sealed class AwardsView
    {
        private readonly GameApi _game;
        private string _accountId;
        private bool _loading;
        private string _filter = "all";
        /// <summary>
        /// Cache of the last successful fetch, filtered in memory by RenderGrid.
        /// </summary>
        private Contracts.AwardDto[] _awards = Array.Empty<Contracts.AwardDto>();

        public readonly VisualElement Root = TeamUi.Div("ss-page");
        private readonly VisualElement _grid = TeamUi.Div();
        private readonly VisualElement _chips = TeamUi.Div("ss-filter-row");

        public AwardsView(GameApi game)
        {
            _game = game;

            VisualElement head = TeamUi.Div("ss-page-head");
            head.Add(TeamUi.Text("AWARDS", "card-label"));
            head.Add(TeamUi.Text("Podium places in divisions, individual rankings and tournament and cup honours.", "hint"));
            Root.Add(head);

            Root.Add(_chips);
            ScrollView scroll = TeamUi.Scroll("ss-scroll");
            scroll.Add(_grid);
            Root.Add(scroll);
            RenderChips();
        }

        private void RenderChips()
        {
            _chips.Clear();
            (string Key, string Label)[] pairs =
            {
                ("all", "ALL"),
                ("podium", "DIVISION PODIUMS"),
                ("individual", "INDIVIDUAL"),
                ("trophies", "TOURNAMENTS AND CUPS"),
            };
            foreach (var kind in pairs)
            {
                string key = kind.Key;
                // Switching filter redraws from the cached awards and does not call the server.
                Button chip = TeamUi.Chip(kind.Label, () => { _filter = key; RenderChips(); RenderGrid(); });
                chip.EnableInClassList("tm-chip-on", _filter == key);
                _chips.Add(chip);
            }
        }

        public async Awaitable LoadAsync(string accountId = null)
        {
            if (accountId != null) _accountId = accountId;
            if (_loading || string.IsNullOrEmpty(_accountId)) return;
            _loading = true;
            try
            {
                var r = await _game.GetAwardsAsync(_accountId);
                if (!r.Ok) return;
                // A missing award list becomes empty, which makes RenderGrid show the empty box.
                _awards = r.Data.awards ?? Array.Empty<Contracts.AwardDto>();
                RenderGrid();
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Classifies by kind and competition: champion, runner_up and third are podium; trophy and
        /// finalist are trophies; anything else is individual. A non-podium award outside the
        /// league also counts under trophies, so an award with kind "mvp" in a cup matches both
        /// "individual" and "trophies". Unknown filter keys match everything.
        /// </summary>
        private static bool Match(string filter, Contracts.AwardDto a)
        {
            bool league = a.competition == "league";
            bool podium = a.kind == "champion" || a.kind == "runner_up" || a.kind == "third";
            bool trophy = a.kind == "trophy" || a.kind == "finalist";
            return filter switch
            {
                "podium" => podium,
                "individual" => !podium && !trophy,
                "trophies" => trophy || !league && !podium,
                _ => true,
            };
        }

        private void RenderGrid()
        {
            _grid.Clear();
            // Filtering happens before grouping, so season counts and the empty check reflect only
            // the current chip.
            var shown = _awards.Where(a => Match(_filter, a)).ToList();
            if (shown.Count == 0)
            {
                VisualElement empty = TeamUi.Div("ss-emptybox");
                empty.Add(TeamUi.Text("NO AWARDS YET", "ss-empty-title"));
                empty.Add(TeamUi.Text(
                    "Finish in the top three of a division or of a ranking, or win a tournament or cup, to earn awards.",
                    "hint"));
                _grid.Add(empty);
                return;
            }
            // Newest season first.
            foreach (var season in shown.GroupBy(a => a.season).OrderByDescending(g => g.Key))
            {
                VisualElement group = TeamUi.Div("ss-group-head");
                // The count in the heading is the number of filtered awards in that season.
                group.Add(TeamUi.Text("SEASON " + season.Key + "  -  " + season.Count() + " AWARDS", "ss-group-title"));
                _grid.Add(group);

                VisualElement grid = TeamUi.Div("ss-awards");
                int i = 0;
                // Within a season, cards go in ascending rank order.
                foreach (var a in season.OrderBy(a => a.rank))
                {
                    VisualElement card = SeasonUi.AwardCard(a);
                    card.AddToClassList("ss-row-in");
                    grid.Add(card);
                    VisualElement el = card;
                    // The stagger counter restarts at zero for every season group, at 30 ms steps:
                    // 30, 60, 90 ms and so on.
                    el.schedule.Execute(() => el.RemoveFromClassList("ss-row-in")).ExecuteLater(30 + i++ * 30);
                }
                _grid.Add(grid);
            }
        }
    }
}
