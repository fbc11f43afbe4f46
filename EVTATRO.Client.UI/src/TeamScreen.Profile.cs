/*
 * Builds three parts of the team screen: the player-profile modal and the full profile page it can
 * open, the join-requests tab and the tactics tab. A profile opens through OpenProfile, which
 * starts ShowProfileAsync. ShowProfile then places a modal on `_overlay` and records it in
 * `_profileModal` and `_profileId`, which CloseProfile clears. "VIEW FULL PROFILE" closes the
 * modal without handing back and pushes BuildFullProfilePage onto the page stack. The requests and
 * tactics builders create the container fields that RenderRequests and the tactic renderers fill
 * later, so each builder must run before its renderers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Game.Contracts;
using Game.Core;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The player-profile modal and full profile page, the join-requests tab and the
    /// tactics tab of <see cref="TeamScreen"/>.
    /// </summary>
    public sealed partial class TeamScreen
    {
        /// <summary>
        /// Returns a detached element tree and adds it nowhere; the caller pushes it as a page. The
        /// left card holds the avatar stage and the info grid, and the right column holds the
        /// summary cards, condition strip and attributes card. The only state it reads is `_data`,
        /// plus the handlers that open the team page.
        /// </summary>
        private VisualElement BuildFullProfilePage(PublicProfileDto p)
        {
            var page = TeamUi.Div("tm-page", "tm-sub-page");
            // `pos` is null for a position code that PositionOf does not know. The meta line then
            // shows the raw code, and everything gated on `hasStats` below is skipped.
            var pos = PositionOf(p.position);

            // " — " separators would render as a box in this font, so the meta line joins with
            // pipes instead.
            var meta = ((pos != null ? pos.name : p.position) + "  |  " + NationName(p.nationality)
                        + "  |  Age " + p.age).ToUpperInvariant();
            page.Add(PageHeader(p.isMe ? "YOUR PROFILE" : "PLAYER PROFILE",
                                p.name.ToUpperInvariant(), meta));

            var body = TeamUi.Div("fp-body");

            var left = TeamUi.Div("card", "fp-left");

            // The square stage holds the avatar (dressed in this player's own look), with HUD
            // brackets on top and the position and overall badges in its corners.
            var stage = TeamUi.Div("fp-stage");
            stage.Add(new PitchBackdrop());
            // Only the exact string "female" selects the female body; any other gender value, null
            // included, gets the other one.
            var avatar = new AvatarView { ShowBall = false, ShowHud = true };
            avatar.SetAppearance(p.gender == "female", p.skinTone, p.eyeColor,
                                 p.hairStyle, p.hairColor);
            avatar.SetLook(p.look);
            avatar.SetBody(p.heightCm, p.weightKg);
            UiUtil.Fill(stage, avatar);
            stage.Add(new HudBrackets());
            LookStage.Apply(stage, p.look);
            var posBadge = TeamUi.Text(p.position, "corner-badge", "corner-left");
            posBadge.style.backgroundColor = GroupColorOf(p.position);
            stage.Add(posBadge);
            var ovrBadge = TeamUi.Div("corner-badge", "corner-right", "overall-corner");
            ovrBadge.Add(TeamUi.Text(p.overall.ToString(), "corner-overall"));
            ovrBadge.Add(TeamUi.Text("OVR", "corner-overall-label"));
            stage.Add(ovrBadge);
            left.Add(stage);
            left.Add(TeamUi.Text(p.name, "dp-name"));
            // A missing or blank nickname still adds a label holding one space, so the nickname
            // row is always present under the name.
            left.Add(TeamUi.Text(string.IsNullOrWhiteSpace(p.nickname) ? " "
                                                                        : "\"" + p.nickname + "\"", "dp-nick"));

            // Info table: age, foot, height, weight, team, jersey, role, nationality, member since.
            var info = TeamUi.Div("info-grid");
            AddInfoCell(info, "AGE", p.age.ToString());
            AddInfoCell(info, "FOOT", Cap(p.preferredFoot));
            // Joins the number and the type text with a spaced dash; with heightCm 180, for
            // example, the cell reads "180 cm  -  " followed by heightType.
            AddInfoCell(info, "HEIGHT", p.heightCm + " cm  -  " + p.heightType);
            AddInfoCell(info, "WEIGHT", p.weightKg + " kg  -  " + p.weightType);
            var squadCell = TeamUi.Div("info-cell");
            squadCell.Add(TeamUi.Text("TEAM", "info-key"));
            // Players in a team get a crest and a link that opens the team page; anyone else gets
            // the plain text "No team".
            if (!string.IsNullOrEmpty(p.teamId))
            {
                var squadRow = TeamUi.Div("tm-row");
                var crest = new TeamLogo();
                crest.AddToClassList("tm-logo-xs");
                crest.Set(p.teamShort, p.teamColor1, p.teamColor2, p.teamLogoShape);
                squadRow.Add(crest);
                // The click handler captures this local team id.
                string tid = p.teamId;
                var sname = TeamUi.LinkLabel(p.teamName, () => OpenTeamPage(tid));
                sname.style.marginLeft = 8;
                squadRow.Add(sname);
                squadCell.Add(squadRow);
            }
            else squadCell.Add(TeamUi.Text("No team", "info-val"));
            info.Add(squadCell);
            // Any teamRole other than "captain" or "vice", null included, shows as "Player". The
            // ROLE row is only added when the player has a team.
            string roleText = p.teamRole == "captain" ? "Captain"
                           : p.teamRole == "vice" ? "Vice-captain" : "Player";
            // A jersey of zero or below shows "-" instead of a number.
            AddInfoCell(info, "JERSEY", p.jersey > 0 ? "#" + p.jersey : "-");
            if (!string.IsNullOrEmpty(p.teamId)) AddInfoCell(info, "ROLE", roleText);

            var natCell = TeamUi.Div("info-cell");
            natCell.Add(TeamUi.Text("NATIONALITY", "info-key"));
            var natRow = TeamUi.Div("tm-row");
            natRow.Add(NationPicker.FlagElement(p.nationality, "flag"));
            var natText = TeamUi.Text(NationName(p.nationality), "info-val");
            natText.style.marginLeft = 8;
            natRow.Add(natText);
            natCell.Add(natRow);
            info.Add(natCell);
            // If the member-since string does not parse, the row is left out with no error. A
            // parsed value is converted to local time and printed as a two-digit day, an
            // abbreviated month and a four-digit year, using invariant-culture month names.
            if (DateTime.TryParse(p.memberSince, null,
                                  DateTimeStyles.AdjustToUniversal, out var since))
                AddInfoCell(info, "MEMBER SINCE",
                    since.ToLocalTime().ToString("dd MMM yyyy", CultureInfo.InvariantCulture));
            left.Add(info);
            body.Add(left);

            // ---- Right: summary cards, condition, then attributes/radar controls. ----
            var right = TeamUi.Div("fp-right");

            // Summary cards — Overall, Physical, Technical, Cognitive. Group values come from
            // the profile's `stats` measured against the position's `maxStats`.
            var sums = TeamUi.Div("fp-sums");
            // The stats must match the catalogue length, because the summary totals, the stats
            // panel and the radar read them by index. When this fails, the summary row stays empty
            // and the stats panel and radar get no values, but their containers are still added.
            bool hasStats = pos != null && p.stats != null
                            && p.stats.Length == _data.stats.Length;
            if (hasStats)
            {
                // The OVERALL card uses the profile's own overall and max overall. Each group card
                // sums that group's stats with StatsPanel.GroupTotal, once over the player's
                // values and once over the position's maxStats for the ceiling.
                var summaries = new List<(string, int, int, Color)>
                {
                    ("OVERALL", p.overall, p.maxOverall, Palette.Hex("#F5C451")),
                };
                foreach (var g in new[] { "physical", "technical", "cognitive" })
                    summaries.Add((g.ToUpperInvariant(),
                        StatsPanel.GroupTotal(_data, g, p.stats),
                        StatsPanel.GroupTotal(_data, g, pos.maxStats),
                        Palette.GroupColor(g)));
                foreach (var (label, val, max, col) in summaries)
                {
                    var card = TeamUi.Div("card", "summary-card");
                    card.Add(UiUtil.SummaryBlock(label, val, max, col));
                    sums.Add(card);
                }
            }
            right.Add(sums);
            // Runs after the cards are added, so the margin is trimmed from whichever card ended
            // up last.
            UiUtil.TrimLastMargins(sums);

            var cond = TeamUi.Div("card", "fp-cond");
            cond.Add(CondCell("FORM", Cap(p.formBand), Palette.Accent));
            // An unknown morale band falls back to "high" and an unknown fitness band to
            // "match_ready", so the label and colour lookups always get a known key. The modal
            // instead shows the raw band capitalised.
            string moraleKey = PlayerCondition.IsMorale(p.moraleBand) ? p.moraleBand : "high";
            string fitnessKey = PlayerCondition.IsFitness(p.fitnessBand) ? p.fitnessBand : "match_ready";
            cond.Add(CondCell("MORALE", PlayerCondition.MoraleLabel(moraleKey),
                              ConditionStrip.MoraleColor(moraleKey)));
            cond.Add(CondCell("FITNESS", PlayerCondition.FitnessLabel(fitnessKey),
                              ConditionStrip.FitnessColor(fitnessKey)));
            right.Add(cond);

            // Attributes card: the stats panel on the left, and a toggle that swaps the right
            // half between the attribute radar chart and the proficiency pitch. Both readouts
            // share the same slot.
            var attrCard = TeamUi.Div("card", "attr-card", "fp-attr");
            var attrHead = TeamUi.Div("card-head");
            attrHead.Add(TeamUi.Text("ATTRIBUTES", "card-label"));
            // The hint follows the profile's `exact` flag, which tells the viewer whether the
            // numbers are exact or rounded.
            attrHead.Add(TeamUi.Text(p.exact
                ? "Exact values"
                : "Rounded for other players", "card-hint-inline"));
            attrCard.Add(attrHead);

            var attrBody = TeamUi.Div("attr-body");
            var stats = TeamUi.Scroll("attr-stats");
            if (hasStats)
            {
                var statsPanel = new StatsPanel(_data);
                statsPanel.SetValues(p.stats, pos.maxStats);
                stats.Add(statsPanel);
            }
            attrBody.Add(stats);

            // Right-hand readout with a small switch at the top to flip between the
            // attribute web and the proficiency pitch.
            var radarHost = TeamUi.Div("dash-radar");
            var radarWrap = TeamUi.Div("radar-host");
            var radar = new RadarChart(_data);
            radar.SetAccent(GroupColorOf(p.position));
            if (hasStats)
                radar.SetValues(p.stats, pos.maxStats, pos.group == "GK");
            radarWrap.Add(radar);

            // The proficiency pitch starts hidden, matching the web button, which starts with the
            // "pf-switch-on" class.
            var proficiency = new ProficiencyPitch
            {
                style = { display = DisplayStyle.None },
            };
            // Proficiency data is filled even when `hasStats` is false, so that view can show data
            // while the radar is empty.
            proficiency.SetData(DashboardScreen.ProficiencyEntries(_data, p.position,
                                                                   p.proficiency, p.proficiencyCaps));
            radarWrap.Add(proficiency);

            var pfSwitch = TeamUi.Div("pf-switch");
            var webButton = new Button { text = "ATTRIBUTE WEB" };
            var proficiencyButton = new Button { text = "PROFICIENCY" };
            webButton.AddToClassList("pf-switch-btn");
            webButton.AddToClassList("pf-switch-on");
            proficiencyButton.AddToClassList("pf-switch-btn");
            // The two handlers mirror each other. Each moves "pf-switch-on" to its own button and
            // sets its readout to Flex and the other to None, so exactly one readout is shown in
            // the shared slot.
            webButton.clicked += () =>
            {
                webButton.AddToClassList("pf-switch-on");
                proficiencyButton.RemoveFromClassList("pf-switch-on");
                radar.style.display = DisplayStyle.Flex;
                proficiency.style.display = DisplayStyle.None;
            };
            proficiencyButton.clicked += () =>
            {
                proficiencyButton.AddToClassList("pf-switch-on");
                webButton.RemoveFromClassList("pf-switch-on");
                radar.style.display = DisplayStyle.None;
                proficiency.style.display = DisplayStyle.Flex;
            };
            pfSwitch.Add(webButton);
            pfSwitch.Add(proficiencyButton);
            radarHost.Add(pfSwitch);
            radarHost.Add(radarWrap);
            attrBody.Add(radarHost);

            attrCard.Add(attrBody);
            right.Add(attrCard);

            body.Add(right);
            page.Add(body);
            // Trims the margin of the page's last child, here the body.
            UiUtil.TrimLastMargins(page);
            return page;
        }

        /// <summary>
        /// A null or empty value is shown as "-", so callers can pass optional fields straight
        /// through.
        /// </summary>
        private static void AddInfoCell(VisualElement host, string key, string value)
        {
            var cell = TeamUi.Div("info-cell");
            cell.Add(TeamUi.Text(key, "info-key"));
            cell.Add(TeamUi.Text(string.IsNullOrEmpty(value) ? "-" : value, "info-val"));
            host.Add(cell);
        }

        /// <summary>
        /// Upper-cases the value and gives it the band colour. The value must not be null; callers
        /// pass Cap output, which is never null, or labels from PlayerCondition.
        /// </summary>
        private static VisualElement CondCell(string key, string value, Color color)
        {
            var cell = TeamUi.Div("fp-cond-cell");
            cell.Add(TeamUi.Text(key, "tm-mini-key"));
            var v = TeamUi.Text(value.ToUpperInvariant(), "fp-cond-val");
            v.style.color = color;
            cell.Add(v);
            return cell;
        }

        /// <summary>
        /// An empty or null account id is ignored, so no request is started.
        /// </summary>
        private void OpenProfile(string accountId)
        {
            if (string.IsNullOrEmpty(accountId)) return;
            // The load is fire-and-forget; ShowProfileAsync turns failures into a toast.
            _ = ShowProfileAsync(accountId);
        }

        /// <summary>
        /// The fields are cleared before the null check, so a second call finds nothing and returns
        /// early. Pass `goBack` false when another view is about to take over, such as a team page
        /// or compose, so FireReturn is not triggered while the page stack is empty.
        /// </summary>
        private void CloseProfile(bool goBack = true)
        {
            var m = _profileModal;
            _profileModal = null;
            _profileId = null;
            if (m == null) return;
            // Adding "pf-out" starts the exit animation, and the element is removed 200 ms later
            // so the animation can finish. The overlay stops capturing input right away, so the
            // screen behind is usable during the fade.
            m.AddToClassList("pf-out");             // animate out, then remove
            m.schedule.Execute(() => m.RemoveFromHierarchy()).ExecuteLater(200);
            _overlay.pickingMode = PickingMode.Ignore;
            // No page left beneath the modal: hand back to whoever opened this screen.
            if (goBack && _pages.Count == 0) FireReturn();
        }

        /// <summary>
        /// An existing modal is removed at once, with no exit animation, before the new one is
        /// built; only one profile modal exists at a time. `_profileId` records whose profile is
        /// showing.
        /// </summary>
        private void ShowProfile(PublicProfileDto p)
        {
            if (_profileModal != null)
            {
                _profileModal.RemoveFromHierarchy();
                _profileModal = null;
            }
            _profileId = p.accountId;

            // Starts with "pf-out", the hidden pre-state, which is removed 30 ms after the modal
            // is added so the opening animation plays.
            var modal = TeamUi.Div("pf-modal", "pf-out");
            modal.pickingMode = PickingMode.Position;     // capture input while open
            // Only a click whose target is the modal itself, the backdrop around the panel, closes
            // it; clicks inside the panel have other targets.
            modal.RegisterCallback<ClickEvent>(e =>
            {
                if (e.target == modal) CloseProfile();
            });

            var panel = TeamUi.Div("card", "pf-panel");

            // ---- Top: avatar + identity. ----
            var top = TeamUi.Div("pf-top");

            // The whole body, rendered with this player's own look and own proportions, on
            // the square stage with HUD brackets on top.
            var stage = TeamUi.Div("pf-stage");
            stage.Add(new PitchBackdrop());
            var avatar = new AvatarView { ShowBall = false, ShowHud = true };
            avatar.SetAppearance(p.gender == "female", p.skinTone, p.eyeColor,
                                 p.hairStyle, p.hairColor);
            avatar.SetLook(p.look);
            avatar.SetBody(p.heightCm, p.weightKg);
            UiUtil.Fill(stage, avatar);
            // Uses smaller, tighter brackets than the full page's default HudBrackets, to suit the
            // smaller stage.
            stage.Add(new HudBrackets { Size = 14, Inset = 6 });
            LookStage.Apply(stage, p.look);
            top.Add(stage);

            var info = TeamUi.Div("pf-info");
            info.Add(TeamUi.Text(p.isMe ? "YOUR PUBLIC PROFILE" :
                                 p.isTeammate ? "TEAMMATE" : "PLAYER PROFILE", "kicker"));
            info.Add(TeamUi.Text(p.name, "pf-name"));
            if (!string.IsNullOrWhiteSpace(p.nickname))
                info.Add(TeamUi.Text("\"" + p.nickname + "\"", "pf-nick"));

            var chips = TeamUi.Div("tm-row", "pf-chips");
            var pos = PositionOf(p.position);
            // Shows the position code, then two spaces and the upper-cased position name when the
            // position is known; unknown codes show the code alone.
            var posBadge = TeamUi.Text(p.position + (pos != null ? "  " + pos.name.ToUpperInvariant() : ""),
                                       "tm-pos", "pf-pos");
            posBadge.style.backgroundColor = GroupColorOf(p.position);
            chips.Add(posBadge);
            var league = TeamUi.Div("tm-league");
            league.Add(NationPicker.FlagElement(p.nationality, "flag-sm"));
            league.Add(TeamUi.Text(NationName(p.nationality), "tm-league-text"));
            chips.Add(league);
            info.Add(chips);

            var ovr = TeamUi.Div("pf-ovr");
            ovr.Add(TeamUi.Text(p.overall.ToString(), "pf-ovr-num"));
            ovr.Add(TeamUi.Text("/ " + p.maxOverall, "pf-ovr-max"));
            ovr.Add(TeamUi.Text("OVERALL", "pf-ovr-label"));
            info.Add(ovr);

            if (!string.IsNullOrEmpty(p.teamId))
            {
                var teamRow = TeamUi.Div("pf-team");
                var crest = new TeamLogo();
                crest.AddToClassList("tm-logo-sm");
                crest.Set(p.teamShort, p.teamColor1, p.teamColor2, p.teamLogoShape);
                teamRow.Add(crest);
                var nameCol = TeamUi.Div();
                string linkTeam = p.teamId;
                // Closes with `goBack` false, so an empty page stack does not hand control back
                // just before the team page is pushed.
                var link = TeamUi.LinkLabel(p.teamName, () =>
                {
                    CloseProfile(false);            // opening the team page returns back here
                    OpenTeamPage(linkTeam);
                });
                link.AddToClassList("pf-team-name");
                nameCol.Add(link);
                // Same role mapping as the full page, upper-cased; any role other than captain or
                // vice reads "PLAYER".
                string role = p.teamRole == "captain" ? "CAPTAIN"
                            : p.teamRole == "vice" ? "VICE-CAPTAIN" : "PLAYER";
                // The jersey number is appended after a pipe only when it is positive.
                nameCol.Add(TeamUi.Text(role + (p.jersey > 0 ? "  |  #" + p.jersey : ""),
                                        "tm-meta"));
                teamRow.Add(nameCol);
                info.Add(teamRow);
            }
            else info.Add(TeamUi.Text("Free agent  -  not in a team", "tm-meta", "pf-free"));

            top.Add(info);
            panel.Add(top);

            // ---- Detail rows. ----
            var details = TeamUi.Div("pf-details");
            details.Add(UiUtil.KeyValue("AGE", p.age.ToString()));
            details.Add(UiUtil.KeyValue("FOOT", Cap(p.preferredFoot)));
            details.Add(UiUtil.KeyValue("HEIGHT", p.heightCm + " cm  -  " + p.heightType));
            details.Add(UiUtil.KeyValue("WEIGHT", p.weightKg + " kg  -  " + p.weightType));
            details.Add(UiUtil.KeyValue("FORM", Cap(p.formBand)));
            // Known morale and fitness bands get their PlayerCondition labels; unknown ones are
            // shown capitalised as they are, with no fallback key.
            details.Add(UiUtil.KeyValue("MORALE", PlayerCondition.IsMorale(p.moraleBand)
                ? PlayerCondition.MoraleLabel(p.moraleBand) : Cap(p.moraleBand)));
            details.Add(UiUtil.KeyValue("FITNESS", PlayerCondition.IsFitness(p.fitnessBand)
                ? PlayerCondition.FitnessLabel(p.fitnessBand) : Cap(p.fitnessBand)));
            if (DateTime.TryParse(p.memberSince, null,
                                  DateTimeStyles.AdjustToUniversal, out var since))
                details.Add(UiUtil.KeyValue("SINCE",
                    since.ToLocalTime().ToString("dd MMM yyyy", CultureInfo.InvariantCulture)));
            top.Add(details);

            // ---- Social actions. ----
            panel.Add(new SocialBar(_game, p.accountId, p.name,
                (id, nm) => { CloseProfile(false); _returnTo = null; ComposeRequested?.Invoke(id, nm); },
                Toast));

            // ---- Buttons. ----
            var buttons = TeamUi.Div("pf-buttons");
            // Closes the modal without handing back, then builds the full page from the same
            // profile object and pushes it. No second fetch is made.
            buttons.Add(TeamUi.Btn("VIEW FULL PROFILE",
                () => { CloseProfile(false); PushPage(BuildFullProfilePage(p)); },
                "btn-primary", "btn-sm"));
            // CLOSE uses the default `goBack` true, so closing with no page underneath returns to
            // whoever opened the screen.
            buttons.Add(TeamUi.Btn("CLOSE", () => CloseProfile(), "btn-ghost", "btn-sm"));
            panel.Add(buttons);

            // While it animates in, the modal must not react to a click that was already in
            // flight (it captures pointer input), or it would open and immediately close.
            panel.SetEnabled(false);
            // The re-enable timer runs separately from the 30 ms opening trigger, so the panel
            // only takes input once its own delay has passed.
            panel.schedule.Execute(() => panel.SetEnabled(true)).ExecuteLater(450);

            modal.Add(panel);

            _overlay.pickingMode = PickingMode.Position;   // block the roster behind it
            _overlay.Add(modal);
            // Stored so CloseProfile, a backdrop click or the next ShowProfile can find and remove
            // this modal.
            _profileModal = modal;

            // Shortly after: animate from its pre-state to fully open.
            modal.schedule.Execute(() => modal.RemoveFromClassList("pf-out")).ExecuteLater(30);
        }

        /// <summary>
        /// Upper-cases only the first character and keeps the rest, so "left" becomes "Left"; null
        /// or empty gives "-".
        /// </summary>
        private static string Cap(string s) =>
            string.IsNullOrEmpty(s) ? "-" : char.ToUpperInvariant(s[0]) + s.Substring(1);

        // ================================================================= requests tab

        private VisualElement BuildRequestsTab()
        {
            // Creates `_reqCount`, `_reqScroll`, `_reqList` and `_reqEmpty`, which RenderRequests
            // uses directly, so this must run first. `_requestsBuilt` records that it has run.
            var root = TeamUi.Div("card", "req-root");

            var head = TeamUi.Div("card-head");
            head.Add(TeamUi.Text("JOIN REQUESTS", "card-label"));
            _reqCount = TeamUi.Text("", "card-hint-inline");
            head.Add(_reqCount);
            root.Add(head);

            var body = TeamUi.Scroll("req-scroll");
            _reqScroll = body;
            _reqList = TeamUi.Div();
            body.Add(_reqList);
            root.Add(body);

            // The empty-state hint is a sibling of the scroll view, not inside it, so
            // RenderRequests can show one and hide the other.
            _reqEmpty = TeamUi.Text("No data to display.", "hint", "tm-empty");
            root.Add(_reqEmpty);

            _requestsBuilt = true;
            return root;
        }

        /// <summary>
        /// Clears and rebuilds the whole list on each call, so it is meant for a full request set,
        /// not a change. The array must not be null. Three requests, for example, show "3 WAITING"
        /// with the scroll visible; zero shows "NOTHING WAITING" with the hint visible instead.
        /// </summary>
        private void RenderRequests(JoinRequestDto[] requests)
        {
            _reqList.Clear();
            bool empty = requests.Length == 0;
            _reqEmpty.style.display = empty ? DisplayStyle.Flex : DisplayStyle.None;
            _reqScroll.style.display = empty ? DisplayStyle.None : DisplayStyle.Flex;
            _reqCount.text = empty ? "NOTHING WAITING" : requests.Length + " WAITING";

            foreach (var r in requests)
            {
                var row = TeamUi.Div("req-row");
                row.Add(NationPicker.FlagElement(r.nationality, "flag-sm"));

                var info = TeamUi.Div("req-info");
                // The account id and the request id are copied into locals for each row, so every
                // row's handlers keep that row's values.
                string id = r.accountId;
                var nameRow = TeamUi.Div("tm-row");
                nameRow.Add(TeamUi.LinkLabel(r.name, () => OpenProfile(id)));
                nameRow.Add(PosChip(r.position));
                nameRow.Add(TeamUi.Text("OVR " + r.overall, "tm-meta"));
                info.Add(nameRow);
                // A non-blank message is shown in quotes; otherwise the line shows the applicant's
                // nation name.
                info.Add(TeamUi.Text(string.IsNullOrWhiteSpace(r.message) ? NationName(r.nationality)
                                     : "\"" + r.message + "\"", "req-msg"));
                row.Add(info);

                row.Add(TeamUi.Text(TeamUi.Friendly(r.createdAt), "tm-meta"));

                string reqId = r.id;
                // Accept and reject both start DecideRequestAsync without awaiting it, passing
                // true or false for the decision.
                row.Add(TeamUi.Btn("ACCEPT", () => _ = DecideRequestAsync(reqId, true),
                                   "btn-primary", "btn-sm"));
                row.Add(TeamUi.Btn("REJECT", () => _ = DecideRequestAsync(reqId, false),
                                   "btn-ghost", "btn-sm"));

                _reqList.Add(row);
            }
        }

        // ---------------------------------------------------------------- tactics tab

        private static Color TacticColor(string key) => key switch
        {
            "defensive" => Palette.Hex("#F5C451"),
            "attacking" => Palette.Hex("#FF6B7A"),
            "counter" => Palette.Hex("#B58CFF"),
            "high_press" => Palette.Hex("#FF9F43"),
            "possession" => Palette.Hex("#3DA5FF"),
            "wing_play" => Palette.Hex("#4DD0E1"),
            "direct" => Palette.Hex("#F78FB3"),
            _ => Palette.Accent,
        };

        /// <summary>
        /// Creates `_tacGrid` and `_tacDetail`, sets `_tacSelected`, then fills them, so
        /// BuildTacticCards and RenderTacticDetail must run after these assignments.
        /// </summary>
        private VisualElement BuildTacticsTab()
        {
            var root = TeamUi.Div("tac-root");

            // Picker card: the list of tactics. Only the captain and vice-captain can change it.
            var listCard = TeamUi.Div("card", "tac-list-card");
            var head = TeamUi.Div("card-head");
            head.Add(TeamUi.Text("TACTICS", "card-label"));
            head.Add(TeamUi.Text("Pick the way your team plays. Only the captain and vice-captain can set it.", "card-hint-inline"));
            listCard.Add(head);
            _tacGrid = TeamUi.Div("tac-grid");
            listCard.Add(_tacGrid);
            root.Add(listCard);

            _tacDetail = TeamUi.Div("card", "tac-detail");
            root.Add(_tacDetail);

            // `_tacSelected` is the tactic the detail panel shows; it starts at the team's
            // current choice, or "balanced" when the team has none.
            _tacSelected = string.IsNullOrEmpty(Team?.tactic) ? "balanced" : Team.tactic;
            _tacticsBuilt = true;
            // The cards and the detail are rendered only now, once both containers exist and the
            // selected tactic is known.
            BuildTacticCards();
            RenderTacticDetail();
            return root;
        }
    }
}
