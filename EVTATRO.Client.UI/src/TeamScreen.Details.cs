/*
 * Builds the team screen's chat message elements and its team details tab, which holds the
 * identity, strength, activity and roster cards. BuildDetailsTab creates the element tree once and
 * keeps the labels and containers that change in fields. It then sets _detailsBuilt and calls
 * UpdateDetails, which refills those same fields from the current Team whenever it runs again.
 * Each chat message is built from its DTO with buttons whose closures capture per-message copies
 * and call ReactAsync, SetReply or OpenProfile. Emote labels and colors, tactics, leagues and stat
 * definitions all come from the shared _data lookup tables.
 */
using System;
using System.Linq;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Game.Contracts;

namespace EVTATRO.Client.UI
{
    public sealed partial class TeamScreen
    {
        /// <summary>
        /// A "system" kind gets only a plain text row with no author, reactions or reply controls;
        /// every other kind gets the full layout of header, optional quote, text, sticker and
        /// footer.
        /// </summary>
        VisualElement BuildMessage(ChatMessageDto m)
        {
            if (m.kind == "system")
            {
                VisualElement sys = TeamUi.Div("chat-system");
                sys.Add(TeamUi.Text(m.text, "chat-system-text"));
                return sys;
            }

            // Messages whose account id equals _myId get an extra class, so styling can tell the
            // player's own messages apart.
            bool mine = m.accountId == _myId;
            VisualElement wrap = TeamUi.Div("chat-msg");
            wrap.EnableInClassList("chat-msg-mine", mine);

            VisualElement head = TeamUi.Div("chat-msg-head");
            // Copied into a local so the profile link's closure holds this message's author.
            string authorId = m.accountId;
            // A null or empty name falls back to "Player".
            head.Add(TeamUi.LinkLabel(string.IsNullOrEmpty(m.name) ? "Player" : m.name, delegate () { OpenProfile(authorId); }));
            // Only the "captain" and "vice" roles get a badge; any other role shows none.
            if (m.role == "captain" || m.role == "vice")
                head.Add(TeamUi.Text(m.role == "captain" ? "C" : "VC", "tm-role-badge"));
            head.Add(TeamUi.Text(TeamUi.Friendly(m.createdAt), "chat-time"));
            wrap.Add(head);

            // The quote uses the reply name and text carried on this message itself, and only
            // appears when replyToId is set.
            if (!string.IsNullOrEmpty(m.replyToId))
            {
                VisualElement quote = TeamUi.Div("chat-quote");
                quote.Add(TeamUi.Text(m.replyToName, "chat-quote-name"));
                quote.Add(TeamUi.Text(m.replyToText, "chat-quote-text"));
                wrap.Add(quote);
            }

            if (!string.IsNullOrEmpty(m.text))
                wrap.Add(TeamUi.Text(m.text, "chat-text"));

            if (!string.IsNullOrEmpty(m.emote))
            {
                // An emote id not found in _data.emotes is shown as its raw id with the default
                // text color.
                EmoteDto e = _data.emotes.FirstOrDefault(delegate (EmoteDto x) { return x.id == m.emote; });
                Label sticker = TeamUi.Text(e != null ? e.label : m.emote, "chat-sticker");
                if (e != null) sticker.style.color = ParseColor(e.color);
                wrap.Add(sticker);
            }

            VisualElement foot = TeamUi.Div("chat-foot");
            // A null reactions array is treated as empty, so no chips are added.
            ReactionDto[] reactions = m.reactions != null ? m.reactions : new ReactionDto[0];
            for (int i = 0; i < reactions.Length; i++)
            {
                ReactionDto r = reactions[i];
                EmoteDto e = _data.emotes.FirstOrDefault(delegate (EmoteDto x) { return x.id == r.emote; });
                // Per-iteration copies, so each chip's handler sends its own emote and message id.
                // A reaction with count 3 reads as the emote label, two spaces, then "3".
                string chipEmote = r.emote;
                string msgId = m.id;
                Button chip = new Button(delegate () { _ = ReactAsync(msgId, chipEmote); })
                    { text = (e != null ? e.label : r.emote) + "  " + r.count };
                chip.AddToClassList("react-chip");
                chip.EnableInClassList("react-chip-mine", r.mine);
                foot.Add(chip);
            }

            // The picker starts hidden and holds one button for every known emote. Picking one
            // hides it again before sending the reaction.
            VisualElement picker = TeamUi.Div("react-picker");
            picker.style.display = DisplayStyle.None;
            foreach (EmoteDto e in _data.emotes)
            {
                string em = e.id;
                string msgId = m.id;
                Button b = new Button(delegate ()
                {
                    picker.style.display = DisplayStyle.None;
                    _ = ReactAsync(msgId, em);
                });
                b.text = e.label;
                b.AddToClassList("emote-btn");
                b.AddToClassList("emote-btn-sm");
                b.style.color = ParseColor(e.color);
                picker.Add(b);
            }
            // The chip flips the picker between None and Flex each time it is pressed.
            foot.Add(TeamUi.Chip("+ REACT", delegate ()
            {
                picker.style.display = picker.style.display == DisplayStyle.None ? DisplayStyle.Flex : DisplayStyle.None;
            }));
            string replyId = m.id;
            string replyName = m.name;
            // Sticker-only messages have empty text, so "[sticker]" stands in for them in the
            // reply preview.
            string replyText = string.IsNullOrEmpty(m.text) ? "[sticker]" : m.text;
            foot.Add(TeamUi.Chip("REPLY", delegate ()
            {
                SetReply(replyId, replyName + ": " + replyText);
            }));
            wrap.Add(foot);
            wrap.Add(picker);
            return wrap;
        }

        /// <summary>
        /// An empty messageId clears the reply: it hides the bar and blanks the text without
        /// focusing the input. A preview longer than 80 characters is cut to 80 plus "...", so a
        /// 100-character preview shows 83 characters after "Replying to ".
        /// </summary>
        void SetReply(string messageId, string preview)
        {
            _replyTo = messageId;
            _chatReplyBar.style.display = string.IsNullOrEmpty(messageId) ? DisplayStyle.None : DisplayStyle.Flex;
            _chatReplyText.text = string.IsNullOrEmpty(preview) ? "" : "Replying to " + (preview.Length > 80 ? preview.Substring(0, 80) + "..." : preview);
            if (!string.IsNullOrEmpty(messageId)) _chatInput.Focus();
        }

        async Awaitable BroadcastAsync()
        {
            // Subject and body are sent as typed.
            var r = await _game.BroadcastAsync(_mailSubject.value, _mailBody.value);
            // On failure the fields are left untouched so the text is not lost. On success they
            // are cleared and the returned data goes to ApplyChat with false.
            if (!r.Ok) { Toast(r.ErrorMessage); return; }
            _mailSubject.value = "";
            _mailBody.value = "";
            Toast("Mail sent to every player's inbox.");
            ApplyChat(r.Data, false);
        }

        /// <summary>
        /// Yields null when there is no state, no team, or a team with a null or empty id, so
        /// callers treat an id-less team as no team.
        /// </summary>
        TeamDto Team { get { return _state != null && !string.IsNullOrEmpty(_state.team?.id) ? _state.team : null; } }

        bool StaffOnly(string tab)
        {
            // "tactics" is always staff-only, while "requests" is staff-only only when _national
            // is false.
            return tab == "tactics" || (tab == "requests" && !_national);
        }

        // ----- Team details tab ------------------------------------------

        VisualElement BuildDetailsTab()
        {
            VisualElement root = TeamUi.Div("tm-details");

            // Left column: identity + squad snapshot. Right column: strength.
            VisualElement col1 = TeamUi.Div("tm-dt-col", "tm-dt-col1");
            VisualElement identity = TeamUi.Div("card", "tm-dt-merged");
            identity.Add(TeamUi.Text("TEAM DETAILS", "card-label"));

            VisualElement top = TeamUi.Div("tm-dt-top");
            // The logo and the labels below are kept in fields so UpdateDetails can rewrite their
            // content without rebuilding the tree.
            _dtLogo = new TeamLogo();
            _dtLogo.AddToClassList("tm-logo-lg");
            top.Add(_dtLogo);

            VisualElement topText = TeamUi.Div("tm-dt-toptext");
            _dtName = TeamUi.Text("", "tm-dt-name");
            topText.Add(_dtName);
            _dtLeague = TeamUi.Div("tm-league");
            topText.Add(_dtLeague);
            _dtMotto = TeamUi.Text("", "tm-motto");
            topText.Add(_dtMotto);
            top.Add(topText);
            identity.Add(top);

            _dtDesc = TeamUi.Text("", "tm-desc");
            identity.Add(_dtDesc);

            VisualElement metaGrid = TeamUi.Div("tm-dt-kv");
            _dtCreated = TeamUi.Text("", "kv-val");
            metaGrid.Add(Pair("FOUNDED", _dtCreated));
            _dtTactic = TeamUi.Text("", "kv-val");
            metaGrid.Add(Pair("TACTIC", _dtTactic));
            _dtCount = TeamUi.Text("", "kv-val");
            metaGrid.Add(Pair("SQUAD SIZE", _dtCount));
            identity.Add(metaGrid);

            // The fill's width is set later by UpdateDetails as a percentage of the squad cap.
            _dtCountFill = TeamUi.Div("tm-count-fill");
            VisualElement countTrack = TeamUi.Div("tm-count-track", "tm-count-track-lg");
            countTrack.Add(_dtCountFill);
            identity.Add(countTrack);

            identity.Add(TeamUi.Text("LEADERSHIP", "card-label", "tm-dt-lead-title"));
            _dtLeaders = TeamUi.Div("tm-leaders");
            identity.Add(_dtLeaders);
            col1.Add(identity);
            root.Add(col1);

            VisualElement col2 = TeamUi.Div("tm-dt-col", "tm-dt-col2");
            VisualElement strength = TeamUi.Div("card", "tm-dt-card", "tm-strength-card");
            strength.Add(TeamUi.Text("TEAM STRENGTH", "card-label"));
            _dtStrength = TeamUi.Div("tm-strength");
            strength.Add(_dtStrength);
            col2.Add(strength);

            VisualElement activity = TeamUi.Div("card", "tm-dt-card", "tm-activity-card");
            VisualElement actHead = TeamUi.Div("card-head");
            actHead.Add(TeamUi.Text("TEAM ACTIVITY", "card-label"));
            actHead.Add(TeamUi.Text("What is happening in your team", "card-hint-inline"));
            activity.Add(actHead);
            ScrollView actScroll = TeamUi.Scroll("tm-activity-scroll");
            _dtActivity = TeamUi.Div();
            actScroll.Add(_dtActivity);
            activity.Add(actScroll);
            col2.Add(activity);
            root.Add(col2);

            VisualElement roster = TeamUi.Div("card", "tm-dt-col", "tm-dt-roster");
            roster.Add(TeamUi.Text("ROSTER", "card-label"));
            ScrollView rosterScroll = TeamUi.Scroll("tm-roster-scroll");
            _dtRoster = TeamUi.Div();
            rosterScroll.Add(_dtRoster);
            roster.Add(rosterScroll);
            root.Add(roster);
            // This must be set before UpdateDetails runs, because UpdateDetails returns early
            // while it is false. Calls made before the tab exists therefore do nothing.
            _detailsBuilt = true;
            UpdateDetails();
            // The activity load is started without awaiting it, so the tab is returned straight
            // away.
            _ = LoadActivityAsync();
            return root;
        }

        /// <summary>
        /// The caller keeps its own reference to the value label, so it can update the value later
        /// while the key stays fixed.
        /// </summary>
        static VisualElement Pair(string key, Label value)
        {
            VisualElement row = TeamUi.Div("kv-row");
            row.Add(TeamUi.Text(key, "kv-key"));
            row.Add(value);
            return row;
        }

        void UpdateDetails()
        {
            TeamDto t = Team;
            // Does nothing without a team or before BuildDetailsTab has run.
            if (t == null || !_detailsBuilt) return;

            _dtLogo.Set(t.shortName, t.color1, t.color2, t.logoShape);
            _dtName.text = t.name;
            // An empty motto becomes a single space rather than an empty string; any other motto
            // is wrapped in double quotes.
            _dtMotto.text = string.IsNullOrWhiteSpace(t.motto) ? " " : "\"" + t.motto + "\"";
            _dtDesc.text = string.IsNullOrWhiteSpace(t.description) ? "No description yet." : t.description;
            // Supabase timestamps are UTC - parse and show in the
            // player's local time, never an arbitrary shift.
            DateTime created;
            // RoundtripKind keeps the timestamp's kind so ToLocalTime converts from it. An
            // unparsable or null value shows "-". The invariant-culture pattern gives a two-digit
            // day, an abbreviated month name and a four-digit year.
            _dtCreated.text = DateTime.TryParse(t.createdAt, null, DateTimeStyles.RoundtripKind, out created)
                ? created.ToLocalTime().ToString("dd MMM yyyy", CultureInfo.InvariantCulture) : "-";

            TacticDto tac = _data.tactics.FirstOrDefault(delegate (TacticDto x) { return x.key == t.tactic; });
            // A tactic key missing from _data.tactics shows "Balanced".
            _dtTactic.text = tac != null ? tac.name : "Balanced";

            // The league box is cleared first and stays empty when the league key is unknown.
            _dtLeague.Clear();
            LeagueDto lg = _data.leagues.FirstOrDefault(delegate (LeagueDto l) { return l.key == t.league; });
            if (lg != null)
            {
                _dtLeague.Add(NationPicker.FlagElement(lg.flag, "flag-sm"));
                _dtLeague.Add(TeamUi.Text(lg.full, "tm-league-text"));
            }

            // With 12 members and a cap of 16, this reads "12 / 16" and the fill is 75%.
            // Math.Max(1, ...) keeps a zero cap from dividing by zero, and Clamp01 holds an
            // over-full squad at 100%.
            _dtCount.text = t.members.Length + " / " + t.maxPlayers;
            _dtCountFill.style.width = Length.Percent(Mathf.Clamp01((float)t.members.Length / Math.Max(1, t.maxPlayers)) * 100f);

            _dtLeaders.Clear();
            // Leaders are looked up among the members by id, and vice is skipped when its id is
            // empty. A leader who is not a member, or is not set, produces a "Not appointed" card.
            TeamMemberDto cap = t.members.FirstOrDefault(delegate (TeamMemberDto m) { return m.accountId == t.captainId; });
            TeamMemberDto vice = string.IsNullOrEmpty(t.viceCaptainId) ? null : t.members.FirstOrDefault(delegate (TeamMemberDto m) { return m.accountId == t.viceCaptainId; });
            _dtLeaders.Add(LeaderCard("CAPTAIN", cap));
            _dtLeaders.Add(LeaderCard("VICE-CAPTAIN", vice));

            // Rebuilt only when the numbers actually changed, keeping mid-load
            // redraws smooth.
            string sig = t.teamOverall + "|" + t.avgOverall + "|" + string.Join(",", t.avgStats ?? new float[0]);
            // Two updates with identical overall, average and per-stat numbers produce the same
            // string, so the strength card and its radar are left as they are.
            if (sig != _dtStrengthSig)
            {
                _dtStrengthSig = sig;
                FillStrength(_dtStrength, t);
            }

            _dtRoster.Clear();
            // Captain first, then vice, then everyone else, each group ordered by overall from
            // high to low. Only a viewer whose role is "captain" gets the vice buttons.
            foreach (TeamMemberDto m in t.members
                .OrderBy(delegate (TeamMemberDto m) { return m.role == "captain" ? 0 : (m.role == "vice" ? 1 : 2); })
                .ThenByDescending(delegate (TeamMemberDto m) { return m.overall; }))
                _dtRoster.Add(RosterRow(m, MyRole == "captain"));
        }

        void FillStrength(VisualElement host, TeamDto t)
        {
            // The host is cleared and fully redrawn. The average is shown with one decimal in
            // invariant culture, so 74.46 reads "74.5".
            host.Clear();
            VisualElement top = TeamUi.Div("tm-strength-top");
            VisualElement big = TeamUi.Div("tm-strength-big");
            big.Add(TeamUi.Text(t.teamOverall.ToString(), "tm-strength-num"));
            big.Add(TeamUi.Text("TEAM OVERALL", "tm-mini-key"));
            big.Add(TeamUi.Text("Best 11 players", "tm-meta", "tm-meta-flat"));
            top.Add(big);

            VisualElement avgBox = TeamUi.Div("tm-strength-big");
            avgBox.Add(TeamUi.Text(t.avgOverall.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), "tm-strength-num", "tm-strength-num-sm"));
            avgBox.Add(TeamUi.Text("AVERAGE OVERALL", "tm-mini-key"));
            avgBox.Add(TeamUi.Text("All " + t.members.Length + " players", "tm-meta", "tm-meta-flat"));
            top.Add(avgBox);
            host.Add(top);

            int n = _data.stats.Length;
            // The sums and radar need avgStats and avgMaxStats to match the number of stat
            // definitions exactly. A null array, a length mismatch or an empty squad shows the
            // hint instead.
            if (t.avgStats == null || t.avgStats.Length != n || t.avgMaxStats == null || t.avgMaxStats.Length != n || t.members.Length == 0)
            {
                host.Add(TeamUi.Text("No players yet.", "hint"));
                return;
            }

            // Same composition the player's own stats panel shows: stat
            // percentages over the three groups, plus the group sums.
            int[] values = t.avgStats.Select(delegate (float v) { return Mathf.RoundToInt(v); }).ToArray();
            // The rounded values, where 61.6 becomes 62, feed both the group sums and the radar;
            // the radar also receives the unrounded avgStats.
            VisualElement body = TeamUi.Div("tm-strength-body");
            VisualElement sums = TeamUi.Div("tm-strength-sums");
            // Each group's block compares the total of the rounded averages with the total of the
            // average maxima, tinted with that group's color.
            foreach (string g in new[] { "physical", "technical", "cognitive" })
            {
                VisualElement sumWrap = TeamUi.Div("pf-sum");
                sumWrap.Add(UiUtil.SummaryBlock(g.ToUpperInvariant(),
                    StatsPanel.GroupTotal(_data, g, values),
                    StatsPanel.GroupTotal(_data, g, t.avgMaxStats),
                    Palette.GroupColor(g)));
                sums.Add(sumWrap);
            }
            body.Add(sums);

            // A new radar is created on every redraw, so the signature check in UpdateDetails is
            // what limits how often it is rebuilt.
            RadarChart radar = new RadarChart(_data);
            radar.AddToClassList("tm-strength-radar");
            radar.SetAccent(Palette.Accent);
            radar.SetValues(values, t.avgMaxStats, false, t.avgStats);
            body.Add(radar);
            host.Add(body);
        }

        VisualElement LeaderCard(string title, TeamMemberDto m)
        {
            VisualElement card = TeamUi.Div("tm-leader");
            card.Add(TeamUi.Text(title, "tm-mini-key"));
            // A null member gives a card with only the title and "Not appointed".
            if (m == null)
            {
                card.Add(TeamUi.Text("Not appointed", "tm-leader-empty"));
                return card;
            }
            VisualElement row = TeamUi.Div("tm-leader-row");
            // The avatar is static, with no ball, HUD or animation, and is built from the member's
            // appearance, look and body size.
            AvatarView av = new AvatarView { ShowBall = false, ShowHud = false, Animated = false };
            av.AddToClassList("tm-leader-avatar");
            av.SetAppearance(m.gender == "female", m.skinTone, m.eyeColor, m.hairStyle, m.hairColor);
            av.SetLook(m.look);
            av.SetBody(m.heightCm, m.weightKg);
            row.Add(av);
            VisualElement text = TeamUi.Div("tm-leader-text");
            string memberId = m.accountId;
            text.Add(TeamUi.LinkLabel(m.name, delegate () { OpenProfile(memberId); }));
            VisualElement sub = TeamUi.Div("tm-row");
            sub.Add(PosChip(m.position));
            sub.Add(TeamUi.Text("OVR " + m.overall, "tm-meta"));
            // The jersey number is shown only when it is positive.
            if (m.jersey > 0) sub.Add(TeamUi.Text("#" + m.jersey, "tm-meta"));
            text.Add(sub);
            row.Add(text);
            card.Add(row);
            return card;
        }

        Label PosChip(string code)
        {
            Label chip = TeamUi.Text(code, "tm-pos");
            // The chip's background comes from GroupColorOf for the position code.
            chip.style.backgroundColor = GroupColorOf(code);
            return chip;
        }

        VisualElement RosterRow(TeamMemberDto m, bool canAppointVice)
        {
            VisualElement row = TeamUi.Div("tm-roster-row");

            VisualElement dot = TeamUi.Div("tm-online-dot");
            // The dot gets its "on" class only for members marked online.
            dot.EnableInClassList("tm-online-dot-on", m.online);
            row.Add(dot);

            row.Add(NationPicker.FlagElement(m.nationality, "flag-sm"));
            string memberId = m.accountId;
            Label name = TeamUi.LinkLabel(m.name, delegate () { OpenProfile(memberId); });
            name.AddToClassList("tm-roster-name");
            row.Add(name);
            if (m.jersey > 0) row.Add(TeamUi.Text("#" + m.jersey, "tm-meta", "tm-roster-num"));
            // Any role other than "player" gets a badge: "captain" shows C and every other role
            // shows VC.
            if (m.role != "player")
                row.Add(TeamUi.Text(m.role == "captain" ? "C" : "VC", "tm-role-badge"));
            row.Add(PosChip(m.position));
            row.Add(TeamUi.Text(m.overall.ToString(), "tm-roster-ovr"));

            // The captain's own row never gets the button. The current vice sees REMOVE VC, which
            // sends an empty id, while everyone else sees MAKE VC, which sends their account id.
            if (canAppointVice && m.role != "captain")
            {
                bool isVice = m.role == "vice";
                Button vc = TeamUi.Btn(isVice ? "REMOVE VC" : "MAKE VC", delegate ()
                {
                    _ = SetViceCaptainAsync(isVice ? "" : m.accountId);
                }, "btn-ghost", "btn-sm", "tm-vc-btn");
                row.Add(vc);
            }
            return row;
        }

        // ----- Team activity -----------------------------------------------
        // The team's timeline, read-only - who joined or left, roles changed,
        // tactic changed, lineup saved, mails and training kicked off.

        static Color ActivityColor(string kind)
        {
            // Some kinds share a color, such as joined with created and captain with vice. Any
            // unlisted kind falls through to the default hex.
            switch (kind)
            {
                case "joined":
                case "created":
                    return Palette.Hex("#00E676");
                case "left":
                    return Palette.Hex("#FF5C6E");
                case "captain":
                case "vice":
                    return Palette.Hex("#F5C451");
                case "tactic":
                    return Palette.Hex("#B58CFF");
                case "lineup":
                    return Palette.Hex("#3DA5FF");
                case "mail":
                    return Palette.Hex("#4DD0E1");
                case "training":
                    return Palette.Hex("#FF9F43");
                default:
                    return Palette.Hex("#8B9DC0");
            }
        }

        void RenderActivity(TeamActivityDto[] items)
        {
            _dtActivity.Clear();
            // An empty list shows a placeholder hint instead of rows.
            if (items.Length == 0)
            {
                _dtActivity.Add(TeamUi.Text("Nothing has happened yet. Joins, lineup changes, tactics, mails and training show up here.", "hint"));
                return;
            }
            foreach (TeamActivityDto a in items)
            {
                VisualElement row = TeamUi.Div("act-row");
                VisualElement dot = TeamUi.Div("act-dot");
                dot.style.backgroundColor = ActivityColor(a.kind);
                row.Add(dot);
                VisualElement text = TeamUi.Div("act-text");
                text.Add(TeamUi.Text(a.text, "act-title"));
                // The meta line is the kind in upper case, then "  |  ", then the friendly form of
                // the time.
                text.Add(TeamUi.Text(a.kind.ToUpperInvariant() + "  |  " + TeamUi.Friendly(a.createdAt), "tm-meta", "tm-meta-flat"));
                row.Add(text);
                _dtActivity.Add(row);
            }
        }
    }
}
