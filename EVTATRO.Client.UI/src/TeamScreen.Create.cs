using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Team management: a page of tabs over a club, with roster and squad chat.
    /// A player without a club creates one here or goes back to the list of teams.
    /// </summary>
    public sealed partial class TeamScreen
    {
        /// <summary>No club yet, so no body of a club either. A page to make one with.</summary>
        private void BuildCreate()
        {
            VisualElement page = new VisualElement();
            page.AddToClassList("tm-page");
            // header — one line: no page chrome over a club that does not exist yet
            VisualElement header = TeamUi.Div("tm-header");
            VisualElement heading = TeamUi.Div();
            heading.Add(TeamUi.Text("TEAM MANAGEMENT", "kicker"));
            heading.Add(TeamUi.Text("CREATE YOUR TEAM", "dash-title"));
            _crLicense = TeamUi.Text("TEAM REGISTRATION LICENSE  -  VALID", "dash-sub");
            heading.Add(_crLicense);
            header.Add(heading);
            VisualElement actions = TeamUi.Div("tm-header-actions");
            actions.Add(TeamUi.Btn("BACK TO TEAMS", () => BackToBrowseAsync(), "btn-ghost", "btn-sm"));
            header.Add(actions);
            page.Add(header);

            VisualElement body = TeamUi.Div("tm-create-body");
            VisualElement form = TeamUi.Div("card", "tm-create-form");
            _crName    = TeamUi.Field(form, "TEAM NAME", "e.g. Riverside Rovers", 24);
            _crShort   = TeamUi.Field(form, "3-LETTER NICKNAME", "e.g. RRV", 3);
            _crDesc    = TeamUi.Field(form, "DESCRIPTION", "What is your team about?", 240);
            _crMotto   = TeamUi.Field(form, "MOTTO", "A short slogan", 70);
            // Upper-cases without notifying, so the change does not fire this callback again.
            _crShort.RegisterValueChangedCallback(e => _crShort.SetValueWithoutNotify((e.newValue ?? "").ToUpperInvariant()));
            // Only name edits redraw the preview. The logo shows the nickname, so typing in the
            // nickname alone does not update it until the next redraw.
            _crName.RegisterValueChangedCallback(_ => UpdateCreatePreview());
            FieldGuard.Apply(_crName, FieldGuard.Title);       // a club name
            FieldGuard.Apply(_crShort, FieldGuard.LettersOnly); // the nickname takes letters only
            FieldGuard.Apply(_crDesc, FieldGuard.Sentence);
            FieldGuard.Apply(_crMotto, FieldGuard.Sentence);

            form.Add(TeamUi.Text("LEAGUE (OPTIONAL)", "field-label"));
            form.Add(TeamUi.Text("A league needs a free place in Tier IV. You can also start without a league and join one later in Seasons.", "pd-small"));
            _crLeagueGrid = TeamUi.Div("tm-league-grid");
            // An empty key means no league; it matches this button's userData, so the highlight in
            // the preview follows the selection.
            VisualElement none = new Button(() => { _crLeague = ""; UpdateCreatePreview(); });
            none.AddToClassList("tm-league-btn");
            none.userData = "";
            Label noneLabel = TeamUi.Text("NO LEAGUE YET", "tm-league-name");
            noneLabel.pickingMode = PickingMode.Ignore;
            none.Add(noneLabel);
            _crLeagueGrid.Add(none);
            foreach (LeagueDto l in _data.leagues)
            {
                string key = l.key;
                // Copies the key into a local so each button's callback captures its own league,
                // not the loop variable.
                Button b = new Button(() => { _crLeague = key; UpdateCreatePreview(); });
                b.AddToClassList("tm-league-btn");
                b.userData = key;
                VisualElement ico = NationPicker.FlagElement(l.flag, "flag");
                ico.pickingMode = PickingMode.Ignore;
                b.Add(ico);
                Label nm = TeamUi.Text(l.display, "tm-league-name");
                nm.pickingMode = PickingMode.Ignore;
                nm.name = "lg-name";
                b.Add(nm);
                _crLeagueGrid.Add(b);
            }
            form.Add(_crLeagueGrid);
            body.Add(form);

            VisualElement side = TeamUi.Div("card", "tm-create-preview");
            side.Add(TeamUi.Text("PREVIEW", "card-label"));
            _crLogo = new TeamLogo();
            _crLogo.AddToClassList("tm-logo-xl");
            side.Add(_crLogo);
            side.Add(TeamUi.Text("You will be the captain. Invite players by accepting their join requests, then set the lineup and tactics.", "hint"));
            _crError = TeamUi.Text("", "message-error");
            side.Add(_crError);
            _crSubmit = TeamUi.Btn("CREATE TEAM", () => CreateTeamAsync(), "btn-primary", "btn-block");
            _crSubmit.style.marginTop = 10;
            side.Add(_crSubmit);
            body.Add(side);
            page.Add(body);

            // Resets any league chosen on an earlier visit before the first preview is drawn.
            _crLeague = "";
            ShowView(page, Mode.Create);
            UpdateCreatePreview();
            UpdateCreateLicense();
            // Not awaited: the page shows at once, and the league places update when the reply
            // arrives.
            RefreshLeagueAvailabilityAsync();
        }

        private void UpdateCreateLicense()
        {
            // Also guards against running before the page is built or before any state has
            // arrived.
            if (_crSubmit == null || _state == null) return;
            _crLicense.text = _state.hasLicense ? "TEAM REGISTRATION LICENSE  -  VALID" : "NO TEAM REGISTRATION LICENSE";
            // Without a licence the submit button stays disabled, so creating a team is blocked on
            // this client.
            _crSubmit.SetEnabled(_state.hasLicense);
        }

        private void UpdateCreatePreview()
        {
            if (_crLogo == null) return;
            LeagueDto league = _data.leagues.FirstOrDefault(x => x.key == _crLeague);
            // A league with no colour, or no league at all, falls back to the default green.
            string col = league != null && !string.IsNullOrEmpty(league.color) ? league.color : "#00E676";
            // With an empty nickname the logo shows a placeholder text instead of a blank badge.
            _crLogo.Set(string.IsNullOrEmpty(_crShort.value) ? "EVTATRO" : _crShort.value, col, "#F2F5FF", 0);
            foreach (VisualElement c in _crLeagueGrid.Children())
                c.EnableInClassList("tm-league-btn-on", (string)c.userData == _crLeague);
        }

        private async Awaitable BackToBrowseAsync()
        {
            // Leaving Create mode first means a leagues load still in flight stops before it
            // touches the grid.
            _mode = Mode.None;
            await RefreshAsync();
        }

        private string MyRole => _state?.team?.myRole ?? "player";
        /// <summary>
        /// A missing team or role counts as a plain player, so the staff check is false.
        /// </summary>
        private bool IsStaff => MyRole == "captain" || MyRole == "vice";
        private TeamMemberDto Member(string accountId) => _state?.team?.members?.FirstOrDefault(m => m.accountId == accountId);
        private PositionDto PositionOf(string code) => _data.positions.FirstOrDefault(p => p.code == code);
        private Color GroupColorOf(string positionCode)
        {
            PositionDto p = PositionOf(positionCode);
            return p == null ? Palette.Accent : Palette.GroupColor(p.group);
        }
        /// <summary>
        /// An unknown nation code is shown as the code itself.
        /// </summary>
        private string NationName(string code) => _data.nations.FirstOrDefault(n => n.code == code)?.name ?? code;
        /// <summary>Who a PLAYER shows: the nickname they chose, else their name.</summary>
        private static string DisplayName(TeamMemberDto m) =>
            string.IsNullOrWhiteSpace(m.nickname) ? m.name : m.nickname;

        /// <summary>The server's clock is the only clock that counts — it owns the entry window.
        /// "Now" is that clock, as far as the server has confirmed.</summary>
        private DateTime ServerNow => DateTime.UtcNow + _serverOffset;

        /// <summary>Every authenticated reply carries the server's clock, and that is the only
        /// time this screen works from. The device's clock's tick keeps the countdown moving
        /// between replies — its error never accumulates, because the next reply resets it.</summary>
        private void NoteServerNow(string iso)
        {
            if (DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out DateTime srv))
            {
                // Example: if the server reports 12:00:05 UTC and the device reads 12:00:00 UTC,
                // the offset is +5 s and ServerNow runs five seconds ahead of the device. A string
                // that does not parse leaves the previous offset in place.
                _serverOffset = srv.ToUniversalTime() - DateTime.UtcNow;
            }
        }
    }
}
