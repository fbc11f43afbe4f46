/*
 * Builds and refreshes the team hub: a header card, a tab bar and a host element whose tab views
 * are created the first time each tab is opened and then kept. BuildHub creates the whole page
 * once per team. UpdateHub runs whenever new team data arrives, and it refreshes only the views
 * that already exist. ShowTab switches between the cached views and starts each tab's loading. The
 * lineup tab keeps a working copy of starters and subs. Refreshes from the server replace that
 * copy only while it holds no unsaved edits. Redraws rebuild the squad table only when the
 * signature of the roster or of the user's role changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Game.Contracts;
using Game.Core;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Team management: the tabbed team hub with its persistent header, the tab bar
    /// and the lineup tab (squad table on the left, pitch and bench on the right).
    /// Tabs are built lazily the first time they are shown.
    /// </summary>
    public sealed partial class TeamScreen
    {
        private void BuildHub(TeamDto team)
        {
            // The id is recorded and the per-team tab state is cleared before anything is built,
            // so views cached for a previous team are not reused.
            _hubTeamId = team.id;
            ResetTabState();

            var page = TeamUi.Div("tm-page");

            // -------- header card --------
            var head = TeamUi.Div("tm-hub-header");
            _hubLogo = new TeamLogo();
            _hubLogo.AddToClassList("tm-logo-lg");
            head.Add(_hubLogo);

            var info = TeamUi.Div("tm-hub-info");
            // National teams get a different kicker, and the leave button is hidden for them
            // below.
            info.Add(TeamUi.Text(_national ? "NATIONAL TEAM" : "MY TEAM", "kicker"));
            _hubName = TeamUi.Text("", "dash-title", "tm-hub-name");
            info.Add(_hubName);
            var metaRow = TeamUi.Div("tm-row", "tm-hub-meta");
            _hubMeta = TeamUi.Text("", "dash-sub");
            _hubLeague = TeamUi.Div("tm-league");
            metaRow.Add(_hubLeague);
            metaRow.Add(_hubMeta);
            info.Add(metaRow);
            _hubMotto = TeamUi.Text("", "tm-motto");
            info.Add(_hubMotto);
            head.Add(info);

            var headActions = TeamUi.Div("tm-header-actions");
            _hubRole = TeamUi.Text("", "chip", "chip-accent");
            headActions.Add(_hubRole);
            _leaveButton = TeamUi.Btn("LEAVE TEAM", OnLeaveClicked, "btn-ghost", "btn-sm");
            _leaveButton.style.marginLeft = 10;
            if (_national) _leaveButton.style.display = DisplayStyle.None;
            headActions.Add(_leaveButton);
            head.Add(headActions);
            page.Add(head);

            // -------- tab bar --------
            _tabBar = TeamUi.Div("tm-tabs");
            _tabButtons.Clear();
            foreach (var key in TabOrder)
            {
                // Each button's lambda captures its own key, so clicking it opens that button's
                // tab.
                var k = key;
                var b = new Button(() => ShowTab(k));
                b.AddToClassList("tm-tab");
                b.Add(TeamUi.Text(TabTitle[key], "tm-tab-text"));
                // Only the requests tab carries a count badge, and it starts hidden. Picking is
                // ignored so clicks on the badge still reach the tab button.
                if (key == "requests")
                {
                    _requestsBadge = TeamUi.Text("0", "nav-badge", "tm-tab-badge", "nav-badge-hidden");
                    _requestsBadge.pickingMode = PickingMode.Ignore;
                    b.Add(_requestsBadge);
                }
                // UpdateHub later walks this map to show or hide tabs by role and team type.
                _tabButtons[key] = b;
                _tabBar.Add(b);
            }
            page.Add(_tabBar);

            _tabHost = TeamUi.Div("tm-tab-host");
            page.Add(_tabHost);

            ShowView(page, Mode.Hub);

            // _tab is set to "details" before UpdateHub runs. UpdateHub's rights check therefore
            // sees a tab every user may open, not a tab left over from a previous team.
            _tab = "details";
            UpdateHub(team);
            // force is required here because _tab is already "details", and without it ShowTab
            // would return at once and build nothing.
            ShowTab("details", force: true);
        }

        /// <summary>Drops cached tab widgets (they hold per-team state) ready for a new team.</summary>
        private void ResetTabState()
        {
            // Chat polling is stopped and every built flag and signature is cleared, so each tab
            // rebuilds and reloads on first view for the new team.
            StopChatPolling();
            _tabViews.Clear();
            _lineupBuilt = false; _lineupDirty = false;
            _chatBuilt = false; _chatSignature = "";
            _tacticsBuilt = false;
            _calendarBuilt = false;
            _requestsBuilt = false;
            _teamsBuilt = false; _dtStrengthSig = "";
            _detailsBuilt = false;
            _leaveArmed = false;
        }

        /// <summary>Refreshes the persistent header; only touches the views that exist.</summary>
        private void UpdateHub(TeamDto team)
        {
            _hubLogo.Set(team.shortName, team.color1, team.color2, team.logoShape);
            _hubName.text = team.name.ToUpperInvariant();

            // If no league matches the team's key, the league slot stays empty.
            var league = _data.leagues.FirstOrDefault(l => l.key == team.league);
            _hubLeague.Clear();
            if (league != null)
            {
                _hubLeague.Add(NationPicker.FlagElement(league.flag, "flag-sm"));
                _hubLeague.Add(TeamUi.Text(league.display, "tm-league-text"));
            }

            // Example: short name "abc", 11 members and maxPlayers 18 give "ABC  |  11 / 18
            // PLAYERS".
            _hubMeta.text = team.shortName.ToUpperInvariant() + "  |  " + team.members.Length + " / " + team.maxPlayers + " PLAYERS";
            // A blank or whitespace motto shows a single space instead of an empty pair of quotes.
            _hubMotto.text = string.IsNullOrWhiteSpace(team.motto) ? " " : "\"" + team.motto + "\"";
            // Any role other than "captain" or "vice" is shown as PLAYER.
            _hubRole.text = team.myRole == "captain" ? "CAPTAIN" : team.myRole == "vice" ? "VICE-CAPTAIN" : "PLAYER";

            var staff = IsStaff;
            // A tab is hidden when it is staff-only and the user is not staff. For national teams
            // the requests, teams and chemistry tabs are also hidden, whatever the role.
            foreach (var kv in _tabButtons)
                kv.Value.style.display = ((StaffOnly(kv.Key) && !staff)
                                          || (_national && (kv.Key == "requests" || kv.Key == "teams" || kv.Key == "chemistry")))
                                         ? DisplayStyle.None : DisplayStyle.Flex;
            if (StaffOnly(_tab) && !staff) ShowTab("details");  // lost rights (role changed) -> back to details

            // Non-staff always count as 0 pending requests, so their badge stays hidden.
            var pending = staff ? team.pendingRequests : 0;
            if (_requestsBadge != null)
            {
                // Example: 150 pending shows "99+", 7 shows "7", and 0 or fewer hides the badge.
                _requestsBadge.text = pending > 99 ? "99+" : pending.ToString();
                _requestsBadge.EnableInClassList("nav-badge-hidden", pending <= 0);
            }

            // Each tab refreshes only if it has been built. Details activity and the team list
            // reload only while their tab is the visible one.
            if (_detailsBuilt)
            {
                UpdateDetails();
                if (_tab == "details") LoadActivityAsync();
            }
            if (_teamsBuilt && _tab == "teams") LoadTeamsAsync();
            if (_lineupBuilt) UpdateLineupFromState();
            if (_tacticsBuilt) UpdateTactics();
            if (_requestsBuilt && staff) LoadRequestsAsync();
        }

        private void ShowTab(string tab, bool force = false)
        {
            // Reopening the current tab does nothing unless forced.
            if (!force && tab == _tab) return;
            // A non-staff user asking for a staff-only tab is sent to details instead.
            if (StaffOnly(tab) && !IsStaff) tab = "details";
            // The previous tab is kept so that chat polling can be stopped when the user leaves
            // the chat tab.
            var previous = _tab;
            _tab = tab;

            foreach (var kv in _tabButtons)
                kv.Value.EnableInClassList("tm-tab-on", kv.Key == tab);

            // The view is built on first use and then cached in _tabViews under the requested key.
            // Scroll arrows are attached only after the view is in the host.
            if (!_tabViews.TryGetValue(tab, out var view))
            {
                view = BuildTab(tab);
                view.AddToClassList("tm-tab-view");
                _tabViews[tab] = view;
                _tabHost.Add(view);
                // attach scroll arrows to the scrollers of the freshly built view
                ScrollArrows.AttachAll(view);
            }
            // All cached views stay in the tree, and only the chosen one is displayed.
            foreach (var kv in _tabViews) kv.Value.style.display = kv.Key == tab ? DisplayStyle.Flex : DisplayStyle.None;
            // tm-tab-enter is removed 30 ms later, which gives the stylesheet a before and after
            // state for the tab's entry.
            view.AddToClassList("tm-tab-enter");
            view.schedule.Execute(() => view.RemoveFromClassList("tm-tab-enter")).ExecuteLater(30);

            if (previous == "chat" && tab != "chat") StopChatPolling();
            OnTabShown(tab);
        }

        private VisualElement BuildTab(string tab)
        {
            // Any key not listed, including "details", builds the details tab.
            switch (tab)
            {
                case "lineup":      return BuildLineupTab();
                case "tactics":     return BuildTacticsTab();
                case "calendar":    return BuildCalendarTab();
                // The locker and chemistry views are kept in fields so that OnTabShown can trigger
                // their loading.
                case "locker":      _lockerView = new TeamLockerView(_game); return _lockerView.Root;
                case "chemistry":   _chemView = new ChemistryView(_game); return _chemView.Root;
                case "chat":        return BuildChatTab();
                case "requests":    return BuildRequestsTab();
                case "teams":       return BuildTeamsTab();
                default:            return BuildDetailsTab();
            }
        }

        private void OnTabShown(string tab)
        {
            // This runs on every switch, not only the first, so these tabs reload their data each
            // time they are shown. Lineup, tactics and details have no load step here.
            switch (tab)
            {
                case "chat":     StartChatPolling(); break;
                case "chemistry":_chemView?.LoadAsync(); break;
                case "calendar": LoadFixturesAsync(); break;
                case "locker":   _lockerView?.LoadAsync(Team?.id); break;
                case "requests": LoadRequestsAsync(); break;
                case "teams":    LoadTeamsAsync(); break;
            }
        }

        // ---- leave ----

        private void OnLeaveClicked()
        {
            // Leaving takes two clicks. The first click turns the button red and arms it, and a
            // second click within 4000 ms performs the leave.
            if (!_leaveArmed)  // first click arms it
            {
                _leaveArmed = true;
                _leaveButton.text = "CLICK AGAIN TO LEAVE";
                _leaveButton.AddToClassList("btn-danger");
                // After 4 seconds the button is disarmed and its label and style are restored,
                // whether or not it was clicked again.
                _leaveButton.schedule.Execute(() =>
                {
                    _leaveArmed = false;
                    _leaveButton.text = "LEAVE TEAM";
                    _leaveButton.RemoveFromClassList("btn-danger");
                }).ExecuteLater(4000);
                return;
            }
            // The leave call is not awaited. LeaveTeamAsync reports its own errors as a toast.
            LeaveTeamAsync();
        }

        // ---------- lineup tab ----------

        private VisualElement BuildLineupTab()
        {
            var root = TeamUi.Div("ln-root");

            // ---- left: squad table ----
            _lnTablePanel = TeamUi.Div("card", "ln-table-card");
            var tHead = TeamUi.Div("card-head");
            tHead.Add(TeamUi.Text("SQUAD", "card-label"));
            // The hint text depends on the role at build time, so it matches the user's rights
            // only as of the moment the tab was first built.
            tHead.Add(TeamUi.Text(IsStaff ? "Drag a player onto the pitch. Click a name to see the profile."
                                          : "Only the captain and vice-captain can change the lineup.", "card-hint-inline"));
            _lnTablePanel.Add(tHead);

            var colHead = TeamUi.Div("ln-row", "ln-row-head");
            // The header cells match the column classes used in BuildRow, which keeps the header
            // and rows aligned.
            AddCell(colHead, "#", "ln-c-num"); AddCell(colHead, "PLAYER", "ln-c-name"); AddCell(colHead, "POS", "ln-c-pos");
            AddCell(colHead, "OVR", "ln-c-ovr"); AddCell(colHead, "PHY", "ln-c-stat"); AddCell(colHead, "TEC", "ln-c-stat"); AddCell(colHead, "COG", "ln-c-stat");
            AddCell(colHead, "FORM", "ln-c-form"); AddCell(colHead, "MORALE", "ln-c-cond"); AddCell(colHead, "FITNESS", "ln-c-cond"); AddCell(colHead, "FAT", "ln-c-fat");
            _lnTablePanel.Add(colHead);

            _lnScroll = TeamUi.Scroll("ln-scroll");
            _lnRows = TeamUi.Div();
            _lnScroll.Add(_lnRows);
            _lnTablePanel.Add(_lnScroll);
            root.Add(_lnTablePanel);

            // ---- right: pitch + bench ----
            var panel = TeamUi.Div("card", "ln-pitch-card");
            var pHead = TeamUi.Div("card-head");
            pHead.Add(TeamUi.Text("FORMATION", "card-label"));
            _lnFormation = TeamUi.Text("-", "ln-formation");
            pHead.Add(_lnFormation);
            panel.Add(pHead);

            _lnReq = TeamUi.Div("ln-req");
            panel.Add(_lnReq);

            _lnPitch = new LineupPitch();
            panel.Add(_lnPitch);

            panel.Add(TeamUi.Text("SUBSTITUTES", "tm-mini-key", "ln-sub-title"));
            _lnBench = TeamUi.Div("ln-bench");
            panel.Add(_lnBench);

            _lnHint = TeamUi.Text("", "ln-hint");
            panel.Add(_lnHint);

            var actions = TeamUi.Div("ln-actions");
            _lnAuto = TeamUi.Btn("AUTO PICK", AutoPick, "btn-ghost", "btn-sm");
            // RESET throws away local edits: it clears the dirty flag, reloads the server lineup
            // and forces a full table rebuild.
            _lnReset = TeamUi.Btn("RESET", () => { _lineupDirty = false; LoadWorkingLineup(); RenderLineup(true); }, "btn-ghost", "btn-sm");
            _lnSave = TeamUi.Btn("SAVE LINEUP", () => { _ = SaveLineupAsync(); }, "btn-primary", "btn-sm");
            actions.Add(_lnAuto); actions.Add(_lnReset); actions.Add(_lnSave);
            panel.Add(actions);
            root.Add(panel);

            // The flag must be set before RenderLineup, because RenderLineup returns early while
            // _lineupBuilt is false.
            _lineupBuilt = true;
            LoadWorkingLineup();
            RenderLineup(true);
            return root;
        }

        private static void AddCell(VisualElement row, string text, string cls)
        {
            var l = TeamUi.Text(text, "ln-cell", cls);
            // Ignoring picking on the label sends pointer events to the row, which carries the
            // drag handler.
            l.pickingMode = PickingMode.Ignore;
            row.Add(l);
        }

        /// <summary>Copies the server lineup into the working copy, dropping stale accounts.</summary>
        private void LoadWorkingLineup()
        {
            // Both lists are cleared first, so a team with no lineup leaves an empty working copy.
            _starters.Clear();
            _subs.Clear();
            var team = Team;
            if (team == null || team.lineup == null) return;

            // Starters and subs whose account is no longer a member are dropped. Example: saved
            // subs A, B and C, where B has left the team, load as A and C.
            var members = new HashSet<string>(team.members.Select(m => m.accountId));
            if (team.lineup.starters != null)
                foreach (var s in team.lineup.starters)
                    if (members.Contains(s.accountId))
                        _starters.Add(new LineupSlotDto { accountId = s.accountId, x = s.x, y = s.y });
            if (team.lineup.subs != null)
                foreach (var s in team.lineup.subs)
                    if (members.Contains(s) && _subs.Count < MaxSubs) _subs.Add(s);
        }

        /// <summary>Refresh from server state, but never while the captain has unsaved edits.</summary>
        private void UpdateLineupFromState()
        {
            if (!_lineupBuilt) return;
            // The refresh is skipped during a drag so that server data does not redraw the pitch
            // under the pointer.
            if (_dragActive) return;
            // While the working copy holds unsaved edits it is kept, but the views are still
            // re-rendered with the new member data.
            if (!_lineupDirty) LoadWorkingLineup();
            RenderLineup(false);
        }

        /// <summary>
        /// Signature of the member list and every value the table shows, so pitch and bench
        /// redraws can skip rebuilding the table while the roster is unchanged.
        /// </summary>
        private string MembersSignature()
        {
            var team = Team;
            if (team == null) return "";
            // Fatigue is rounded so that fractional changes do not trigger a table rebuild.
            return string.Join("|", team.members.Select(m => m.accountId + m.jersey + m.overall + m.role + m.morale + m.fitness +
                Mathf.RoundToInt(m.fatigue) + m.position + m.physical + m.technical + m.cognitive));
        }

        private void MarkDirty()
        {
            _lineupDirty = true;
            RenderLineup(false);
        }

        // ---------- render ----------

        /// <param name="forceTable">Rebuild the squad table even if the roster looks unchanged.</param>
        private void RenderLineup(bool forceTable)
        {
            if (!_lineupBuilt || Team == null) return;
            // The staff suffix makes a role change alter the signature. The table is then rebuilt,
            // which swaps jersey labels for editable fields or back.
            var signature = MembersSignature() + (IsStaff ? "s" : "p");

            // Rebuilding the table destroys the jersey field mid-edit (focus and typed text are
            // lost), so a typing player keeps an unchanged table until data actually changes.
            var focused = _lnRows.panel?.focusController?.focusedElement as VisualElement;
            // Typing means the focused element is inside a TextField within the table rows.
            var typing = focused != null
                         && focused.GetFirstAncestorOfType<TextField>() != null
                         && _lnRows.Contains(focused);

            // While the user is typing, even a forced rebuild is postponed. Only the row
            // highlights are refreshed, and the stored signature stays old, so a later render
            // still sees the difference and rebuilds.
            if ((forceTable || signature != _lnMembersSignature) && !typing)
            {
                _lnMembersSignature = signature;
                RebuildTable();
            }
            else RefreshRowStates();
            RenderPitch();
            RenderBench();
            RenderRequirements();
        }

        private void RebuildTable()
        {
            _lnRows.Clear();
            // Rows are sorted by overall, highest first, with ties broken by name. Example:
            // overall 80 "Zed" comes before 75 "Ann", and two players on 80 appear alphabetically.
            foreach (var m in Team.members.OrderByDescending(m => m.overall).ThenBy(m => m.name).ToList())
                _lnRows.Add(BuildRow(m));
            RefreshRowStates();
        }

        private void RefreshRowStates()
        {
            foreach (var row in _lnRows.Children())
            {
                // userData holds the account id set in BuildRow. Rows are marked as starter or sub
                // from the working copy, not from server data.
                var id = row.userData as string;
                var inXi = _starters.Any(s => s.accountId == id);
                var inBench = _subs.Contains(id);
                row.EnableInClassList("ln-row-starter", inXi);
                row.EnableInClassList("ln-row-sub", inBench);
            }
        }

        private VisualElement BuildRow(TeamMemberDto m)
        {
            var row = TeamUi.Div("ln-row");
            row.userData = m.accountId;

            if (IsStaff)
            {
                // maxLength 2 limits the number to two characters. Because isDelayed is true, the
                // change callback fires when the edit is committed, not on each keystroke. A
                // jersey of 0 or less shows as an empty field.
                var jersey = new TextField { maxLength = 2, isDelayed = true, value = m.jersey > 0 ? m.jersey.ToString() : "" };
                jersey.AddToClassList("ln-jersey");
                jersey.AddToClassList("ln-c-num");
                // Stopping the pointer-down here keeps a click in the field from starting a drag
                // on the row.
                jersey.RegisterCallback<PointerDownEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);
                var id = m.accountId;
                // The captured id, field and old number let SaveJerseyAsync act on this row
                // without looking it up again.
                var before = m.jersey;  // what the server has; lets a failed save restore the number
                // The handler is not awaited. Errors are reported inside SaveJerseyAsync.
                jersey.RegisterValueChangedCallback(e => _ = SaveJerseyAsync(id, jersey, before, e.newValue));
                row.Add(jersey);
            }
            else
            {
                row.Add(TeamUi.Text(m.jersey > 0 ? m.jersey.ToString() : "-", "ln-cell", "ln-c-num", "ln-num-label"));
            }

            var name = TeamUi.Div("ln-c-name", "ln-name-cell");
            var flag = NationPicker.FlagElement(m.nationality, "flag-sm");
            flag.pickingMode = PickingMode.Ignore;
            name.Add(flag);
            var nameLabel = TeamUi.Text(m.name, "ln-name");
            nameLabel.pickingMode = PickingMode.Ignore;
            name.Add(nameLabel);
            // Captains get "C", and any other non-player role gets "VC".
            if (m.role != "player")
            {
                var roleTag = TeamUi.Text(m.role == "captain" ? "C" : "VC", "tm-role-badge");
                roleTag.pickingMode = PickingMode.Ignore;
                name.Add(roleTag);
            }
            row.Add(name);

            var pos = PosChip(m.position);
            pos.AddToClassList("ln-c-pos");
            pos.pickingMode = PickingMode.Ignore;
            row.Add(pos);

            row.Add(Cell(m.overall.ToString(), "ln-c-ovr", "ln-ovr"));
            row.Add(Cell(m.physical.ToString(), "ln-c-stat"));
            row.Add(Cell(m.technical.ToString(), "ln-c-stat"));
            row.Add(Cell(m.cognitive.ToString(), "ln-c-stat"));
            row.Add(Cell(m.form.ToString("0.0"), "ln-c-form"));
            var morale = Cell(PlayerCondition.MoraleLabel(m.morale), "ln-c-cond", "ln-cond");
            morale.style.color = ConditionStrip.MoraleColor(m.morale);
            row.Add(morale);
            // An injury overrides the fitness label and colour for as long as injuryDays is
            // positive.
            var fitness = Cell(m.injuryDays > 0 ? "Injured" : PlayerCondition.FitnessLabel(m.fitness), "ln-c-cond", "ln-cond");
            fitness.style.color = m.injuryDays > 0 ? Palette.Hex("#FF5C6E") : ConditionStrip.FitnessColor(m.fitness);
            row.Add(fitness);
            row.Add(Cell(Mathf.RoundToInt(m.fatigue) + "%", "ln-c-fat"));

            AttachDrag(row, m.accountId);
            return row;
        }

        private static Label Cell(string text, params string[] classes)
        {
            var l = TeamUi.Text(text, classes);
            l.AddToClassList("ln-cell");
            l.pickingMode = PickingMode.Ignore;
            return l;
        }

        // ---------- pitch ----------

        private void RenderPitch()
        {
            // All tokens are removed and rebuilt from _starters on every render. A ToList copy is
            // made because the loop removes children while iterating.
            foreach (var child in _lnPitch.Children().ToList()) child.RemoveFromHierarchy();
            var starterIds = new HashSet<string>();
            foreach (var slot in _starters)
            {
                var member = Member(slot.accountId);
                // Slots whose account is no longer a member are skipped and are not recorded as on
                // the pitch.
                if (member == null) continue;
                starterIds.Add(slot.accountId);
                var token = BuildToken(member);
                // Slot x and y are percentages of the pitch box, so positions scale with its size.
                token.style.left = Length.Percent(slot.x);
                token.style.top = Length.Percent(slot.y);
                // A token whose player was not on the pitch in the previous render gets tok-in,
                // which is removed 30 ms later to play an entrance. Tokens already present skip
                // this.
                token.EnableInClassList("tok-in", !_lnOnPitch.Contains(slot.accountId));
                if (!_lnOnPitch.Contains(slot.accountId))
                {
                    token.schedule.Execute(() => token.RemoveFromClassList("tok-in")).ExecuteLater(30);
                }
                AttachDrag(token, slot.accountId);
                _lnPitch.Add(token);
            }
            // The set is replaced with this render's starters, so the next render can tell which
            // tokens are new.
            _lnOnPitch.Clear();
            foreach (var s in starterIds) _lnOnPitch.Add(s);
        }
    }
}
