/*
 * Builds the lineup editor of the team screen and the page stack and teams directory that sit
 * beside it. Starters are kept in _starters as slots with pitch coordinates in percent, and
 * substitutes are kept in _subs as account ids. Drops on the pitch, bench or table panel edit
 * these lists and call MarkDirty, while a refused or cancelled drop calls RenderLineup(false) to
 * redraw from the lists. A drag runs in a fixed order: AttachDrag's pointer handlers call
 * BeginDrag after 7 px of movement, then UpdateDrag on each move, then EndDrag on release or when
 * capture is lost. _dragId and _dragGhost live only between BeginDrag and EndDrag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    public sealed partial class TeamScreen
    {
        // ------------------------------------------------------------------
        // Ultimate-team token card (overall+flag | squircle portrait | name and position)
        // ------------------------------------------------------------------
        private VisualElement BuildToken(TeamMemberDto m)
        {
            // The outer card carries the account id and the drag callbacks, and the inner token
            // holds the visuals. Every inner part ignores picking, so pointer events land on the
            // card.
            var card = TeamUi.Div("tok");
            // One group colour tints the border, the overall badge, the portrait frame and the
            // position label.
            Color c = GroupColorOf(m.position);

            var token = TeamUi.Div("tc");
            token.pickingMode = PickingMode.Ignore;
            // The border uses the group colour at 0.85 alpha, while the other tinted parts use it
            // fully opaque.
            token.style.borderTopColor = token.style.borderLeftColor =
                token.style.borderRightColor = token.style.borderBottomColor =
                    new StyleColor(new Color(c.r, c.g, c.b, 0.85f));

            // Top row: overall + flag.
            var top = TeamUi.Div("tc-top");
            top.pickingMode = PickingMode.Ignore;
            var ovr = TeamUi.Text(m.overall.ToString(), "tc-ovr");
            ovr.pickingMode = PickingMode.Ignore;
            ovr.style.backgroundColor = c;
            top.Add(ovr);
            var flag = NationPicker.FlagElement(m.nationality, "tc-flag");
            flag.pickingMode = PickingMode.Ignore;
            top.Add(flag);
            token.Add(top);

            // Portrait squircle.
            var face = TeamUi.Div("tc-face");
            face.pickingMode = PickingMode.Ignore;
            face.style.borderTopColor = face.style.borderLeftColor =
                face.style.borderRightColor = face.style.borderBottomColor = c;
            // The portrait is a still, zoomed head shot with no ball and no HUD, so each card
            // draws one static image.
            var portrait = new AvatarView
            {
                ShowBall = false, ShowHud = false, Animated = false, Still = true, Zoom = 2.5f
            };
            // Only the exact string "female" selects the female body, and any other value selects
            // the other one.
            portrait.SetAppearance(m.gender == "female", m.skinTone, m.eyeColor, m.hairStyle, m.hairColor);
            portrait.SetBody(m.heightCm, m.weightKg);
            portrait.SetLook(m.look);
            portrait.AddToClassList("avatar-fill");
            portrait.pickingMode = PickingMode.Ignore;
            face.Add(portrait);
            token.Add(face);

            var name = TeamUi.Text(ShortName(m), "tc-name");
            name.pickingMode = PickingMode.Ignore;
            token.Add(name);
            // The jersey is appended only when it is positive, so jersey 8 gives "CM  #8" and
            // jersey 0 gives just "CM".
            var pos = TeamUi.Text(m.position + (m.jersey > 0 ? "  #" + m.jersey : ""), "tc-pos");
            pos.pickingMode = PickingMode.Ignore;
            pos.style.color = c;
            token.Add(pos);

            // Every role other than "player" gets a badge: "captain" shows C and anything else
            // shows VC.
            if (m.role != "player")
            {
                var role = TeamUi.Text(m.role == "captain" ? "C" : "VC", "tc-role");
                role.pickingMode = PickingMode.Ignore;
                token.Add(role);
            }
            if (m.injuryDays > 0)
            {
                var hurt = TeamUi.Text("INJURED", "tc-hurt");
                hurt.pickingMode = PickingMode.Ignore;
                token.Add(hurt);
            }

            card.Add(token);
            // EndDrag and the click handler identify the player through the account id that
            // AttachDrag captures, and the same id is also stored on the card here.
            card.userData = m.accountId;

            // Every token breathes on its own schedule.
            // A random start of up to 1.6 s spreads the 1.7 s glow toggles so the tokens do not
            // pulse together.
            card.schedule.Execute(() => token.ToggleInClassList("tc-glow"))
                .Every(1700).StartingIn(UnityEngine.Random.Range(0, 1600));
            return card;
        }

        private static string ShortName(TeamMemberDto m)
        {
            // A non-blank nickname wins. Otherwise the last space-separated word of the full name
            // is used, so "Ana Maria Silva" becomes "Silva".
            string nick = !string.IsNullOrWhiteSpace(m.nickname) ? m.nickname
                : m.name.Split(' ').Last();
            // The name is cut to 10 characters, so "Christensen" shows as "Christense".
            return nick.Length > 10 ? nick.Substring(0, 10) : nick;
        }

        private void RenderBench()
        {
            // The bench is rebuilt from scratch with exactly MaxSubs boxes, filled in _subs order.
            _lnBench.Clear();
            for (int slot = 0; slot < MaxSubs; slot++)
            {
                var box = TeamUi.Div("bench-slot");
                if (slot < _subs.Count)
                {
                    var member = Member(_subs[slot]);
                    // If an id in _subs has no matching member, its box stays blank, with no token
                    // and no SUB label.
                    if (member != null)
                    {
                        var token = BuildToken(member);
                        token.AddToClassList("tok-static");   // bench tokens do not breathe
                        // Bench tokens get the same drag handling as pitch tokens, including
                        // click-to-profile.
                        AttachDrag(token, member.accountId);
                        box.Add(token);
                        box.AddToClassList("bench-slot-filled");
                    }
                }
                else
                {
                    // Empty boxes are numbered from 1, so the third box reads "SUB 3".
                    box.Add(TeamUi.Text("SUB " + (slot + 1), "bench-empty"));
                }
                _lnBench.Add(box);
            }
        }

        /// <summary>How many of the current starters occupy each line.</summary>
        private Counts CountLines()
        {
            // Starters whose member or position cannot be resolved are skipped rather than
            // counted.
            Counts c = new Counts();
            foreach (LineupSlotDto s in _starters)
            {
                TeamMemberDto m = Member(s.accountId);
                PositionDto p = m != null ? PositionOf(m.position) : null;
                if (p == null) continue;
                // Any group other than GK, DEF or MID is counted as a forward.
                if (p.group == "GK") c.Gk++;
                else if (p.group == "DEF") c.Def++;
                else if (p.group == "MID") c.Mid++;
                else c.Fwd++;
            }
            return c;
        }

        /// <summary>
        /// Minimum starting shape, checked locally so the disable/hint copy stays honest.
        /// </summary>
        private string LineupProblem()
        {
            Counts n = CountLines();
            // Checks run in order and return the first failure, so an empty pitch reports the
            // player count and not a missing goalkeeper. A null result means the shape is valid.
            if (_starters.Count < MinStarters) return "Place at least 7 players.";
            if (_starters.Count > MaxStarters) return "At most " + MaxStarters + " starters.";
            if (n.Gk != 1) return "You need exactly 1 goalkeeper.";
            if (n.Def < 3) return "You need at least 3 defenders.";
            if (n.Mid < 2) return "You need at least 2 midfielders.";
            if (n.Fwd < 1) return "You need at least 1 forward.";
            return null;
        }

        private void RenderRequirements()
        {
            // Chips, the formation label and the button state are all recomputed from _starters on
            // each call.
            Counts n = CountLines();
            _lnReq.Clear();
            // Line minimums are at-least; only the squad cap is at-most.
            _lnReq.Add(ReqChip("GK", n.Gk, need: 1, exact: true));
            _lnReq.Add(ReqChip("DEF", n.Def, need: 3, exact: false));
            _lnReq.Add(ReqChip("MID", n.Mid, need: 2, exact: false));
            _lnReq.Add(ReqChip("FWD", n.Fwd, need: 1, exact: false));
            _lnReq.Add(ReqChip("TOTAL", _starters.Count, need: MinStarters, exact: false, max: MaxStarters));

            // Goalkeepers are left out of the shape string. For example, 4 DEF, 3 MID and 3 FWD
            // with no keeper reads "4-3-3  (no GK)   10/" followed by MaxStarters.
            _lnFormation.text = _starters.Count == 0
                ? "-"
                : n.Def + "-" + n.Mid + "-" + n.Fwd + (n.Gk == 1 ? "" : "  (no GK)") +
                  "   " + _starters.Count + "/" + MaxStarters;

            // Save is gated on a valid shape and on there being changes to save.
            string problem = LineupProblem();
            // Non-staff users never see Save, Reset or Auto.
            bool staff = IsStaff;
            _lnSave.style.display = staff ? DisplayStyle.Flex : DisplayStyle.None;
            _lnReset.style.display = staff ? DisplayStyle.Flex : DisplayStyle.None;
            _lnAuto.style.display = staff ? DisplayStyle.Flex : DisplayStyle.None;
            // Save needs all three conditions at once: staff, a valid shape and unsaved changes.
            _lnSave.SetEnabled(staff && problem == null && _lineupDirty);
            _lnSave.text = _lineupDirty ? "SAVE LINEUP" : "LINEUP SAVED";
            // The hint picks the first that applies: the non-staff notice, the shape problem, the
            // unsaved notice, and finally the zone rule.
            _lnHint.text = !staff
                ? "Only the captain and vice-captain can edit the lineup."
                : problem ?? (_lineupDirty ? "Unsaved changes." : "Players can only stand inside their own position zone.");
            // The warning style is withheld on an empty pitch, so a fresh lineup shows its problem
            // text without the error colour.
            _lnHint.EnableInClassList("ln-hint-bad", staff && problem != null && _starters.Count > 0);
        }

        private static VisualElement ReqChip(string label, int have, int need, bool exact,
            int max = 0)
        {
            // exact: the line must be at EXACTLY `need` (a goalkeeper is not a
            // sliding scale). Otherwise it is a sliding scale: at least `need`,
            // but not above `max` when a cap is given.
            bool ok = exact ? have == need
                            : have >= need && (max == 0 || have <= max);
            var chip = TeamUi.Div("req-chip");
            chip.EnableInClassList("req-ok", ok);
            chip.Add(TeamUi.Text(label, "req-key"));
            // The cap is not printed on the chip; only the minimum, with a plus sign, appears.
            string target = exact ? need.ToString() : need + "+";
            chip.Add(TeamUi.Text(have + " / " + target, "req-val"));
            return chip;
        }

        // ------------------------------------------------------------------
        // Drag and drop (pointer-based, runtime-safe)
        // ------------------------------------------------------------------
        private void AttachDrag(VisualElement el, string accountId)
        {
            // This state lives in the closure, one set per element, and is shared by the four
            // callbacks below.
            Vector2 start = Vector2.zero;
            bool down = false, moved = false;
            int pointer = -1;

            el.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only button 0 can start a press; other buttons are ignored entirely.
                if (e.button != 0) return;
                down = true; moved = false; pointer = e.pointerId; start = e.position;
                // Capturing keeps move and up events arriving after the pointer leaves the small
                // token.
                el.CapturePointer(pointer);
            });

            el.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (!down || !el.HasPointerCapture(pointer)) return;
                if (!moved)
                {
                    // Non-staff users never start a drag, and staff must move at least 7 px. A 5
                    // px wiggle followed by release still counts as a click and opens the profile.
                    if (!IsStaff || ((Vector2)e.position - start).magnitude < 7f) return;
                    moved = true;
                    BeginDrag(accountId, e.position);
                }
                // UpdateDrag runs on the same move that started the drag, so the ghost does not
                // lag one event behind.
                UpdateDrag(e.position);
            });

            el.RegisterCallback<PointerUpEvent>(e =>
            {
                if (!down) return;
                // Down is cleared before the capture is released, so a capture-out event raised by
                // that release finds down false and does not cancel the drop.
                down = false;
                if (el.HasPointerCapture(pointer)) el.ReleasePointer(pointer);
                if (moved) EndDrag(e.position, completed: true);
                else OpenProfile(accountId);          // a click, not a drag
                moved = false;
            });

            el.RegisterCallback<PointerCaptureOutEvent>(_ =>
            {
                // If capture is lost mid-drag, EndDrag runs as a cancel; the position is ignored
                // on that path.
                if (down && moved) EndDrag(Vector2.zero, completed: false);
                down = false; moved = false;
            });
        }

        private void BeginDrag(string accountId, Vector2 world)
        {
            // An unknown member starts nothing; no ghost or zone appears.
            TeamMemberDto m = Member(accountId);
            if (m == null) return;
            AudioManager.Play(Sfx.DragPick, 1f, 1f);
            _dragActive = true;
            _dragId = accountId;

            // The ghost is a plain copy of the token, positioned over the overlay.
            _dragGhost = BuildToken(m);
            _dragGhost.AddToClassList("tok-ghost");
            _dragGhost.pickingMode = PickingMode.Ignore;
            // Only direct children are set here, because BuildToken already set its inner parts to
            // ignore picking.
            foreach (var ch in _dragGhost.Children()) ch.pickingMode = PickingMode.Ignore;
            _overlay.Add(_dragGhost);

            // The allowed zone for the player's position is highlighted for the whole drag and
            // hidden in EndDrag.
            PositionZoneDto z = _data.positionZones.FirstOrDefault(x => x.code == m.position);
            if (z != null) _lnPitch.ShowZone(z, GroupColorOf(m.position));
            UpdateDrag(world);
        }

        private void UpdateDrag(Vector2 world)
        {
            if (_dragGhost == null) return;
            // The ghost's top-left corner follows the pointer in overlay-local coordinates.
            Vector2 local = _overlay.WorldToLocal(world);
            _dragGhost.style.left = local.x;
            _dragGhost.style.top = local.y;

            TeamMemberDto m = Member(_dragId);
            // Over the pitch, the preview shows the clamped spot when a snap would succeed, and
            // otherwise the raw spot flagged as not fitting.
            bool overPitch = m != null && _lnPitch.worldBound.Contains(world);
            if (overPitch)
            {
                Vector2 p = ToPitchPercent(world);
                // Preview the clamped spot so it is obvious when it lands valid.
                bool fits = TryClamp(m.position, p, out Vector2 clamped);
                _lnPitch.SetPreview(true, fits ? clamped : p, fits);
            }
            else _lnPitch.SetPreview(false, Vector2.zero, false);
        }

        private Vector2 ToPitchPercent(Vector2 world)
        {
            Vector2 l = _lnPitch.WorldToLocal(world);
            Rect r = _lnPitch.contentRect;
            // The point becomes a 0–100 percentage of the pitch content box, and Max(1) avoids
            // dividing by zero before layout. A local x of 100 in a 400-wide box gives 25.
            float x = Mathf.Clamp((l.x - r.xMin) / Mathf.Max(1f, r.width) * 100f, 0f, 100f);
            float y = Mathf.Clamp((l.y - r.yMin) / Mathf.Max(1f, r.height) * 100f, 0f, 100f);
            return new Vector2(x, y);
        }

        /// <summary>Clamp a pitch coordinate into the zone for a position, mirrored sides included.</summary>
        private bool TryClamp(string position, Vector2 p, out Vector2 clamped)
        {
            // Without a zone, the point is returned unchanged and reported as not fitting.
            clamped = p;
            PositionZoneDto z = _data.positionZones.FirstOrDefault(q => q.code == position);
            if (z == null) return false;

            Vector2 ClampInto(float minX, float maxX) =>
                new Vector2(Mathf.Clamp(p.x, minX, maxX), Mathf.Clamp(p.y, z.minY, z.maxY));

            // The point is first clamped into the zone rectangle on its normal side.
            Vector2 best = ClampInto(z.minX, z.maxX);
            float bestDist = (best - p).magnitude;
            if (z.mirrored)
            {
                // A mirrored zone is also tried reflected across the centre line, and the closer
                // of the two clamps wins. For a zone x 10–30 and y 60–90, point (75,70) clamps to
                // (30,70), 45 away, but the reflected range 70–90 keeps (75,70) at distance 0.
                Vector2 alt = ClampInto(100f - z.maxX, 100f - z.minX);
                float altDist = (alt - p).magnitude;
                if (altDist < bestDist) { best = alt; bestDist = altDist; }
            }
            clamped = best;
            // The 16 is measured in percent units. With a zone x 10–30 and y 60–90, point (50,40)
            // clamps to (30,60), about 28.3 away, so the drop is refused.
            return bestDist <= 16f;   // close enough to snap; otherwise it goes back
        }

        private void EndDrag(Vector2 world, bool completed)
        {
            // The id is saved first because the drag state is cleared before it is used below.
            string id = _dragId;
            _dragGhost?.RemoveFromHierarchy();
            _dragGhost = null;
            _dragActive = false;
            _dragId = null;
            _lnPitch.HideZone();
            // A cancelled drag, or one with no id, plays the back sound and redraws, which
            // restores the token to its old place.
            if (!completed || id == null) { AudioManager.Play(Sfx.UiBack, 0.6f, 1f); RenderLineup(false); return; }
            AudioManager.Play(Sfx.DragDrop, 1f, 1f);

            TeamMemberDto m = Member(id);
            if (m == null) return;

            // Drop targets are tested in the order pitch, bench, table panel, so the pitch wins
            // where areas overlap.
            if (_lnPitch.worldBound.Contains(world))
            {
                Vector2 p = ToPitchPercent(world);
                // Every position has a permanent zone: a defender stays on the defensive
                // line, a forward on his side. A drop outside it is refused and snaps back.
                if (!TryClamp(m.position, p, out Vector2 best))
                {
                    PositionZoneDto z = _data.positionZones.FirstOrDefault(q => q.code == m.position);
                    Toast(m.name + " (" + m.position + ") can only play inside the " +
                          (z != null ? z.label : m.position) + " zone.");
                    ShakePitch();
                    RenderLineup(false);
                    return;
                }

                // The pitch fields at most 11. A new arrival on a full pitch is refused,
                // but moving someone who is already starting just moves him.
                bool alreadyStarting = _starters.Any(s => s.accountId == id);
                if (!alreadyStarting && _starters.Count >= MaxStarters)
                {
                    Toast("A team fields at most 11 players. Move someone to the bench first.");
                    RenderLineup(false);
                    return;
                }

                // Removing the player from the bench first keeps him out of both lists at once.
                // The stored coordinates are the clamped ones, not the raw drop point.
                _subs.Remove(id);
                LineupSlotDto slot = _starters.FirstOrDefault(s => s.accountId == id);
                if (slot == null) _starters.Add(new LineupSlotDto { accountId = id, x = best.x, y = best.y });
                else { slot.x = best.x; slot.y = best.y; }
                MarkDirty();
                return;
            }

            if (_lnBench.worldBound.Contains(world))
            {
                // The bench is capped at 5, so a full bench refuses one more instead of
                // silently dropping it. Dragging a substitute on to the bench is a move,
                // not a third entry.
                if (!_subs.Contains(id) && _subs.Count >= MaxSubs)
                {
                    Toast("The bench holds at most 5 substitutes.");
                    RenderLineup(false);
                    return;
                }
                // A starter dropped on the bench leaves the pitch, and one already on the bench is
                // not added twice.
                _starters.RemoveAll(s => s.accountId == id);
                if (!_subs.Contains(id)) _subs.Add(id);
                MarkDirty();
                return;
            }

            if (_lnTablePanel.worldBound.Contains(world))
            {
                // The single | evaluates both removals, so a player is taken out of every list he
                // is in. If neither list held him, nothing changed and the view is simply redrawn.
                if (_starters.RemoveAll(s => s.accountId == id) > 0 | _subs.Remove(id)) MarkDirty();
                else RenderLineup(false);
                return;
            }

            // Any other drop point leaves the lists untouched.
            RenderLineup(false);   // dropped somewhere invalid — snap back
        }

        /// <summary>Shake the pitch when a drop is refused, to make it unmissable.</summary>
        private void ShakePitch()
        {
            _lnPitch.AddToClassList("ln-shake");
            // The shake class is removed 260 ms later, so a repeated refusal can add it again.
            _lnPitch.schedule.Execute(() => _lnPitch.RemoveFromClassList("ln-shake")).ExecuteLater(260);
        }

        private void AutoPick()
        {
            // Only fit players are candidates.
            List<TeamMemberDto> members = Team.members.Where(m => m.injuryDays <= 0).ToList();
            var starters = new List<LineupSlotDto>();
            var used = new HashSet<string>();

            // fills = how many positions this member can take; fewer makes him the
            // better candidate.
            TeamMemberDto Pick(Func<TeamMemberDto, bool> f, Func<TeamMemberDto, int> k) =>
                members.Where(f).OrderByDescending(k).FirstOrDefault(m => !used.Contains(m.accountId));

            // 4-4-2: best GK, 4 defenders, 4 midfielders, 2 forwards.
            void Fill(string group, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    // Members listed as SUB are never picked for a line. Goalkeepers rank by
                    // overall alone; others rank by (3 − fills clamped to 1..3)·100 + overall. So
                    // fills 1 with overall 60 scores 260 and beats fills 2 with overall 90, which
                    // scores 190.
                    TeamMemberDto m = Pick(
                        x => PositionOf(x.position)?.group == group && x.position != "SUB" &&
                             !used.Contains(x.accountId),
                        x => group == "GK"
                            ? x.overall
                            : (3 - Mathf.Clamp(x.fills, 1, 3)) * 100 + x.overall);
                    // When a line runs out of candidates it stays short without error, and
                    // LineupProblem then reports the gap.
                    if (m == null) continue;
                    used.Add(m.accountId);
                    // The index within the line decides where StarterFor places the player across
                    // his zone.
                    starters.Add(StarterFor(m, i));
                }
            }
            Fill("GK", 1); Fill("DEF", 4); Fill("MID", 4); Fill("FWD", 2);
            if (starters.Count > MaxStarters) starters = starters.Take(MaxStarters).ToList();

            _starters.Clear(); _starters.AddRange(starters);
            _subs.Clear();
            // The best remaining fit players by overall fill the bench, up to MaxSubs; any others
            // are left unassigned.
            foreach (TeamMemberDto s in members.Where(m => !used.Contains(m.accountId))
                         .OrderByDescending(m => m.overall).Take(MaxSubs))
                _subs.Add(s.accountId);
            MarkDirty();
        }

        /// <summary>
        /// A starter slot inside the member's position zone: the n-th player of a line takes one of
        /// four spots across the zone, and a mirrored zone alternates sides.
        /// </summary>
        private LineupSlotDto StarterFor(TeamMemberDto m, int n)
        {
            PositionZoneDto z = _data.positionZones.FirstOrDefault(q => q.code == m.position);
            // Without a zone, the player is placed at the pitch centre.
            if (z == null) return new LineupSlotDto { accountId = m.accountId, x = 50f, y = 50f };
            // Spots sit at 1/5 to 4/5 of the zone width and repeat every four players. For a zone
            // x 20–60, n = 0, 1, 2, 3 give x = 28, 36, 44, 52.
            float x = z.minX + (z.maxX - z.minX) * (n % 4 + 1) / 5f;
            // On a mirrored zone odd indices flip sides, so in the same example n = 1 lands at 64
            // and n = 3 at 48. The y value is always the zone's vertical middle.
            if (z.mirrored && n % 2 == 1) x = 100f - x;
            return new LineupSlotDto { accountId = m.accountId, x = x, y = (z.minY + z.maxY) / 2f };
        }

        // ------------------------------------------------------------------
        // Page navigation: every sub-screen replaces the panel under the tabs;
        // BACK returns to it.
        // ------------------------------------------------------------------

        private void PushPage(VisualElement page)
        {
            // The previous page is only hidden, not removed, so PopPage can show it again with its
            // state intact.
            if (_pages.Count > 0) _pages[_pages.Count - 1].style.display = DisplayStyle.None;
            _pages.Add(page);
            page.AddToClassList("tm-view");
            page.AddToClassList("tm-view-in");
            _pageHost.Add(page);
            _pageHost.style.display = DisplayStyle.Flex;
            // The host accepts picks only while a page is open; PopPage turns this off again when
            // the stack empties.
            _pageHost.pickingMode = PickingMode.Position;
            ScrollArrows.AttachAll(page);
            // The entry class is dropped 30 ms after the page is added.
            page.schedule.Execute(() => page.RemoveFromClassList("tm-view-in")).ExecuteLater(30);
        }

        private void PopPage()
        {
            // Popping an empty stack does nothing.
            if (_pages.Count == 0) return;
            VisualElement top = _pages[_pages.Count - 1];
            _pages.RemoveAt(_pages.Count - 1);
            top.RemoveFromHierarchy();
            if (_pages.Count > 0)
                _pages[_pages.Count - 1].style.display = DisplayStyle.Flex;
            else
            {
                // When the last page closes, the host is hidden and stops taking pointer input.
                _pageHost.style.display = DisplayStyle.None;
                _pageHost.pickingMode = PickingMode.Ignore;
                // Back to a tab; with no tab behind, back means back to the Office.
                if (_profileModal == null) FireReturn();
            }
        }

        private void CloseAllPages()
        {
            // Swap the callback aside so unwinding the stack does not also exit.
            Action cb = _returnTo;
            _returnTo = null;
            while (_pages.Count > 0) PopPage();
            // The callback is restored afterwards, so a later BACK on an empty stack can still
            // exit.
            _returnTo = cb;
        }

        private VisualElement PageHeader(string kicker, string title, string sub,
            VisualElement extraRight = null)
        {
            var row = TeamUi.Div("tm-header");
            var left = TeamUi.Div("tm-page-head-left");
            // BACK pops the page stack, so each page needs only this header to return to the one
            // before.
            left.Add(TeamUi.Btn("< BACK", PopPage, "btn-ghost", "btn-sm", "tm-back"));
            var copy = TeamUi.Div();
            copy.Add(TeamUi.Text(kicker, "kicker"));
            copy.Add(TeamUi.Text(title, "dash-title"));
            if (!string.IsNullOrEmpty(sub)) copy.Add(TeamUi.Text(sub, "dash-sub"));
            left.Add(copy);
            row.Add(left);
            if (extraRight != null) row.Add(extraRight);
            return row;
        }

        // ------------------------------------------------------------------
        // TEAMS tab
        // ------------------------------------------------------------------

        private VisualElement BuildTeamsTab()
        {
            var panel = TeamUi.Div("card", "dir-root");
            var head = TeamUi.Div("card-head");
            head.Add(TeamUi.Text("ALL TEAMS", "card-label"));
            _dirSub = TeamUi.Text("", "card-hint-inline");
            head.Add(_dirSub);
            panel.Add(head);
            _dirSortChips = TeamUi.Div("tm-chip-row");
            foreach ((string key, string label) in new[]
            { ("overall", "TEAM OVERALL"), ("players", "PLAYERS"), ("name", "NAME") })
            {
                // A local copy of the key is made for the chip's click closure.
                string k = key;
                Button chip = TeamUi.Chip(label, () =>
                {
                    // A sort click redraws the directory straight away with the data it already
                    // has, then starts a reload.
                    _dirSort = k;
                    RenderDirectory();
                    LoadTeamsAsync();
                });
                // The sort key is also stored on the chip itself.
                chip.userData = key;
                _dirSortChips.Add(chip);
            }
            panel.Add(_dirSortChips);
            var thead = TeamUi.Div("dir-row", "dir-row-head");
            thead.Add(TeamUi.Text("TEAM", "dir-cell", "dir-c-team"));
            thead.Add(TeamUi.Text("LEAGUE", "dir-cell", "dir-c-league"));
            thead.Add(TeamUi.Text("PLAYERS", "dir-cell", "dir-c-players"));
            thead.Add(TeamUi.Text("CAPTAIN", "dir-cell", "dir-c-captain"));
            thead.Add(TeamUi.Text("OVR", "dir-cell", "dir-c-ovr"));
            panel.Add(thead);
            var scroll = TeamUi.Scroll("dir-scroll");
            _dirRows = TeamUi.Div();
            scroll.Add(_dirRows);
            panel.Add(scroll);
            // The flag is set only once the whole panel, including _dirRows, has been built.
            _teamsBuilt = true;
            return panel;
        }
    }
}
