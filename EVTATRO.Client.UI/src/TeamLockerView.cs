using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>The team's locker room: its own stat screen. Season results are kept after the match
    /// data is cleared, and the filters show either one season or all seasons combined.</summary>
    internal sealed class TeamLockerView
    {
        public readonly VisualElement Root = TeamUi.Div("ss-page");

        private readonly GameApi _game;
        private readonly VisualElement _tiles = TeamUi.Div("ss-tiles");
        private readonly VisualElement _table = TeamUi.Div("card", "ss-season-table");
        private readonly VisualElement _awards = TeamUi.Div();
        private readonly StatFilters _filters;
        private string _teamId;
        private bool _loading;

        public TeamLockerView(GameApi game)
        {
            _game = game;

            VisualElement head = TeamUi.Div("ss-page-head");
            head.Add(TeamUi.Text("LOCKER ROOM", "card-label"));
            head.Add(TeamUi.Text(
                "Team statistics and honours. Season results are kept after the match data is cleared.",
                "hint"));
            Root.Add(head);

            // The season drop-down narrows every figure below to one season, or leaves them combined.
            // It is built here, empty, and only loaded once the first response arrives - the list of
            // seasons is the backend's, and is not known until then.
            _filters = new StatFilters(() => LoadAsync());
            Root.Add(_filters.Root);

            ScrollView scroll = TeamUi.Scroll("ss-scroll");
            VisualElement body = TeamUi.Div("ss-body");
            body.Add(_tiles);
            body.Add(_table);
            body.Add(_awards);
            scroll.Add(body);
            Root.Add(scroll);
        }

        public async Awaitable LoadAsync(string teamId = null)
        {
            // The team id is kept so the filter callback, which passes none, reloads the same
            // team.
            if (teamId != null) _teamId = teamId;
            // A reload asked for while one is running is dropped, not queued, so a filter change
            // made mid-load shows only after the next change.
            if (_loading || string.IsNullOrEmpty(_teamId)) return;
            _loading = true;
            try
            {
                ApiResult<TeamLockerDto> r = await _game.GetTeamLockerAsync(_teamId, _filters.Season, _filters.Type);
                if (r.Ok) Render(r.Data);
            }
            finally { _loading = false; }
        }

        private void Render(TeamLockerDto d)
        {
            // The season list comes back with every response, so the drop-down is refilled on each
            // render, not just the first.
            _filters.SetSeasons(d.seasons);

            TeamStatsRowDto s = d.stats;
            _tiles.Clear();
            // The difference is signed by hand: 15 for and 12 against shows "+3", the reverse
            // "-3", and level shows "0".
            int diff = s.goalsFor - s.goalsAgainst;
            // Rates and averages show "-" with no matches played. Goals per match uses the
            // invariant culture so the decimal point never follows the locale: 7 goals in 4
            // matches reads "1.75".
            List<VisualElement> tiles = new List<VisualElement>
            {
                StatTiles.Tile("PLAYED", s.played.ToString()),
                StatTiles.Tile("RECORD", s.wins + "-" + s.draws + "-" + s.losses, "W-D-L"),
                StatTiles.Tile("POINTS", s.points.ToString(), null, "#F5C451"),
                StatTiles.Tile("WIN RATE", StatTiles.Pct(s.wins, s.played), null, "#00E676"),
                StatTiles.Tile("GOALS FOR", s.goalsFor.ToString(), null, "#00E676"),
                StatTiles.Tile("GOALS AGAINST", s.goalsAgainst.ToString(), null, "#FF5C6E"),
                StatTiles.Tile("GOAL DIFFERENCE", diff > 0 ? "+" + diff : diff.ToString()),
                StatTiles.Tile("CLEAN SHEETS", s.cleanSheets.ToString()),
                StatTiles.Tile("SHOTS", s.shots.ToString(), s.onTarget + " on target"),
                StatTiles.Tile("PASSES", s.passes.ToString("N0"), StatTiles.Pct(s.passesOk, s.passes) + " accuracy"),
                StatTiles.Tile("POSSESSION", s.played > 0 ? Mathf.RoundToInt(s.avgPossession) + "%" : "-", "average"),
                StatTiles.Tile("CORNERS", s.corners.ToString()),
                StatTiles.Tile("FOULS", s.fouls.ToString()),
                StatTiles.Tile("YELLOW CARDS", s.yellow.ToString(), null, "#F5C451"),
                StatTiles.Tile("RED CARDS", s.red.ToString(), null, "#FF5C6E"),
                StatTiles.Tile("GOALS / MATCH", s.played > 0
                    ? ((float)s.goalsFor / s.played).ToString("0.00",
                        System.Globalization.CultureInfo.InvariantCulture)
                    : "-"),
            };
            for (int i = 0; i < tiles.Count; i++)
            {
                VisualElement tile = tiles[i];
                tile.AddToClassList("ss-row-in");
                _tiles.Add(tile);
                // Each tile drops its entry class 30 ms plus 25 ms per position after it is added,
                // so the tiles animate in one after another. The sixteenth tile goes at 405 ms.
                tile.schedule.Execute(() => tile.RemoveFromClassList("ss-row-in")).ExecuteLater(30 + i * 25);
            }

            _table.Clear();
            _table.Add(TeamUi.Text("SEASON BY SEASON", "card-label"));
            VisualElement hr = TeamUi.Div("ss-tr", "ss-th");
            hr.Add(TeamUi.Text("SEASON", "ss-c-season"));
            // These headings must stay in the same order as the values written for each row below.
            foreach (string c in new[] { "P", "W", "D", "L", "GF", "GA", "PTS", "CS", "SH", "YC", "RC" })
                hr.Add(TeamUi.Text(c, "ss-c-num"));
            _table.Add(hr);

            if (d.perSeason == null || d.perSeason.Length == 0)
            {
                _table.Add(TeamUi.Text("No matches played yet.", "ss-empty"));
            }
            else
            {
                foreach (TeamStatsRowDto row in d.perSeason)
                {
                    VisualElement r = TeamUi.Div("ss-tr");
                    r.Add(TeamUi.Text("SEASON " + row.season, "ss-c-season"));
                    foreach (int v in new[] { row.played, row.wins, row.draws, row.losses, row.goalsFor,
                                              row.goalsAgainst, row.points, row.cleanSheets, row.shots,
                                              row.yellow, row.red })
                        r.Add(TeamUi.Text(v.ToString(), "ss-c-num"));
                    _table.Add(r);
                }
            }

            _awards.Clear();
            VisualElement ah = TeamUi.Div("ss-group-head");
            // With no awards list the count reads 0.
            ah.Add(TeamUi.Text("TEAM AWARDS  " + (d.awards?.Length ?? 0), "ss-group-title"));
            _awards.Add(ah);
            if (d.awards == null || d.awards.Length == 0)
            {
                _awards.Add(TeamUi.Text("The team has no awards yet.", "ss-empty"));
                // Nothing follows the empty note, so no grid is added.
                return;
            }
            VisualElement grid = TeamUi.Div("ss-awards");
            // Newest season first, and within a season by rank, lowest first.
            foreach (AwardDto a in d.awards.OrderByDescending(a => a.season).ThenBy(a => a.rank))
                grid.Add(SeasonUi.AwardCard(a));
            _awards.Add(grid);
        }
    }

    internal sealed class StoreModel
    {
        private readonly GameApi _game;
        private bool _loading;

        public StoreStateDto State;
        public bool Busy;

        public event Action Changed;
        public event Action<string> Failed;

        public StoreModel(GameApi game) { _game = game; }

        public async Awaitable LoadAsync()
        {
            // As with the locker, a second load while one runs returns at once.
            if (_loading) return;
            _loading = true;
            try
            {
                ApiResult<StoreStateDto> r = await _game.GetStoreAsync();
                if (r.Ok && r.Data != null) { State = r.Data; Changed?.Invoke(); }
            }
            finally { _loading = false; }
        }

        public async Awaitable<bool> BuyAsync(string id)
        {
            // Busy is shared with MakeupAsync, so only one of the two runs at a time. A refused
            // call returns false without raising Failed.
            if (Busy) return false;
            Busy = true;
            try
            {
                ApiResult<StoreStateDto> r = await _game.StoreBuyAsync(id);
                if (!r.Ok) { Failed?.Invoke(r.ErrorMessage); return false; }
                // The response carries the whole store state, which replaces the old one instead
                // of being merged.
                State = r.Data; Changed?.Invoke(); return true;
            }
            finally { Busy = false; }
        }

        /// <summary>Wears or removes an item.</summary>
        public async Awaitable<bool> EquipAsync(string slot, string id)
        {
            // This call is not held back by Busy and raises no Changed, so the caller must redraw
            // after a success.
            ApiResult<StoreStateDto> r = await _game.EquipAsync(slot, id);
            if (!r.Ok) { Failed?.Invoke(r.ErrorMessage); return false; }
            State = r.Data; return true;
        }

        /// <summary>Saves the makeup tweaks: skin, eyes and hair.</summary>
        public async Awaitable<bool> MakeupAsync(int skin, int eyes, int hair)
        {
            if (Busy) return false;
            Busy = true;
            try
            {
                ApiResult<StoreStateDto> r = await _game.MakeupAsync(skin, eyes, hair);
                if (!r.Ok) { Failed?.Invoke(r.ErrorMessage); return false; }
                State = r.Data; Changed?.Invoke(); return true;
            }
            finally { Busy = false; }
        }

        /// <summary>
        /// Null both when no state has loaded and when no item has that id.
        /// </summary>
        public StoreItemDto Find(string id)
            => State?.items == null ? null : System.Linq.Enumerable.FirstOrDefault(State.items, i => i.id == id);
    }

    /// <summary>The store's sections and rarities, shared by the shop and the locker room.</summary>
    internal static class StoreUi
    {
        /// <summary>
        /// Any rarity other than these two, unknown values included, takes the last colour.
        /// </summary>
        public static Color Rarity(string rarity) => rarity switch
        {
            "rare" => Palette.Hex("#F5C451"),
            "uncommon" => Palette.Hex("#3DA5FF"),
            _ => Palette.Hex("#B58CFF"),
        };

        /// <summary>Every section, in display order. Filtering keeps that order however the backend
        /// returns it.</summary>
        public static readonly string[] Sections = { "avatar", "outfit", "profile", "items" };

        /// <summary>The sections actually sold (those with a slot on sale), in display order.</summary>
        public static string[] ActiveSections()
        {
            // Until the backend reports its slots, every section is offered.
            if (Present == null) return Sections;
            // The order comes from Sections, not from Present.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(Sections, s => SlotsOf(s).Length > 0));
        }

        /// <summary>
        /// Any unlisted section is named ITEMS, matching the fallback in SlotsOf.
        /// </summary>
        public static string SectionName(string s) => s switch
        {
            "avatar" => "AVATAR",
            "outfit" => "OUTFIT",
            "profile" => "PROFILE",
            _ => "ITEMS",
        };

        /// <summary>The slots of a section that are on sale, in display order; every slot the
        /// section covers until the backend reports its slots.</summary>
        public static string[] SlotsOf(string section)
        {
            string[] all = section switch
            {
                "avatar" => new[] { "model", "hair", "face" },
                "outfit" => new[] { "shirt", "pants", "hat", "socks", "shoes", "gloves", "accessory" },
                "profile" => new[] { "frame", "background" },
                _ => new[] { "kit" },
            };
            return Present == null ? all : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(all, Present.Contains));
        }

        /// <summary>
        /// Any unlisted slot is named KITS.
        /// </summary>
        public static string SlotName(string slot) => slot switch
        {
            "model" => "PLAYER MODEL",
            "hair" => "HAIRSTYLE",
            "face" => "FACE",
            "shirt" => "SHIRT",
            "pants" => "PANTS",
            "hat" => "HAT",
            "socks" => "SOCKS",
            "shoes" => "SHOES",
            "gloves" => "GLOVES",
            "accessory" => "ACCESSORIES",
            "frame" => "PROFILE FRAME",
            "background" => "PROFILE BACKGROUND",
            _ => "KITS",
        };

        /// <summary>How far the camera zooms in for an item, so the thing being bought reads clearly.
        /// Head items move in close; a bracelet needs less than a chain.</summary>
        public static float ZoomFor(string slot, string value)
        {
            if (slot == "hair" || slot == "face" || slot == "hat") return 2.5f;
            if (slot == "accessory")
            {
                // The first comma-separated field of the value is the accessory kind: "chain,gold"
                // zooms to 1.9, a wristband to 1, and any other kind to 2.5.
                string kind = value.Split(',')[0];
                return kind switch
                {
                    "chain" => 1.9f,
                    "armband" or "wristband" => 1f,
                    _ => 2.5f,
                };
            }
            return 1f;
        }

        /// <summary>A hairstyle by its name, not by its number.</summary>
        public static string HairName(bool female, int style)
        {
            string[] names = Palette.HairStyleNames(female);
            // A style number outside the list shows the generic "Style".
            return style >= 0 && style < names.Length ? names[style] : "Style";
        }

        /// <summary>A stage framing one look - the player dressed in an item, worn or to be bought -
        /// so the shop and the locker room both show what the thing looks like.</summary>
        public static VisualElement Preview(StoreStateDto s, string look, string zoomSlot, string zoomValue)
        {
            VisualElement stage = new VisualElement();
            stage.AddToClassList("st-stage");
            stage.Add(new PitchBackdrop());
            AvatarView av = new AvatarView
            {
                ShowBall = false,
                ShowHud = false,
                Animated = false,
                Still = true,
                Zoom = ZoomFor(zoomSlot, zoomValue),
            };
            // Body and colours are set first, then the look is dressed over them.
            av.SetAppearance(s.female, s.skinTone, s.eyeColor, s.hairStyle, s.hairColor);
            av.SetLook(look);
            av.AddToClassList("avatar-fill");
            stage.Add(av);
            // The stage is styled for the same look the avatar wears.
            LookStage.Apply(stage, look);
            return stage;
        }

        /// <summary>The slots the backend actually sells. While null, every section and slot is offered.</summary>
        public static HashSet<string> Present;
    }
}
