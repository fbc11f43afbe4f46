/*
 * Builds the UI Toolkit pieces for the domestic season views: crests, standings tables, fixture
 * rows, ranking and award cards, and a live match card. Lookup methods turn competition, zone and
 * tier codes into colours and labels, and the builders use those results. MatchCard keeps its
 * score, penalty and status labels in a MatchCardRefs object and calls Update once itself, so the
 * first render and later refreshes share one formatting path; callers then call Update with each
 * new fixture DTO. Each click handler copies an id into a local and invokes the caller's callback
 * only when it is non-null. Reveal effects add a class and remove it on the element's scheduler a
 * few milliseconds later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Shared pieces for the domestic season views (league, domestic cup, member club): crests,
    /// the live-updating match card, the standings table, fixture rows, rankings and awards.
    /// </summary>
    internal static class SeasonUi
    {
        /// <summary>
        /// Maps a zone code to the stripe and swatch colour used by Standings. A zone missing here
        /// gets no stripe and no legend entry. Several codes share a colour, so two legend swatches
        /// can match while their ZoneText labels differ.
        /// </summary>
        static readonly Dictionary<string, Color> ZoneColors = new Dictionary<string, Color>
        {
            { "champions",  new Color(0.24f, 0.65f, 1.00f) },
            { "europa",     new Color(1.00f, 0.62f, 0.26f) },
            { "conference", new Color(0.30f, 0.82f, 0.88f) },
            { "continental", new Color(0.00f, 0.90f, 0.46f) },
            { "promoted",   new Color(0.00f, 0.90f, 0.46f) },
            { "relegated",  new Color(1.00f, 0.36f, 0.43f) },
            { "removed",    new Color(1.00f, 0.36f, 0.43f) },
            { "knockout",   new Color(0.96f, 0.77f, 0.32f) },
            { "supercup",   new Color(0.24f, 0.65f, 1.00f) },
            { "clubcup",    new Color(0.71f, 0.55f, 1.00f) },
        };

        /// <summary>
        /// Maps a competition code to an accent colour. These keys are competition codes and are
        /// separate from the zone keys in ZoneColors. Any other value, including null, gets the
        /// default colour.
        /// </summary>
        public static Color CompColor(string comp)
        {
            switch (comp)
            {
                case "champions": return Palette.Hex("#3DA5FF");
                case "europa": return Palette.Hex("#FF9F43");
                case "conference": return Palette.Hex("#4DD0E1");
                case "continental": return Palette.Hex("#00E676");
                case "super": return Palette.Hex("#F5C451");
                case "club": return Palette.Hex("#B58CFF");
                case "worldcup": return Palette.Hex("#F5C451");
                default: return Palette.Hex("#8B9DC0");
            }
        }

        /// <summary>
        /// Gives display names for the same codes as CompColor. Anything else, including null,
        /// reads as "League".
        /// </summary>
        public static string CompName(string comp)
        {
            switch (comp)
            {
                case "champions": return "Champions Tournament";
                case "europa": return "Europa Tournament";
                case "conference": return "Conference Tournament";
                case "continental": return "Continental Cup";
                case "super": return "Super Cup";
                case "club": return "Club Cup";
                case "worldcup": return "World Cup";
                default: return "League";
            }
        }

        /// <summary>
        /// Empty inputs get fallbacks so a fixture with missing team data still renders: no short
        /// name shows "-", and missing colours become a dark primary and a white secondary. cls
        /// selects the size class, for example ss-crest-sm in rows or ss-crest-xs in rankings.
        /// </summary>
        public static TeamLogo Crest(string shortName, string c1, string c2, int shape = 0, string cls = "ss-crest")
        {
            var crest = new TeamLogo();
            crest.AddToClassList(cls);
            crest.Set(string.IsNullOrEmpty(shortName) ? "-" : shortName,
                string.IsNullOrEmpty(c1) ? "#3A4666" : c1, string.IsNullOrEmpty(c2) ? "#FFFFFF" : c2, shape);
            return crest;
        }

        /// <summary>
        /// RoundtripKind keeps the parsed kind: a "Z" suffix yields UTC, which ToLocalTime
        /// converts, and a string without a zone is treated as UTC by ToLocalTime. Unparseable or
        /// null input yields "", leaving the cell blank. Output uses invariant culture, so "dd MMM"
        /// gives English month abbreviations on any device.
        /// </summary>
        public static string LocalTime(string iso, string format)
        {
            DateTime t;
            if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out t))
                return "";
            return t.ToLocalTime().ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Supplies legend text for each zone. Unknown zones return "", but Standings only asks for
        /// zones that also have a ZoneColors entry.
        /// </summary>
        public static string ZoneText(string zone)
        {
            switch (zone)
            {
                case "champions": return "Champions Tournament (+ top 2 stay in Tier I)";
                case "europa": return "Europa Tournament + promoted";
                case "conference": return "Conference Tournament + promoted";
                case "continental": return "Continental Cup + promoted";
                case "promoted": return "Promoted";
                case "relegated": return "Relegated";
                case "removed": return "Removed from the league";
                case "knockout": return "Semi-finals and Super Cup";
                case "supercup": return "Super Cup";
                case "clubcup": return "Club Cup";
                default: return "";
            }
        }

        /// <summary>Table of standing rows, with zone colours and a legend when showZones is set.
        /// onTeam receives the clicked team's id.</summary>
        public static VisualElement Standings(StandingRowDto[] rows, Action<string> onTeam, bool showZones = true)
        {
            // The header row is added before the empty check, so an empty table still shows its
            // column titles.
            var table = TeamUi.Div("ss-table");

            var head = TeamUi.Div("ss-tr", "ss-th");
            head.Add(TeamUi.Text("#", "ss-c-pos"));
            head.Add(TeamUi.Text("TEAM", "ss-c-team"));
            // The eight numeric headings match the six counts, the goal difference and the points
            // that each data row adds below.
            foreach (var h in new[] { "P", "W", "D", "L", "GF", "GA", "GD", "PTS" })
                head.Add(TeamUi.Text(h, "ss-c-num"));
            head.Add(TeamUi.Text("FORM", "ss-c-form"));
            table.Add(head);

            // Null or empty input returns the header plus a placeholder and skips the legend.
            if (rows == null || rows.Length == 0)
            {
                table.Add(TeamUi.Text("No teams yet.", "ss-empty"));
                return table;
            }

            for (var i = 0; i < rows.Length; i++)
            {
                var r = rows[i];
                var row = TeamUi.Div("ss-tr");
                if (r.mine) row.AddToClassList("ss-tr-mine");

                // Every row gets a stripe element, so all rows have the same children. It is
                // coloured only when showZones is set and the zone is known. A null zone is looked
                // up as "" because Dictionary.TryGetValue throws on a null key.
                var zone = TeamUi.Div("ss-zone");
                Color zc;
                if (showZones && ZoneColors.TryGetValue(r.zone ?? "", out zc)) zone.style.backgroundColor = zc;
                row.Add(zone);
                row.Add(TeamUi.Text(r.pos.ToString(), "ss-c-pos"));

                var team = TeamUi.Div("ss-c-team", "ss-team-cell");
                team.Add(Crest(r.shortName, r.color1, r.color2, r.logoShape, "ss-crest-sm"));
                var nm = TeamUi.Text(r.name, "ss-team-name", "sim-link");
                // The team id is copied into a local so this row's handler passes this row's id.
                // With a null onTeam, the name keeps its link class but clicking does nothing.
                var club = r.teamId;
                nm.RegisterCallback<ClickEvent>(_ => { if (onTeam != null) onTeam(club); });
                team.Add(nm);
                row.Add(team);

                foreach (var n in new[] { r.played, r.won, r.drawn, r.lost, r.goalsFor, r.goalsAgainst })
                    row.Add(TeamUi.Text(n.ToString(), "ss-c-num"));
                // Positive differences get an explicit sign, while zero and negatives print as
                // they are. For example, 5 shows "+5", 0 shows "0" and -3 shows "-3".
                row.Add(TeamUi.Text(r.goalDiff > 0 ? "+" + r.goalDiff : r.goalDiff.ToString(), "ss-c-num"));
                row.Add(TeamUi.Text(r.points.ToString(), "ss-c-num", "ss-pts"));

                var form = TeamUi.Div("ss-c-form", "ss-form");
                // Each character of the form string becomes one dot. 'W' and 'D' get their own
                // classes, and any other character, including 'L', gets the loss class. For
                // example, "WDLW" makes four dots; a null form makes none.
                var f = r.form ?? "";
                for (var k = 0; k < f.Length; k++)
                {
                    var ch = f[k];
                    var dot = TeamUi.Text(ch.ToString(), "ss-dot",
                        ch == 'W' ? "ss-dot-w" : ch == 'D' ? "ss-dot-d" : "ss-dot-l");
                    form.Add(dot);
                }
                row.Add(form);

                // Staggered reveal.
                row.AddToClassList("ss-row-in");
                // Each row starts hidden by ss-row-in, and the class is removed after 30 + i*22
                // ms, so rows appear one after another. Row 0 shows at 30 ms and row 5 at 140 ms.
                // The local keeps the closure tied to this row.
                var captured = row;
                captured.schedule.Execute(() => captured.RemoveFromClassList("ss-row-in")).ExecuteLater(30 + i * 22L);
                table.Add(row);
            }

            if (showZones)
            {
                // Zone legend, in order of first appearance.
                var legend = TeamUi.Div("ss-legend");
                // Collects zones already listed, so the legend shows each zone once, in first-seen
                // order.
                var seen = new HashSet<string>();
                foreach (var r in rows)
                {
                    Color zc;
                    // Empty and "none" zones are skipped before seen.Add runs, and seen.Add
                    // returns false for repeats. A zone with no colour is still recorded in seen,
                    // so it is skipped on every later row as well.
                    if (string.IsNullOrEmpty(r.zone) || r.zone == "none" || !seen.Add(r.zone)) continue;
                    if (!ZoneColors.TryGetValue(r.zone, out zc)) continue;
                    var item = TeamUi.Div("ss-legend-item");
                    var sw = TeamUi.Div("ss-legend-sw");
                    sw.style.backgroundColor = zc;
                    item.Add(sw);
                    item.Add(TeamUi.Text(ZoneText(r.zone), "ss-legend-text"));
                    legend.Add(item);
                }
                // The legend is attached only when at least one zone produced an item.
                if (legend.childCount > 0) table.Add(legend);
            }

            return table;
        }

        /// <summary>One fixture row: kickoff, both sides (your club highlighted), score and status chip.
        /// Clicking a fixture that is not a bye opens the match.</summary>
        public static VisualElement FixtureRow(FixtureBriefDto f, Action<long> onOpen, Action<string> onTeam = null)
        {
            var row = TeamUi.Div("ss-fx");
            if (f.mine) row.AddToClassList("ss-fx-mine");
            if (f.status == "live") row.AddToClassList("ss-fx-live");

            var when = TeamUi.Div("ss-fx-when");
            when.Add(TeamUi.Text(LocalTime(f.kickoffAt, "dd MMM"), "ss-fx-date"));
            when.Add(TeamUi.Text(LocalTime(f.kickoffAt, "HH:mm"), "ss-fx-time"));
            row.Add(when);

            var home = TeamUi.Div("ss-fx-team", "ss-fx-home");
            home.Add(TeamUi.Text(f.homeName, "ss-fx-name"));
            home.Add(Crest(f.homeShort, f.homeColor1, f.homeColor2, 0, "ss-crest-sm"));
            row.Add(home);

            var mid = TeamUi.Div("ss-fx-score");
            // A negative goal count means there is no score yet, so both sides must be zero or
            // more to show one.
            var decided = f.homeGoals >= 0 && f.awayGoals >= 0;
            // Bye is checked first, so a bye shows "BYE" even if it carries goals. Penalties
            // appear whenever homePens is zero or more, and awayPens is printed as is.
            if (f.status == "bye") mid.Add(TeamUi.Text("BYE", "ss-fx-vs"));
            else if (decided)
            {
                mid.Add(TeamUi.Text(f.homeGoals + " - " + f.awayGoals, "ss-fx-goals",
                    f.status == "live" ? "ss-fx-goals-live" : "ss-fx-goals-done"));
                if (f.homePens >= 0) mid.Add(TeamUi.Text("(" + f.homePens + "-" + f.awayPens + " pens)", "ss-fx-pens"));
            }
            else mid.Add(TeamUi.Text("VS", "ss-fx-vs"));
            row.Add(mid);

            var away = TeamUi.Div("ss-fx-team", "ss-fx-away");
            away.Add(Crest(f.awayShort, f.awayColor1, f.awayColor2, 0, "ss-crest-sm"));
            away.Add(TeamUi.Text(f.awayName, "ss-fx-name"));
            row.Add(away);

            var st = TeamUi.Div("ss-fx-status");
            // A live fixture shows its clock, a bye leaves the chip empty, and any unrecognised
            // status reads "WATCH". Only live and finished get their own chip class; forfeit, bye
            // and all other statuses use ss-chip-soon.
            var chip = TeamUi.Text(
                f.status == "live" ? "LIVE " + f.clock : f.status == "finished" ? "FT" : f.status == "forfeit" ? "FORFEIT" : f.status == "bye" ? "" : "WATCH",
                "ss-chip", f.status == "live" ? "ss-chip-live" : f.status == "finished" ? "ss-chip-ft" : "ss-chip-soon");
            st.Add(chip);
            row.Add(st);

            // The row is clickable only when it is not a bye and both team ids differ from the
            // empty string.
            if (f.status != "bye" && f.homeId != "" && f.awayId != "")
            {
                // The fixture id is copied so the handler opens this fixture.
                var fid = f.id;
                row.RegisterCallback<ClickEvent>(_ => { if (onOpen != null) onOpen(fid); });
                row.AddToClassList("ss-fx-click");
            }
            return row;
        }

        /// <summary>Season stat boards, one card per ranking listing its entries.
        /// Clicking a name passes its account id to onPlayer.</summary>
        public static VisualElement RankingGrid(RankingDto[] rankings, Action<string> onPlayer)
        {
            var grid = TeamUi.Div("ss-rank-grid");
            // Null input returns an empty grid with no cards.
            if (rankings == null) return grid;

            foreach (var r in rankings)
            {
                var card = TeamUi.Div("card", "ss-rank-card");
                card.Add(TeamUi.Text(r.title, "card-label"));

                // A ranking with no entries still gets a card with its title and a placeholder
                // line.
                if (r.entries == null || r.entries.Length == 0)
                    card.Add(TeamUi.Text("No data yet.", "ss-empty"));
                else
                    foreach (var e in r.entries)
                    {
                        var line = TeamUi.Div("ss-rank-line");
                        // Ranks 1 to 3 get medal classes, and every other rank shares ss-rank-n.
                        line.Add(TeamUi.Text(e.rank.ToString(), "ss-rank-pos",
                            e.rank == 1 ? "ss-rank-gold" : e.rank == 2 ? "ss-rank-silver" : e.rank == 3 ? "ss-rank-bronze" : "ss-rank-n"));
                        line.Add(Crest(e.teamShort, e.color1, e.color2, 0, "ss-crest-xs"));
                        var name = TeamUi.Text(e.name, "ss-rank-name", "sim-link");
                        // The handler passes this entry's account id, not its display name.
                        var acc = e.accountId;
                        name.RegisterCallback<ClickEvent>(_ => { if (onPlayer != null) onPlayer(acc); });
                        line.Add(name);
                        // The value is an already formatted string and is shown unchanged.
                        line.Add(TeamUi.Text(e.value, "ss-rank-val"));
                        card.Add(line);
                    }

                grid.Add(card);
            }
            return grid;
        }

        /// <summary>
        /// The award kind is checked first: champion/trophy, runner_up/finalist and third each have
        /// a fixed colour. Any other kind is coloured by rank, and every rank other than 1 or 2
        /// shares the third colour.
        /// </summary>
        public static Color AwardColor(AwardDto a)
        {
            if (a.kind == "champion" || a.kind == "trophy") return Palette.Hex("#F5C451");
            if (a.kind == "runner_up" || a.kind == "finalist") return Palette.Hex("#C9D3EA");
            if (a.kind == "third") return Palette.Hex("#D08B4B");
            return a.rank == 1 ? Palette.Hex("#00E676") : a.rank == 2 ? Palette.Hex("#3DA5FF") : Palette.Hex("#B58CFF");
        }

        public static VisualElement AwardCard(AwardDto a)
        {
            var card = TeamUi.Div("card", "ss-award");
            var color = AwardColor(a);

            // The trophy view gets the award colour, and its flag is true only for rank 1.
            var tv = new TrophyView();
            tv.AddToClassList("ss-award-trophy");
            tv.Set(color, a.rank == 1);
            card.Add(tv);

            var body = TeamUi.Div("ss-award-body");
            // Any rank other than 1 or 2, including 0 or 4, is labelled "3RD".
            var place = TeamUi.Text(a.rank == 1 ? "1ST" : a.rank == 2 ? "2ND" : "3RD", "ss-award-rank");
            place.style.color = color;
            body.Add(place);
            body.Add(TeamUi.Text(a.title, "ss-award-title"));
            // Empty parts are dropped with their separators. For example, season 4 with team
            // "Rovers" and no value gives "SEASON 4  |  Rovers".
            var sub = "SEASON " + a.season +
                (string.IsNullOrEmpty(a.teamName) ? "" : "  |  " + a.teamName) +
                (string.IsNullOrEmpty(a.value) ? "" : "  |  " + a.value);
            body.Add(TeamUi.Text(sub, "ss-award-sub"));
            card.Add(body);
            return card;
        }

        /// <summary>
        /// Tiers 1 to 3 map to numerals, and every other value, including 0 and negatives, shows
        /// "IV".
        /// </summary>
        public static string RomanTier(int tier)
        {
            switch (tier) { case 3: return "III"; case 2: return "II"; case 1: return "I"; default: return "IV"; }
        }

        /// <summary>
        /// Shared by MatchCard and Update so a card's chip text stays the same across refreshes.
        /// Unlike the FixtureRow chip, a bye here reads "BYE".
        /// </summary>
        static string StatusText(FixtureBriefDto f)
        {
            if (f.status == "live") return "LIVE " + f.clock;
            if (f.status == "finished") return "FT";
            if (f.status == "forfeit") return "FORFEIT";
            if (f.status == "bye") return "BYE";
            return "WATCH";
        }

        /// <summary>
        /// Holds the elements that Update rewrites in place, so live changes do not rebuild the
        /// card. Id is the fixture id the card was built from.
        /// </summary>
        public sealed class MatchCardRefs
        {
            public VisualElement Card;
            public Label Score;
            public Label Status;
            public Label Pens;
            public long Id;
        }

        /// <summary>A big match card: both crests, both names, the score and a status chip. Pass the
        /// returned refs to <see cref="Update"/> to drive live score changes without rebuilding the card.</summary>
        public static MatchCardRefs MatchCard(FixtureBriefDto f, Action<long> onOpen, string tag, string flag, Color tagColor)
        {
            var r = new MatchCardRefs { Id = f.id };

            var card = TeamUi.Div("ss-mc");
            if (f.mine) card.AddToClassList("ss-mc-mine");
            if (f.status == "live") card.AddToClassList("ss-mc-live");
            r.Card = card;

            var head = TeamUi.Div("ss-mc-head");
            // The flag is optional; with null or empty flag, the header starts with the tag.
            if (!string.IsNullOrEmpty(flag)) head.Add(NationPicker.FlagElement(flag, "flag-sm"));
            var tagLbl = TeamUi.Text(tag, "ss-mc-tag");
            // The tag colour comes from the caller and is set inline, so each competition can tint
            // its own cards.
            tagLbl.style.color = tagColor;
            head.Add(tagLbl);
            head.Add(TeamUi.Div("ss-mc-fill"));
            r.Status = TeamUi.Text(StatusText(f), "ss-chip",
                f.status == "live" ? "ss-chip-live" : f.status == "finished" ? "ss-chip-ft" : "ss-chip-soon");
            head.Add(r.Status);
            card.Add(head);

            var body = TeamUi.Div("ss-mc-body");
            var home = TeamUi.Div("ss-mc-team");
            home.Add(Crest(f.homeShort, f.homeColor1, f.homeColor2, 0, "ss-crest"));
            home.Add(TeamUi.Text(f.homeName, "ss-mc-name"));
            body.Add(home);

            var mid = TeamUi.Div("ss-mc-mid");
            // Score and penalty labels start empty; the Update call below fills them.
            r.Score = TeamUi.Text("", "ss-mc-score");
            r.Pens = TeamUi.Text("", "ss-fx-pens");
            mid.Add(r.Score);
            mid.Add(r.Pens);
            body.Add(mid);

            var away = TeamUi.Div("ss-mc-team");
            away.Add(Crest(f.awayShort, f.awayColor1, f.awayColor2, 0, "ss-crest"));
            away.Add(TeamUi.Text(f.awayName, "ss-mc-name"));
            body.Add(away);
            card.Add(body);

            var foot = TeamUi.Div("ss-mc-foot");
            foot.Add(TeamUi.Text(LocalTime(f.kickoffAt, "dd MMM  HH:mm"), "ss-mc-time"));
            foot.Add(TeamUi.Text(f.stage, "ss-mc-stage"));
            card.Add(foot);

            // Must run after r.Score, r.Pens and r.Status are assigned, because Update
            // dereferences all three plus r.Card.
            Update(r, f);

            // Uses the same clickability rule as FixtureRow: not a bye, and both ids differ from
            // "".
            if (f.status != "bye" && f.homeId != "" && f.awayId != "")
            {
                var id = f.id;
                card.RegisterCallback<ClickEvent>(ce => { if (onOpen != null) onOpen(id); });
                card.AddToClassList("ss-mc-click");
            }
            return r;
        }

        /// <summary>Refreshes a card's score, penalties and status chip; <see cref="StatusText"/> and the
        /// chip classes follow the fixture.</summary>
        public static void Update(MatchCardRefs r, FixtureBriefDto f)
        {
            var decided = f.homeGoals >= 0 && f.awayGoals >= 0;
            // Bye takes priority, then a decided score, then "VS". For example, 2 and -1 goals
            // gives "VS" because the away side is still negative.
            var score = f.status == "bye" ? "BYE" : decided ? f.homeGoals + " - " + f.awayGoals : "VS";
            // Text is assigned only when it differs, so repeated polls with unchanged data leave
            // the labels untouched.
            if (r.Score.text != score) r.Score.text = score;
            r.Score.EnableInClassList("ss-mc-score-live", f.status == "live");
            // The idle class stays on while either goal count is negative, including for byes.
            r.Score.EnableInClassList("ss-mc-score-idle", !decided);

            // Penalties clear to "" once homePens goes negative again, so a stale shootout line
            // does not remain.
            var pens = f.homePens >= 0 ? "(" + f.homePens + "-" + f.awayPens + " pens)" : "";
            if (r.Pens.text != pens) r.Pens.text = pens;

            var status = StatusText(f);
            if (r.Status.text != status) r.Status.text = status;
            // Exactly one of the three chip classes is on after each call: live, finished, or soon
            // for every other status.
            r.Status.EnableInClassList("ss-chip-live", f.status == "live");
            r.Status.EnableInClassList("ss-chip-ft", f.status == "finished");
            r.Status.EnableInClassList("ss-chip-soon", f.status != "live" && f.status != "finished");
            // The card's live class follows the status, so it is removed when the match leaves
            // "live".
            r.Card.EnableInClassList("ss-mc-live", f.status == "live");
        }

        /// <summary>A short reveal for freshly built elements.</summary>
        public static void AnimateIn(VisualElement v)
        {
            // Adds ss-in and removes it 30 ms later on the element's own scheduler; the visible
            // effect comes from the stylesheet rules for that class.
            v.AddToClassList("ss-in");
            v.schedule.Execute(() => v.RemoveFromClassList("ss-in")).ExecuteLater(30);
        }
    }
}
