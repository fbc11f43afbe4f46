/*
 * Draws a live top-down football match inside a UI Toolkit element, in two layers. The element
 * itself paints the backdrop and crowd, and a full-size child paints the pitch, players, ball,
 * officials, confetti and reaction faces. Apply and PushPose store the latest server snapshot in
 * _cur. Frame runs every 16 ms on the panel scheduler, eases _disp toward _cur (with short dead
 * reckoning unless FeedMode is set), moves the number, YOU and referee labels, and requests
 * repaints. Configure sets kit colours and shirt numbers; React, Celebrate and Shake only queue
 * effects that later frames animate and let decay.
 */
using System;
using System.Collections.Generic;
using Game.Contracts;
using EVTATRO.Client;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    // 2D top-down pitch with interpolation, crowd, reaction faces, referee signals
    // and jersey numbers aligned to slots (flag & 2 = off).
    public sealed class PitchView : VisualElement
    {
        /// <summary>
        /// Pitch length and width in metres. Snapshot coordinates use the same units and GetFrame
        /// scales them to pixels, so x runs 0..105 and y runs 0..68.
        /// </summary>
        public const float L = 105f, W = 68f;
        /// <summary>
        /// Player slots 0-10 belong to team 0 and slots 11-21 to team 1 throughout the drawing
        /// code; slots 0 and 11 are drawn in goalkeeper colours.
        /// </summary>
        const int Slots = 22;
        /// <summary>
        /// Width in metres of the run-off drawn around the field; BuildFans also uses it to push
        /// the crowd out from the lines.
        /// </summary>
        const float WalkM = 3.4f;

        public PitchView()
        {
            AddToClassList("pitch-view");
            // The element's own content is only the backdrop and the crowd, repainted at a
            // throttled rate; everything that moves each frame is drawn on _action.
            generateVisualContent += DrawBackdrop;

            // Ignoring picking keeps this overlay layer and the labels from taking pointer events
            // meant for elements underneath.
            _action = new VisualElement { pickingMode = PickingMode.Ignore };
            _action.style.position = Position.Absolute;
            _action.style.left = 0; _action.style.top = 0;
            _action.style.right = 0; _action.style.bottom = 0;
            _action.generateVisualContent += DrawAction;
            // Added before the labels, so the labels render above the action layer.
            Add(_action);

            // On resize the crowd layout is rebuilt and both layers repaint; BuildFans skips the
            // work if the size changed by less than a pixel.
            RegisterCallback<GeometryChangedEvent>(_ => { BuildFans(); Repaint(true); });
            // One pooled label per slot, hidden until UpdateLabels places it; reusing them means
            // no elements are created per frame.
            for (int i = 0; i < Slots; i++)
            {
                var l = new Label("") { pickingMode = PickingMode.Ignore };
                l.AddToClassList("pv-num");
                Add(l);
                _labels[i] = l;
                l.style.display = DisplayStyle.None;
            }
            _youLabel = new Label("YOU") { pickingMode = PickingMode.Ignore };
            _youLabel.AddToClassList("pv-you");
            _youLabel.style.display = DisplayStyle.None;
            Add(_youLabel);

            _refLabel = new Label("") { pickingMode = PickingMode.Ignore };
            _refLabel.AddToClassList("pv-ref");
            _refLabel.style.display = DisplayStyle.None;
            Add(_refLabel);

            // Default kit colours used until Configure supplies team colours; they are also the
            // fallbacks when a team colour string fails to parse.
            _c1[0] = Palette.Hex("#00E676"); _c2[0] = Color.white;
            _c1[1] = Palette.Hex("#FF5C6E"); _c2[1] = Color.white;

            // The view ticks on the panel scheduler every 16 ms while it is attached to a panel.
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                // Pausing any earlier schedule before creating a new one keeps a re-attached view
                // from running two Frame loops.
                _tick?.Pause();
                _tick = schedule.Execute(Frame).Every(16);
            });
            // Detaching stops the loop, and the next attach starts a fresh one.
            RegisterCallback<DetachFromPanelEvent>(_ => _tick?.Pause());
        }

        // Shake that decays over `seconds`.
        public void Shake(float amp, float seconds)
        {
            // A new shake replaces any running one rather than adding to it.
            _shakeAmp = amp;
            // The duration is floored at 0.1 s so the divide in Frame stays bounded, but the end
            // time uses the raw value, so a zero-second shake never shows.
            _shakeDur = Mathf.Max(0.1f, seconds);
            _shakeUntil = Time.realtimeSinceStartup + seconds;
        }
        float _shakeDur = 1f;
        float _shakeAmp, _shakeUntil;
        /// <summary>
        /// _jx and _jy are this frame's pixel jitter, added to the pitch origin by GetFrame;
        /// BuildFans subtracts them so the crowd layout does not move with the shake.
        /// </summary>
        float _jx, _jy;

        // Repaints are split by layer: the action layer repaints every frame; the crowd only
        // repaints at most ~22 Hz.
        void Repaint(bool crowdToo = false)
        {
            _action.MarkDirtyRepaint();
            float rt = Time.realtimeSinceStartup;
            // crowdToo forces the crowd repaint; it is used after a layout or configuration
            // change, where a stale crowd would be visible.
            if (crowdToo || rt - _lastCrowdPaint > 0.045f)
            {
                _lastCrowdPaint = rt;
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Pixel margins kept clear around the pitch for the crowd; GetFrame fits the 105 x 68 m
        /// field inside what remains.
        /// </summary>
        public float PadTop = 80f, PadBottom = 80f, PadSide = 72f;
        /// <summary>
        /// Team index and participant id of the current celebration, with -1 meaning none. _celebT0
        /// starts far in the past so nothing celebrates before the first Celebrate call.
        /// </summary>
        private int _celebTeam = -1, _celebPid = -1;
        private float _celebT0 = -100f;
        /// <summary>
        /// Seconds a celebration lasts, for both the bouncing players and the scorer's ring.
        /// </summary>
        const float CelebLen = 7.5f;

        readonly VisualElement _action;

        int _repaintTick;
        float _lastCrowdPaint;
        bool _builtReduced;

        Color[] _c1 = new Color[2], _c2 = new Color[2];
        /// <summary>
        /// Shirt numbers are indexed by participant id, not by slot; _slotPart maps each slot to
        /// that id.
        /// </summary>
        readonly string[] _numbers = new string[32];

        /// <summary>
        /// Both buffers share one 100-float layout: four floats per slot (x, y, vx, vy) for slots
        /// 0-21, then the ball from 88 as x, y, height and three velocities, then the referee's x
        /// and y at 94-95 and the assistants' along-line positions at 96 and 98. _cur holds the
        /// latest server data and _disp holds what is drawn.
        /// </summary>
        readonly float[] _cur = new float[100], _disp = new float[100];
        /// <summary>
        /// _arrived is when the last snapshot came in, used by Frame for dead reckoning; _speed is
        /// the playback speed multiplier sent with each state.
        /// </summary>
        float _arrived;
        float _speed = 1f;
        /// <summary>
        /// _youSlot is the slot highlighted as the local player, or -1 for none.
        /// </summary>
        int _holder = -1, _youSlot = -1;
        /// <summary>
        /// _refIcon indexes RefText and the icon switch in DrawRefIcon, with 0 meaning no signal.
        /// _refSince records when the icon last changed, so the bubble can pop in.
        /// </summary>
        int _refIcon, _refDir;
        float _refSince;
        /// <summary>
        /// Per-slot bit flags. Bit 2 hides the slot entirely; bits 1, 4, 8 and 16 each add a marker
        /// in DrawActors.
        /// </summary>
        readonly int[] _flags = new int[Slots];
        readonly int[] _slotPart = new int[Slots];
        readonly Label[] _labels = new Label[Slots];
        readonly Label _youLabel, _refLabel;
        bool _hasData;
        float _lastFrame;
        /// <summary>
        /// The index matches refIcon after clamping in Apply, so entry 0 is the empty no-signal
        /// text.
        /// </summary>
        static readonly string[] RefText =
            { "", "WHISTLE", "YELLOW CARD", "RED CARD", "OFFSIDE", "FREE KICK", "THROW-IN",
              "CORNER", "PENALTY", "GOAL KICK", "GOAL!", "SUBSTITUTION", "INJURY", "WARNING", "ADDED TIME" };
        static readonly Color[] Skins = { new(0.95f, 0.78f, 0.62f), new(0.78f, 0.58f, 0.42f), new(0.45f, 0.3f, 0.22f) };

        /// <summary>
        /// Crowd mood parsed from the server's crowd string, the team it favours, and when it last
        /// changed. DrawCrowd acts on a mood only for 14 s after that change.
        /// </summary>
        string _mood = "calm";
        int _moodTeam;
        float _moodSince;
        /// <summary>
        /// Brightness of the white overlay on the pitch. It is set to 1 on a new roar or a
        /// celebration and reduced by 0.02 per frame.
        /// </summary>
        float _goalFlash;
        // crowd groups: 0/1 = home kit colours, 2/3 = away kit colours, 4-7 = neutrals.
        // skin per fan (light/medium/dark tones).
        Fan[] _fans = Array.Empty<Fan>();
        /// <summary>
        /// Body colour per crowd group, rebuilt in BuildFans from the current kit colours. It stays
        /// null until the first build, and DrawCrowd draws nothing while it is null.
        /// </summary>
        Color[] _palette;
        /// <summary>
        /// Content size the crowd was last laid out for; zeroing it forces the next BuildFans to
        /// lay out again.
        /// </summary>
        Vector2 _fanLayoutSize;
        /// <summary>
        /// Posed fan positions, computed on each crowd paint, kept between paints and reallocated
        /// only when the fan count changes.
        /// </summary>
        float[] _px = Array.Empty<float>(), _py = Array.Empty<float>();
        /// <summary>
        /// The first Mexican wave may start 25 s after startup. Later ones are scheduled 55 to 105
        /// s apart and start only while the crowd is calm.
        /// </summary>
        float _nextWave = 25f, _waveStart = -100f;
        /// <summary>
        /// 0 when the ball is near the left goal, 1 near the right goal, -1 elsewhere. Apply sets
        /// it and FanPose reads it to excite the fans behind that goal.
        /// </summary>
        float _ballGoalX = -1f;
        public bool FeedMode;          // feed positions are shown as they arrive, without dead reckoning

        /// <summary>
        /// Queued reaction faces and particles; the preallocated capacity covers the caps kept in
        /// React and Celebrate.
        /// </summary>
        readonly List<Face> _faces = new(32);
        readonly List<Part> _parts = new(320);
        /// <summary>
        /// Shared generator for effects. BuildFans uses its own fixed-seed generator instead, so
        /// the crowd layout repeats for a given size.
        /// </summary>
        readonly System.Random _rnd = new();
        IVisualElementScheduledItem _tick;

        /// <summary>
        /// Sets kit colours and shirt numbers for a match and resets the per-match effect state and
        /// crowd layout.
        /// </summary>
        public void Configure(MatchInfoDto info)
        {
            // Each colour keeps its current value if the string is empty or invalid.
            _c1[0] = ParseColor(info.teamA.color1, _c1[0]);
            _c2[0] = ParseColor(info.teamA.color2, _c2[0]);
            _c1[1] = ParseColor(info.teamB.color1, _c1[1]);
            _c2[1] = ParseColor(info.teamB.color2, _c2[1]);
            // If the two main colours are too close by summed RGB difference, the away side
            // becomes blue. Example: (1, 0, 0) against (0.9, 0.1, 0.1) sums to 0.3, below 0.35, so
            // team 1 is recoloured.
            if (ColorDistance(_c1[0], _c1[1]) < 0.35f) _c1[1] = Palette.Hex("#3DA5FF");

            // Numbers from a previous match are cleared; ids of 32 or more are skipped because the
            // table has 32 entries.
            Array.Clear(_numbers, 0, _numbers.Length);
            foreach (var p in info.teamA.players) if (p.pid < 32) _numbers[p.pid] = p.number.ToString();
            foreach (var p in info.teamB.players) if (p.pid < 32) _numbers[p.pid] = p.number.ToString();
            // Resetting the palette, layout size, effects, celebration and data flag makes the
            // next snapshot seed _disp directly instead of easing from the old match's positions.
            _palette = null;
            _fanLayoutSize = Vector2.zero;      // force the crowd layout to rebuild
            _faces.Clear(); _parts.Clear();
            _celebT0 = -100f;
            _hasData = false;
            BuildFans();
            Repaint(true);
        }

        /// <summary>
        /// Unity's TryParseHtmlString accepts forms such as #RRGGBB and named colours; anything
        /// else yields the fallback.
        /// </summary>
        static Color ParseColor(string hex, Color fallback)
            => !string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out var c) ? c : fallback;
        static float ColorDistance(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b);

        /// <summary>
        /// Main kit colour for team 0 or team 1.
        /// </summary>
        public Color TeamColor(int team) => _c1[team];

        // Raised with the size of the ball's acceleration jump when a kick is detected.
        public event Action<float> BallKicked;
        /// <summary>
        /// Time of the last kick, used to debounce BallKicked to at most one event per 0.12 s.
        /// </summary>
        float _lastKickAt;
        /// <summary>
        /// Takes a bare 100-float pose without the extra state that Apply carries. Only a first
        /// pose seeds _disp; later poses are eased toward by Frame.
        /// </summary>
        public void PushPose(float[] snap)
        {
            // The ball's velocity (91-93) is left to Apply, which detects a kick by its change.
            Array.Copy(snap, _cur, 91);
            Array.Copy(snap, 94, _cur, 94, 6);
            if (!_hasData) { Array.Copy(snap, _disp, 100); _hasData = true; }
        }

        public void Apply(MatchStateDto s)
        {
            // A snapshot shorter than the 100-float layout is ignored whole, and the previous
            // state remains.
            if (s.snap == null || s.snap.Length < 100) return;
            if (_hasData)
            {
                // The kick test compares the new ball velocity (91-93) with the stored one.
                // Example: stored (2, 0, 0) and new (8, 3, 0) differ by sqrt(36 + 9) ≈ 6.7, above
                // 4.5, so BallKicked fires with 6.7 unless it already fired within the last 0.12
                // s.
                int bBase = 88;
                float bax = s.snap[bBase + 3] - _cur[bBase + 3], bay = s.snap[bBase + 4] - _cur[bBase + 4],
                      baz = s.snap[bBase + 5] - _cur[bBase + 5];
                float acc = Mathf.Sqrt(bax * bax + bay * bay + baz * baz);
                float rt = Time.realtimeSinceStartup;
                if (acc > 4.5f && rt - _lastKickAt > 0.12f) { _lastKickAt = rt; BallKicked?.Invoke(acc); }
            }
            // The whole snapshot replaces _cur, including the ball velocity that PushPose leaves
            // alone. The first snapshot also seeds _disp, so nothing slides in from the origin.
            Array.Copy(s.snap, _cur, 100);
            if (!_hasData) Array.Copy(s.snap, _disp, 100);
            _hasData = true;
            _youSlot = s.you != null ? s.you.slot : -1;     // -1: no YOU marker
            _arrived = Time.realtimeSinceStartup;
            _speed = s.speed;
            _holder = s.holder;
            // Flags and slot ids are copied for at most 22 entries and only as far as the incoming
            // arrays go; a null array keeps the previous values.
            if (s.flags != null) for (int i = 0; i < Slots && i < s.flags.Length; i++) _flags[i] = s.flags[i];
            if (s.slotPart != null) for (int i = 0; i < Slots && i < s.slotPart.Length; i++) _slotPart[i] = s.slotPart[i];
            // An out-of-range icon is clamped into RefText, so 99 shows the last entry. _refSince
            // resets only on a change, so repeating the same icon does not pop the bubble again.
            int ri = Mathf.Clamp(s.refIcon, 0, RefText.Length - 1);
            if (ri != _refIcon) _refSince = Time.realtimeSinceStartup;
            _refIcon = ri; _refDir = s.refDir;

            // A ball x below 24 m counts as the left goal area and above 81 m as the right.
            float bx = _cur[88];
            _ballGoalX = bx < 24f ? 0f : (bx > 81f ? 1f : -1f);

            // The crowd string is either a mood or mood:team. For example, roar:1 gives mood roar
            // and team 1. A string starting with a colon is used whole as the mood, and an
            // unparsable team stays 0.
            string mood = "calm"; int team = 0;
            if (!string.IsNullOrEmpty(s.crowd))
            {
                int c = s.crowd.IndexOf(':');
                mood = c > 0 ? s.crowd.Substring(0, c) : s.crowd;
                if (c > 0) int.TryParse(s.crowd.Substring(c + 1), out team);
            }
            // Only a change of mood or team restarts the 14 s display window, so repeating the
            // same mood does not extend it. A newly started roar also flashes the pitch.
            if (mood != _mood || team != _moodTeam)
            {
                _mood = mood; _moodTeam = team; _moodSince = Time.realtimeSinceStartup;
                if (mood == "roar") _goalFlash = 1f;
            }
        }

        // Pops reaction faces over the crowd for a match event.
        public void React(string kind, int team)
        {
            // Maps the event to a face kind for DrawFace (0 smile, 1 angry, 2 gasp, 3 sad, 4
            // dizzy, 5 neutral, 6 hurt) and to a number of faces; an unknown kind gives one
            // smiling face.
            byte skind = kind switch { "foul" => 1, "yellow" => 1, "red" => 1, "injury" => 6, "corner" => 0, "offside" => 5,
                                       "save" => 2, "woodwork" => 2, "miss" => 3, "penalty" => 2, "goal" => 4,
                                       "sub" => 0, "whistle" => 0, _ => 0 };
            int n = kind switch { "goal" => 8, "foul" => 2, "yellow" => 3, "red" => 6, "injury" => 3,
                                  "corner" or "offside" or "sub" => 2, "save" or "miss" or "whistle" => 3,
                                  "woodwork" => 5, "penalty" => 6, _ => 1 };
            // PickFan indexes _fans, so with no crowd laid out the event is dropped.
            if (_fans.Length == 0) return;
            float now = Time.realtimeSinceStartup;
            for (int i = 0; i < n; i++)
            {
                // Before each add the oldest face is removed once more than 40 are queued, which
                // keeps the list at 41 or fewer.
                if (_faces.Count > 40) _faces.RemoveAt(0);
                Fan pick = PickFan(team);                       // an event for a team lands among THAT team's fans
                byte skind2 = skind;
                if (kind == "goal" && team >= 0 && i % 3 == 2) skind2 = 0;   // a touch of satisfied smiles amid the gasps
                // Start times are 0.12 s apart, so a goal's 8 faces appear over about 0.84 s.
                // drift is a sideways wander of up to 9 px either way over the face's life.
                _faces.Add(new Face { pos = new Vector2(pick.x, pick.y), t0 = now + i * 0.12f,
                    kind = skind2, drift = ((float)_rnd.NextDouble() - 0.5f) * 18f });
            }
        }

        /// <summary>
        /// Tries up to 12 random fans for one on the requested side, then settles for any fan, so a
        /// side with few or no seats still yields a fan. A negative team accepts the first pick.
        /// _fans must be non-empty.
        /// </summary>
        Fan PickFan(int team)
        {
            // team 0 = home (groups 0/1), 1 = away (groups 2/3); pick a real fan of that side
            for (int k = 0; k < 12; k++)
            {
                var f = _fans[_rnd.Next(_fans.Length)];
                if (team < 0) return f;
                if (team == 0 && f.group < 2 || team == 1 && f.group >= 2 && f.group < 4) return f;
            }
            return _fans[_rnd.Next(_fans.Length)];
        }

        // Celebration: a confetti shower, the scoring team's players bounce.
        public void Celebrate(int team, int scorerPid, bool big)
        {
            // The start time drives JumpOffset, the scorer's ring and Frame's celebration lookup;
            // these run even when the particles below are skipped.
            _celebTeam = team; _celebPid = scorerPid; _celebT0 = Time.realtimeSinceStartup;
            _goalFlash = 1f;
            var r = contentRect;
            // Below 40 px of width the element has not been laid out, so no particles are spawned.
            if (r.width < 40f) return;
            // Confetti palette of both kit colours, white, gold and the main colour again, so the
            // main colour is picked twice as often.
            Color[] pal = { _c1[team], _c2[team], Color.white, new Color(1f, .85f, .25f), _c1[team] };
            int n = big ? 110 : 60;
            // Confetti spawns across the full width, up to 60 px above the top edge, falling at 70
            // to 190 px/s with a sideways spread of up to 35 px/s. Because the count is checked
            // before each add, the particle list never exceeds 200.
            for (int i = 0; i < n && _parts.Count < 200; i++)
                _parts.Add(new Part { pos = new Vector2(r.xMin + (float)_rnd.NextDouble() * r.width, r.yMin - (float)_rnd.NextDouble() * 60f),
                    vel = new Vector2(((float)_rnd.NextDouble() - 0.5f) * 70f, 70f + (float)_rnd.NextDouble() * 120f),
                    life = 4.2f, max = 4.2f, size = 3f + (float)_rnd.NextDouble() * 3.5f, col = pal[_rnd.Next(pal.Length)], kind = 0, set = (byte)_rnd.Next(pal.Length) });
            // coloured puffs rise over the scoring team's own supporters (PickFan needs at least one fan)
            int nf = big ? 28 : 16;
            // Puffs start at a supporter's seat and rise at 22 to 62 px/s. Their set alternates 0
            // and 1 along with the two colours, so DrawAction can batch them by set.
            for (int i = 0; i < nf && _parts.Count < 200 && _fans.Length > 0; i++)
            {
                Fan pick = PickFan(team);
                _parts.Add(new Part { pos = new Vector2(pick.x, pick.y), vel = new Vector2(((float)_rnd.NextDouble() - 0.5f) * 18f, -22f - (float)_rnd.NextDouble() * 40f),
                    life = 2.8f, max = 2.8f, size = 5f, col = (i % 2 == 0) ? _c1[team] : Color.Lerp(_c1[team], Color.white, .5f), kind = 1, set = (byte)(i % 2) });
            }
        }

        void Frame()
        {
            // Skips the whole frame, including particle ageing, until the element has real width.
            if (contentRect.width < 20f) return;                 // panel not laid out
            // _builtReduced records the setting the crowd was built with, so toggling
            // ReduceEffects forces a full rebuild.
            if (_builtReduced != UiPrefs.ReduceEffects)
            {
                _fanLayoutSize = Vector2.zero;  // reduced crowd layout: force rebuild on toggle
                BuildFans();
            }
            float now = Time.realtimeSinceStartup;
            // Clamping dt keeps a hitch (say 2 s) from advancing effects by more than 0.1 s, and
            // keeps a zero step from freezing the easing.
            float dt = Mathf.Clamp(now - _lastFrame, 0.001f, 0.1f);
            _lastFrame = now;

            UpdateParticles(dt);
            float shake = _shakeUntil - now;
            if (shake > 0f)
            {
                // Example: amp 6 over a 1 s duration with 0.5 s left gives a random offset of up
                // to 3 px on each axis this frame.
                float a = _shakeAmp * Mathf.Clamp01(shake / _shakeDur);
                _jx = ((float)_rnd.NextDouble() * 2f - 1f) * a;
                _jy = ((float)_rnd.NextDouble() * 2f - 1f) * a;
            }
            else _jx = _jy = 0f;

            // Without data only particles and shake animate; no positions are touched.
            if (!_hasData) { Repaint(); return; }

            // Dead reckoning between server ticks, capped at 0.35 s.
            float rawEl = Mathf.Min(now - _arrived, 0.35f);
            // Example: 0.1 s after the snapshot at speed 2 extrapolates 0.2 s; at speed 4 after
            // 0.2 s, the product 0.8 is capped back to 0.35.
            float el = _speed <= 6f ? rawEl * _speed : 0f;     // very fast playback: no extrapolation
            el = Mathf.Min(el, 0.35f);

            float huddlePull = 0f;
            int aimSlot = -1;
            Vector2 aim = Vector2.zero;
            float t = now - _celebT0;
            if (_celebTeam >= 0 && t < CelebLen)
            {
                for (int i = 0; i < Slots; i++) if (_slotPart[i] == _celebPid) { aimSlot = i; break; }
                if (aimSlot >= 0) { huddlePull = 0f; aim = new Vector2(_disp[aimSlot * 4], _disp[aimSlot * 4 + 1]); }
            }
            // Feed mode skips dead reckoning and easing but still runs the same flash decay, wave
            // scheduling, label update and repaint as the normal path.
            if (FeedMode)
            {
                Array.Copy(_cur, 0, _disp, 0, 100);      // the feed is already smoothed; dead-reckoning it would only lag behind
                if (_goalFlash > 0f) _goalFlash = Mathf.Max(0f, _goalFlash - 0.02f);
                if (now > _nextWave && _mood == "calm") { _waveStart = now; _nextWave = now + 55f + (float)_rnd.NextDouble() * 50f; }
                UpdateLabels();
                Repaint();
                return;
            }
            for (int i = 0; i < Slots; i++)
            {
                int b = i * 4;
                // Each player's target is the last position plus velocity times the extrapolated
                // time; x 50 m, vx 4 m/s and el 0.2 s give 50.8 m.
                float tx = _cur[b] + _cur[b + 2] * el;
                float ty = _cur[b + 1] + _cur[b + 3] * el;
                if (huddlePull > 0f && i != aimSlot)
                {
                    if (((i < 11 ? 0 : 1) == _celebTeam) && (_flags[i] & 2) == 0)
                    {
                        float ang = i * 2.399f % 6.283f, rad = 2.2f + (i % 4) * 0.9f;
                        tx = Mathf.Lerp(tx, aim.x + Mathf.Cos(ang) * rad, huddlePull);
                        ty = Mathf.Lerp(ty, aim.y + Mathf.Sin(ang) * rad, huddlePull);
                    }
                }
                if (huddlePull > 0f && i == aimSlot) { tx = aim.x; ty = aim.y; }
                // Frame-rate independent easing. At dt 0.016 s the normal rate 11 gives k = 1 -
                // e^-0.176 ≈ 0.16, so a player covers about 16% of the remaining gap each frame.
                float k = 1f - Mathf.Exp(-dt * (huddlePull > 0f ? 4.5f : 11f));
                _disp[b] = Mathf.Lerp(_disp[b], tx, k);
                _disp[b + 1] = Mathf.Lerp(_disp[b + 1], ty, k);
            }
            int bb = 88;
            // The ball is extrapolated the same way, and its height also loses 4.9 el² and is
            // floored at 0. z 1 m, vz 3 m/s and el 0.2 s give 1.404 m.
            float fbx = _cur[bb] + _cur[bb + 3] * el;
            float fby = _cur[bb + 1] + _cur[bb + 4] * el;
            float fbz = Mathf.Max(0f, _cur[bb + 2] + _cur[bb + 5] * el - 4.9f * el * el);
            // The ball eases faster than the players (k ≈ 0.34 at 16 ms) so kicks look sharp. The
            // officials use rate 6 (k ≈ 0.09) and are not extrapolated.
            float kb = 1f - Mathf.Exp(-dt * 26f);
            float kf = 1f - Mathf.Exp(-dt * 6f);
            _disp[bb] = Mathf.Lerp(_disp[bb], fbx, kb);
            _disp[bb + 1] = Mathf.Lerp(_disp[bb + 1], fby, kb);
            _disp[bb + 2] = Mathf.Lerp(_disp[bb + 2], fbz, kb);
            // referee and assistants follow more softly
            for (int i = bb + 6; i < 100; i++) _disp[i] = Mathf.Lerp(_disp[i], _cur[i], kf);

            // The flash falls by 0.02 per frame, taking about 50 frames, or 0.8 s at the 16 ms
            // tick.
            if (_goalFlash > 0f) _goalFlash = Mathf.Max(0f, _goalFlash - 0.02f);
            // A wave begins only once its scheduled time has passed while the crowd is calm; if
            // the crowd is not calm, it starts on the first calm frame after that.
            if (now > _nextWave && _mood == "calm") { _waveStart = now; _nextWave = now + 55f + (float)_rnd.NextDouble() * 50f; }
            UpdateLabels();
            Repaint();
        }

        void UpdateParticles(float dt)
        {
            // Iterates backwards so RemoveAt does not skip the next particle. Part is a struct, so
            // the modified copy has to be written back.
            for (int i = _parts.Count - 1; i >= 0; i--)
            {
                var q = _parts[i];
                q.life -= dt;
                if (q.life <= 0f) { _parts.RemoveAt(i); continue; }
                q.pos += q.vel * dt;
                if (q.kind == 0)
                {
                    q.vel.x += Mathf.Sin(q.life * 5f + i) * 40f * dt;       // paper flutter
                }
                else
                {
                    // Each frame scales a puff's velocity by 1 - 0.4 dt, which slows it by roughly
                    // a third per second as it rises.
                    q.vel *= (1f - 0.4f * dt);
                }
                _parts[i] = q;
            }
        }

        PitchFrame GetFrame()
        {
            var r = contentRect;
            // scale is pixels per metre: the smaller of the across and down fits of the padded
            // area, never below 1. A 1200 x 800 element gives min(1056/105, 640/68) = min(10.06,
            // 9.41) = 9.41, centring the pitch at ox ≈ xMin + 106 with oy = yMin + 80, plus any
            // shake.
            float scale = Mathf.Max(Mathf.Min((r.width - 2f * PadSide) / L, (r.height - PadTop - PadBottom) / W), 1f);
            return new PitchFrame { scale = scale, ox = r.xMin + (r.width - L * scale) * 0.5f + _jx, oy = r.yMin + PadTop + ((r.height - PadTop - PadBottom) - W * scale) * 0.5f + _jy };
        }

        void UpdateLabels()
        {
            var f = GetFrame();
            for (int i = 0; i < Slots; i++)
            {
                var l = _labels[i];
                // Slots with flag bit 2 hide their number. Style writes are guarded by
                // comparisons, so unchanged labels do not restyle each frame.
                if ((_flags[i] & 2) != 0) { if (l.style.display != DisplayStyle.None) l.style.display = DisplayStyle.None; continue; }
                if (l.style.display != DisplayStyle.Flex) l.style.display = DisplayStyle.Flex;
                // The number comes from the participant in the slot; an id outside the table, or
                // one with no number, shows an empty label.
                string num = _slotPart[i] >= 0 && _slotPart[i] < _numbers.Length ? _numbers[_slotPart[i]] : "";
                if (l.text != num) l.text = num ?? "";
                var p = f.P(_disp[i * 4], _disp[i * 4 + 1]);
                float jump = JumpOffset(i);
                // The label sits 10 px left of and 7 px above the player centre, and it rises with
                // the celebration bounce so it stays on the disc.
                l.style.left = p.x - 10; l.style.top = p.y - 7 - jump;
                // number colour follows the shirt: white on dark kits, dark on bright ones
                int st = i < 11 ? 0 : 1;
                Color sc = _c1[st];
                // Rec. 709 luma of the main kit colour. White gives 1.0, above 0.6, so the text is
                // dark; pure red (1, 0, 0) gives 0.21, so the text is white.
                float lum = 0.2126f * sc.r + 0.7152f * sc.g + 0.0722f * sc.b;
                l.style.color = lum > 0.6f ? new Color(0.05f, 0.08f, 0.12f) : Color.white;
            }
            // The YOU tag follows the highlighted slot unless that slot is hidden, bobbing by up
            // to 4 px.
            if (_youSlot >= 0 && (_flags[_youSlot] & 2) == 0)
            {
                var p = f.P(_disp[_youSlot * 4], _disp[_youSlot * 4 + 1]);
                _youLabel.style.display = DisplayStyle.Flex;
                _youLabel.style.left = p.x - 20; _youLabel.style.top = p.y - 44 - Mathf.Abs(Mathf.Sin(Time.realtimeSinceStartup * 4f)) * 4;
            }
            else if (_youLabel.style.display != DisplayStyle.None) _youLabel.style.display = DisplayStyle.None;

            // The signal text sits 72 px above the referee's displayed position (94-95), higher
            // than the bubble that DrawRefIcon draws.
            if (_refIcon > 0)
            {
                var p = f.P(_disp[94], _disp[95]);
                if (_refLabel.text != RefText[_refIcon]) _refLabel.text = RefText[_refIcon];
                _refLabel.style.display = DisplayStyle.Flex;
                _refLabel.style.left = p.x - 50; _refLabel.style.top = p.y - 72;
            }
            else if (_refLabel.style.display != DisplayStyle.None) _refLabel.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Bounce height in pixels for a slot. It applies only to slots of the celebrating team,
        /// only between 0.7 s and 7.5 s after Celebrate, and reaches up to 5 px; the slot index
        /// offsets each player's phase.
        /// </summary>
        float JumpOffset(int s)
        {
            float t = Time.realtimeSinceStartup - _celebT0;
            if (_celebTeam < 0 || t > CelebLen || (s < 11 ? 0 : 1) != _celebTeam || t < 0.7f) return 0f;
            return Mathf.Abs(Mathf.Sin(Time.realtimeSinceStartup * 9f + s)) * 5f;
        }

        /// <summary>
        /// Lays out the seated crowd as four bands of rows around the pitch framing. It returns
        /// early when the element is too small or when an existing layout matches the size within a
        /// pixel.
        /// </summary>
        void BuildFans()
        {
            var r = contentRect;
            if (r.width < 40f || r.height < 40f) return;
            if (Mathf.Abs(r.width - _fanLayoutSize.x) < 1f && Mathf.Abs(r.height - _fanLayoutSize.y) < 1f && _fans.Length > 0) return;
            _fanLayoutSize = new Vector2(r.width, r.height);
            // The palette is rebuilt from the current kits here; Configure zeroes the layout size
            // so that this runs again after new colours arrive.
            _builtReduced = UiPrefs.ReduceEffects;
            // each side's fans wear their own kit colours; groups 4-7 are neutral tones
            _palette = new[] { _c1[0], _c2[0], _c1[1], _c2[1], Palette.Hex("#8B9DC0"), Palette.Hex("#C9A27E"), Palette.Hex("#E7CBA9"), Palette.Hex("#5B6B8C") };

            var f = GetFrame();
            float x0 = f.ox - _jx, x1 = f.ox - _jx + L * f.scale;     // layout follows the framing; jitter never reflows the crowd
            float y0 = f.oy - _jy, y1 = f.oy - _jy + W * f.scale;
            // The crowd starts beyond the run-off plus 7 px; at scale 9.41 that is 3.4 × 9.41 + 7
            // ≈ 39 px from each line.
            float gap = WalkM * f.scale + 7f;
            var list = new List<Fan>(3600);
            // Fixed seed: the same size always gives the same seats, groups, skins and scarves.
            var rnd = new System.Random(7);

            // Lays rows of seats parallel to the segment from (ax, ay) to (bx, by), each row
            // stepping further out along (dirX, dirY) by stepAcross. Odd rows shift half a seat so
            // rows stagger. It reads gap, x0, x1 and rnd from BuildFans.
            void AddBand(float ax, float ay, float bx, float by, float stepAlong, float stepAcross, int rows, float dirX, float dirY)
            {
                float len = Mathf.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                // Each row has at least one seat; a 1000 px segment at 7.5 px steps gives 133
                // columns.
                int cols = Mathf.Max(1, (int)(len / stepAlong));
                for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    // an aisle every 15th column; reduced effects keep every other seat; a few random gaps
                    if (c % 15 == 14) continue;
                    if (_builtReduced && ((c + r) & 1) == 1) continue;
                    if (rnd.NextDouble() < 0.04) continue;
                    float t = (c + (r % 2) * 0.5f) / cols;
                    float px = ax + (bx - ax) * t + dirX * (gap + r * stepAcross);
                    float py = ay + (by - ay) * t + dirY * (gap + r * stepAcross);
                    // xn is the seat's fraction along the pitch length, clamped to 0..1 so the end
                    // stands count as fully left or fully right.
                    float nxn = Mathf.Clamp01((px - x0) / (x1 - x0));
                    // some neutrals anywhere; the rest lean to their own team's end
                    byte g;
                    // 12% of seats go to the neutral groups 4-7.
                    if (rnd.NextDouble() < 0.12) g = (byte)(4 + rnd.Next(4));
                    else
                    {
                        // The probability of a home group. It is 0.92
                        // behind the left goal, 0.08 behind the right, and linear in between; for
                        // example nxn = 0.4 gives 0.66.
                        double homeChance = nxn < 0.3f ? 0.92 : (nxn > 0.7f ? 0.08 : 0.5 + (0.5 - nxn) * 1.6);
                        // 30% of team fans take the second kit colour, group 1 or group 3.
                        g = (byte)((rnd.NextDouble() < homeChance ? 0 : 2) + (rnd.NextDouble() < 0.3 ? 1 : 0));   // home groups 0/1, away groups 2/3
                    }
                    // 6% of fans carry a scarf; phase offsets each fan's animation cycle.
                    list.Add(new Fan { x = px, y = py, phase = (float)rnd.NextDouble() * 6.28f, group = g,
                        xn = nxn, flag = (byte)(rnd.NextDouble() < 0.06 ? 1 : 0), skin = (byte)rnd.Next(3) });
                }
            }
            // Row spacing follows the pitch scale but is held between 5 and 7.5 px.
            float seg = Mathf.Clamp(f.scale * .8f, 5f, 7.5f);
            // room between pitch and panel edge decides how many rows fit on each side
            float vSideGap = y0 - contentRect.yMin - gap, vOtherGap = contentRect.yMax - y1 - gap;
            float endGapL = x0 - contentRect.xMin - gap, endGapR = contentRect.xMax - x1 - gap;
            // Rows per band fill the room between the crowd gap and the panel edge: 1 to 9 along
            // the touchlines and 1 to 12 behind the goals. With 80 px of top padding and a 39 px
            // gap, 41 / 7.5 gives 5 rows.
            int vRowsF = Mathf.Clamp((int)(vSideGap / seg), 1, 9), vRowsA = Mathf.Clamp((int)(vOtherGap / seg), 1, 9);
            int eRowsL = Mathf.Clamp((int)(endGapL / seg), 1, 12), eRowsR = Mathf.Clamp((int)(endGapR / seg), 1, 12);
            // The touchline bands extend past the pitch into the corners, inset 2 px; the end
            // bands are inset 4 px from the touchlines.
            AddBand(x0 - endGapL + 2, y0, x1 + endGapR - 2, y0, seg, seg, vRowsF, 0f, -1f);     // top touchline
            AddBand(x0 - endGapL + 2, y1, x1 + endGapR - 2, y1, seg, seg, vRowsA, 0f, 1f);      // bottom touchline
            AddBand(x0, y0 + 4, x0, y1 - 4, seg, seg, eRowsL, -1f, 0f);                         // left end
            AddBand(x1, y0 + 4, x1, y1 - 4, seg, seg, eRowsR, 1f, 0f);                          // right end
            _fans = list.ToArray();
        }

        /// <summary>
        /// Poses every fan, then draws bodies, heads, raised arms and scarves with one filled path
        /// per colour, so the number of fills stays fixed however large the crowd is.
        /// </summary>
        void DrawCrowd(Painter2D p, float t)
        {
            if (_fans.Length == 0 || _palette == null) return;
            // A mood expires after 14 s; with none active, FanPose uses the calm animations.
            bool moodActive = Time.realtimeSinceStartup - _moodSince < 14f;
            bool cheer = moodActive && _mood == "cheer", roar = moodActive && _mood == "roar", boo = moodActive && _mood == "boo",
                 anx = moodActive && _mood == "anxious", gasp = moodActive && _mood == "gasp";
            float size = Mathf.Clamp(GetFrame().scale * 0.5f, 2.6f, 4.0f);
            // Wave progress in units of 7 s. Values 0 to 1 sweep left to right, and the extra 0.25
            // holds the crest at the right end because positions are clamped to 1.
            float wp = (Time.realtimeSinceStartup - _waveStart) / 7f;
            bool waving = wp >= 0f && wp <= 1.25f;
            float rtm = Time.realtimeSinceStartup;
            // the two ends chant out of phase with each other
            float chantA = Mathf.Max(0f, (float)Math.Sin(rtm * 2.2f));
            float chantB = Mathf.Max(0f, (float)Math.Sin(rtm * 2.2f + 2.4f));
            if (_px.Length != _fans.Length) { _px = new float[_fans.Length]; _py = new float[_fans.Length]; }
            for (int i = 0; i < _fans.Length; i++)
                FanPose(_fans[i], t, size, roar, cheer, boo, anx, gasp, waving, wp, chantA, chantB, out _px[i], out _py[i]);
            // one batched path per group colour; moods tint the whole crowd
            for (int gi = 0; gi < _palette.Length; gi++)
            {
                var col = _palette[gi];
                // A boo darkens each group 30% toward deep red; a roar lightens it 15% toward
                // white.
                if (boo) col = Color.Lerp(col, new Color(.35f, .1f, .12f), .3f);
                if (roar) col = Color.Lerp(col, Color.white, .15f);
                p.fillColor = col;
                p.BeginPath();
                for (int i = 0; i < _fans.Length; i++)
                    if (_fans[i].group == gi)
                    {
                        float x = _px[i], y = _py[i];
                        // Bodies span 0.45 to 1.15 body sizes below the posed point, and the heads
                        // are drawn above them afterwards.
                        p.MoveTo(new Vector2(x, y + size * 0.45f));
                        p.LineTo(new Vector2(x + size, y + size * 0.45f));
                        p.LineTo(new Vector2(x + size, y + size * 1.15f));
                        p.LineTo(new Vector2(x, y + size * 1.15f));
                        p.ClosePath();
                    }
                p.Fill();
            }
            // heads, one tone per fan (light/medium/dark skin)
            for (int tone = 0; tone < 3; tone++)
            {
                p.fillColor = Skins[tone];
                p.BeginPath();
                for (int i = 0; i < _fans.Length; i++)
                {
                    if (_fans[i].skin != tone) continue;
                    // Heads are 55% of the body width, centred over the body.
                    float x = _px[i], y = _py[i], s = size * 0.55f;
                    p.MoveTo(new Vector2(x + size * 0.5f - s * 0.5f, y));
                    p.LineTo(new Vector2(x + size * 0.5f + s * 0.5f, y));
                    p.LineTo(new Vector2(x + size * 0.5f + s * 0.5f, y + s));
                    p.LineTo(new Vector2(x + size * 0.5f - s * 0.5f, y + s));
                    p.ClosePath();
                }
                p.Fill();
            }
            // raised arms: fans under the Mexican wave, and the celebrating side on a cheer or roar
            if (roar || cheer || waving)
            {
                p.fillColor = Skins[0];
                p.BeginPath();
                for (int i = 0; i < _fans.Length; i++)
                {
                    var fan = _fans[i];
                    bool mine = IsMine(fan);
                    // Arms go up within 0.07 of the wave crest, or for the favoured side on a
                    // cheer or roar. A roar also raises them in groups 0, 2, 4 and 6, whichever
                    // side they are on.
                    bool arms = (waving && Mathf.Abs(fan.xn - Mathf.Clamp01(wp)) < 0.07f)
                                || ((roar || cheer) && (mine || (roar && fan.group % 2 == 0)));
                    if (!arms) continue;
                    float x = _px[i], y = _py[i], s = size * 1.2f;
                    p.MoveTo(new Vector2(x - 0.6f, y)); p.LineTo(new Vector2(x + 0.5f, y));
                    p.LineTo(new Vector2(x + 0.5f, y - s)); p.LineTo(new Vector2(x - 0.6f, y - s)); p.ClosePath();
                    p.MoveTo(new Vector2(x + size - 0.5f, y)); p.LineTo(new Vector2(x + size + 0.6f, y));
                    p.LineTo(new Vector2(x + size + 0.6f, y - s)); p.LineTo(new Vector2(x + size - 0.5f, y - s)); p.ClosePath();
                }
                p.Fill();
            }
            // scarves: flag-bearers wave their team colour; on a cheer or roar only the celebrating side
            if (roar || cheer || _mood == "calm")
            {
                // Scarves show for both sides in a calm mood, only for the favoured side on a
                // cheer or roar (team clamped to 0 or 1), and not at all in other moods. They hang
                // from the fan's seat position rather than the posed one.
                int scarfTeam = (roar || cheer) ? Mathf.Clamp(_moodTeam, 0, 1) : -1;
                for (int tm = 0; tm < 2; tm++)
                {
                    if (scarfTeam >= 0 && tm != scarfTeam) continue;
                    p.fillColor = _c1[tm];
                    p.BeginPath();
                    for (int i = 0; i < _fans.Length; i++)
                    {
                        var f = _fans[i];
                        if (f.flag == 0) continue;
                        bool isHome = f.group < 2, isAway = f.group >= 2 && f.group < 4;
                        if (tm == 0 && !isHome) continue;
                        if (tm == 1 && !isAway) continue;
                        // The scarf sways by up to 2 px each way, faster during a roar.
                        float sw = Mathf.Sin(t * (roar ? 6f : 2.4f) + f.phase) * 2f;
                        float x = f.x, y = f.y - size * (roar ? 2.7f : 1.9f);
                        p.MoveTo(new Vector2(x - 3f, y));
                        p.LineTo(new Vector2(x + 8f + sw, y + 1.2f));
                        p.LineTo(new Vector2(x + 7f + sw, y + 4.4f));
                        p.LineTo(new Vector2(x - 3f, y + 3.4f));
                        p.ClosePath();
                    }
                    p.Fill();
                }
            }
        }

        /// <summary>
        /// True when the fan's group belongs to the side the current mood favours: groups 0-1 for
        /// team 0 and groups 2-3 for team 1. Neutral groups never match.
        /// </summary>
        bool IsMine(Fan fan) => (fan.group < 2 && _moodTeam == 0) || (fan.group >= 2 && fan.group < 4 && _moodTeam == 1);

        // Per-fan pose for the current crowd mood, plus calm-time chants, the Mexican wave and
        // excitement near a goal mouth.
        void FanPose(Fan fan, float t, float size, bool roar, bool cheer, bool boo, bool anx, bool gasp, bool waving, float wavePos, float chantA, float chantB, out float x, out float y)
        {
            x = fan.x; y = fan.y;
            float jump = 0f;
            bool mine = (fan.group < 2 && _moodTeam == 0) || (fan.group >= 2 && fan.group < 4 && _moodTeam == 1);
            bool home = fan.group < 2, away = fan.group >= 2 && fan.group < 4;

            // Exactly one mood branch applies, checked in the order roar, cheer, anxious, gasp,
            // boo, calm; the wave adds on top of whichever branch ran.
            if (roar)
            {
                if (mine)
                {
                    // On a roar, favoured fans bounce up to 2.6 body sizes, the other side sinks,
                    // and neutrals bounce lightly.
                    jump = Mathf.Abs(Mathf.Sin(t * 7f + fan.phase * .3f)) * size * 2.6f;
                }
                else if (home || away)
                {
                    y += size * .3f;                                    // the other side slumps
                }
                else jump = Mathf.Abs(Mathf.Sin(t * 5f + fan.phase)) * size * .8f;
            }
            else if (cheer)
            {
                jump = Mathf.Abs(Mathf.Sin(t * 5f + fan.phase * .4f)) * size * (mine ? 1.6f : .7f);
            }
            else if (anx)
            {
                x += Mathf.Sin(t * 20f + fan.phase) * .7f;              // nervous fidgeting
            }
            else if (gasp)
            {
                jump = Mathf.Abs(Mathf.Sin(t * 11f + fan.phase)) * size * .6f;
            }
            else if (boo)
            {
                y += Mathf.Abs(Mathf.Sin(t * 3f + fan.phase)) * 1.2f;
                x += Mathf.Sin(t * 2.2f + fan.phase) * .8f;
            }
            else
            {
                // Calm gives a small idle sway plus a squared-sine chant bob. The bob is gated by
                // each end's chant, so home fans bob while chantA is positive and away fans while
                // chantB is.
                jump = Mathf.Sin(t * 1.4f + fan.phase) * .3f;
                // each end bobs to its own chant
                if (home) jump += chantA * size * .7f * Mathf.Sin(t * 5f + fan.phase * .15f) * Mathf.Sin(t * 5f + fan.phase * .15f);
                if (away) jump += chantB * size * .7f * Mathf.Sin(t * 5f + fan.phase * .15f) * Mathf.Sin(t * 5f + fan.phase * .15f);
                // With the ball near a goal, fans in the 28% of the length behind that goal also
                // jump; for the left goal that is xn below 0.28.
                if (_ballGoalX >= 0f && ((_ballGoalX < .5f ? 1f - fan.xn : fan.xn) > .72f))
                    jump += Mathf.Abs(Mathf.Sin(t * 8f + fan.phase)) * size * .9f;
            }
            // the Mexican wave sweeping along the crowd
            if (waving && Mathf.Abs(fan.xn - Mathf.Clamp01(wavePos)) < .07f)
                jump += size * 1.4f * (1f - Mathf.Abs(fan.xn - Mathf.Clamp01(wavePos)) / .07f);
            // The wave adds up to 1.4 body sizes at its crest, falling linearly to 0 at a distance
            // of 0.07. Positions are screen pixels, so raising a fan subtracts from y.
            y -= jump;
        }

        // ---- reaction face: 0 smile, 1 angry, 2 gasp, 3 sad, 4 dizzy, 6 hurt, others neutral
        void DrawFace(Painter2D p, Vector2 c, float r, byte kind)
        {
            // Angry faces get an orange fill and all others a shared yellow. A dark disc offset by
            // (1, 1.5) px is drawn first as a shadow.
            Color custard = kind == 1 ? new Color(1f, .55f, .35f) : new Color(1f, .82f, .25f);
            p.fillColor = new Color(0,0,0,.35f); Disc(p, c + new Vector2(1, 1.5f), r);
            p.fillColor = custard; Disc(p, c, r);
            Color dark = new Color(.25f, .13f, .05f);
            p.fillColor = dark; p.strokeColor = dark; p.lineWidth = Mathf.Max(1.2f, r * .14f);
            // Eye offsets scale with the radius: each eye sits 0.38 r to the side and 0.2 r above
            // the centre.
            float er = r * .38f, ey = -r * .20f;
            switch (kind)
            {
                case 0:     // smile
                    Disc(p, c + new Vector2(-er, ey), r * .13f);
                    Disc(p, c + new Vector2(er, ey), r * .13f);
                    // In screen coordinates y grows downward, so the arc from 25 to 155 degrees is
                    // the lower part of the circle and curves as a smile.
                    p.BeginPath(); p.Arc(c + new Vector2(0, r * .1f), r * .5f, Angle.Degrees(25), Angle.Degrees(155)); p.Stroke();
                    break;
                case 4:     // dizzy: crosses for eyes, open mouth
                    p.BeginPath();
                    p.MoveTo(c + new Vector2(-er - 2, ey)); p.LineTo(c + new Vector2(-er + 2, ey));
                    p.MoveTo(c + new Vector2(-er, ey - 2)); p.LineTo(c + new Vector2(-er, ey + 2));
                    p.MoveTo(c + new Vector2(er - 2, ey)); p.LineTo(c + new Vector2(er + 2, ey));
                    p.MoveTo(c + new Vector2(er, ey - 2)); p.LineTo(c + new Vector2(er, ey + 2));
                    p.Stroke();
                    p.fillColor = new Color(.45f, .1f, .1f);
                    p.BeginPath(); p.Arc(c + new Vector2(0, r * .05f), r * .58f, Angle.Degrees(10), Angle.Degrees(170));
                    p.ClosePath(); p.Fill();
                    break;
                case 1:     // groan: angry brows
                    Disc(p, c + new Vector2(-er, ey + 1), r * .12f);
                    Disc(p, c + new Vector2(er, ey + 1), r * .12f);
                    p.BeginPath(); p.MoveTo(c + new Vector2(-er - 3, ey - 4)); p.LineTo(c + new Vector2(-er + 3, ey - 1)); p.Stroke();
                    p.BeginPath(); p.MoveTo(c + new Vector2(er + 3, ey - 4)); p.LineTo(c + new Vector2(er - 3, ey - 1)); p.Stroke();
                    // The arc from 205 to 335 degrees is the upper part of a circle centred low on
                    // the face, so the mouth curves down.
                    p.BeginPath(); p.Arc(c + new Vector2(0, r * .75f), r * .45f, Angle.Degrees(205), Angle.Degrees(335)); p.Stroke();
                    break;
                case 2:     // gasp: wide eyes, round mouth
                case 6:     // hurt: the gasp face with a red cross
                    Disc(p, c + new Vector2(-er, ey), r * .16f);
                    Disc(p, c + new Vector2(er, ey), r * .16f);
                    Disc(p, c + new Vector2(0, r * .42f), r * .2f);
                    if (kind == 6)
                    {
                        p.fillColor = new Color(1f, .15f, .2f);
                        // The cross sits at the face's upper right and spans about half the
                        // radius.
                        float k = r * .5f, cx = c.x + r * .75f, cy = c.y - r * .75f;
                        Quad(p, cx - k * .2f, cy - k * .6f, k * .4f, k * 1.2f, true);
                        Quad(p, cx - k * .6f, cy - k * .2f, k * 1.2f, k * .4f, true);
                    }
                    break;
                case 3:     // sad
                    Disc(p, c + new Vector2(-er, ey), r * .12f);
                    Disc(p, c + new Vector2(er, ey), r * .12f);
                    p.BeginPath(); p.Arc(c + new Vector2(0, r * .7f), r * .42f, Angle.Degrees(205), Angle.Degrees(335)); p.Stroke();
                    break;
                default:
                    Disc(p, c + new Vector2(-er, ey), r * .12f);
                    Disc(p, c + new Vector2(er, ey), r * .12f);
                    p.BeginPath(); p.MoveTo(c + new Vector2(-r * .35f, r * .45f)); p.LineTo(c + new Vector2(r * .35f, r * .45f)); p.Stroke();
                    break;
            }
        }

        /// <summary>
        /// Ages and draws the queued faces, removing each after 2.6 s. Faces with a future start
        /// time are kept but not drawn yet.
        /// </summary>
        void DrawFaces(Painter2D p, float now)
        {
            for (int i = _faces.Count - 1; i >= 0; i--)
            {
                var q = _faces[i];
                float t = now - q.t0;
                if (t > 2.6f) { _faces.RemoveAt(i); continue; }
                if (t < 0f) continue;
                // pop grows from 0 to 1 over 0.25 s, fade falls from 1 to 0 between 1.9 and 2.6 s,
                // and the face rises 20 px per second.
                float pop = t < 0.25f ? t / 0.25f : 1f;
                float fade = t > 1.9f ? 1f - (t - 1.9f) / 0.7f : 1f;
                var pos = q.pos + new Vector2(q.drift * (t / 2.6f), -t * 20f);
                // Once popped the radius is 13 px, scaled by fade + 0.1, so a face at 2.6 s still
                // has a radius of 1.3 px and is drawn.
                float r = (9f + 4f * Mathf.Sin(pop * 1.57f)) * pop * Mathf.Clamp01(fade + 0.1f);
                if (r > .5f) DrawFace(p, pos, r, q.kind);
            }
        }

        // ---- drawing ----------------------------------------------------------

        static void Quad(Painter2D p, float x, float y, float w, float h, bool fill)
        {
            // Axis-aligned rectangle path, filled or stroked with the painter's current colour and
            // line width.
            p.BeginPath();
            p.MoveTo(new Vector2(x, y)); p.LineTo(new Vector2(x + w, y));
            p.LineTo(new Vector2(x + w, y + h)); p.LineTo(new Vector2(x, y + h));
            p.ClosePath();
            if (fill) p.Fill(); else p.Stroke();
        }

        /// <summary>
        /// Thirteen points on the unit circle at 30-degree steps; the last point equals the first.
        /// </summary>
        static readonly Vector2[] Unit = MakeUnit();

        static Vector2[] MakeUnit()
        {
            var p = new Vector2[13];
            for (int i = 0; i < 13; i++) p[i] = new Vector2(Mathf.Cos(i * Mathf.PI * 2f / 12f), Mathf.Sin(i * Mathf.PI * 2f / 12f));
            return p;
        }

        static void Disc(Painter2D p, Vector2 c, float r)
        {
            p.BeginPath();
            // Below a 9 px radius a 12-sided polygon is used, which looks round at that size.
            if (r < 9f)
            {
                // small discs: a 12-gon instead of an arc
                const int segs = 12;
                p.MoveTo(c + Unit[0] * r);
                for (int s = 1; s < segs; s++) p.LineTo(c + Unit[s] * r);
                p.ClosePath();
            }
            else p.Arc(c, r, Angle.Degrees(0), Angle.Degrees(360));
            p.Fill();
        }

        /// <summary>
        /// Maps pitch metres to panel pixels as origin plus metres times scale.
        /// </summary>
        struct PitchFrame { public float scale, ox, oy; public Vector2 P(float x, float y) => new Vector2(ox + x * scale, oy + y * scale); }
        /// <summary>
        /// t0 can lie in the future for staggered faces.
        /// </summary>
        private struct Face { public Vector2 pos; public float t0; public byte kind; public float drift; }
        private struct Fan { public float x, y, phase; public byte group, flag, skin; public float xn; }  // flag: scarf-bearer; skin: light/medium/dark tone; xn: normalised position along the pitch length
        /// <summary>
        /// kind 0 is confetti and kind 1 a puff; set groups particles into draw batches; max is the
        /// starting life, used to grow puffs as they age.
        /// </summary>
        private struct Part { public Vector2 pos, vel; public float life, max, size; public Color col; public byte kind, set; }
        /// <summary>
        /// Paints the element's own content, a dark fill and the crowd, and runs only when the
        /// element is marked dirty, which Repaint throttles.
        /// </summary>
        void DrawBackdrop(MeshGenerationContext mgc)
        {
            var r = contentRect;
            if (r.width < 40f || r.height < 40f) return;
            var p = mgc.painter2D;
            float now = Time.realtimeSinceStartup;
            p.lineJoin = LineJoin.Round;

            p.fillColor = new Color(0.085f, 0.105f, 0.16f);     // base backdrop behind the crowd
            Quad(p, r.xMin, r.yMin, r.width, r.height, true);

            var f = GetFrame();
            DrawCrowd(p, now);
        }

        /// <summary>
        /// Paints the child layer each frame in order: run-off, stripes, flash, markings, actors,
        /// particles and faces, so later items cover earlier ones.
        /// </summary>
        void DrawAction(MeshGenerationContext mgc)
        {
            var r = contentRect;
            if (r.width < 40f || r.height < 40f) return;
            var p = mgc.painter2D;
            float now = Time.realtimeSinceStartup;
            p.lineJoin = LineJoin.Round;

            var f = GetFrame();
            float left = f.ox, top = f.oy;
            float w = L * f.scale, h = W * f.scale;
            float margin = WalkM * f.scale;

            // surround: apron and grass run-off around the field of play
            p.fillColor = new Color(.10f, .115f, .15f);
            // Three nested rectangles, from 5 px outside the run-off inward, give a layered
            // surround.
            Quad(p, left - margin - 5, top - margin - 5, w + 2 * margin + 10, h + 2 * margin + 10, true);
            p.fillColor = new Color(.055f, .2f, .12f);
            Quad(p, left - margin, top - margin, w + 2 * margin, h + 2 * margin, true);
            p.fillColor = new Color(.07f, .20f, .16f);
            Quad(p, left - margin * 0.5f, top - margin * 0.5f, w + margin, h + margin, true);
            // border strips around the surround
            p.fillColor = new Color(.12f, .16f, .26f);
            Quad(p, left - margin - 5, top - margin - 5, w + 2 * margin + 10, 4, true);
            Quad(p, left - margin - 5, top + h + margin + 1, w + 2 * margin + 10, 4, true);
            Quad(p, left - margin - 5, top - margin - 5, 4, h + 2 * margin + 10, true);
            Quad(p, left + w + margin + 1, top - margin - 5, 4, h + 2 * margin + 10, true);
            // Each stripe is widened by half a pixel so neighbouring stripes overlap and no seam
            // shows.
            int gstripes = 14; float sw = w / gstripes;
            for (int si = 0; si < gstripes; si++)
            {
                p.fillColor = (si % 2 == 0) ? new Color(.045f, .205f, .13f) : new Color(.06f, .24f, .15f);
                Quad(p, left + si * sw, top, sw + .5f, h, true);
            }
            // The flash alpha is at most 0.1 and falls with _goalFlash.
            if (_goalFlash > 0f) { p.fillColor = new Color(1f, 1f, 1f, 0.1f * _goalFlash); Quad(p, left, top, w, h, true); }

            // lines
            p.strokeColor = new Color(1f, 1f, 1f, .62f);
            p.lineWidth = Mathf.Max(1.2f, f.scale * .14f);
            Quad(p, left, top, w, h, false);
            p.BeginPath();
            p.MoveTo(new Vector2(left + w / 2, top)); p.LineTo(new Vector2(left + w / 2, top + h));
            p.Stroke();
            p.BeginPath();
            // Centre circle radius of 9.15 m in pitch units.
            p.Arc(new Vector2(left + w / 2, top + h / 2), 9.15f * f.scale, Angle.Degrees(0), Angle.Degrees(360));
            p.Stroke();
            p.fillColor = new Color(1f, 1f, 1f, .7f);
            Disc(p, new Vector2(left + w / 2, top + h / 2), Mathf.Max(1.6f, f.scale * .22f));
            for (int e = 0; e < 2; e++)
            {
                float sign = e == 0 ? 1f : -1f;
                float lx = e == 0 ? left : left + w;
                // The penalty area starts 13.84 m from the top and spans 40.32 m, which centres it
                // on the 68 m width; the goal area likewise, since 24.84 + 18.32 + 24.84 = 68.
                float boxT = top + 13.84f * f.scale, boxH = 40.32f * f.scale, boxD = 16.5f * f.scale;
                Quad(p, e == 0 ? lx : lx - boxD, boxT, boxD, boxH, false);
                float sixT = top + 24.84f * f.scale, sixH = 18.32f * f.scale, sixD = 5.5f * f.scale;
                Quad(p, e == 0 ? lx : lx - sixD, sixT, sixD, sixH, false);
                var spot = new Vector2(lx + sign * 11f * f.scale, top + h / 2);
                Disc(p, spot, Mathf.Max(1.4f, f.scale * .18f));
                p.BeginPath();
                // The arc is the part of the 9.15 m circle around the spot, 11 m out, that lies
                // beyond the 16.5 m box: cos 53° × 9.15 ≈ 5.5 and 11 + 5.5 = 16.5. At the right
                // end the same span is turned 180°.
                float a = e == 0 ? -53f : 127f, b = e == 0 ? 53f : 233f;
                p.Arc(spot, 9.15f * f.scale, Angle.Degrees(a), Angle.Degrees(b));
                p.Stroke();
                // goal: the 7.32 m mouth with a net behind the line
                float gH = 7.32f * f.scale, gD = Mathf.Max(5f, f.scale * 1.8f);
                p.strokeColor = new Color(1f, 1f, 1f, .9f);
                Quad(p, e == 0 ? lx - gD : lx, top + h / 2 - gH / 2, gD, gH, false);
                p.strokeColor = new Color(1f, 1f, 1f, .62f);
            }
            float corner = Mathf.Max(3f, f.scale * 1.0f);
            foreach (Vector2 cp in new[] { new Vector2(left, top), new Vector2(left + w, top), new Vector2(left, top + h), new Vector2(left + w, top + h) })
            {
                p.BeginPath(); p.Arc(cp, corner, Angle.Degrees(0), Angle.Degrees(360)); p.Stroke();
            }

            if (_hasData) DrawActors(p, f, now);
            if (_parts.Count > 0)
            {
                // Confetti is batched into up to five fills by set; each batch takes the colour of
                // the first particle found in that set.
                for (int set = 0; set < 5; set++)
                {
                    bool any = false;
                    for (int i = 0; i < _parts.Count; i++)
                    {
                        var q = _parts[i];
                        if (q.kind != 0 || q.set != set) continue;
                        if (!any) { p.fillColor = q.col; p.BeginPath(); any = true; }
                        // Width flutters between half and full size, like tumbling paper.
                        float wig = q.size * (0.5f + 0.5f * Mathf.Abs(Mathf.Sin(q.life * 9f + i)));
                        p.MoveTo(q.pos);
                        p.LineTo(new Vector2(q.pos.x + wig, q.pos.y));
                        p.LineTo(new Vector2(q.pos.x + wig, q.pos.y + q.size));
                        p.LineTo(new Vector2(q.pos.x, q.pos.y + q.size));
                        p.ClosePath();
                    }
                    if (any) p.Fill();
                }
                for (int set = 0; set < 2; set++)
                {
                    bool any = false;
                    for (int i = 0; i < _parts.Count; i++)
                    {
                        var q = _parts[i];
                        if (q.kind != 1 || q.set != set) continue;
                        // Puffs grow as they age, with a as the remaining fraction of life: a
                        // size-5 puff spans ±5 px at birth and ±16 px at the end, at a fixed 0.45
                        // alpha.
                        float a = Mathf.Clamp01(q.life / q.max);
                        float dd = q.size * (1f + (1f - a) * 2.2f);
                        if (!any) { var c = q.col; p.fillColor = new Color(c.r, c.g, c.b, 0.45f); p.BeginPath(); any = true; }
                        p.MoveTo(new Vector2(q.pos.x - dd, q.pos.y - dd));
                        p.LineTo(new Vector2(q.pos.x + dd, q.pos.y - dd));
                        p.LineTo(new Vector2(q.pos.x + dd, q.pos.y + dd));
                        p.LineTo(new Vector2(q.pos.x - dd, q.pos.y + dd));
                        p.ClosePath();
                    }
                    if (any) p.Fill();
                }
            }

            DrawFaces(p, now);

        }

        /// <summary>
        /// Filled arrow centred on c, pointing right for dir ≥ 0 and left otherwise; len is the
        /// half-length to the tip, with a 6 px head.
        /// </summary>
        static void Arrow(Painter2D p, Vector2 c, int dir, Color col, float len = 11f)
        {
            float sgn = dir >= 0 ? 1f : -1f;
            p.fillColor = col;
            p.BeginPath();
            p.MoveTo(c + new Vector2(-sgn * len, -2.5f)); p.LineTo(c + new Vector2(sgn * (len - 6), -2.5f));
            p.LineTo(c + new Vector2(sgn * (len - 6), -7f)); p.LineTo(c + new Vector2(sgn * len, 0));
            p.LineTo(c + new Vector2(sgn * (len - 6), 7f)); p.LineTo(c + new Vector2(sgn * (len - 6), 2.5f));
            p.LineTo(c + new Vector2(-sgn * len, 2.5f));
            p.ClosePath();
            p.Fill();
        }

        /// <summary>
        /// Draws the signal bubble above the referee's displayed position; pr is the player radius,
        /// so the bubble clears the referee's disc.
        /// </summary>
        void DrawRefIcon(Painter2D p, PitchFrame f, float pr, float t)
        {
            if (_refIcon <= 0) return;
            int b = 88;
            var r = f.P(_disp[b + 6], _disp[b + 7]);
            // The bubble grows from 60% to full size over 0.18 s after the icon changes.
            float pop = Mathf.Clamp01((t - _refSince) / 0.18f);
            float s = 0.6f + 0.4f * Mathf.Sin(pop * 1.5708f);
            var c = r + new Vector2(0f, -pr - 24f);
            // A direction of 0 counts as positive, so direction-less arrows point right.
            int ed = _refDir == 0 ? 1 : _refDir;
            p.fillColor = new Color(.04f, .07f, .13f, 0.92f);
            float w = 44f * s, h = 32f * s;
            Quad(p, c.x - w / 2, c.y - h / 2, w, h, true);
            p.BeginPath();
            p.MoveTo(new Vector2(c.x - 5, c.y + h / 2)); p.LineTo(new Vector2(c.x + 5, c.y + h / 2));
            p.LineTo(new Vector2(c.x, c.y + h / 2 + 6)); p.ClosePath();
            p.Fill();
            p.strokeColor = new Color(1, 1, 1, .85f); p.lineWidth = 1.5f;
            Quad(p, c.x - w / 2, c.y - h / 2, w, h, false);

            var ink = new Color(.96f, .97f, 1f);
            var gold = new Color(1f, .85f, .2f);
            var pitch = new Color(.04f, .07f, .13f);
            switch (_refIcon)
            {
                case 1:     // whistle: round bowl, dot, mouthpiece trailing right, sound arcs
                    p.fillColor = new Color(.85f, .88f, .95f);
                    Disc(p, c + new Vector2(-3, 3), 7f);
                    Quad(p, c.x + 2, c.y - 4, 11, 6, true);
                    p.fillColor = pitch;
                    Disc(p, c + new Vector2(-3, 3), 2.6f);
                    p.strokeColor = gold; p.lineWidth = 1.6f;
                    p.BeginPath(); p.Arc(c + new Vector2(13, -1), 4f, Angle.Degrees(-50), Angle.Degrees(50)); p.Stroke();
                    p.BeginPath(); p.Arc(c + new Vector2(13, -1), 8f, Angle.Degrees(-45), Angle.Degrees(45)); p.Stroke();
                    break;
                case 2:     // yellow card: a bare rectangle
                    p.fillColor = new Color(1f, .85f, .1f);
                    Quad(p, c.x - 6, c.y - 9, 12, 18, true);
                    break;
                case 3:     // red card
                    p.fillColor = new Color(1f, .15f, .2f);
                    Quad(p, c.x - 6, c.y - 9, 12, 18, true);
                    break;
                case 4:     // offside: flag + post
                    p.fillColor = ink;
                    Quad(p, c.x - 8, c.y - 10, 2.4f, 20, true);
                    p.fillColor = gold;
                    Quad(p, c.x - 6, c.y - 10, 14, 9, true);
                    p.fillColor = new Color(.9f, .1f, .15f);
                    Quad(p, c.x - 6, c.y - 1, 14, 3, true);
                    break;
                case 5:     // free kick: ball + direction
                    p.fillColor = ink;
                    Disc(p, c + new Vector2(-12f * Mathf.Sign(ed), 5), 3.4f);
                    Arrow(p, c + new Vector2(2f * Mathf.Sign(ed), -2), ed, gold, 11);
                    break;
                case 6:     // throw-in: ball overhead + direction
                    p.fillColor = ink;
                    Disc(p, c + new Vector2(0, -8), 4f);
                    Arrow(p, c + new Vector2(0, 4), ed, gold, 11);
                    break;
                case 7:     // corner: flag + arc
                    p.fillColor = ink;
                    Quad(p, c.x - 5, c.y - 11, 2.4f, 22, true);
                    p.fillColor = new Color(1f, .35f, .35f);
                    p.BeginPath();
                    p.MoveTo(new Vector2(c.x - 3, c.y - 11)); p.LineTo(new Vector2(c.x + 9, c.y - 6));
                    p.LineTo(new Vector2(c.x - 3, c.y - 1)); p.ClosePath();
                    p.Fill();
                    p.strokeColor = ink; p.lineWidth = 1.5f;
                    p.BeginPath(); p.Arc(c + new Vector2(-5, 11), 8f, Angle.Degrees(-90), Angle.Degrees(0)); p.Stroke();
                    break;
                case 8:     // penalty: spot + arc + shot
                    p.strokeColor = ink; p.lineWidth = 1.6f;
                    p.BeginPath(); p.Arc(c + new Vector2(-8, 0), 8f, Angle.Degrees(0), Angle.Degrees(360)); p.Stroke();
                    p.fillColor = ink; Disc(p, c + new Vector2(-8, 0), 2.6f);
                    Arrow(p, c + new Vector2(9, 0), ed, gold, 7);
                    break;
                case 9:     // goal kick: box + shot
                    p.strokeColor = ink; p.lineWidth = 1.6f;
                    Quad(p, c.x - 12, c.y - 7, 7, 14, false);
                    Arrow(p, c + new Vector2(4, 0), ed, gold, 9);
                    break;
                case 10:    // GOAL: ball + pole
                    p.strokeColor = gold; p.lineWidth = 2f;
                    p.BeginPath(); p.Arc(c, 8f, Angle.Degrees(0), Angle.Degrees(360)); p.Stroke();
                    p.BeginPath(); p.MoveTo(c + new Vector2(0, -11)); p.LineTo(c + new Vector2(0, 11)); p.Stroke();
                    break;
                case 11:    // substitution: in/out pair
                    Arrow(p, c + new Vector2(0, -5), 1, new Color(.2f, .9f, .5f), 9);
                    Arrow(p, c + new Vector2(0, 6), -1, new Color(1f, .35f, .4f), 9);
                    break;
                case 12:    // injury: cross
                    p.fillColor = ink;
                    Quad(p, c.x - 10, c.y - 10, 20, 20, true);
                    p.fillColor = new Color(.9f, .1f, .15f);
                    Quad(p, c.x - 2.6f, c.y - 8, 5.2f, 16, true);
                    Quad(p, c.x - 8, c.y - 2.6f, 16, 5.2f, true);
                    break;
                case 13:    // warning: triangle + exclamation mark
                    p.fillColor = new Color(1f, .62f, .2f);
                    p.BeginPath();
                    p.MoveTo(c + new Vector2(0, -11)); p.LineTo(c + new Vector2(11, 9)); p.LineTo(c + new Vector2(-11, 9));
                    p.ClosePath();
                    p.Fill();
                    p.fillColor = new Color(.1f, .06f, .02f);
                    Quad(p, c.x - 1.3f, c.y - 4, 2.6f, 8, true);
                    Disc(p, c + new Vector2(0, 6.5f), 1.6f);
                    break;
                default:    // added time: board with a plus
                    p.fillColor = ink;
                    Quad(p, c.x - 11, c.y - 8, 22, 16, true);
                    p.fillColor = pitch;
                    Quad(p, c.x - 1.5f, c.y - 5, 3, 10, true);
                    Quad(p, c.x - 5, c.y - 1.5f, 10, 3, true);
                    break;
            }

            // offside: the assistant nearer the ball raises a flag on their touchline
            if (_refIcon == 4)
            {
                // The flagging assistant is whichever along-line position (96 or 98) is closer to
                // the ball's x; on a tie it is the top one.
                float a = _disp[b];
                int side = Mathf.Abs(_disp[b + 8] - a) <= Mathf.Abs(_disp[b + 10] - a) ? 0 : 1;
                // Assistants are drawn 1.7 m outside each edge of the 0..68 m width.
                float ly = side == 0 ? -1.7f : 69.7f;
                var wp = f.P(_disp[b + 8 + side * 2], ly);
                float tr = Mathf.Sin(t * 10f) * 1.5f;
                p.fillColor = gold;
                Quad(p, wp.x + tr, wp.y - 18, 13, 8, true);
                p.fillColor = new Color(.9f, .1f, .15f);
                Quad(p, wp.x + tr, wp.y - 14, 13, 3, true);
            }
        }

        void DrawActors(Painter2D p, PitchFrame f, float t)
        {
            // Player disc radius in pixels, at least 5.5.
            float ar = Mathf.Max(5.5f, f.scale * .95f);
            float ct = t - _celebT0;
            for (int i = 0; i < Slots; i++)
            {
                if ((_flags[i] & 2) != 0) continue;
                var q = f.P(_disp[i * 4], _disp[i * 4 + 1]);
                int team = i < 11 ? 0 : 1;
                // Keepers get fixed gold and dark colours instead of the kit.
                bool gk = i == 0 || i == 11;
                float jump = JumpOffset(i);

                // drop shadow stays on the ground while the player jumps
                p.fillColor = new Color(0, 0, 0, .28f);
                Disc(p, q + new Vector2(1.5f, 2), ar);
                q.y -= jump;
                if ((_flags[i] & 16) != 0)
                {
                    // The trail uses the raw server velocity from _cur and points 2.4 radii behind
                    // the motion; near-zero speeds draw no trail.
                    float vx = _cur[i * 4 + 2], vy = _cur[i * 4 + 3];
                    float len = Mathf.Sqrt(vx * vx + vy * vy);
                    if (len > .1f)
                    {
                        p.strokeColor = new Color(1, 1, 1, .22f); p.lineWidth = ar * .9f;
                        p.BeginPath(); p.MoveTo(q);
                        p.LineTo(q - new Vector2(vx / len, vy / len) * ar * 2.4f);
                        p.Stroke();
                    }
                }
                // The outer disc uses the second kit colour and the inner disc, at 82% radius, the
                // main colour, leaving a rim.
                p.fillColor = gk ? new Color(.96f, .77f, .32f) : _c2[team];
                Disc(p, q, ar);
                p.fillColor = gk ? new Color(.12f, .13f, .18f) : _c1[team];
                Disc(p, q, ar * .82f);

                // The halo's alpha and size pulse together; the pointer triangle bobs the same way
                // as the YOU label.
                if (i == _youSlot)
                {
                    // highlight for your own player: pulsing halo, rings and a pointer
                    float pulse = 0.5f + 0.5f * Mathf.Sin(t * 5f);
                    p.fillColor = new Color(.1f, .9f, 1f, 0.14f + 0.1f * pulse);
                    Disc(p, q, ar * (2.5f + .35f * pulse));
                    p.strokeColor = new Color(.1f, .95f, 1f, .95f); p.lineWidth = 2.4f;
                    p.BeginPath(); p.Arc(q, ar + 5f + pulse * 2.5f, Angle.Degrees(0), Angle.Degrees(360)); p.Stroke();
                    p.strokeColor = new Color(1, 1, 1, .9f); p.lineWidth = 1.4f;
                    p.BeginPath(); p.Arc(q, ar + 1.8f, Angle.Degrees(0), Angle.Degrees(360)); p.Stroke();
                    float ty = q.y - ar - 9 - Mathf.Abs(Mathf.Sin(t * 4f)) * 4;
                    p.fillColor = new Color(.1f, .95f, 1f);
                    p.BeginPath(); p.MoveTo(new Vector2(q.x - 6, ty - 8)); p.LineTo(new Vector2(q.x + 6, ty - 8)); p.LineTo(new Vector2(q.x, ty)); p.ClosePath(); p.Fill();
                }
                // Flag bit 1 adds a pulsing yellow ring; bits 4 and 8 add a red dot at the upper
                // right and a small yellow rectangle at the upper left.
                if ((_flags[i] & 1) != 0)
                {
                    p.strokeColor = new Color(1, .95f, .4f, .95f); p.lineWidth = 2f;
                    p.BeginPath();
                    p.Arc(q, ar + 3f + Mathf.Sin(t * 8f) * 1.2f, Angle.Degrees(0), Angle.Degrees(360));
                    p.Stroke();
                }
                // celebratory ring (all through the scoring moment)
                if (_celebTeam >= 0 && ct >= 0f && ct < CelebLen && _slotPart[i] == _celebPid)
                {
                    // The scorer's ring grows by 14 px each second and then restarts, fading out
                    // over the final second of the celebration.
                    p.strokeColor = new Color(1f, .9f, .3f, .9f * Mathf.Clamp01((CelebLen - ct) / 1f));
                    p.lineWidth = 2.5f;
                    p.BeginPath();
                    p.Arc(q, ar + 6 + (ct * 14f % 14f), Angle.Degrees(0), Angle.Degrees(360));
                    p.Stroke();
                }
                if ((_flags[i] & 4) != 0) { p.fillColor = new Color(1f, .25f, .3f); Disc(p, q + new Vector2(ar * .7f, -ar * .7f), 2.6f); }
                if ((_flags[i] & 8) != 0) { p.fillColor = new Color(1f, .85f, .15f); Quad(p, q.x - ar - 4, q.y - ar - 1, 3, 4.5f, true); }
            }

            // Ball
            int bb = 88;
            var bp = f.P(_disp[bb], _disp[bb + 1]);
            // For drawing, the ball's height is clamped to 12 m.
            float bz = Mathf.Clamp(_disp[bb + 2], 0f, 12f);

            // ball in the air reads a little bigger, its shadow smaller and offset
            float ar0 = Mathf.Max(3f, f.scale * .42f);
            p.fillColor = new Color(0, 0, 0, 0.35f);
            // The shadow moves down and right by half a pixel per metre of height and shrinks by
            // up to 35%. The ball rises by 0.35 of its height in pitch pixels and grows by up to
            // 50%, which it reaches at 10 m.
            Disc(p, bp + new Vector2(1f + bz * .5f, 1.5f + bz * .5f), ar0 * (1f - Mathf.Min(.35f, bz * .03f)));
            p.fillColor = Color.white;
            Disc(p, bp - new Vector2(0f, bz * f.scale * .35f), ar0 * (1f + Mathf.Min(.5f, bz * .05f)));
            p.fillColor = new Color(.1f, .1f, .12f);
            Disc(p, bp - new Vector2(0f, bz * f.scale * .35f), ar0 * .38f);


            // Referee signal bubble above the referee.
            DrawRefIcon(p, f, ar, t);

            // Referee + assistants
            p.fillColor = new Color(.98f, .90f, .10f);
            var rp = f.P(_disp[bb + 6], _disp[bb + 7]);
            Disc(p, rp, ar * .85f);
            p.fillColor = new Color(.05f, .05f, .05f);
            Disc(p, rp, ar * .5f);
            // Assistants run just outside the touchlines, each with a flag pointing onto the pitch.
            for (int ai = 0; ai < 2; ai++)
            {
                float along = _disp[bb + 8 + ai * 2];
                float across = ai == 0 ? -1.7f : 69.7f;
                var pp = f.P(along, across);
                p.fillColor = new Color(.98f, .90f, .10f);
                Disc(p, pp, ar * .7f);
                p.fillColor = new Color(.05f, .05f, .05f);
                Disc(p, pp, ar * .35f);
                p.strokeColor = new Color(1f, .2f, .2f); p.lineWidth = 2f;
                p.BeginPath();
                p.MoveTo(pp);
                // The top assistant's flag points down and the bottom one's points up, both onto
                // the pitch.
                p.LineTo(pp + new Vector2(0f, ai == 0 ? 8f : -8f));
                p.Stroke();
            }
        }
    }
}
