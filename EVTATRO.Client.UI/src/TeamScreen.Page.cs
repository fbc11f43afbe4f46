/*
 * Builds the teams directory and a read-only page for one team. RenderDirectory turns the cached
 * directory fields (_dirTeams, _dirTotal, _dirSort) into sortable rows. Each team name links to
 * OpenTeamPage, which starts LoadTeamPageAsync without awaiting it. BuildTeamPage puts a header
 * above four tab views, and the tab builders create all four views at once. Switching tabs only
 * toggles the "tm-tab-on" class on the buttons and views. League and tactic labels come from key
 * lookups in _data.leagues and _data.tactics; when there is no match, the label is left out or a
 * fallback is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>Teams directory and read-only team page, organised in tabs: a common header
    /// (captain, overall, league, members), then <c>Details</c> · <c>Lineup</c> ·
    /// <c>Tactics</c> · <c>Locker</c>.</summary>
    public sealed partial class TeamScreen
    {
        /// <summary>Renders the teams directory rows from the local snapshot and sort state.</summary>
        private void RenderDirectory()
        {
            // Nothing renders until _teamsBuilt is set, so calling this before the directory
            // elements exist has no effect.
            if (!_teamsBuilt)
            {
                return;
            }

            // Each sort chip keeps its sort key in userData, and only the chip whose key equals
            // _dirSort gets the highlight class.
            foreach (var v in _dirSortChips.Children())
            {
                v.EnableInClassList("tm-chip-on", (string)v.userData == _dirSort);
            }

            // With 20 teams loaded out of 57 in total, this reads "TOP 20 OF 57 OTHER TEAMS". When
            // the total is not larger than the loaded count it reads "20 OTHER TEAMS", and with
            // none loaded it reads "NO OTHER TEAMS YET".
            _dirSub.text = _dirTeams.Length == 0
                ? "NO OTHER TEAMS YET"
                : (_dirTotal > _dirTeams.Length ? $"TOP {_dirTeams.Length} OF {_dirTotal}" : $"{_dirTeams.Length}") + " OTHER TEAMS";

            IEnumerable<TeamListItemDto> ordered = _dirTeams;
            // "name" sorts A to Z ignoring case, and "players" sorts by player count, highest
            // first. Any other value, null included, sorts by team overall, highest first. Both
            // descending sorts break ties by name.
            switch (_dirSort)
            {
                case "name":
                    ordered = ordered.OrderBy(t => t.name, StringComparer.OrdinalIgnoreCase);
                    break;
                case "players":
                    ordered = ordered.OrderByDescending(t => t.playerCount).ThenBy(t => t.name, StringComparer.OrdinalIgnoreCase);
                    break;
                default: // team ovr
                    ordered = ordered.OrderByDescending(t => t.teamOverall).ThenBy(t => t.name, StringComparer.OrdinalIgnoreCase);
                    break;
            }

            // The old rows are removed first so that re-rendering replaces the list instead of
            // adding to it.
            _dirRows.Clear();
            // The sort is materialised once, so the count check and the loop below use the same
            // sorted list.
            var rows = ordered.ToList();
            if (rows.Count == 0)
            {
                // The placeholder appears only for an empty list; the loop below then adds
                // nothing.
                _dirRows.Add(TeamUi.Text("No data to display.", "hint", "tm-empty"));
            }

            foreach (var t in rows)
            {
                var row = TeamUi.Div("dir-row");

                var cellTeam = TeamUi.Div("dir-cell", "dir-c-team", "dir-team-cell");
                var logo = new TeamLogo();
                logo.AddToClassList("tm-logo-sm");
                logo.Set(t.shortName, t.color1, t.color2, t.logoShape);
                cellTeam.Add(logo);
                // Only this row's id string is captured, so each name link opens its own team.
                string tid = t.id;
                var nameLink = TeamUi.LinkLabel(t.name, () => OpenTeamPage(tid));
                nameLink.AddToClassList("dir-team-name");
                cellTeam.Add(nameLink);
                row.Add(cellTeam);

                var cellLeague = TeamUi.Div("dir-cell", "dir-c-league", "tm-league");
                // If the league key has no match, the cell stays empty but is still added, so
                // every row keeps the same five cells.
                var lg = _data.leagues.FirstOrDefault(l => l.key == t.league);
                if (lg != null)
                {
                    cellLeague.Add(NationPicker.FlagElement(lg.flag, "flag-sm"));
                    cellLeague.Add(TeamUi.Text(lg.display, "tm-league-text"));
                }

                row.Add(cellLeague);

                // Shows members against capacity, for example "14 / 18".
                row.Add(TeamUi.Text($"{t.playerCount} / {t.maxPlayers}", "dir-cell", "dir-c-players"));

                var cellCap = TeamUi.Div("dir-cell", "dir-c-captain");
                string cid = t.captainId;
                cellCap.Add(TeamUi.LinkLabel(t.captainName, () => OpenProfile(cid)));
                row.Add(cellCap);

                row.Add(TeamUi.Text(t.teamOverall.ToString(), "dir-cell", "dir-c-ovr", "dir-ovr"));

                _dirRows.Add(row);
            }
        }

        /// <summary>Navigates to a team detail page.</summary>
        private void OpenTeamPage(string teamId)
        {
            // A null or empty id is ignored, so no load is started.
            if (string.IsNullOrEmpty(teamId))
            {
                return;
            }

            // The returned task is discarded, so this method returns before the team page has
            // loaded.
            _ = LoadTeamPageAsync(teamId);
        }

        /// <summary>Detail page for a team, organised in tabs: a common header (captain, overall,
        /// league, members), then the <c>Details</c> · <c>Lineup</c> · <c>Tactics</c> · <c>Locker</c> tabs.
        /// The lineup members are clickable (profile) and the pitch + tactic are only displayed.</summary>
        private VisualElement BuildTeamPage(TeamDto t)
        {
            #region Snapshot (shared between the tabs)

            var page = TeamUi.Div("tm-page", "tm-sub-page");

            var actions = TeamUi.Div("tm-header-actions");
            var cap = TeamUi.Div("tm-cap-box");
            cap.Add(TeamUi.Text("CAPTAIN", "tm-mini-key"));
            string cid = t.captainId;
            // The captain link shows "-" when the name is empty, but it still calls OpenProfile
            // with the captured id.
            cap.Add(TeamUi.LinkLabel(string.IsNullOrEmpty(t.captainName) ? "-" : t.captainName, () => OpenProfile(cid)));
            actions.Add(cap);

            var ovrBox = TeamUi.Div("tm-ovr-box");
            ovrBox.Add(TeamUi.Text(t.teamOverall.ToString(), "tm-strength-num", "tm-strength-num-sm"));
            ovrBox.Add(TeamUi.Text("OVERALL", "tm-mini-key"));
            actions.Add(ovrBox);

            var lg = _data.leagues.FirstOrDefault(l => l.key == t.league);
            // With a known league the subtitle reads "<league display>  |  <SHORT NAME>  |  12 /
            // 18 PLAYERS". Without one, the league part and its separator are dropped.
            page.Add(PageHeader(
                "TEAM PAGE",
                t.name.ToUpperInvariant(),
                $"{(lg != null ? lg.display + "  |  " : "")}{t.shortName.ToUpperInvariant()}  |  {t.members.Length} / {t.maxPlayers} PLAYERS",
                actions));

            var tabsRow = TeamUi.Div("tm-tabs");
            var tabHost = TeamUi.Div("tm-tab-host");
            // All four tab views are built eagerly here, so the locker view starts its load even
            // if that tab is never opened.
            var views = new Dictionary<string, VisualElement>
            {
                ["details"] = BuildTeamPageDetails(t),
                ["lineup"] = BuildTeamPageLineup(t),
                ["tactics"] = BuildTeamPageTactics(t),
                ["locker"] = BuildTeamPageLocker(t),
            };
            var buttons = new Dictionary<string, Button>();
            string[] keys = { "details", "lineup", "tactics", "locker" };
            // Select applies the "tm-tab-on" class only to the button and view whose key matches
            // k, and removes it from the rest. It plays the tab sound every time it is called.
            void Select(string k)
            {
                AudioManager.Play(Sfx.UiTab);
                foreach (var kv in buttons)
                {
                    kv.Value.EnableInClassList("tm-tab-on", kv.Key == k);
                }

                foreach (var kv in views)
                {
                    kv.Value.EnableInClassList("tm-tab-on", kv.Key == k);
                }
            }

            // The keys array fixes the tab order. TabTitle and views must both have an entry for
            // every key here, or the lookups throw.
            foreach (var k in keys)
            {
                var btn = new Button(() => Select(k));
                btn.AddToClassList("tm-tab");
                btn.Add(TeamUi.Text(TabTitle[k], "tm-tab-text"));
                buttons[k] = btn;
                tabsRow.Add(btn);

                views[k].AddToClassList("tm-tab-view");
                tabHost.Add(views[k]);
            }

            page.Add(tabsRow);
            page.Add(tabHost);
            // The initial selection runs after all buttons and views are registered. Because it
            // goes through Select, it also plays the tab sound.
            Select("details");
            #endregion

            return page;
        }

        /// <summary>The <c>Locker</c> tab: read-only view of the team's locker.</summary>
        private VisualElement BuildTeamPageLocker(TeamDto t)
        {
            // The result of LoadAsync is not awaited, so Root is returned and attached while the
            // locker data is still loading.
            var locker = new TeamLockerView(_game);
            locker.LoadAsync(t.id);
            return locker.Root;
        }

        /// <summary>The <c>Details</c> tab: team description (logo, name, league, motto, description, tactic),
        /// a strength card, and the roster.</summary>
        private VisualElement BuildTeamPageDetails(TeamDto t)
        {
            var details = TeamUi.Div("tm-details");

            // col 1 : team description (logo, name, league, motto, description)
            var col1 = TeamUi.Div("tm-dt-col", "tm-dt-col1");
            var desc = TeamUi.Div("card", "tm-dt-card");
            desc.Add(TeamUi.Text("TEAM DETAILS", "card-label"));
            var logo = new TeamLogo();
            logo.AddToClassList("tm-logo-lg");
            logo.Set(t.shortName, t.color1, t.color2, t.logoShape);
            desc.Add(logo);
            desc.Add(TeamUi.Text(t.name, "tm-dt-name"));
            var lg = _data.leagues.FirstOrDefault(l => l.key == t.league);
            if (lg != null)
            {
                var leagueRow = TeamUi.Div("tm-league", "tm-dt-league");
                leagueRow.Add(NationPicker.FlagElement(lg.flag, "flag-sm"));
                leagueRow.Add(TeamUi.Text(lg.full, "tm-league-text"));
                desc.Add(leagueRow);
            }

            // A blank motto becomes a single space rather than nothing; a non-blank one is wrapped
            // in quotes.
            desc.Add(TeamUi.Text(string.IsNullOrWhiteSpace(t.motto) ? " " : $"\"{t.motto}\"", "tm-motto", "tm-center"));
            desc.Add(TeamUi.Text(string.IsNullOrWhiteSpace(t.description) ? "No description yet." : t.description, "tm-desc", "tm-center"));

            var kv = TeamUi.Div("tm-dt-kv");
            // createdAt is parsed with RoundtripKind and converted to local time, then formatted
            // with the invariant culture so month names do not depend on the user's locale. A null
            // or unparseable value shows "-".
            string createdText = DateTime.TryParse(t.createdAt, null, DateTimeStyles.RoundtripKind, out var cr)
                ? cr.ToLocalTime().ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
                : "-";
            kv.Add(Pair("FOUNDED", TeamUi.Text(createdText, "kv-val")));
            var tac = _data.tactics.FirstOrDefault(x => x.key == t.tactic);
            // An unknown tactic key shows the label "Balanced" here. The Tactics tab falls back to
            // the first known tactic instead.
            kv.Add(Pair("TACTIC", TeamUi.Text(tac != null ? tac.name : "Balanced", "kv-val")));
            kv.Add(Pair("VICE-CAPTAIN", TeamUi.Text(string.IsNullOrEmpty(t.viceCaptainName) ? "-" : t.viceCaptainName, "kv-val")));
            desc.Add(kv);
            col1.Add(desc);
            details.Add(col1);

            // col 2 : strength card
            var col2 = TeamUi.Div("tm-dt-col", "tm-dt-col2");
            var strength = TeamUi.Div("card", "tm-dt-card", "tm-strength-card");
            strength.Add(TeamUi.Text("TEAM STRENGTH", "card-label"));
            var strengthList = TeamUi.Div("tm-strength");
            strength.Add(strengthList);
            FillStrength(strengthList, t);
            col2.Add(strength);
            details.Add(col2);

            // col 3 : ROSTER card
            var col3 = TeamUi.Div("card", "tm-dt-col", "tm-dt-roster");
            col3.Add(TeamUi.Text("ROSTER", "card-label"));
            var scroll = TeamUi.Scroll("tm-roster-scroll");
            var list = TeamUi.Div();
            // The captain comes first, then the vice-captain, then everyone else. Within each
            // group, members are ordered by overall, highest first.
            foreach (var m in t.members.OrderBy(m => m.role == "captain" ? 0 : m.role == "vice" ? 1 : 2).ThenByDescending(m => m.overall))
            {
                list.Add(RosterRow(m, false));
            }

            scroll.Add(list);
            col3.Add(scroll);
            details.Add(col3);

            return details;
        }

        /// <summary>The <c>Lineup</c> tab: read-only pitch with the starters and the bench, plus the
        /// matchday squad list (starting XI + substitutes).</summary>
        private VisualElement BuildTeamPageLineup(TeamDto t)
        {
            var lineupTab = TeamUi.Div("ln-root");
            // A seeded club's players have no account (an empty id each), so ids are grouped first.
            var byId = t.members.GroupBy(m => m.accountId).ToDictionary(g => g.Key, g => g.First());

            var pitchCard = TeamUi.Div("card", "ln-pitch-card", "ln-pitch-card-wide");
            var head = TeamUi.Div("card-head");
            head.Add(TeamUi.Text("FORMATION", "card-label"));
            var formation = TeamUi.Text("-", "ln-formation");
            head.Add(formation);
            pitchCard.Add(head);

            var pitch = new LineupPitch();
            pitchCard.Add(pitch);

            pitchCard.Add(TeamUi.Text("SUBSTITUTES", "tm-mini-key", "ln-sub-title"));
            var benchRow = TeamUi.Div("ln-bench");
            pitchCard.Add(benchRow);

            // Layout du Club (sur la définition des starters).
            var ln = t.lineup;
            // A lineup counts only if it exists and has at least one starter. This flag drives the
            // pitch, the bench contents, the hint and the squad list.
            bool hasLine = ln != null && ln.starters is { Length: > 0 };
            if (hasLine)
            {
                int dC = 0, mC = 0, fC = 0;
                foreach (var s in ln.starters)
                {
                    // Starters whose id is not in the roster are skipped. They get no token and no
                    // formation count, although the label below still uses the full starters
                    // length.
                    if (!byId.TryGetValue(s.accountId, out var mm))
                    {
                        continue;
                    }

                    var tok = BuildToken(mm);
                    // The x and y values are read as percentages of the pitch, so 50 and 50 puts
                    // the token at the centre.
                    tok.style.left = Length.Percent(s.x);
                    tok.style.top = Length.Percent(s.y);
                    string tid = mm.accountId;
                    tok.RegisterCallback<ClickEvent>(_ =>
                    {
                        AudioManager.Play(Sfx.UiClick, 0.8f, 1f);
                        OpenProfile(tid);
                    });
                    pitch.Add(tok);
                    // Only the DEF, MID and FWD groups are counted. With a keeper, four DEF, three
                    // MID and three FWD, the label reads "4-3-3   11 PLAYERS".
                    switch (PositionOf(mm.position)?.group)
                    {
                        case "DEF": dC++; break;
                        case "MID": mC++; break;
                        case "FWD": fC++; break;
                    }
                }

                formation.text = $"{dC}-{mC}-{fC}   {ln.starters.Length} PLAYERS";
            }

            // Without a lineup, subs is empty, so every bench slot below shows its placeholder.
            string[] subs = hasLine && ln.subs != null ? ln.subs : Array.Empty<string>();
            // Exactly MaxSubs slots are always drawn. An empty or unresolved slot i shows "SUB
            // i+1", and subs past MaxSubs get no slot but still appear in the squad list.
            for (int i = 0; i < MaxSubs; i++)
            {
                var slot = TeamUi.Div("bench-slot");
                if (i < subs.Length && byId.TryGetValue(subs[i], out var subM))
                {
                    var tok = BuildToken(subM);
                    // Bench tokens get the static class and sit in their slot, while pitch tokens
                    // are placed by percent offsets.
                    tok.AddToClassList("tok-static");
                    string tid = subM.accountId;
                    tok.RegisterCallback<ClickEvent>(_ =>
                    {
                        AudioManager.Play(Sfx.UiClick, 0.8f, 1f);
                        OpenProfile(tid);
                    });
                    slot.Add(tok);
                    slot.AddToClassList("bench-slot-filled");
                }
                else
                {
                    slot.Add(TeamUi.Text("SUB " + (i + 1), "bench-empty"));
                }

                benchRow.Add(slot);
            }

            if (!hasLine)
            {
                // The hint appears only without a lineup; the empty bench slots above are still
                // shown.
                pitchCard.Add(TeamUi.Text("This team has not set a lineup yet.", "ln-hint"));
            }

            lineupTab.Add(pitchCard);

            var listCard = TeamUi.Div("card", "ln-table-card", "ln-list-card");
            listCard.Add(TeamUi.Text("MATCHDAY SQUAD", "card-label"));
            var listScroll = TeamUi.Scroll("ln-scroll");
            var listRoot = TeamUi.Div();

            // The matchday squad list fills only when a lineup exists. Otherwise the card keeps an
            // empty scroll area.
            if (hasLine)
            {
                listRoot.Add(TeamUi.Text("STARTING XI", "tm-mini-key", "ln-sub-title"));
                foreach (var s in ln.starters)
                {
                    if (byId.TryGetValue(s.accountId, out var starter))
                    {
                        listRoot.Add(RosterRow(starter, false));
                    }
                }

                // The substitutes header depends on the raw subs array, so it shows even when none
                // of those ids match a roster member.
                if (subs.Length > 0)
                {
                    listRoot.Add(TeamUi.Text("SUBSTITUTES", "tm-mini-key", "ln-sub-title"));
                }

                foreach (var id in subs)
                {
                    if (byId.TryGetValue(id, out var subM))
                    {
                        listRoot.Add(RosterRow(subM, false));
                    }
                }
            }

            listScroll.Add(listRoot);
            listCard.Add(listScroll);
            lineupTab.Add(listCard);

            return lineupTab;
        }

        /// <summary>The <c>Tactics</c> tab: read-only display of the team's tactic (falls back to the
        /// first known tactic).</summary>
        private VisualElement BuildTeamPageTactics(TeamDto t)
        {
            var tacRoot = TeamUi.Div("tac-root");
            var detailWide = TeamUi.Div("card", "tac-detail", "tac-detail-wide");

            // An unknown tactic key falls back to the first known tactic. If there are no tactics
            // at all, cur and its key are both null.
            var cur = _data.tactics.FirstOrDefault(x => x.key == t.tactic) ?? _data.tactics.FirstOrDefault();
            TacticDetailInto(detailWide, cur, cur?.key, false);
            tacRoot.Add(detailWide);
            return tacRoot;
        }
    }
}
