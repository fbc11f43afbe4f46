/*
 * Plays a timed, skippable opening sequence as a full-screen UI Toolkit element, then removes
 * itself and raises Finished. A scheduled Step adds real time to _t, fires one-shot sound cues,
 * updates label styles, the world camera and a pool of sprite rigs, and then marks the Painter2D
 * layers dirty so their draw callbacks run again. Every scene is computed from _t, from the film
 * clock F and from Stage(F), so a skip only sets the clocks and the next frame redraws from them.
 * After the film, a title card runs on _titleT until a key or click starts a 0.8 second fade-out.
 */
using System;
using System.Collections.Generic;
using EVTATRO.Client.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Opening: Unity mark -> AltaDex GAME STUDIOS sweep -> cinematic football
    /// montage over a stadium -> title -> main menu. Skippable.
    /// </summary>
    public sealed class IntroScreen : VisualElement
    {
        /// <summary>
        /// Raised from Step once the fade-out completes, after the tick is paused, the key handler
        /// is unregistered and the element has left the hierarchy.
        /// </summary>
        public event Action? Finished;

        // Sprite rig pool; UpdateActors hides the ones not placed this frame.
        private readonly List<SpriteRig> _rigs = new List<SpriteRig>();
        /// <summary>
        /// Number of pooled rigs handed out so far in the current frame. UpdateActors resets it to
        /// zero, and Place uses it as the next pool index.
        /// </summary>
        private int _rigsUsed;
        /// <summary>
        /// Cast index the card avatar currently shows. The starting value of -1 makes the first
        /// ShowWho call load a look. The card fields below stay null until EnsureCard builds them
        /// on the first UpdateCard.
        /// </summary>
        private int _cardWho = -1;
        private VisualElement _cardBox = null!;
        private AvatarView _cardAv = null!;
        private Label _cardName = null!;
        private Label _cardTag = null!;

        /// <summary>
        /// The crowd is a fixed grid of 84 seats by 7 rows. _crowd holds one Party colour index per
        /// seat, stored row by row at row * CrowdCols + col.
        /// </summary>
        private const int CrowdCols = 84;
        private const int CrowdRows = 7;
        /// <summary>
        /// _stars holds x and y in 0..1, a radius of 0.6..2.4 (times U) and a twinkle phase of
        /// 0..6.28. _conf holds x in 0..1, a fall speed of 0.1..0.26 screen loops per second, a
        /// phase in 0..1 and a size of 0.6..1.5. BuildScenery fills both once.
        /// </summary>
        private Vector4[] _stars = null!;
        private Vector4[] _conf = null!;
        private int[] _crowd = null!;

        /// <summary>
        /// Scene boundaries on the real clock _t, in seconds: the Unity mark runs until 2.8, the
        /// studio scene until 9.4 and the film until 23.4. FilmLen equals EndFilm minus EndStudio,
        /// so the film clock F runs from 0 to 14 over the film.
        /// </summary>
        private const float EndUnity = 2.8f;
        private const float EndStudio = 9.4f;
        private const float FilmLen = 14f;
        private const float EndFilm = 23.4f;
        /// <summary>
        /// Cut points on the film clock F, which Stage maps to stages 1 to 6. TKick falls inside
        /// stage 4, which lasts until TFlight, and THit starts the final stage.
        /// </summary>
        private const float TWipe1 = 3.4f;
        private const float TWipeM = 5.6f;
        private const float TWipe2 = 8.2f;
        private const float TKick = 9.4f;
        private const float TFlight = 9.9f;
        private const float THit = 11.2f;

        /// <summary>
        /// _t is the master clock in seconds, _titleT counts time on the title card and _leaveT
        /// counts time into the fade-out. _title switches F to its title branch, and _leaving
        /// blocks any further press.
        /// </summary>
        private float _t;
        private bool _title;
        private bool _leaving;
        private float _titleT;
        private float _leaveT;
        /// <summary>
        /// _tick is the repeating 16 ms Step. _last is the realtimeSinceStartup value of the
        /// previous Step and is used to get dt.
        /// </summary>
        private IVisualElementScheduledItem? _tick;
        private double _last;
        /// <summary>
        /// Scratch list that Figure refills for each figure, so all limbs can be outlined in one
        /// pass and filled in a second.
        /// </summary>
        private readonly List<Limb> _segs = new List<Limb>();
        /// <summary>
        /// _cue[id] is set once sound cue id has played. There are eight cues, ids 0 to 7, matching
        /// the Cue calls in Cues.
        /// </summary>
        private readonly bool[] _cue = new bool[8];

        /// <summary>
        /// Painter layers from bottom to top, in the order the constructor adds them: studio, then
        /// the back, actor and mid layers inside _world, then fx. The logo and all labels are added
        /// later, so they paint above every layer.
        /// </summary>
        private readonly Layer _layStudio;
        private readonly Layer _layBack;
        private readonly Layer _layActors;
        private readonly Layer _layMid;
        private readonly Layer _layFx;
        private readonly VisualElement _world;
        private readonly VisualElement _actors;
        private readonly Label _made;
        private readonly Label _studio;
        private readonly Label _studioTag;
        private readonly Label _wordA;
        private readonly Label _wordB;
        private readonly Label _wordC;
        private readonly Label _tagline;
        private readonly Label _press;
        private readonly Label _skipHint;
        private readonly Image _logo;

        /// <summary>
        /// Builds the whole element tree once. The child order set here is the paint order and is
        /// never changed afterwards. The scenery arrays are generated first so they exist before
        /// any layer draws.
        /// </summary>
        public IntroScreen()
        {
            name = "intro";
            style.position = Position.Absolute;
            style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;
            style.backgroundColor = Color.black;
            style.overflow = Overflow.Hidden;
            // Position picking lets the full-screen element receive the pointer-down that skips or
            // leaves. Focusable lets it take keyboard focus after attach.
            pickingMode = PickingMode.Position;
            focusable = true;

            BuildScenery();

            // Each Layer paints through its Draw delegate. The delegate runs only after the layer
            // is marked dirty, which Repaint does on every Step.
            _layStudio = new Layer { Draw = DrawStudioLayer };
            Add(_layStudio);

            // The football world gets its own container so the camera zoom and
            // shake apply to it while the studio and fx layers stay put.
            _world = new VisualElement { pickingMode = PickingMode.Ignore };
            _world.style.position = Position.Absolute;
            _world.style.left = 0; _world.style.top = 0; _world.style.right = 0; _world.style.bottom = 0;
            // _layBack is added now, but _layMid only after the actors container, so whatever the
            // mid layer draws ends up over the sprite rigs.
            _layBack = new Layer { Draw = DrawBackLayer };
            _layMid = new Layer { Draw = DrawMidLayer };
            _world.Add(_layBack);

            // Actors live between the back and mid layers, so the striker's
            // ball and the goal draw over them.
            _layActors = new Layer();
            _world.Add(_layActors);
            // Holds the pooled SpriteRig elements plus the character card and its two labels,
            // which EnsureCard adds on first use.
            _actors = new VisualElement { pickingMode = PickingMode.Ignore };
            _actors.style.position = Position.Absolute;
            _actors.style.left = 0; _actors.style.top = 0; _actors.style.right = 0; _actors.style.bottom = 0;
            _world.Add(_actors);

            _world.Add(_layMid);
            Add(_world);
            // The fx layer sits outside _world, so wipes, flashes, letterbox bars and the film
            // fade-in are never zoomed or shaken.
            _layFx = new Layer { Draw = DrawFxLayer };
            Add(_layFx);

            // The logo image appears only in the studio scene. Update drives its opacity and
            // scale, and Layout sizes and centres it.
            var logoTex = Resources.Load<Texture2D>("EVTATRO/Brand/altadex_logo");
            _logo = new Image { image = logoTex, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            _logo.style.position = Position.Absolute;
            _logo.style.opacity = 0f;
            Add(_logo);

            // Each Text label starts transparent, and Update sets every opacity each frame. The
            // font sizes given here are replaced by Layout on the first geometry change.
            _made = Text("Made with Unity", 34, FontStyle.Normal, new Color(1f, 1f, 1f, 0.92f));
            _studio = Text("AltaDex GAME STUDIOS", 54, FontStyle.Bold, Color.white);
            _studioTag = Text("PLAY  ·  CREATE  ·  BEYOND", 22, FontStyle.Normal, new Color(0.62f, 0.78f, 1f, 0.95f));
            _wordA = Text("REAL", 150, FontStyle.Bold, new Color(1f, 0.93f, 0.35f));
            _wordB = Text("FOOTBALL", 150, FontStyle.Bold, Color.white);
            _wordC = Text("SOCIETY", 150, FontStyle.Bold, new Color(0.4f, 1f, 0.95f));
            // The three title words share a thick dark outline. Layout later scales its width with
            // the screen, down to no less than 3 pixels.
            foreach (var w in new[] { _wordA, _wordB, _wordC })
            {
                w.style.unityTextOutlineWidth = 5f;
                w.style.unityTextOutlineColor = new Color(0.05f, 0.03f, 0.2f);
            }
            _tagline = Text("PLAY TOGETHER.  RISE TOGETHER.", 28, FontStyle.Bold, new Color(1f, 1f, 1f, 0.95f));
            _tagline.style.unityTextOutlineWidth = 2f;
            _tagline.style.unityTextOutlineColor = new Color(0.05f, 0.03f, 0.2f);
            _press = Text("PRESS ANY KEY TO CONTINUE", 32, FontStyle.Bold, Color.white);
            _press.style.unityTextOutlineWidth = 3f;
            _press.style.unityTextOutlineColor = new Color(0.05f, 0.03f, 0.2f);
            // The skip hint is moved from the full-width top placement that Text gives it to the
            // bottom-right corner.
            _skipHint = Text("ESC  -  SKIP", 14, FontStyle.Normal, new Color(1f, 1f, 1f, 0.4f));
            _skipHint.style.top = StyleKeyword.Auto;
            _skipHint.style.bottom = 12f;
            _skipHint.style.left = StyleKeyword.Auto;
            _skipHint.style.right = 24f;
            _skipHint.style.unityTextAlign = TextAnchor.LowerRight;

            // Layout depends on the resolved size, so it reruns on every geometry change.
            // Detaching only pauses the tick, and OnAttach resets _last but not _t, so a later
            // attach continues the timeline where it stopped.
            RegisterCallback<GeometryChangedEvent>(_ => { Layout(); Repaint(); });
            RegisterCallback<PointerDownEvent>(_ => OnPress(true));
            RegisterCallback<AttachToPanelEvent>(OnAttach);
            RegisterCallback<DetachFromPanelEvent>(_ => _tick?.Pause());
        }

        private Label Text(string s, int size, FontStyle fs, Color c)
        {
            // The label spans the full width with centred text, so callers only set its top. It
            // starts hidden and is added as the newest child, above everything added before it.
            var l = new Label(s) { pickingMode = PickingMode.Ignore };
            l.style.position = Position.Absolute;
            l.style.left = 0; l.style.right = 0;
            l.style.unityTextAlign = TextAnchor.MiddleCenter;
            l.style.fontSize = size;
            l.style.unityFontStyleAndWeight = fs;
            l.style.color = c;
            l.style.opacity = 0f;
            l.style.whiteSpace = WhiteSpace.NoWrap;
            Add(l);
            return l;
        }

        // Marks every visible layer for repaint.
        private void Repaint()
        {
            // Layers hidden with display none are skipped. The fx layer is always repainted
            // because it draws the letterbox bars and the film overlays.
            if (_layStudio.resolvedStyle.display != DisplayStyle.None) _layStudio.MarkDirtyRepaint();
            if (_world.resolvedStyle.display != DisplayStyle.None)
            {
                _layBack.MarkDirtyRepaint();
                _layActors.MarkDirtyRepaint();
                _layMid.MarkDirtyRepaint();
            }
            _layFx.MarkDirtyRepaint();
        }

        private void OnAttach(AttachToPanelEvent _)
        {
            // Restart the clock and the tick on every attach.
            _last = Time.realtimeSinceStartupAsDouble;
            _tick?.Pause();
            // A 16 ms period gives roughly 60 updates per second. Step measures real time itself,
            // so tick jitter changes frame spacing but not the pace of the timeline, apart from
            // the dt cap.
            _tick = schedule.Execute(Step).Every(16);

            // Listen on the panel root in the trickle-down phase so the skip
            // keys arrive before anything else handles them.
            panel.visualTree.RegisterCallback<KeyDownEvent>(OnKey, TrickleDown.TrickleDown);
            // Take keyboard focus shortly after attaching.
            schedule.Execute(() => Focus()).ExecuteLater(50);
        }

        private void OnKey(KeyDownEvent e)
        {
            // The handler is registered on the panel root rather than on this element, so these
            // checks turn it into a no-op once the element has left the tree.
            if (panel == null || parent == null) return;
            // Before the title, only Escape, Space, Return and keypad Enter skip, and every other
            // key is ignored. On the title, any key counts as a press.
            if (!_title)
            {
                if (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Space
                    || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    SkipToTitle();
                }
                return;
            }
            OnPress(false);
        }

        // A click skips to the title once the Unity mark is over; on the title
        // any press leaves for the menu.
        private void OnPress(bool pointer)
        {
            if (!_title)
            {
                // A pointer press during the first 2.8 seconds, while the Unity mark is on screen,
                // does nothing. The listed keys can skip at any time before the title.
                if (pointer && _t > EndUnity) SkipToTitle();
                return;
            }
            // For the first 1.2 seconds of the title a press does nothing, and once leaving has
            // started further presses are ignored, so the two exit sounds play only once.
            if (_leaving || _titleT < 1.2f) return;
            // This only starts the fade. Step performs the removal 0.8 seconds later.
            _leaving = true; _leaveT = 0f;
            AudioManager.Play(Sfx.UiBack, 0.7f);
            AudioManager.Play(Sfx.UiSuccess, 0.6f);
        }

        private void SkipToTitle()
        {
            // Setting _t to EndFilm puts every _t-based check past the film. With _title set, F
            // becomes FilmLen + _titleT, so the next Step draws the title card from its start.
            _t = EndFilm; _title = true; _titleT = 0f;
            // Every cue is marked as played, so no film sound fires late after a skip.
            for (int i = 0; i < _cue.Length; i++) _cue[i] = true;
        }

        // ---- Timeline helpers ----------------------------------------------------

        // Film clock: negative during the logo scenes, past FilmLen on the
        // title card.
        private float F => _title ? FilmLen + _titleT : _t - EndStudio;

        private void Step()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // dt is capped at 0.1 s, so after a stall the timeline advances at most 0.1 seconds in
            // one frame instead of jumping. At 60 Hz a normal dt is about 0.016.
            float dt = (float)Math.Min(0.1, now - _last);
            _last = now;

            if (_leaving)
            {
                // While leaving, all clocks keep running so the title keeps animating under the
                // fade. Opacity falls from 1 to 0 with smoothstep over 0.8 s; at _leaveT 0.4 it is
                // 0.5.
                _leaveT += dt; _titleT += dt; _t += dt;
                style.opacity = 1f - Smooth(_leaveT / 0.8f);
                if (_leaveT >= 0.8f)
                {
                    // Teardown order matters. The key handler is unregistered while panel is still
                    // set, because removing the element clears panel, and Finished is raised last.
                    _tick?.Pause();
                    panel?.visualTree.UnregisterCallback<KeyDownEvent>(OnKey, TrickleDown.TrickleDown);
                    RemoveFromHierarchy();
                    Finished?.Invoke();
                    // Returning here skips Cues, Update and Repaint on the frame in which the
                    // element is already gone.
                    return;
                }
            }
            else
            {
                _t += dt;
                // This is the natural end of the film. Every cue time is below EndFilm, so by now
                // all cues have played, and the state matches what SkipToTitle sets.
                if (!_title && _t >= EndFilm) { _title = true; _titleT = 0; }
                if (_title) _titleT += dt;
            }
            // Sounds are handled first, then styles and element placement, then repaint requests,
            // so the painter layers draw with this frame's state.
            Cues();
            Update();
            Repaint();
        }

        private void Cue(int id, float at, Sfx sfx, float vol)
        {
            // Each id fires at most once, on the first Step whose _t has reached its time. A late
            // frame only delays a cue, but once SkipToTitle marks a cue it never plays.
            if (_cue[id] || _t < at) return;
            _cue[id] = true;
            AudioManager.Play(sfx, vol);
        }

        private void Cues()
        {
            // Times are on _t. At 5.0 the studio scene is at ts 2.2, when the comet arrives. 18.8
            // is EndStudio + TKick and 20.6 is EndStudio + THit. 12.6, 14.8 and 17.4 fall 0.2 s
            // before the wipe cuts TWipe1, TWipeM and TWipe2 on F. The order of the calls does not
            // matter.
            Cue(0, 5f, Sfx.UiBack, 0.8f);
            Cue(1, 12.599999f, Sfx.UiSuccess, 0.7f);
            Cue(2, 17.399998f, Sfx.UiSuccess, 0.7f);
            Cue(3, 18.8f, Sfx.KickHard, 1.0f);          // the kick
            Cue(4, 20.599998f, Sfx.Net, 0.9f);          // the ball hits the net
            Cue(5, 20.699999f, Sfx.KickMed, 0.9f);
            Cue(6, 20.999998f, Sfx.UiSuccess, 0.9f);
            Cue(7, 14.8f, Sfx.UiSuccess, 0.7f);
        }

        // ---- Easing ---------------------------------------------------------------

        private static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        /// <summary>
        /// Smooth, defined just above, is clamped smoothstep, 3x² - 2x³. Seg maps t to 0 at a and
        /// to 1 at b, clamped, with a tiny minimum span so that a == b cannot divide by zero. For
        /// example, Seg(3.9, 3.5, 4.3) is 0.5.
        /// </summary>
        private static float Seg(float t, float a, float b) => Mathf.Clamp01((t - a) / Mathf.Max(0.0001f, b - a));
        /// <summary>
        /// Ramps in over inA..inB and out over outA..outB. Fade(t, 0.5, 1.2, 2.2, 2.8) is 0 before
        /// 0.5, 1 from 1.2 to 2.2, and back to 0 at 2.8.
        /// </summary>
        private static float Fade(float t, float inA, float inB, float outA, float outB)
            => Smooth(Seg(t, inA, inB)) * (1f - Smooth(Seg(t, outA, outB)));

        // Overshoot that settles back to exactly 1.
        private static float OutBack(float x)
        {
            // With y = x - 1 the curve is 1 + y²(2.70158y + 1.70158). It gives 0 at x = 0, about
            // 1.046 at x = 0.8 and 1 at x = 1. Where the raw value offsets a position, as in
            // UpdateCard, the card moves past its rest point and comes back. Mathf.Lerp clamps its
            // t to 0..1, so inside Lerp only the 0..1 part has an effect.
            x = Mathf.Clamp01(x) - 1f;
            return 1f + x * x * (2.70158f * x + 1.70158f);
        }

        /// <summary>
        /// Gives a fixed pseudo-random value in [0, 1) for each integer, so per-index jitter for
        /// particles, crowd arms and fireworks stays the same from frame to frame without stored
        /// state.
        /// </summary>
        private static float Hash01(int i) => Mathf.Repeat(Mathf.Sin(i * 12.9898f + 3.1f) * 43758.547f, 1f);

        private static Color Col(float r, float g, float b, float a = 1f) => new Color(r, g, b, a);

        /// <summary>
        /// Returns c with its alpha replaced. Color is a struct, so the caller's value is left
        /// unchanged.
        /// </summary>
        private static Color Al(Color c, float a) { c.a = a; return c; }

        private float W => contentRect.width;
        private float H => contentRect.height;
        /// <summary>
        /// Scale unit: 1 at a height of 1080 pixels and 0.667 at 720. Heights under 300 count as
        /// 300, so U never drops below about 0.28.
        /// </summary>
        private float U => Mathf.Max(300f, H) / 1080f;

        private static int Stage(float f)
        {
            // Stages on F: 1 below 3.4 (PDusk stadium), 2 up to 5.6 (montage), 3 up to 8.2
            // (walk-in), 4 up to 9.9 (striker), 5 up to 11.2 (flight), and 6 after that, which
            // also covers the whole title card. The negative F of the brief overlap before
            // EndStudio counts as stage 1.
            if (f < TWipe1) return 1;
            if (f < TWipeM) return 2;
            if (f < TWipe2) return 3;
            if (f < TFlight) return 4;
            if (f < THit) return 5;
            return 6;
        }

        // ---- Layout and text -------------------------------------------------------

        private void Layout()
        {
            // h uses the same 300-pixel floor as U. Font sizes scale by u, so at 1080 pixels tall
            // the title words are 150 and the press prompt is 38.
            float h = Mathf.Max(300f, H);
            float u = U;
            _made.style.fontSize = 34f * u + 6f;
            _studio.style.fontSize = 60f * u;
            _studioTag.style.fontSize = 24f * u + 4f;
            _wordA.style.fontSize = 150f * u;
            _wordB.style.fontSize = 150f * u;
            _wordC.style.fontSize = 150f * u;
            _tagline.style.fontSize = 30f * u + 4f;
            _press.style.fontSize = 34f * u + 4f;
            foreach (var w in new[] { _wordA, _wordB, _wordC })
                w.style.unityTextOutlineWidth = Mathf.Max(3f, 6f * u);

            // The logo is a square sized to the smaller of 36% of the width and 52% of the height,
            // centred horizontally with its centre at 40% of the height. For 1920×1080 that gives
            // 561.6 pixels. DrawStudio derives logoR from the same size, so its glows sit on the
            // image.
            float logo = Mathf.Min(W * 0.36f, h * 0.52f);
            _logo.style.width = logo;
            _logo.style.height = logo;
            _logo.style.left = (W - logo) * 0.5f;
            _logo.style.top = h * 0.4f - logo * 0.5f;
            _made.style.top = h * 0.56f;
            _studio.style.top = h * 0.7f;
            _studioTag.style.top = h * 0.8f;
            // Each word's top sits 0.6 of its base font size above the row at 16%, 32% or 48% of
            // the height. Banners draws its banners centred on these same rows, so the text lies
            // across them.
            _wordA.style.top = h * 0.16f - 150f * u * 0.6f;
            _wordB.style.top = h * 0.32f - 150f * u * 0.6f;
            _wordC.style.top = h * 0.48f - 150f * u * 0.6f;
            _tagline.style.top = h * 0.6f;
            _press.style.top = h * 0.84f;
        }

        private void Update()
        {
            float u = U;
            // All labels and the logo are hidden first, and each phase below raises only the ones
            // it shows, so an early return leaves the rest invisible.
            foreach (var l in new[] { _made, _studio, _studioTag, _wordA, _wordB, _wordC, _tagline, _press })
                l.style.opacity = 0f;
            _logo.style.opacity = 0f;
            // The skip hint shows only between the end of the Unity mark and the title, the same
            // window in which a pointer press can skip.
            _skipHint.style.opacity = !_title && _t > EndUnity && !_leaving ? 1f : 0f;
            _layStudio.style.display = _t < EndStudio ? DisplayStyle.Flex : DisplayStyle.None;
            // The world turns on at 9.35, 0.05 s before EndStudio, so F starts slightly negative.
            // The fx layer's black overlay covers it until the film fades in.
            _world.style.display = _t >= 9.349999f ? DisplayStyle.Flex : DisplayStyle.None;
            // Camera and actors are updated in every phase. ApplyCamera returns early before the
            // world shows, and UpdateActors then places nothing and hides the card.
            ApplyCamera();
            UpdateActors();

            if (_t < EndUnity)
            {
                // Unity mark phase: the caption fades in from 0.5 to 1.2 s and out from 2.2 to 2.8
                // s, while its letter spacing tightens from 5 to 1 (times u).
                _made.style.opacity = Fade(_t, 0.5f, 1.2f, 2.2f, EndUnity);
                _made.style.letterSpacing = Mathf.Lerp(5f, 1f, Smooth(Seg(_t, 0.4f, 2.4f))) * u;
                return;
            }

            if (_t < EndStudio)
            {
                // ts is the time into the studio scene, from 0 to 6.6. All studio elements share
                // fadeOut, which takes them away between ts 5.9 and 6.6, ending exactly at
                // EndStudio.
                float ts = _t - EndUnity;
                float fadeOut = 1f - Smooth(Seg(ts, 5.9f, 6.6f));
                // The logo eases from 0.55 to full scale between ts 2.2 and 3.4, starting with the
                // flash DrawStudio begins at 2.2, and adds a slow breathing of ±0.6%.
                float scale = Mathf.Lerp(0.55f, 1f, OutBack(Seg(ts, 2.2f, 3.4f))) + Mathf.Sin(ts * 1.3f) * 0.006f;
                _logo.style.opacity = Smooth(Seg(ts, 2.2f, 2.9f)) * fadeOut;
                _logo.style.scale = new Scale(new Vector3(scale, scale, 1f));
                // The studio name and its tagline fade in one after the other as their letter
                // spacing closes, and the name also rises 18 units (times u) into place.
                _studio.style.opacity = Smooth(Seg(ts, 3.5f, 4.3f)) * fadeOut;
                _studio.style.letterSpacing = Mathf.Lerp(34f, 9f, Smooth(Seg(ts, 3.5f, 5.6f))) * u;
                _studio.style.translate = new Translate(0f, Mathf.Lerp(18f, 0f, Smooth(Seg(ts, 3.5f, 4.3f))) * u);
                _studioTag.style.opacity = Smooth(Seg(ts, 4.4f, 5.1f)) * fadeOut;
                _studioTag.style.letterSpacing = Mathf.Lerp(18f, 10f, Smooth(Seg(ts, 4.4f, 6.2f))) * u;
                return;
            }

            // Film and title phase. Words, tagline and prompt all run on F, so during the film
            // they enter between F 11.7 and 14, and on the title, where F is at least 14, they
            // stay fully shown.
            float f = F;
            // On the title card only, pulse gives the words a scale breathing of ±1.2%.
            float pulse = _title ? 1f + Mathf.Sin(_titleT * 1.7f) * 0.012f : 1f;
            // The word entrances start 0.4 s apart and alternate sides, -1 for left and +1 for
            // right, using the same times and sides as the banners in Banners.
            SetWord(_wordA, Smooth(Seg(f, 11.7f, 12.2f)), u, pulse, -1);
            SetWord(_wordB, Smooth(Seg(f, 12.1f, 12.6f)), u, pulse, 1);
            SetWord(_wordC, Smooth(Seg(f, 12.5f, 13f)), u, pulse, -1);
            _tagline.style.opacity = Smooth(Seg(f, 13.2f, FilmLen));
            _tagline.style.letterSpacing = Mathf.Lerp(14f, 6f, Smooth(Seg(f, 13.2f, 15f))) * u;
            if (_title)
            {
                // blink swings between 0.1 and 1.0. The prompt fades in between 1 and 1.8 s of
                // title time, and presses are accepted from 1.2 s on.
                float blink = 0.55f + 0.45f * Mathf.Sin(_titleT * 3.2f);
                _press.style.opacity = Smooth(Seg(_titleT, 1f, 1.8f)) * blink;
                _press.style.letterSpacing = 6f * u;
            }
        }

        private void SetWord(Label label, float k, float unit, float pulse, int side)
        {
            // k is the entrance progress from 0 to 1. At k = 0 the word is transparent, 2.1 times
            // its size and shifted half the width toward its side. At k = 1 it is opaque, at pulse
            // scale and centred.
            label.style.opacity = k;
            float scale = Mathf.Lerp(2.1f, 1f, OutBack(k)) * pulse;
            label.style.scale = new Scale(new Vector3(scale, scale, 1f));
            // With W = 1920 and k = 0.5, the word is offset 480 pixels toward its side.
            label.style.translate = new Translate((1f - k) * W * 0.5f * side, 0f);
            label.style.letterSpacing = Mathf.Lerp(40f, 10f, k) * unit;
        }

        // ---- Actors -------------------------------------------------------------------

        private void Place(int who, float feetX, float feetY, float heightPx, bool flip, float tiltDeg = 0f, float lift = 0f, float squash = 1f)
        {
            // Takes the next pooled rig, and creates and appends a new one to _actors only when
            // every existing rig is already in use this frame. The pool index therefore equals the
            // placement order within a frame.
            var member = Cast[who];
            SpriteRig rig;
            if (_rigsUsed < _rigs.Count)
            {
                rig = _rigs[_rigsUsed];
            }
            else
            {
                rig = new SpriteRig();
                // Scale and rotation pivot at the bottom centre, so flipping, squashing and
                // tilting keep the feet in place.
                rig.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(100f));
                _actors.Add(rig);
                _rigs.Add(rig);
            }
            _rigsUsed++;

            // Everything except HairStyle, which is fixed at 0, comes from the cast entry. The
            // look string is parsed on every Place call.
            var appearance = new AvatarAppearance
            {
                Female = member.female,
                Skin = member.skin,
                Eyes = member.eyes,
                HairColor = member.hairColor,
                HairStyle = 0,
                Look = AvatarLook.Parse(member.look),
            };
            // A rig that rejects the appearance is hidden here. It still counts as used, so the
            // trailing loop in UpdateActors skips it and the next Place takes the following rig.
            if (!rig.Set(in appearance))
            {
                rig.style.display = DisplayStyle.None;
                return;
            }
            // The rig is ticked with _t, so its animation follows the intro clock.
            rig.Tick(_t);

            // The box is half as wide as it is tall, centred on feetX, with its bottom at feetY
            // minus lift. A height of 200 at feetX 500 gives left 450 and width 100.
            float width = heightPx * 0.5f;
            rig.style.display = DisplayStyle.Flex;
            rig.style.left = feetX - width * 0.5f;
            rig.style.top = feetY - heightPx - lift;
            rig.style.right = StyleKeyword.Auto;
            rig.style.bottom = StyleKeyword.Auto;
            rig.style.width = width;
            rig.style.height = heightPx;
            // A negative x scale mirrors the sprite. squash scales only the height.
            rig.style.scale = new Scale(new Vector3(flip ? -1f : 1f, squash, 1f));
            rig.style.rotate = new Rotate(Angle.Degrees(tiltDeg));
        }

        private void UpdateActors()
        {
            // Resetting the counter lets this frame's Place calls reuse rigs from index 0. Any rig
            // not placed is hidden at the end.
            _rigsUsed = 0;
            if (_t >= 9.349999f)
            {
                float f = F;
                float u = U;
                switch (Stage(f))
                {
                    case 1:
                    {
                        // Stage 1: six cast members cross the stadium in alternating directions,
                        // wrapping over W + 240 pixels so they appear and vanish 120 pixels
                        // off-screen. Runner 0 at _t 10 with u 1 is at 550 - 120 = 430.
                        int[] order = { 0, 4, 1, 5, 2, 6 };
                        for (int i = 0; i < 6; i++)
                        {
                            float dir = (i & 1) == 0 ? 1f : -1f;
                            float x = Mathf.Repeat(i * W / 6f + dir * _t * 55f * u, W + 240f) - 120f;
                            float ph = _t * 8f + i;
                            // Rows chosen by i % 3 sit lower and larger further down the screen.
                            // Tilt and hop follow one sine phase, and runners moving left (dir <
                            // 0) are flipped.
                            Place(order[i], x, H * (0.77f + 0.035f * (i % 3)), H * (0.15f + 0.02f * (i % 3)), dir < 0f,
                                Mathf.Sin(ph) * 3f, Mathf.Abs(Mathf.Sin(ph)) * H * 0.012f);
                        }
                        break;
                    }
                    case 3:
                    {
                        // Stage 3: eight players walk from off-screen to their lined-up spots
                        // between F 5.6 and 7.6. The right team mirrors the left one and is
                        // flipped to face it.
                        float walk = Smooth(Seg(f, TWipeM, 7.6f));
                        for (int row = 0; row < 2; row++)
                        {
                            for (int side = 0; side < 2; side++)
                            {
                                for (int slot = 0; slot < 2; slot++)
                                {
                                    int idx = row * 2 + slot;
                                    int who = side == 0 ? LeftTeam[idx] : RightTeam[idx];
                                    // Targets spread out from the centre by slot and row: the left
                                    // team ends at 43% and 32% of the width in row 0, and at 40%
                                    // and 29% in row 1. Starting points lie 12% to 28% of the
                                    // width beyond the edge.
                                    float to = side == 0 ? W * (0.43f - 0.11f * slot - 0.03f * row) : W * (0.57f + 0.11f * slot + 0.03f * row);
                                    float start = side == 0 ? -W * (0.12f + 0.08f * (slot + row)) : W * (1.12f + 0.08f * (slot + row));
                                    // Bobbing and tilt stop once walk reaches 0.96, so the players
                                    // stand still as they arrive.
                                    bool moving = walk < 0.96f;
                                    float ph = _t * 9f + idx * 1.7f + side;
                                    // Row 1 sits lower and is 7% of the height taller, as the
                                    // front row.
                                    float height = H * (0.27f + 0.07f * row);
                                    Place(who, Mathf.Lerp(start, to, walk), H * (0.8f + 0.1f * row), height, side == 1,
                                        moving ? Mathf.Sin(ph) * 4f : 0f, moving ? Mathf.Abs(Mathf.Sin(ph)) * height * 0.05f : 0f);
                                }
                            }
                        }
                        break;
                    }
                    case 4:
                    {
                        // Stage 4: the striker, Cast[0], winds up from F 8.2 to 9.3 with a shake
                        // that grows with windUp until TKick. Then over 0.22 s he tilts from -5°
                        // to 9° and lifts slightly.
                        float windUp = Smooth(Seg(f, TWipe2, 9.299999f));
                        float strike = Smooth(Seg(f, 9.299999f, 9.5199995f));
                        float shake = f < TKick ? Mathf.Sin(_t * 70f) * 3f * u * windUp : 0f;
                        Place(0, W * 0.36f + shake, H * 0.99f, H * 0.66f, false, Mathf.Lerp(-5f * windUp, 9f, strike), strike * H * 0.02f);
                        break;
                    }
                    case 5:
                    {
                        // Stage 5: a small, flipped keeper, Cast[6], stands by the goal. He dives
                        // only in the last 40% of the flight, from F 10.68 to 11.2, leaning to
                        // -14° with a lift that peaks halfway.
                        float dive = Seg(Seg(f, TFlight, THit), 0.6f, 1f);
                        Place(6, W * 0.5f - dive * W * 0.035f, H * 0.7f, H * 0.11f, true, -14f * dive, Mathf.Sin(dive * Mathf.PI) * H * 0.01f);
                        break;
                    }
                    default:
                    {
                        // Every stage without a case of its own, here 2 and 6 and so also the
                        // whole title card, shows five cast members cheering along the bottom,
                        // with the middle one largest and lowest.
                        float[] xs = { 0.13f, 0.3f, 0.5f, 0.7f, 0.87f };
                        float[] ys = { 0.9f, 0.94f, 0.99f, 0.94f, 0.9f };
                        float[] hs = { 0.3f, 0.36f, 0.46f, 0.36f, 0.3f };
                        // The outer figures are placed first and the centre one last, so it gets
                        // the highest pool index and, as a later child of _actors, paints over its
                        // neighbours.
                        foreach (int i in new[] { 0, 4, 1, 3, 2 })
                        {
                            float ph = _t * 5f + i * 1.3f;
                            Place(Cheering[i], W * xs[i], H * ys[i], H * hs[i], (i & 1) == 1,
                                Mathf.Sin(ph) * 5f, Mathf.Abs(Mathf.Sin(ph * 1.5f)) * H * 0.07f);
                        }
                        break;
                    }
                }
            }
            // Rigs beyond this frame's count stay in the pool, hidden rather than removed.
            for (int i = _rigsUsed; i < _rigs.Count; i++)
                _rigs[i].style.display = DisplayStyle.None;
            // The card is updated on every frame, including those before the world shows, where it
            // hides itself.
            UpdateCard();
        }

        private void EnsureCard()
        {
            // Built on the first UpdateCard and kept for the element's lifetime. The box and its
            // two labels go into _actors ahead of any rig created after them.
            if (_cardBox != null) return;
            _cardBox = new VisualElement { pickingMode = PickingMode.Ignore };
            _cardBox.style.position = Position.Absolute;
            _cardBox.style.overflow = Overflow.Hidden;
            _cardBox.style.borderTopWidth = 6f;
            _cardBox.style.borderBottomWidth = 6f;
            _cardBox.style.borderLeftWidth = 6f;
            _cardBox.style.borderRightWidth = 6f;
            _cardBox.style.borderTopLeftRadius = 8f;
            _cardBox.style.borderTopRightRadius = 8f;
            _cardBox.style.borderBottomLeftRadius = 8f;
            _cardBox.style.borderBottomRightRadius = 8f;
            _cardBox.style.backgroundColor = new Color(0.08f, 0.1f, 0.2f);
            _cardBox.style.display = DisplayStyle.None;

            // The avatar fills the card. ShowWho reloads its look and appearance only when the
            // shown cast index changes.
            _cardAv = new AvatarView { ShowBall = false, ShowHud = false, Zoom = 2.2f, pickingMode = PickingMode.Ignore };
            _cardAv.style.position = Position.Absolute;
            _cardAv.style.left = 0f;
            _cardAv.style.right = 0f;
            _cardAv.style.top = 0f;
            _cardAv.style.bottom = 0f;
            _cardBox.Add(_cardAv);
            _actors.Add(_cardBox);

            _cardName = NewCardLabel();
            _cardTag = NewCardLabel();
        }

        private Label NewCardLabel()
        {
            var l = new Label { pickingMode = PickingMode.Ignore };
            l.style.position = Position.Absolute;
            l.style.unityFontStyleAndWeight = FontStyle.Bold;
            l.style.color = Color.white;
            l.style.whiteSpace = WhiteSpace.NoWrap;
            l.style.unityTextAlign = TextAnchor.MiddleCenter;
            l.style.unityTextOutlineColor = new Color(0.05f, 0.03f, 0.2f);
            l.style.display = DisplayStyle.None;
            _actors.Add(l);
            return l;
        }

        private void SetCardBorder(Color c)
        {
            _cardBox.style.borderTopColor = c;
            _cardBox.style.borderBottomColor = c;
            _cardBox.style.borderLeftColor = c;
            _cardBox.style.borderRightColor = c;
        }

        private void ShowWho(int who)
        {
            // Caching the index means the avatar is reloaded once per change, not on every frame.
            if (_cardWho == who) return;
            _cardWho = who;
            var member = Cast[who];
            _cardAv.SetLook(member.look);
            _cardAv.SetAppearance(member.female, member.skin, member.eyes, 0, member.hairColor);
        }

        private void UpdateCard()
        {
            EnsureCard();
            // The card appears only during the film, never on the title. Stage 0 stands for not in
            // the film and falls through to hiding everything.
            bool inFilm = _t >= 9.349999f && !_title;
            float f = F;
            float u = U;
            int stage = inFilm ? Stage(f) : 0;

            if (stage == 2)
            {
                // Stage 2 is split into five 0.44 s slots, one per MontageIds entry, which fill
                // 3.4 to 5.6 exactly. At F 4.3, (4.3 - 3.4) / 0.44 = 2.05, which gives slot 2 with
                // k about 0.05, so the third card is just starting its pop.
                int slot = Mathf.Clamp(Mathf.FloorToInt((f - TWipe1) / 0.44f), 0, MontageIds.Length - 1);
                int who = MontageIds[slot];
                var member = Cast[who];
                ShowWho(who);
                float k = Mathf.Repeat(f - TWipe1, 0.44f) / 0.44f;
                float pop = OutBack(Seg(k, 0f, 0.4f));
                // Even slots place the card left of centre and odd slots right. The card enters
                // from 80% of the width further out on that side, and because pop is OutBack used
                // raw, it moves briefly past its rest spot toward the centre.
                float side = (slot & 1) == 0 ? -1f : 1f;
                float cardH = H * 0.7f;
                float cardW = cardH * 0.76f;
                float cx = W * (0.5f + side * 0.17f) + side * (1f - pop) * W * 0.8f;

                _cardBox.style.display = DisplayStyle.Flex;
                _cardBox.style.width = cardW;
                _cardBox.style.height = cardH;
                _cardBox.style.left = cx - cardW * 0.5f;
                _cardBox.style.top = H * 0.5f - cardH * 0.5f;
                _cardBox.style.rotate = new Rotate(Angle.Degrees(side * -5f));
                SetCardBorder(Color.white);

                // The name line reads as a two-digit number (cast index + 1, such as 01) followed
                // by the name. The name and tag labels sit on the side opposite the card, centred
                // at 50% ∓ 20% of the width.
                _cardName.text = (who + 1).ToString("00") + "  " + member.name;
                _cardName.style.fontSize = 120f * u;
                _cardName.style.unityTextOutlineWidth = Mathf.Max(3f, 6f * u);
                _cardName.style.left = W * (0.5f - side * 0.2f) - W * 0.25f;
                _cardName.style.width = W * 0.5f;
                _cardName.style.top = H * 0.3f;
                // The name fades in over 0.1 to 0.4 of each slot and the tag over 0.2 to 0.5. The
                // name also slides in from its own side of the screen using the same pop.
                _cardName.style.opacity = Smooth(Seg(k, 0.1f, 0.4f));
                _cardName.style.translate = new Translate(-side * (1f - pop) * W * 0.3f, 0f);
                _cardName.style.display = DisplayStyle.Flex;

                _cardTag.text = (member.female ? "FEMALE" : "MALE") + "  ·  " + member.tag;
                _cardTag.style.fontSize = 34f * u + 4f;
                _cardTag.style.unityTextOutlineWidth = Mathf.Max(2f, 3f * u);
                // The tag colour lies 40% of the way from white to the member's accent.
                _cardTag.style.color = Color.Lerp(Color.white, member.accent, 0.4f);
                _cardTag.style.left = _cardName.style.left;
                _cardTag.style.width = W * 0.5f;
                _cardTag.style.top = H * 0.5f;
                _cardTag.style.opacity = Smooth(Seg(k, 0.2f, 0.5f));
                _cardTag.style.display = DisplayStyle.Flex;
                return;
            }

            // Late in stage 4, a smaller card of the striker slides in from the right between F
            // 8.55 and 9.0 and disappears after F 9.65. Its border uses the striker's accent, and
            // both labels stay hidden.
            if (stage == 4 && f > 8.55f)
            {
                float pop = OutBack(Seg(f, 8.55f, 9f));
                float cardH = H * 0.36f;
                float cardW = cardH * 0.76f;
                ShowWho(0);
                _cardBox.style.display = f > 9.65f ? DisplayStyle.None : DisplayStyle.Flex;
                _cardBox.style.width = cardW;
                _cardBox.style.height = cardH;
                _cardBox.style.left = W * 0.78f - cardW * 0.5f + (1f - pop) * W * 0.3f;
                _cardBox.style.top = H * 0.3f - cardH * 0.5f;
                _cardBox.style.rotate = new Rotate(Angle.Degrees(-4f));
                SetCardBorder(Cast[0].accent);
                _cardName.style.display = DisplayStyle.None;
                _cardTag.style.display = DisplayStyle.None;
                return;
            }

            // In every other case the card and both labels are hidden.
            _cardBox.style.display = DisplayStyle.None;
            _cardName.style.display = DisplayStyle.None;
            _cardTag.style.display = DisplayStyle.None;
        }

        // ---- Painter primitives -------------------------------------------------------

        private static void Quad(Painter2D p, float x0, float y0, float x1, float y1, Color c)
        {
            // Fills the axis-aligned rectangle between the two corners. Callers pass bands with a
            // bottom 1 pixel larger so neighbouring bands overlap and no gap shows.
            p.fillColor = c;
            p.BeginPath();
            p.MoveTo(new Vector2(x0, y0));
            p.LineTo(new Vector2(x1, y0));
            p.LineTo(new Vector2(x1, y1));
            p.LineTo(new Vector2(x0, y1));
            p.ClosePath();
            p.Fill(FillRule.NonZero);
        }

        private static void Poly(Painter2D p, Color c, params Vector2[] pts)
        {
            // Fills the closed polygon through pts in order. pts[0] is read, so at least one point
            // is required.
            p.fillColor = c;
            p.BeginPath();
            p.MoveTo(pts[0]);
            for (int i = 1; i < pts.Length; i++) p.LineTo(pts[i]);
            p.ClosePath();
            p.Fill(FillRule.NonZero);
        }

        private static void Disc(Painter2D p, Vector2 c, float r, Color col)
        {
            // Fills a full 360° arc as a circle. Ring strokes the same arc with width w instead.
            p.fillColor = col;
            p.BeginPath();
            p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.Fill(FillRule.NonZero);
        }

        private static void Ring(Painter2D p, Vector2 c, float r, Color col, float w)
        {
            p.strokeColor = col;
            p.lineWidth = w;
            p.BeginPath();
            p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.Stroke();
        }

        private static void Line(Painter2D p, Vector2 a, Vector2 b, float w, Color col)
        {
            // Sets stroke colour and width, then strokes one segment. Line caps come from whatever
            // the painter was last set to.
            p.strokeColor = col;
            p.lineWidth = w;
            p.BeginPath();
            p.MoveTo(a);
            p.LineTo(b);
            p.Stroke();
        }

        // Adds a hexagon to the current path without filling it.
        private static void Hex(Painter2D p, Vector2 c, float r)
        {
            // Vertices lie at 60° steps starting from the right, with 0.87 standing in for sin 60°
            // (0.866). Callers put many hexagons into one path and fill it once.
            p.MoveTo(c + new Vector2(r, 0f));
            p.LineTo(c + new Vector2(r * 0.5f, r * 0.87f));
            p.LineTo(c + new Vector2(-r * 0.5f, r * 0.87f));
            p.LineTo(c + new Vector2(-r, 0f));
            p.LineTo(c + new Vector2(-r * 0.5f, -r * 0.87f));
            p.LineTo(c + new Vector2(r * 0.5f, -r * 0.87f));
            p.ClosePath();
        }

        // Strokes the first frac of the polyline's total length.
        private static void StrokePath(Painter2D p, Vector2[] pts, float frac)
        {
            // Measures the whole length first, then walks the segments until the target length,
            // ending with a partial segment. For a closed hexagon of six equal sides, frac 0.5
            // strokes exactly three sides.
            float total = 0f;
            for (int i = 1; i < pts.Length; i++) total += Vector2.Distance(pts[i - 1], pts[i]);
            float target = total * Mathf.Clamp01(frac);
            float done = 0f;
            p.BeginPath();
            p.MoveTo(pts[0]);
            for (int i = 1; i < pts.Length && done < target; i++)
            {
                float seg = Vector2.Distance(pts[i - 1], pts[i]);
                if (done + seg <= target)
                {
                    p.LineTo(pts[i]);
                    done += seg;
                }
                else
                {
                    // The partial segment stops at the exact share of its length still needed. The
                    // minimum guards against a zero-length segment.
                    p.LineTo(Vector2.Lerp(pts[i - 1], pts[i], (target - done) / Mathf.Max(0.0001f, seg)));
                    done = target;
                }
            }
            p.Stroke();
        }

        // ---- Stick figures ------------------------------------------------------------

        private static Pose Run(float ph)
        {
            // Pose angles are in radians from straight down, positive toward the facing direction.
            // Run swings the two hip-to-knee angles ±0.85 against each other and bends each
            // knee-to-foot angle back by 0.25 to 0.95, the legs in opposite halves of the cycle,
            // with a vertical bounce of up to 3 units.
            float s = Mathf.Sin(ph);
            float c = Mathf.Cos(ph);
            return new Pose
            {
                th1 = s * 0.85f, sh1 = s * 0.85f - (0.25f + 0.7f * Mathf.Max(0f, -c)),
                th2 = -s * 0.85f, sh2 = -s * 0.85f - (0.25f + 0.7f * Mathf.Max(0f, c)),
                a1 = -s * 0.9f + 0.2f, f1 = -s * 0.9f + 1.1f,
                a2 = s * 0.9f + 0.2f, f2 = s * 0.9f + 1.1f,
                lean = 0.2f, y = -Mathf.Abs(c) * 3f,
            };
        }

        private static Pose Stand(float ph)
        {
            // Near-straight legs and arms with a sway of ±0.03 rad and a vertical bob of ±0.8
            // units.
            float sway = Mathf.Sin(ph) * 0.03f;
            return new Pose
            {
                th1 = 0.08f, sh1 = 0.05f, th2 = -0.08f, sh2 = -0.05f,
                a1 = 0.1f + sway, f1 = 0.2f, a2 = -0.1f - sway, f2 = 0.05f,
                lean = 0.02f, y = Mathf.Sin(ph) * 0.8f,
            };
        }

        private static Pose Kick(float w, float k)
        {
            // w is the wind-up and k the strike, both from 0 to 1. At w = 1 and k = 0 the kicking
            // leg is 1.15 rad behind. As k goes to 1 it swings to 1.55 rad forward with the lower
            // leg following, while the arms and lean counter-swing.
            float back = Mathf.Lerp(0f, -1.15f, w);
            float thigh = Mathf.Lerp(back, 1.55f, k);
            float shin = Mathf.Lerp(back - 1.2f * w, thigh + 0.1f, k);
            return new Pose
            {
                th1 = thigh, sh1 = shin, th2 = 0.18f, sh2 = 0.05f,
                a1 = Mathf.Lerp(0.2f, Mathf.Lerp(1f, -0.8f, k), w), f1 = 1.3f,
                a2 = Mathf.Lerp(-0.2f, Mathf.Lerp(-1f, 1f, k), w), f2 = 0.5f,
                lean = Mathf.Lerp(0.1f, Mathf.Lerp(-0.18f, 0.3f, k), w), y = 0f,
            };
        }

        private static Pose Cheer(float ph)
        {
            // Arms are held near 2.7 rad from straight down, almost overhead, and wave by ±0.3.
            // hop is an absolute sine, so the body jumps up to 22 units and the knees bend as it
            // rises.
            float hop = Mathf.Abs(Mathf.Sin(ph * 1.5f));
            float arm = 2.7f + Mathf.Sin(ph * 3f) * 0.3f;
            return new Pose
            {
                th1 = 0.4f - hop * 0.3f, sh1 = 0.4f - hop * 0.9f,
                th2 = -0.4f + hop * 0.3f, sh2 = -0.4f - hop * 0.9f,
                a1 = arm, f1 = arm + 0.2f, a2 = -arm, f2 = -arm - 0.2f,
                lean = 0f, y = -hop * 22f,
            };
        }

        private void AddSeg(Vector2 a, Vector2 b, float w, Color c)
        {
            // Queues one segment. Nothing is drawn until Figure's two passes.
            _segs.Add(new Limb { a = a, b = b, w = w, c = c });
        }

        private void FigureAtFeet(Painter2D p, Vector2 feet, float s, int dir, Kit kit, int look, Pose po)
        {
            // Turns a feet position into a hip position 47 units (times s) higher, just under the
            // two 24-unit leg segments. Skin and hair colours are picked from look; look 3 gives
            // Skins[3] and Hairs[17 % 6] = Hairs[5].
            Figure(p, feet - new Vector2(0f, 47f * s), s, dir, kit, Skins[look % Skins.Length], Hairs[(look * 5 + 2) % Hairs.Length], po);
        }

        private void Figure(Painter2D p, Vector2 hip, float s, int dir, Kit kit, Color skin, Color hair, Pose po)
        {
            // Every joint is built from the hip with V, which turns an angle and length into an
            // offset scaled by s, with x mirrored by dir (±1) and y pointing down the screen.
            hip.y += po.y * s;
            float d = dir;
            Vector2 V(float ang, float len, Vector2 origin)
                => origin + new Vector2(Mathf.Sin(ang) * len * s * d, Mathf.Cos(ang) * len * s);

            // The torso is 40 units from hip to neck, tilted by lean. Legs are 24 + 24 units and
            // arms 17 + 15.
            Vector2 neck = hip + new Vector2(Mathf.Sin(po.lean) * 40f * s * d, -Mathf.Cos(po.lean) * 40f * s);
            Vector2 knee2 = V(po.th2, 24f, hip);
            Vector2 foot2 = V(po.sh2, 24f, knee2);
            Vector2 knee1 = V(po.th1, 24f, hip);
            Vector2 foot1 = V(po.sh1, 24f, knee1);
            Vector2 elbow2 = V(po.a2, 17f, neck);
            Vector2 hand2 = V(po.f2, 15f, elbow2);
            Vector2 elbow1 = V(po.a1, 17f, neck);
            Vector2 hand1 = V(po.f1, 15f, elbow1);
            Vector2 head = neck + new Vector2(Mathf.Sin(po.lean) * 15f * s * d, -Mathf.Cos(po.lean) * 15f * s);
            Color boot = new Color(0.1f, 0.1f, 0.14f);

            // The far leg and arm are queued first, then the torso, then the near leg and arm, so
            // the near limbs end up on top.
            _segs.Clear();
            AddSeg(hip, knee2, 9f * s, skin);
            AddSeg(knee2, foot2, 8f * s, kit.sock);
            AddSeg(foot2, foot2 + new Vector2(d * 9f * s, 2f * s), 6f * s, boot);
            AddSeg(hip, Vector2.Lerp(hip, knee2, 0.55f), 15f * s, kit.shorts);
            AddSeg(neck, elbow2, 7f * s, skin);
            AddSeg(elbow2, hand2, 6f * s, skin);
            AddSeg(hip, neck, 22f * s, kit.jersey);
            AddSeg(hip, hip + new Vector2(0f, 4f * s), 22f * s, kit.shorts);
            AddSeg(hip, knee1, 9f * s, skin);
            AddSeg(knee1, foot1, 8f * s, kit.sock);
            AddSeg(foot1, foot1 + new Vector2(d * 9f * s, 2f * s), 6f * s, boot);
            AddSeg(hip, Vector2.Lerp(hip, knee1, 0.55f), 15f * s, kit.shorts);
            AddSeg(neck, elbow1, 7f * s, skin);
            AddSeg(elbow1, hand1, 6f * s, skin);

            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            // All outlines are stroked first, 3.4 units wider in Ink, and only then all fills, so
            // no outline cuts across a limb filled earlier. A white bar then crosses the chest.
            foreach (var limb in _segs) Line(p, limb.a, limb.b, limb.w + 3.4f * s, Ink);
            foreach (var limb in _segs) Line(p, limb.a, limb.b, limb.w, limb.c);
            Line(p, Vector2.Lerp(hip, neck, 0.55f) + new Vector2(-8f * s, 0f), Vector2.Lerp(hip, neck, 0.55f) + new Vector2(8f * s, 0f), 4f * s, Al(Color.white, 0.8f));

            // The head is drawn as an Ink disc slightly larger than the head, then five hair
            // spikes each with an Ink backing, then the hair disc, then a skin face shifted toward
            // the facing side, then one eye dot.
            float headR = 11f * s;
            Disc(p, head, headR + 1.8f * s, Ink);
            for (int i = 0; i < 5; i++)
            {
                // The spikes start at -175° and step by 37°, mirrored by d, each with a tip 1.85
                // radii out. The Ink backing is the same triangle pushed 12% further from the
                // centre.
                float ang = (-175f + i * 37f) * Mathf.Deg2Rad;
                Vector2 v0 = head + new Vector2(Mathf.Cos(ang) * d, Mathf.Sin(ang)) * headR;
                Vector2 v1 = head + new Vector2(Mathf.Cos(ang + 0.7f) * d, Mathf.Sin(ang + 0.7f)) * headR;
                Vector2 tip = head + new Vector2(Mathf.Cos(ang + 0.35f) * d, Mathf.Sin(ang + 0.35f)) * headR * 1.85f + new Vector2(-d * 3f * s, 0f);
                Poly(p, Ink, Vector2.Lerp(v0, head, -0.12f), Vector2.Lerp(tip, head, -0.12f) + new Vector2(0f, -1.5f * s), Vector2.Lerp(v1, head, -0.12f));
                Poly(p, hair, v0, tip, v1);
            }
            Disc(p, head, headR, hair);
            Disc(p, head + new Vector2(d * 2.8f * s, 2.6f * s), headR * 0.82f, skin);
            Disc(p, head + new Vector2(d * 6f * s, 1.2f * s), 2f * s, Ink);
        }

        // ---- Ball and goal ------------------------------------------------------------

        private void Ball(Painter2D p, Vector2 c, float r, float spin)
        {
            // Draws an Ink rim at least 1.5 pixels wide, a white body and a brighter highlight
            // toward the top left. The patches rotate by spin × 0.05 rad.
            Disc(p, c, r + Mathf.Max(1.5f, r * 0.08f), Ink);
            Disc(p, c, r, new Color(0.98f, 0.98f, 1f));
            Disc(p, c + new Vector2(-r * 0.25f, -r * 0.28f), r * 0.5f, Color.white);
            float rot = spin * 0.05f;
            Color patch = new Color(0.1f, 0.1f, 0.16f);
            // One central pentagon wobbles slightly with rot. Five smaller ones sit at 0.8 radius,
            // 72° apart and offset by 36° (0.628 rad), each joined toward the centre by a thin
            // line.
            Pentagon(p, c + new Vector2(Mathf.Cos(rot) * r * 0.12f, Mathf.Sin(rot * 0.8f) * r * 0.12f), r * 0.34f, rot, patch);
            for (int i = 0; i < 5; i++)
            {
                float ang = rot + i * Mathf.PI * 2f / 5f + 0.62831855f;
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                Pentagon(p, c + dir * r * 0.8f, r * 0.2f, ang, patch);
                Line(p, c + dir * r * 0.34f, c + dir * r * 0.64f, Mathf.Max(1f, r * 0.04f), Al(patch, 0.7f));
            }
        }

        private static void Pentagon(Painter2D p, Vector2 c, float r, float rot, Color col)
        {
            p.fillColor = col;
            p.BeginPath();
            for (int i = 0; i < 5; i++)
            {
                // Before rotation the first vertex points straight up (-90°), and the five
                // vertices are 72° apart.
                float ang = rot + i * Mathf.PI * 2f / 5f - Mathf.PI * 0.5f;
                Vector2 pt = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
                if (i == 0) p.MoveTo(pt);
                else p.LineTo(pt);
            }
            p.ClosePath();
            p.Fill(FillRule.NonZero);
        }

        // hitT below zero keeps the net still; after the hit it ripples and settles.
        private void Goal(Painter2D p, float cx, float baseY, float w, float h, float hitT)
        {
            // The net is a grid of 10 × 6 points (9 columns and 5 rows of cells). amp decays from
            // 25% of the goal height at the hit; at hitT 0.5 it is about 6.8% of h.
            int cols = 9;
            int rows = 5;
            float amp = hitT > 0f ? Mathf.Exp(-hitT * 2.6f) * h * 0.25f : 0f;
            Vector2 l = new Vector2(cx - w * 0.5f, baseY);
            Vector2 r = new Vector2(cx + w * 0.5f, baseY);

            Vector2 NetPt(float u, float v)
            {
                Vector2 pt = Vector2.Lerp(l, r, u) + new Vector2(0f, -h * v);
                // A travelling sine moves points vertically. The sin(uπ) factor pins both posts,
                // and the clamped v + 0.2 term pins everything from 80% of the height up,
                // including the crossbar, while the bottom edge still moves at about 59%
                // amplitude.
                pt.y += Mathf.Sin(hitT * 20f - (u + v) * 5f) * amp * Mathf.Sin(u * Mathf.PI) * Mathf.Sin(Mathf.Min(1f, v + 0.2f) * Mathf.PI);
                return pt;
            }

            // A translucent dark fill behind the net shades the goal mouth.
            Quad(p, l.x, baseY - h, r.x, baseY, new Color(0f, 0f, 0f, 0.32f));
            p.strokeColor = new Color(1f, 1f, 1f, 0.5f);
            p.lineWidth = Mathf.Max(1f, h * 0.014f);
            // Vertical strands are drawn first, then horizontal ones, each strand as one stroked
            // path.
            for (int i = 0; i <= cols; i++)
            {
                p.BeginPath();
                for (int j = 0; j <= rows; j++)
                {
                    Vector2 pt = NetPt((float)i / cols, (float)j / rows);
                    if (j == 0) p.MoveTo(pt);
                    else p.LineTo(pt);
                }
                p.Stroke();
            }
            for (int j = 0; j <= rows; j++)
            {
                p.BeginPath();
                for (int i = 0; i <= cols; i++)
                {
                    Vector2 pt = NetPt((float)i / cols, (float)j / rows);
                    if (i == 0) p.MoveTo(pt);
                    else p.LineTo(pt);
                }
                p.Stroke();
            }

            // The posts and crossbar get a wide Ink stroke and then a narrower white one on top,
            // which gives an outlined frame.
            p.lineCap = LineCap.Round;
            float outline = Mathf.Max(3f, h * 0.07f);
            Line(p, l, l + new Vector2(0f, -h), outline, Ink);
            Line(p, r, r + new Vector2(0f, -h), outline, Ink);
            Line(p, l + new Vector2(0f, -h), r + new Vector2(0f, -h), outline, Ink);
            float post = Mathf.Max(2f, h * 0.045f);
            Line(p, l, l + new Vector2(0f, -h), post, Color.white);
            Line(p, r, r + new Vector2(0f, -h), post, Color.white);
            Line(p, l + new Vector2(0f, -h), r + new Vector2(0f, -h), post, Color.white);
        }

        // ---- Scenery and camera -------------------------------------------------------

        private void BuildScenery()
        {
            // The fixed seed makes stars, confetti and crowd colours the same on every run and for
            // every instance. The values are drawn in sequence, so adding a draw earlier shifts
            // everything that follows.
            var rng = new System.Random(11);
            _stars = new Vector4[170];
            for (int i = 0; i < _stars.Length; i++)
                _stars[i] = new Vector4((float)rng.NextDouble(), (float)rng.NextDouble(), 0.6f + (float)rng.NextDouble() * 1.8f, (float)rng.NextDouble() * 6.28f);
            _conf = new Vector4[150];
            for (int i = 0; i < _conf.Length; i++)
                _conf[i] = new Vector4((float)rng.NextDouble(), 0.1f + (float)rng.NextDouble() * 0.16f, (float)rng.NextDouble(), 0.6f + (float)rng.NextDouble() * 0.9f);
            _crowd = new int[CrowdCols * CrowdRows];
            for (int i = 0; i < _crowd.Length; i++)
                _crowd[i] = rng.Next(Party.Length);
        }

        private void ApplyCamera()
        {
            // Before the world shows, the transform is left as it is, since the world is hidden
            // then.
            if (_t < 9.349999f) return;
            float f = F;
            float zoom;
            float x = 0f;
            float y = 0f;
            // Zoom per stage: stage 1 eases from 1.55 to 1 while a vertical offset of -6% of the
            // height returns to 0, the middle stages push slowly in, and stage 6 settles from 1.2
            // to 1 by F 13.4, then sways by ±0.8% on the title.
            switch (Stage(f))
            {
                case 1:
                {
                    float k = Smooth(Seg(f, 0f, TWipe1));
                    zoom = Mathf.Lerp(1.55f, 1f, k);
                    y = Mathf.Lerp(-H * 0.06f, 0f, k);
                    break;
                }
                case 2:
                    zoom = Mathf.Lerp(1f, 1.06f, Seg(f, TWipe1, TWipeM));
                    break;
                case 3:
                    zoom = Mathf.Lerp(1.02f, 1.18f, Seg(f, TWipeM, TWipe2));
                    break;
                case 4:
                    zoom = Mathf.Lerp(1f, 1.12f, Seg(f, TWipe2, TKick));
                    break;
                case 5:
                    zoom = 1f + Seg(f, TFlight, THit) * 0.06f;
                    break;
                default:
                    zoom = Mathf.Lerp(1.2f, 1f, Smooth(Seg(f, THit, 13.4f))) + (_title ? Mathf.Sin(_titleT * 0.7f) * 0.008f : 0f);
                    break;
            }

            float shake = 0f;
            // The kick jolt starts at 16 (times U) at TKick, decays as e^(-7t) and is cut off at F
            // 10. The hit jolt starts at 20 at THit and decays as e^(-4.5t). The larger one
            // applies; 0.2 s after the hit it is 20·e^-0.9 ≈ 8.1.
            if (f >= TKick && f < 10f) shake = Mathf.Exp(-(f - TKick) * 7f) * 16f;
            if (f >= THit) shake = Mathf.Max(shake, Mathf.Exp(-(f - THit) * 4.5f) * 20f);
            // Different sine frequencies on x and y make the offset wander instead of moving along
            // one line.
            x += Mathf.Sin(_t * 90f) * shake * U;
            y += Mathf.Cos(_t * 77f) * shake * U;

            _world.style.scale = new Scale(new Vector3(zoom, zoom, 1f));
            _world.style.translate = new Translate(x, y);
        }

        // ---- Logo scenes --------------------------------------------------------------

        private void DrawStudioLayer(Painter2D p)
        {
            // Draws nothing while the layer is under 10 pixels wide. After the Unity mark, the
            // studio scene draws on ts = _t - 2.8.
            if (W < 10f) return;
            if (_t < EndUnity)
            {
                DrawUnityMark(p, _t);
                return;
            }
            DrawStudio(p, _t - EndUnity);
        }

        private void DrawUnityMark(Painter2D p, float t)
        {
            // An outlined hexagon with a radius of 8.5% of the height is drawn on from 0.2 to 1.5
            // s through StrokePath. Then three spokes grow out from the centre from 0.9 to 1.8 s,
            // all fading with the caption's timing.
            float alpha = Fade(t, 0.3f, 1f, 2.2f, EndUnity);
            Vector2 c = new Vector2(W * 0.5f, H * 0.42f);
            float r = H * 0.085f;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            p.strokeColor = new Color(1f, 1f, 1f, alpha);
            p.lineWidth = Mathf.Max(3f, H * 0.008f);
            // Seven points at 60° steps starting from the top, with the last equal to the first,
            // so the path closes into a hexagon.
            var pts = new Vector2[7];
            for (int i = 0; i < 7; i++)
            {
                float ang = (90f + i * 60f) * Mathf.Deg2Rad;
                pts[i] = c + new Vector2(Mathf.Cos(ang), -Mathf.Sin(ang)) * r;
            }
            StrokePath(p, pts, Smooth(Seg(t, 0.2f, 1.5f)));
            float spokes = Smooth(Seg(t, 0.9f, 1.8f));
            // i = 1, 3 and 5 pick the vertices at 150°, 270° and 30°. Each spoke starts 5% of the
            // way out from the centre.
            for (int i = 1; i < 6; i += 2)
                Line(p, Vector2.Lerp(c, pts[i], 0.05f), Vector2.Lerp(c, pts[i], spokes), Mathf.Max(3f, H * 0.008f), new Color(1f, 1f, 1f, alpha));
        }

        // Chord of the circle (c, R) along the line at distance d from the centre with normal n.
        private bool Chord(Vector2 c, float R, Vector2 n, float d, out Vector2 a, out Vector2 b)
        {
            a = b = default;
            // There is no chord when the line misses or only touches the circle. Otherwise the
            // ends lie half = √(R² - d²) on either side of the foot of the perpendicular, along
            // the tangent. R 100 and d 60 give half 80.
            if (Mathf.Abs(d) >= R) return false;
            Vector2 t = new Vector2(-n.y, n.x);
            float half = Mathf.Sqrt(R * R - d * d);
            a = c + n * d - t * half;
            b = c + n * d + t * half;
            return true;
        }

        private void DrawStudio(Painter2D p, float ts)
        {
            float u = U;
            // fadeOut matches the one in Update, so the painted effects and the studio labels
            // leave together. vis also fades everything in over the first 0.8 s.
            float fadeOut = 1f - Smooth(Seg(ts, 5.9f, 6.6f));
            float vis = Smooth(Seg(ts, 0f, 0.8f)) * fadeOut;
            Vector2 center = new Vector2(W * 0.5f, H * 0.4f);
            // Uses the same size as the logo image from Layout, times 0.46, so glows and the shine
            // land on the logo.
            float logoR = Mathf.Min(W * 0.36f, H * 0.52f) * 0.46f;

            // Sixteen horizontal bands form a dark gradient sky, each band overlapping the next by
            // one pixel.
            for (int i = 0; i < 16; i++)
                Quad(p, 0f, H * i / 16f, W, H * (i + 1) / 16f + 1f, Col(0f, 0.01f + 0.025f * i / 16f, 0.04f + 0.1f * i / 16f, vis));

            foreach (var star in _stars)
            {
                // Stars drift left, larger ones faster, and wrap around. twinkle uses a squared
                // sine, so brightness runs from 0.45 to 1.
                float x = Mathf.Repeat(star.x - ts * 0.006f * (0.4f + star.z * 0.4f), 1f) * W;
                float twinkle = 0.45f + 0.55f * Mathf.Sin(ts * 2f + star.w) * Mathf.Sin(ts * 2f + star.w);
                Disc(p, new Vector2(x, star.y * H * 0.85f), star.z * u, new Color(0.85f, 0.92f, 1f, vis * twinkle * 0.9f));
            }

            // A planet with radius H rises as its centre moves from 1.8H to 1.69H over the first
            // 2.8 s, so its top edge, the horizon, climbs from 0.8H to 0.69H.
            float rise = Smooth(Seg(ts, 0f, 2.8f));
            float planetR = H * 1f;
            Vector2 planet = new Vector2(W * 0.5f, H * (1.8f - 0.11f * rise));
            float horizon = planet.y - planetR;
            // Glow discs at the horizon grow with rise. Four rings of decreasing width and
            // increasing opacity give the rim a soft-to-bright edge.
            for (int i = 0; i < 6; i++)
                Disc(p, new Vector2(W * 0.5f, horizon), H * (0.08f + 0.07f * i) * (0.6f + 0.6f * rise), Col(0.25f, 0.5f, 1f, 0.05f * vis * (1f - i / 6f)));
            Disc(p, planet, planetR, Col(0.01f, 0.02f, 0.06f, vis));
            Ring(p, planet, planetR, Col(0.3f, 0.6f, 1f, 0.12f * vis), 24f * u);
            Ring(p, planet, planetR, Col(0.4f, 0.7f, 1f, 0.28f * vis), 10f * u);
            Ring(p, planet, planetR, Col(0.6f, 0.85f, 1f, 0.7f * vis), 4f * u);
            Ring(p, planet, planetR, Col(0.95f, 0.98f, 1f, 0.95f * vis), 1.5f * u);
            Disc(p, new Vector2(W * 0.5f, horizon), H * 0.02f * rise, Col(1f, 1f, 1f, vis));
            Line(p, new Vector2(W * (0.5f - 0.3f * rise), horizon), new Vector2(W * (0.5f + 0.3f * rise), horizon), 2f * u, Col(0.8f, 0.92f, 1f, 0.7f * vis));

            // A comet flies from just off the top left to the logo centre between ts 0.8 and 2.2
            // along a q² eased path, arched up by as much as 12% of the height. Its 25 trail discs
            // lag by 0.012 each and are drawn oldest first.
            float comet = Seg(ts, 0.8f, 2.2f);
            if (comet > 0f && comet < 1f)
            {
                Vector2 start = new Vector2(-W * 0.05f, H * 0.06f);
                for (int i = 24; i >= 0; i--)
                {
                    float q = Mathf.Max(0f, comet - i * 0.012f);
                    q *= q;
                    Vector2 pos = Vector2.Lerp(start, center, q) + new Vector2(0f, -Mathf.Sin(q * Mathf.PI) * H * 0.12f);
                    Disc(p, pos, (6f + (24 - i) * 0.5f) * u * (1f - i / 30f), Col(0.55f, 0.8f, 1f, (1f - i / 25f) * 0.5f * vis));
                }
                Vector2 head = Vector2.Lerp(start, center, comet * comet) + new Vector2(0f, -Mathf.Sin(comet * comet * Mathf.PI) * H * 0.12f);
                Disc(p, head, 22f * u, Col(0.6f, 0.85f, 1f, 0.35f));
                Disc(p, head, 9f * u, Col(1f, 1f, 1f, 1f));
            }

            // since counts from ts 2.2, when the comet arrives. A white full-screen flash decays
            // as e^(-3.4t), three shock rings follow 0.16 s apart, and a horizontal flare opens to
            // 95% of the width within 0.7 s.
            float since = ts - 2.2f;
            if (since > 0f)
            {
                Quad(p, 0f, 0f, W, H, Col(1f, 1f, 1f, Mathf.Exp(-since * 3.4f) * 0.9f * fadeOut));
                for (int i = 0; i < 3; i++)
                {
                    float rt = since - i * 0.16f;
                    if (rt > 0f)
                        Ring(p, center, rt * H * 0.6f, Col(0.5f, 0.75f, 1f, Mathf.Exp(-rt * 1.7f) * 0.75f * vis), (4f + 7f * Mathf.Exp(-rt * 2f)) * u);
                }
                // The flare fades in over 0 to 0.5 s and out over 1.6 to 3.2 s after the arrival,
                // and it also follows fadeOut.
                float flare = Smooth(Seg(since, 0f, 0.5f)) * (1f - Smooth(Seg(since, 1.6f, 3.2f))) * fadeOut;
                float len = W * 0.95f * Smooth(Seg(since, 0f, 0.7f));
                Quad(p, center.x - len * 0.5f, center.y - 1.5f * u, center.x + len * 0.5f, center.y + 1.5f * u, Col(0.85f, 0.95f, 1f, 0.85f * flare));
                Quad(p, center.x - len * 0.4f, center.y - 6f * u, center.x + len * 0.4f, center.y + 6f * u, Col(0.4f, 0.65f, 1f, 0.22f * flare));
                Quad(p, center.x - len * 0.25f, center.y - 22f * u, center.x + len * 0.25f, center.y + 22f * u, Col(0.3f, 0.5f, 1f, 0.08f * flare));
                float pulse = 0.5f + 0.5f * Mathf.Sin(ts * 1.6f);
                Disc(p, center, logoR * (1.25f + 0.05f * pulse), Col(0.25f, 0.45f, 1f, 0.07f * vis));
                Disc(p, center, logoR * 1.1f, Col(0.4f, 0.3f, 1f, 0.06f * vis));
            }

            // Between ts 3.7 and 4.6 a band 32% of logoR wide sweeps across the logo circle along
            // a normal tilted by 0.45 rad. It is drawn only while both of its edges cut the
            // circle, so it vanishes near the rim.
            float shine = Seg(ts, 3.7f, 4.6f);
            if (shine > 0f && shine < 1f)
            {
                Vector2 n = new Vector2(Mathf.Cos(0.45f), Mathf.Sin(0.45f));
                float off = Mathf.Lerp(-logoR * 1.1f, logoR * 1.1f, shine);
                float half = logoR * 0.16f;
                if (Chord(center, logoR, n, off - half, out var a0, out var a1) && Chord(center, logoR, n, off + half, out var b0, out var b1))
                    Poly(p, Col(1f, 1f, 1f, 0.38f * fadeOut), a0, a1, b1, b0);
            }

            // Forty dust motes placed by Hash01 drift right and up, wrapping around, and fade in
            // between ts 1.5 and 3.
            for (int i = 0; i < 40; i++)
            {
                float x = Mathf.Repeat(Hash01(i) + ts * 0.01f * (0.5f + Hash01(i + 9)), 1f) * W;
                float y = Mathf.Repeat(Hash01(i + 40) - ts * 0.015f * (0.4f + Hash01(i + 3)), 1f) * H;
                Disc(p, new Vector2(x, y), (1.2f + Hash01(i + 7) * 2f) * u, Col(0.6f, 0.8f, 1f, 0.22f * vis * Smooth(Seg(ts, 1.5f, 3f))));
            }
        }

        // ---- Film: back layer ---------------------------------------------------------

        private void DrawBackLayer(Painter2D p)
        {
            // Draws nothing before the world shows, and otherwise one backdrop per stage. Stages
            // 1, 3, 5 and 6 all use Stadium, with different palettes, crowd bounce amounts and arm
            // raise.
            if (W < 10f || _t < 9.349999f) return;
            float f = F;
            switch (Stage(f))
            {
                case 1:
                    Stadium(p, PDusk, 3f * U, 0f);
                    break;
                case 2:
                    Montage(p, f);
                    break;
                case 3:
                    Stadium(p, PDay, 7f * U, 0.2f);
                    break;
                case 4:
                    Burst(p, f);
                    break;
                case 5:
                    Stadium(p, PNight, 5f * U, 0f);
                    break;
                default:
                {
                    // Stage 6 takes the crowd from calm to celebrating over F 11.2 to 11.9: the
                    // bounce grows from 6 to 22 (times U) and the arms go fully up.
                    float cheer = Smooth(Seg(f, THit, 11.9f));
                    Stadium(p, PGold, Mathf.Lerp(6f, 22f, cheer) * U, cheer);
                    break;
                }
            }
        }

        private void Stadium(Painter2D p, Pal pal, float amp, float arms)
        {
            float u = U;
            int bands = 22;
            // The sky fills the top 32% in 22 bands, going from the top to the mid colour over the
            // first 55% and from mid to low over the rest. Each band is sampled at its centre.
            float skyH = H * 0.32f;
            for (int i = 0; i < bands; i++)
            {
                float k = (i + 0.5f) / bands;
                Color c = k < 0.55f ? Color.Lerp(pal.top, pal.mid, k / 0.55f) : Color.Lerp(pal.mid, pal.low, (k - 0.55f) / 0.45f);
                Quad(p, 0f, skyH * i / bands, W, skyH * (i + 1) / bands + 1f, c);
            }

            // The sun sits at 21.5% of the height under five layered glow discs, with the smallest
            // and most opaque drawn last.
            Vector2 sun = new Vector2(W * 0.5f, H * 0.215f);
            for (int i = 0; i < 5; i++)
                Disc(p, sun, H * (0.3f - i * 0.045f), Al(pal.sun, 0.05f + i * 0.035f));
            Disc(p, sun, H * 0.095f, pal.sun);

            for (int i = 0; i < 5; i++)
            {
                // Five clouds drift right at slightly different speeds and wrap over 1.3 widths
                // starting 15% off-screen on the left, so they leave and come back unseen.
                float x = Mathf.Repeat(Hash01(i * 5) + _t * (0.004f + i * 0.0012f), 1.3f) * W - W * 0.15f;
                float y = H * (0.05f + Hash01(i * 9) * 0.13f);
                float r = H * (0.03f + Hash01(i * 3) * 0.025f);
                Color cloud = Al(Color.Lerp(pal.low, Color.white, 0.5f), 0.55f);
                Disc(p, new Vector2(x, y), r, cloud);
                Disc(p, new Vector2(x + r * 1.1f, y + r * 0.15f), r * 1.2f, cloud);
                Disc(p, new Vector2(x + r * 2.3f, y + r * 0.2f), r * 0.9f, cloud);
                Disc(p, new Vector2(x + r * 1f, y + r * 0.5f), r * 1.1f, cloud);
            }

            // The stands fill 24% to 62% of the height. A darker roof band from 22% to 30% carries
            // 14 dark pillars and a glowing lower edge.
            Quad(p, 0f, H * 0.24f, W, H * 0.62f, pal.stand);
            Poly(p, Color.Lerp(pal.stand, Color.black, 0.45f),
                new Vector2(0f, H * 0.22f), new Vector2(W, H * 0.22f), new Vector2(W, H * 0.3f), new Vector2(0f, H * 0.3f));
            Quad(p, 0f, H * 0.3f, W, H * 0.3f + 4f * u, Al(pal.glow, 0.9f));
            for (int i = 0; i < 14; i++)
                Quad(p, W * i / 14f, H * 0.22f, W * i / 14f + 3f * u, H * 0.3f, Al(Color.black, 0.25f));

            // The crowd is drawn after the stands and before the floodlights and ad boards, so
            // those paint over the spectators.
            Crowd(p, amp, arms);

            // Two floodlight towers stand at 5.5% and 94.5% of the width, each with a six-lamp
            // panel, flickering halos and a faint beam toward the middle of the pitch.
            float flicker = 0.85f + 0.15f * Mathf.Sin(_t * 3f);
            for (int side = 0; side < 2; side++)
            {
                float x = side == 0 ? W * 0.055f : W * 0.945f;
                Quad(p, x - 5f * u, H * 0.12f, x + 5f * u, H * 0.62f, Col(0.08f, 0.07f, 0.16f));
                float halfW = 70f * u;
                float panelH = 52f * u;
                Quad(p, x - halfW, H * 0.08f, x + halfW, H * 0.08f + panelH, Col(0.09f, 0.08f, 0.18f));
                for (int col = 0; col < 3; col++)
                {
                    for (int row = 0; row < 2; row++)
                        Disc(p, new Vector2(x - halfW * 0.62f + col * halfW * 0.62f, H * 0.08f + panelH * (0.28f + row * 0.44f)), 9f * u, Col(1f, 1f, 0.9f));
                }
                Disc(p, new Vector2(x, H * 0.08f + panelH * 0.5f), 150f * u, Col(1f, 0.96f, 0.8f, 0.14f * flicker));
                Disc(p, new Vector2(x, H * 0.08f + panelH * 0.5f), 80f * u, Col(1f, 0.98f, 0.9f, 0.2f * flicker));
                float dir = side == 0 ? 1f : -1f;
                Poly(p, Col(1f, 0.97f, 0.85f, 0.06f * flicker),
                    new Vector2(x, H * 0.12f), new Vector2(x + dir * W * 0.5f, H * 0.62f), new Vector2(x + dir * W * 0.2f, H * 0.8f));
            }

            int boards = 14;
            // The ad boards scroll right by up to two board widths and repeat, and drawing from i
            // = -2 to boards + 1 keeps both ends covered. The + 40 keeps the Party index
            // non-negative at i = -2, and since 40 is a multiple of 8 the colours still follow i.
            float scroll = Mathf.Repeat(_t * 0.04f, 1f) * (W / boards) * 2f;
            for (int i = -2; i < boards + 2; i++)
            {
                float x = i * (W / boards) + scroll;
                Quad(p, x, H * 0.585f, x + W / boards - 3f * u, H * 0.625f, Al(Party[(i + 40) % Party.Length], 0.95f));
                Quad(p, x + 6f * u, H * 0.598f, x + W / boards * 0.55f, H * 0.606f, Al(Color.white, 0.8f));
            }

            for (int i = 0; i < 10; i++)
            {
                // Ten stripes run from 62.5% of the height to the bottom. The 1.35 power makes
                // lower stripes taller: the first takes about 4.5% of that span and the last about
                // 13.3%.
                float y0 = Mathf.Lerp(H * 0.625f, H, Mathf.Pow(i / 10f, 1.35f));
                float y1 = Mathf.Lerp(H * 0.625f, H, Mathf.Pow((i + 1) / 10f, 1.35f)) + 1f;
                Quad(p, 0f, y0, W, y1, (i & 1) == 0 ? Col(0.1f, 0.58f, 0.24f) : Col(0.14f, 0.66f, 0.28f));
            }

            p.strokeColor = new Color(1f, 1f, 1f, 0.55f);
            p.lineWidth = 3f * u;
            // The pitch markings are two trapezoids stroked in full, a large box with a smaller
            // one inside it, both narrowing toward the top.
            StrokePath(p, new[]
            {
                new Vector2(W * 0.3f, H * 0.7f), new Vector2(W * 0.7f, H * 0.7f), new Vector2(W * 0.88f, H * 0.93f),
                new Vector2(W * 0.12f, H * 0.93f), new Vector2(W * 0.3f, H * 0.7f),
            }, 1f);
            StrokePath(p, new[]
            {
                new Vector2(W * 0.4f, H * 0.7f), new Vector2(W * 0.6f, H * 0.7f), new Vector2(W * 0.66f, H * 0.78f),
                new Vector2(W * 0.34f, H * 0.78f), new Vector2(W * 0.4f, H * 0.7f),
            }, 1f);
            // A faint wash of the palette's low colour covers everything drawn so far.
            Quad(p, 0f, 0f, W, H, Al(pal.low, 0.06f));
        }

        private void Crowd(Painter2D p, float amp, float arms)
        {
            // Seat returns a spectator's centre and body radius. Odd rows shift by half a seat,
            // lower rows are slightly bigger and bounce more, and negative sines are clamped to
            // zero so the bob only goes upward.
            float cw = W / CrowdCols;

            Vector2 Seat(int r, int c, out float rad)
            {
                rad = cw * (0.34f + r * 0.02f);
                float bob = Mathf.Max(0f, Mathf.Sin(_t * (3f + Hash01(c * 7 + r) * 2.2f) + c * 0.35f + r)) * amp * (0.4f + r * 0.12f);
                return new Vector2((c + 0.5f + 0.5f * (r & 1)) * cw, H * (0.325f + r * 0.0405f) - bob);
            }

            // Bodies go into one path per Party colour, so all 588 seats take eight fills.
            for (int colour = 0; colour < Party.Length; colour++)
            {
                p.fillColor = Party[colour] * 0.9f;
                p.BeginPath();
                for (int row = 0; row < CrowdRows; row++)
                {
                    for (int col = 0; col < CrowdCols; col++)
                    {
                        if (_crowd[row * CrowdCols + col] != colour) continue;
                        Vector2 pos = Seat(row, col, out float rad);
                        Hex(p, pos, rad);
                    }
                }
                p.Fill(FillRule.NonZero);
            }

            // Heads are one skin-coloured path holding a smaller hexagon above every seat.
            p.fillColor = new Color(0.98f, 0.78f, 0.64f);
            p.BeginPath();
            for (int row = 0; row < CrowdRows; row++)
            {
                for (int col = 0; col < CrowdCols; col++)
                {
                    Vector2 pos = Seat(row, col, out float rad);
                    Hex(p, pos + new Vector2(0f, -rad * 1.45f), rad * 0.62f);
                }
            }
            p.Fill(FillRule.NonZero);

            // Arms are drawn only when arms is above 0.02, for the seats whose Hash01 value is at
            // most 0.38. Neighbouring columns raise opposite arms, and arm height grows with arms.
            if (arms > 0.02f)
            {
                p.strokeColor = new Color(0.98f, 0.78f, 0.64f);
                p.lineWidth = cw * 0.2f;
                p.lineCap = LineCap.Round;
                p.BeginPath();
                for (int row = 0; row < CrowdRows; row++)
                {
                    for (int col = 0; col < CrowdCols; col++)
                    {
                        if (Hash01(row * 131 + col) > 0.38f) continue;
                        Vector2 pos = Seat(row, col, out float rad);
                        float side = (col & 1) == 0 ? -1f : 1f;
                        float wave = Mathf.Sin(_t * 6f + col) * rad * 0.5f;
                        p.MoveTo(pos + new Vector2(side * rad * 0.7f, -rad * 0.2f));
                        p.LineTo(pos + new Vector2(side * rad * (1.1f + 0.4f * arms) + wave, -rad * (1.6f + 1.5f * arms)));
                    }
                }
                p.Stroke();
            }

            // Nine flags on poles in rows 1 to 4 and columns 6, 15 and so on up to 78, each a
            // waving four-sided shape in a Party colour.
            for (int i = 0; i < 9; i++)
            {
                int row = 1 + i % 4;
                int col = 6 + i * 9;
                Vector2 pos = Seat(row, col, out float rad);
                Vector2 top = pos + new Vector2(0f, -rad * 4.2f);
                Line(p, pos + new Vector2(0f, -rad), top, 2.5f * U, Ink);
                float wave = Mathf.Sin(_t * 5f + i) * rad * 0.5f;
                Poly(p, Al(Party[i * 3 % Party.Length], 0.95f),
                    top, top + new Vector2(rad * 2.6f, rad * 0.3f + wave), top + new Vector2(rad * 2.2f, rad * 1.3f + wave * 0.5f), top + new Vector2(0f, rad * 1.3f));
            }
        }

        private void Montage(Painter2D p, float f)
        {
            // Uses the same slot arithmetic as UpdateCard, so the backdrop accent matches the card
            // on screen.
            int slot = Mathf.Clamp(Mathf.FloorToInt((f - TWipe1) / 0.44f), 0, MontageIds.Length - 1);
            Color accent = Cast[MontageIds[slot]].accent;
            float k = Mathf.Repeat(f - TWipe1, 0.44f) / 0.44f;

            int bands = 16;
            for (int i = 0; i < bands; i++)
                Quad(p, 0f, H * i / bands, W, H * (i + 1) / bands + 1f,
                    Color.Lerp(Col(0.03f, 0.03f, 0.1f), Color.Lerp(Col(0.03f, 0.03f, 0.1f), accent, 0.45f), (float)i / bands));

            // Within each 0.44 s slot the slashes slide in opposite directions as slide goes from
            // -20% to +10% of the width.
            float slide = Mathf.Lerp(-0.2f, 0.1f, Smooth(k)) * W;
            Poly(p, Al(accent, 0.85f),
                new Vector2(W * 0.15f + slide, 0f), new Vector2(W * 0.55f + slide, 0f), new Vector2(W * 0.3f + slide, H), new Vector2(-W * 0.1f + slide, H));
            Poly(p, Al(Color.white, 0.9f),
                new Vector2(W * 0.57f + slide, 0f), new Vector2(W * 0.6f + slide, 0f), new Vector2(W * 0.35f + slide, H), new Vector2(W * 0.32f + slide, H));
            Poly(p, Al(accent, 0.35f),
                new Vector2(W * 0.66f - slide, 0f), new Vector2(W * 1.1f - slide, 0f), new Vector2(W * 0.9f - slide, H), new Vector2(W * 0.46f - slide, H));

            // Thirty white specks stream right at speeds set by Hash01 and wrap around.
            for (int i = 0; i < 30; i++)
            {
                float x = Mathf.Repeat(Hash01(i) + _t * (0.05f + Hash01(i + 4) * 0.12f), 1f) * W;
                float y = Hash01(i + 77) * H;
                Disc(p, new Vector2(x, y), (2f + Hash01(i + 9) * 4f) * U, Al(Color.white, 0.25f));
            }
        }

        private void Burst(Painter2D p, float f)
        {
            // Draws a purple-to-magenta gradient weighted toward the lower bands by the 1.4 power,
            // throbbing rings centred at 55% and 62% of the screen, and a pitch strip across the
            // bottom 10%.
            int bands = 20;
            for (int i = 0; i < bands; i++)
                Quad(p, 0f, H * i / bands, W, H * (i + 1) / bands + 1f,
                    Color.Lerp(Col(0.1f, 0.02f, 0.3f), Col(0.62f, 0.08f, 0.55f), Mathf.Pow((float)i / bands, 1.4f)));

            Vector2 c = new Vector2(W * 0.55f, H * 0.62f);
            float throb = 1f + 0.05f * Mathf.Sin(_t * 8f);
            for (int i = 0; i < 6; i++)
                Disc(p, c, H * (0.62f - i * 0.09f) * throb, Col(i % 2 == 0 ? 1f : 0.3f, i % 2 == 0 ? 0.4f : 0.85f, 1f, 0.07f + i * 0.015f));

            Quad(p, 0f, H * 0.9f, W, H, Col(0.08f, 0.5f, 0.22f));
            Quad(p, 0f, H * 0.9f, W, H * 0.9f + 4f * U, Col(1f, 1f, 1f, 0.8f));
            for (int i = 0; i < 6; i++)
                Quad(p, W * (i * 0.2f - 0.1f), H * 0.9f, W * (i * 0.2f), H, Col(1f, 1f, 1f, 0.04f));
        }

        // ---- Film: mid layer ----------------------------------------------------------

        private void DrawMidLayer(Painter2D p)
        {
            // Only stages 4, 5 and 6 draw here, above the actors: the striker's ball, its flight
            // to goal, and the goal after the hit.
            if (W < 10f || _t < 9.349999f) return;
            float f = F;
            switch (Stage(f))
            {
                case 4:
                    Striker(p, f);
                    break;
                case 5:
                    Flight(p, f);
                    break;
                case 6:
                    Celebrate(p, f);
                    break;
            }
        }

        private void Striker(Painter2D p, float f)
        {
            float u = U;
            float charge = Smooth(Seg(f, TWipe2, 9.299999f));
            Vector2 spot = new Vector2(W * 0.56f, H * 0.865f);
            float r = H * 0.075f;

            // Before the kick, four rings in alternating colours contract onto the ball and
            // brighten as they close, scaled by charge, while the ball bobs by 2 units.
            if (f < TKick)
            {
                for (int i = 0; i < 4; i++)
                {
                    float k = Mathf.Repeat(_t * 1.5f + i * 0.25f, 1f);
                    Ring(p, spot, (1f - k) * H * 0.5f + r, Al(i % 2 == 0 ? Col(1f, 0.4f, 0.9f) : Col(0.3f, 0.95f, 1f), k * 0.7f * charge), 6f * u);
                }
                Ball(p, spot + new Vector2(0f, Mathf.Sin(_t * 4f) * 2f * u), r, _t * 6f);
                return;
            }

            // After the kick, the ball flies to a point beyond the top-right corner by F 9.95,
            // speeding up (q²) and shrinking to 45% of its size, with six ghosts trailing behind.
            float fly = Seg(f, TKick, 9.95f);
            Vector2 target = new Vector2(W * 1.2f, H * 0.05f);
            Vector2 pos = Vector2.Lerp(spot, target, fly * fly);
            for (int i = 6; i >= 1; i--)
            {
                float q = Mathf.Max(0f, fly - i * 0.05f);
                Disc(p, Vector2.Lerp(spot, target, q * q), r * (1f - 0.55f * q) * (1f - i * 0.1f), Col(1f, 0.9f, 0.5f, 0.35f - i * 0.04f));
            }
            Ball(p, pos, r * (1f - 0.55f * fly), f * 40f);

            // A 24-point star, alternating 3.4 and 1.4 ball radii, grows from the spot and fades
            // out over the 0.45 s after the kick.
            float burst = Seg(f, TKick, 9.849999f);
            if (burst < 1f)
            {
                var star = new Vector2[24];
                for (int i = 0; i < 24; i++)
                {
                    float ang = i / 24f * Mathf.PI * 2f;
                    star[i] = spot + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r * (i % 2 == 0 ? 3.4f : 1.4f) * (0.3f + burst);
                }
                Poly(p, Col(1f, 0.95f, 0.4f, 1f - burst), star);
            }
        }

        private void Flight(Painter2D p, float f)
        {
            float u = U;
            // The ball arcs from the bottom left into the goal mouth, ending at 66.5% of the
            // height below a crossbar at 62.5%. At lifts the straight path by up to 20% of the
            // height in the middle, and Radius shrinks the ball from 7.5% to 1.1% of the height.
            // The hitT of -1 keeps the net still.
            float k = Seg(f, TFlight, THit);
            Goal(p, W * 0.5f, H * 0.7f, W * 0.15f, H * 0.075f, -1f);
            Vector2 start = new Vector2(W * 0.12f, H * 0.95f);
            Vector2 end = new Vector2(W * 0.5f, H * 0.665f);

            Vector2 At(float q) => Vector2.Lerp(start, end, q) + new Vector2(0f, -Mathf.Sin(q * Mathf.PI) * H * 0.2f);
            float Radius(float q) => Mathf.Lerp(H * 0.075f, H * 0.011f, q);

            // Ten trail discs are sampled at steps of 0.022 of path progress behind the ball, and
            // each is skipped until the ball has gone that far.
            for (int i = 10; i >= 1; i--)
            {
                float q = k - i * 0.022f;
                if (q > 0f)
                    Disc(p, At(q), Radius(q) * (1f - i * 0.05f), Col(0.7f, 0.9f, 1f, 0.35f - i * 0.03f));
            }
            Ball(p, At(k), Radius(k), f * 30f);

            // Twelve faint horizontal speed lines at Hash01 heights sweep across and wrap around.
            for (int i = 0; i < 12; i++)
            {
                float y = H * (0.1f + Hash01(i) * 0.8f);
                float x = Mathf.Repeat(_t * (3f + Hash01(i + 5) * 3f) + Hash01(i + 2), 1f) * W * 1.4f - W * 0.2f;
                Line(p, new Vector2(x, y), new Vector2(x - W * 0.12f, y), 2f * u, Col(1f, 1f, 1f, 0.12f));
            }
        }

        private void Celebrate(Painter2D p, float f)
        {
            // since is zero at the hit, so the net ripples and then settles. The ball keeps the
            // final radius it had in flight.
            float since = f - THit;
            Goal(p, W * 0.5f, H * 0.7f, W * 0.15f, H * 0.075f, since);
            Ball(p, new Vector2(W * 0.5f, H * 0.688f), H * 0.011f, 0f);
        }

        // ---- Film: fx layer -----------------------------------------------------------

        private void DrawFxLayer(Painter2D p)
        {
            if (W < 10f) return;
            float u = U;
            float f = F;

            if (_t >= 9.349999f)
            {
                int stage = Stage(f);
                // Focus lines per stage: light ones in the montage and the walk-in, lines that
                // build with the wind-up from F 8.5, and a second gold set once the kick has
                // happened.
                if (stage == 2)
                    FocusLines(p, new Vector2(W * 0.5f, H * 0.5f), 60, Col(1f, 1f, 1f), 0.2f);
                if (stage == 3)
                    FocusLines(p, new Vector2(W * 0.5f, H * 0.6f), 46, Col(1f, 1f, 1f), 0.16f);
                if (stage == 4)
                    FocusLines(p, new Vector2(W * 0.56f, H * 0.7f), 80, Col(1f, 1f, 1f), 0.5f * Smooth(Seg(f, 8.5f, 9.099999f)));
                if (stage == 4 && f >= TKick)
                    FocusLines(p, new Vector2(W * 0.56f, H * 0.7f), 60, Col(1f, 0.9f, 0.3f), 0.45f);

                // In stage 6 the scene dims with Ink at up to 30% opacity between F 11.5 and 12.4,
                // under fireworks, confetti and banners, all of which stay on through the title.
                float dim = Smooth(Seg(f, 11.5f, 12.4f));
                if (stage == 6)
                {
                    Quad(p, 0f, 0f, W, H, Al(Ink, 0.3f * dim));
                    Fireworks(p, f);
                    Confetti(p, Mathf.Max(0f, f - THit));
                    Banners(p, f);
                }

                // All three wipes are checked on every frame, and each one draws only inside its
                // own window around its cut time.
                Wipe(p, f, TWipe1);
                Wipe(p, f, TWipeM);
                Wipe(p, f, TWipe2);

                // Kick flash: white at 0.9 opacity decaying as e^(-6t), dropped after F 10.6.
                if (f >= TKick && f < 10.599999f)
                    Quad(p, 0f, 0f, W, H, Col(1f, 1f, 1f, Mathf.Exp(-(f - TKick) * 6f) * 0.9f));

                // A hit flash and two rings expand from the goal mouth over 1.4 s.
                if (f >= THit)
                {
                    float since = f - THit;
                    Quad(p, 0f, 0f, W, H, Col(1f, 1f, 1f, Mathf.Exp(-since * 3.2f) * 0.95f));
                    Vector2 c = new Vector2(W * 0.5f, H * 0.66f);
                    float k = Seg(since, 0f, 1.4f);
                    Ring(p, c, k * W * 0.8f, Col(1f, 0.9f, 0.5f, (1f - k) * 0.8f), (5f + 12f * (1f - k)) * u);
                    Ring(p, c, k * W * 0.55f, Col(0.4f, 0.9f, 1f, (1f - k) * 0.7f), (3f + 8f * (1f - k)) * u);
                }

                // The film fades in from black over the first 0.8 s of F. The overlay is fully
                // opaque while F is negative, so the 0.05 s before EndStudio are covered. It is
                // not drawn on the title.
                if (f < 0.8f && !_title)
                    Quad(p, 0f, 0f, W, H, Col(0f, 0f, 0f, 1f - Smooth(Seg(f, 0f, 0.8f))));
            }

            if (_t > EndUnity)
            {
                // Letterbox bars slide in between _t 3 and 4 to 8.5% of the height each and
                // retract during the first second of the title. Bars under half a pixel are
                // skipped.
                float bars = Smooth(Seg(_t, 3f, 4f)) * (_title ? 1f - Smooth(Seg(_titleT, 0f, 1f)) : 1f);
                float barH = H * 0.085f * bars;
                if (barH > 0.5f)
                {
                    Quad(p, 0f, 0f, W, barH, Color.black);
                    Quad(p, 0f, H - barH, W, H, Color.black);
                }
            }
        }

        private void FocusLines(Painter2D p, Vector2 c, int n, Color col, float alpha)
        {
            // frame changes 12 times a second and reseeds every Hash01 lookup, so the lines jump
            // rather than move smoothly. Each line is a thin triangle reaching from 1.3 times the
            // larger screen side down to an inner radius of 16% to 54% of the height, all filled
            // in one path.
            if (alpha <= 0.01f) return;
            int frame = (int)(_t * 12f);
            p.fillColor = Al(col, alpha);
            p.BeginPath();
            float reach = Mathf.Max(W, H) * 1.3f;
            for (int i = 0; i < n; i++)
            {
                float ang = (i + Hash01(i + frame * 53) * 0.8f) / n * Mathf.PI * 2f;
                float spread = 0.006f + Hash01(i * 3 + frame) * 0.016f;
                float inner = H * (0.16f + Hash01(i * 7 + frame) * 0.38f);
                p.MoveTo(c + new Vector2(Mathf.Cos(ang - spread), Mathf.Sin(ang - spread)) * reach);
                p.LineTo(c + new Vector2(Mathf.Cos(ang + spread), Mathf.Sin(ang + spread)) * reach);
                p.LineTo(c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * inner);
                p.ClosePath();
            }
            p.Fill(FillRule.NonZero);
        }

        private void Confetti(Painter2D p, float tt)
        {
            // tt is the time since the hit, and the pieces fade in over 0.5 s. Pieces are grouped
            // by i modulo Party.Length so each colour is one fill; with 150 pieces, colours 0 to 5
            // get 19 and colours 6 and 7 get 18.
            float show = Smooth(Seg(tt, 0f, 0.5f));
            for (int colour = 0; colour < Party.Length; colour++)
            {
                p.fillColor = Al(Party[colour], 0.95f * show);
                p.BeginPath();
                for (int i = colour; i < _conf.Length; i += Party.Length)
                {
                    Vector4 piece = _conf[i];
                    float x = piece.x * W + Mathf.Sin(_t * 1.5f + piece.z * 20f) * 40f * U;
                    // Each piece falls at its own speed, wrapping over 1.15 screen heights from 7%
                    // above the top, with a sideways sway of ±40 units (times U).
                    float y = Mathf.Repeat(piece.z + tt * piece.y, 1f) * H * 1.15f - H * 0.07f;
                    float size = 9f * U * piece.w;
                    // Each piece is a spinning four-point shape whose corners come from the cosine
                    // and sine of its spin, so it turns and flattens as it falls.
                    float spin = _t * (2f + piece.z * 4f) + piece.z * 10f;
                    float dx = Mathf.Cos(spin) * size;
                    float dy = Mathf.Sin(spin) * size * 0.5f;
                    p.MoveTo(new Vector2(x - dx, y - dy));
                    p.LineTo(new Vector2(x + dy * 1.2f, y - dx * 0.5f));
                    p.LineTo(new Vector2(x + dx, y + dy));
                    p.LineTo(new Vector2(x - dy * 1.2f, y + dx * 0.5f));
                    p.ClosePath();
                }
                p.Fill(FillRule.NonZero);
            }
        }

        private void Fireworks(Painter2D p, float f)
        {
            float since = f - THit;
            // Six launchers start 0.35 s after the hit, 0.43 s apart, and repeat every 2.6 s, each
            // burst showing for 1.7 s of its cycle. For launcher 1 at 1.0 s after the hit, t is
            // 0.22, cycle 0 and age 0.22.
            for (int i = 0; i < 6; i++)
            {
                float t = since - 0.35f - i * 0.43f;
                if (t < 0f) continue;
                int cycle = Mathf.FloorToInt(t / 2.6f);
                float age = Mathf.Repeat(t, 2.6f);
                if (age > 1.7f) continue;

                // The seed mixes launcher and cycle, so every repeat bursts at a new place in the
                // upper sky (12% to 88% of the width, 10% to 30% of the height) with a new hue and
                // its opposite hue.
                int seed = i * 17 + cycle * 31;
                Vector2 c = new Vector2(W * (0.12f + 0.76f * Hash01(seed)), H * (0.1f + 0.2f * Hash01(seed + 5)));
                Color c1 = Color.HSVToRGB(Hash01(seed + 9), 0.65f, 1f);
                Color c2 = Color.HSVToRGB(Mathf.Repeat(Hash01(seed + 9) + 0.5f, 1f), 0.5f, 1f);
                // 22 sparks spread quickly toward 15% of the height, sink with age², shrink and
                // fade. A white core flash fades as e^(-4t).
                float spread = (1f - Mathf.Exp(-age * 3.2f)) * H * 0.15f;
                float fade = 1f - age / 1.7f;
                Disc(p, c, H * 0.05f * Mathf.Exp(-age * 4f), Al(Color.white, 0.8f * Mathf.Exp(-age * 4f)));
                for (int j = 0; j < 22; j++)
                {
                    float ang = j / 22f * Mathf.PI * 2f;
                    Vector2 pt = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * spread + new Vector2(0f, age * age * H * 0.05f);
                    Disc(p, pt, 4f * U * (1f - age / 2.2f), Al((j & 1) == 0 ? c1 : c2, fade));
                }
            }
        }

        private void Banners(Painter2D p, float f)
        {
            float u = U;
            float[] ys = { 0.16f, 0.32f, 0.48f };
            float[] widths = { 0.15f, 0.29f, 0.23f };
            Color[] colors = { Col(0.98f, 0.2f, 0.52f), Col(0.36f, 0.22f, 0.98f), Col(0.98f, 0.46f, 0.12f) };
            float[] starts = { 11.7f, 12.1f, 12.5f };
            int[] sides = { -1, 1, -1 };
            for (int i = 0; i < 3; i++)
            {
                // Each banner slides in over 0.5 s from 75% of the width out on its side, at the
                // same times and rows as the title words. It is built from a shadow offset 10
                // units, a white border 6 units larger, the colour fill and an upper highlight.
                float k = Smooth(Seg(f, starts[i], starts[i] + 0.5f));
                if (k <= 0f) continue;
                float cx = W * 0.5f + (1f - k) * W * 0.75f * sides[i];
                float cy = H * ys[i];
                float hw = W * widths[i];
                float hh = H * 0.062f;
                float skew = W * 0.025f;

                Poly(p, Al(Ink, 0.55f * k),
                    new Vector2(cx - hw + skew + 10f * u, cy - hh + 10f * u), new Vector2(cx + hw + skew + 10f * u, cy - hh + 10f * u),
                    new Vector2(cx + hw - skew + 10f * u, cy + hh + 10f * u), new Vector2(cx - hw - skew + 10f * u, cy + hh + 10f * u));
                Poly(p, Al(Color.white, k),
                    new Vector2(cx - hw + skew - 6f * u, cy - hh - 6f * u), new Vector2(cx + hw + skew + 6f * u, cy - hh - 6f * u),
                    new Vector2(cx + hw - skew + 6f * u, cy + hh + 6f * u), new Vector2(cx - hw - skew - 6f * u, cy + hh + 6f * u));
                Poly(p, Al(colors[i], k),
                    new Vector2(cx - hw + skew, cy - hh), new Vector2(cx + hw + skew, cy - hh),
                    new Vector2(cx + hw - skew, cy + hh), new Vector2(cx - hw - skew, cy + hh));
                Poly(p, Al(Color.white, 0.18f * k),
                    new Vector2(cx - hw + skew, cy - hh), new Vector2(cx + hw + skew, cy - hh),
                    new Vector2(cx + hw + skew * 0.6f, cy - hh * 0.2f), new Vector2(cx - hw + skew * 0.6f, cy - hh * 0.2f));

                // sweep advances 0.45 per second and repeats every 2.2, so a glint crosses the
                // banner in about 2.2 s and comes back about every 4.9 s, each banner offset in
                // phase.
                float sweep = Mathf.Repeat(_t * 0.45f + i * 0.3f, 2.2f);
                if (sweep < 1f)
                {
                    float x = cx - hw + sweep * 2f * hw;
                    Poly(p, Al(Color.white, 0.28f * k),
                        new Vector2(x + skew, cy - hh), new Vector2(x + skew + hh * 0.5f, cy - hh),
                        new Vector2(x - skew + hh * 0.5f, cy + hh), new Vector2(x - skew, cy + hh));
                }
            }
        }

        // Six coloured bands sweep across the screen around the cut at "at".
        private void Wipe(Painter2D p, float f, float at)
        {
            // Active from 0.32 s before the cut to 0.7 s after it. Each of the six bands is
            // delayed 0.012 s more than the one above; its leading edge crosses during at - 0.3 to
            // at - 0.1 and its trailing edge during at + 0.05 to at + 0.3. From at - 0.04 to at +
            // 0.05 every band covers the screen, which hides the stage change at at.
            if (f < at - 0.32f || f > at + 0.7f) return;
            float slant = W * 0.06f;
            for (int i = 0; i < 6; i++)
            {
                float delay = i * 0.012f;
                float lead = Smooth(Seg(f, at - 0.3f + delay, at - 0.1f + delay));
                float tail = Smooth(Seg(f, at + 0.05f + delay, at + 0.3f + delay));
                float x0 = Mathf.Lerp(-slant * 2f, W + slant, tail);
                float x1 = Mathf.Lerp(-slant * 2f, W + slant, lead);
                // Bands narrower than one pixel are skipped.
                if (x1 - x0 < 1f) continue;
                float y0 = H * i / 6f;
                float y1 = H * (i + 1) / 6f + 1f;
                Poly(p, WipeCols[i], new Vector2(x0 + slant, y0), new Vector2(x1 + slant, y0), new Vector2(x1, y1), new Vector2(x0, y1));
            }
        }

        // ---- Data ---------------------------------------------------------------------

        private static readonly CastMember[] Cast =
        {
            new CastMember { name = "ALEX", tag = "THE PLAYMAKER", female = false, skin = 1, eyes = 6, hairColor = 0,
                look = "hair=3;face=3;shirt=0,#1E3FD9,#121218;pants=0,#121218,#1E3FD9;socks=0,#1E3FD9,#121218;shoes=0,#1E3FD9,#121218",
                accent = new Color(0.16f, 0.36f, 1f) },
            new CastMember { name = "LUNA", tag = "THE PLAYMAKER", female = true, skin = 1, eyes = 6, hairColor = 0,
                look = "hair=3;face=4;shirt=0,#1E3FD9,#121218;pants=0,#121218,#1E3FD9;socks=0,#1E3FD9,#121218;shoes=0,#1E3FD9,#121218",
                accent = new Color(0.16f, 0.36f, 1f) },
            new CastMember { name = "IVAN", tag = "THE STRATEGIST", female = false, skin = 0, eyes = 9, hairColor = 8,
                look = "hair=5;face=6;shirt=2,#7B4FD0,#F7FAFF;pants=0,#F7FAFF,#7B4FD0;socks=0,#7B4FD0,#F7FAFF;shoes=0,#7B4FD0,#F7FAFF",
                accent = new Color(0.58f, 0.32f, 1f) },
            new CastMember { name = "MIA", tag = "THE STRATEGIST", female = true, skin = 0, eyes = 9, hairColor = 8,
                look = "hair=8;face=7;shirt=2,#7B4FD0,#F7FAFF;pants=0,#F7FAFF,#7B4FD0;socks=0,#7B4FD0,#F7FAFF;shoes=0,#7B4FD0,#F7FAFF",
                accent = new Color(0.58f, 0.32f, 1f) },
            new CastMember { name = "RYAN", tag = "THE FINISHER", female = false, skin = 2, eyes = 3, hairColor = 4,
                look = "hair=10;face=9;shirt=0,#D7263D,#14213D;pants=0,#14213D,#D7263D;socks=0,#D7263D,#14213D;shoes=0,#D7263D,#14213D",
                accent = new Color(0.95f, 0.18f, 0.22f) },
            new CastMember { name = "EMMA", tag = "THE FINISHER", female = true, skin = 0, eyes = 4, hairColor = 4,
                look = "hair=6;face=12;shirt=0,#D7263D,#14213D;pants=0,#14213D,#D7263D;socks=0,#D7263D,#14213D;shoes=0,#D7263D,#14213D",
                accent = new Color(0.95f, 0.18f, 0.22f) },
            new CastMember { name = "DIEGO", tag = "THE WINGER", female = false, skin = 4, eyes = 3, hairColor = 0,
                look = "hair=11;face=15;shirt=3,#F4C20D,#14213D;pants=0,#14213D,#F4C20D;socks=0,#F4C20D,#14213D;shoes=0,#F4C20D,#14213D",
                accent = new Color(1f, 0.78f, 0.12f) },
            new CastMember { name = "ZARA", tag = "THE WINGER", female = true, skin = 5, eyes = 3, hairColor = 1,
                look = "hair=13;face=16;shirt=3,#F4C20D,#14213D;pants=0,#14213D,#F4C20D;socks=0,#F4C20D,#14213D;shoes=0,#F4C20D,#14213D",
                accent = new Color(1f, 0.78f, 0.12f) },
        };

        /// <summary>
        /// Indices into Cast: four per side for the stage 3 walk-in, and five cheerers for the
        /// closing line-up, where i = 2, the centre figure, is Cast[4].
        /// </summary>
        private static readonly int[] LeftTeam = { 0, 1, 2, 3 };
        private static readonly int[] RightTeam = { 4, 5, 6, 7 };
        private static readonly int[] Cheering = { 0, 1, 4, 5, 6 };

        /// <summary>
        /// The shared dark colour for outlines, shadows and the stage 6 dimming.
        /// </summary>
        private static readonly Color Ink = new Color(0.06f, 0.04f, 0.16f);

        /// <summary>
        /// Kit colours for Figure: jersey fills the torso, shorts the hips and upper legs, and sock
        /// the lower legs.
        /// </summary>
        private static readonly Kit Red = new Kit { jersey = new Color(0.96f, 0.16f, 0.26f), shorts = Color.white, sock = new Color(0.96f, 0.16f, 0.26f) };
        private static readonly Kit Blue = new Kit { jersey = new Color(0.14f, 0.46f, 1f), shorts = new Color(0.1f, 0.12f, 0.45f), sock = new Color(0.14f, 0.46f, 1f) };
        private static readonly Kit Gold = new Kit { jersey = new Color(1f, 0.8f, 0.15f), shorts = new Color(0.12f, 0.1f, 0.3f), sock = new Color(1f, 0.8f, 0.15f) };

        /// <summary>
        /// FigureAtFeet indexes Skins and Hairs by look modulo their lengths.
        /// </summary>
        private static readonly Color[] Skins =
        {
            Col(1f, 0.82f, 0.68f), Col(0.86f, 0.62f, 0.45f), Col(0.62f, 0.42f, 0.3f), Col(0.42f, 0.27f, 0.2f),
        };

        private static readonly Color[] Hairs =
        {
            Col(0.1f, 0.08f, 0.1f), Col(0.95f, 0.75f, 0.2f), Col(0.95f, 0.35f, 0.15f),
            Col(0.2f, 0.85f, 1f), Col(0.8f, 0.25f, 0.95f), Col(0.4f, 0.22f, 0.12f),
        };

        /// <summary>
        /// Party colours are shared by crowd seats, ad boards, flags and confetti. _crowd entries
        /// and the confetti grouping depend on its length of 8.
        /// </summary>
        private static readonly Color[] Party =
        {
            Col(1f, 0.25f, 0.4f), Col(0.2f, 0.55f, 1f), Col(1f, 0.85f, 0.2f), Col(0.3f, 0.9f, 0.5f),
            Col(0.95f, 0.4f, 0.95f), Col(1f, 0.55f, 0.15f), Col(0.25f, 0.95f, 0.95f), Col(0.97f, 0.97f, 1f),
        };

        /// <summary>
        /// Stadium palettes: top, mid and low make the sky gradient, sun colours the sun and its
        /// glow, stand the stands and roof, and glow the roof edge line.
        /// </summary>
        private static readonly Pal PDusk = new Pal
        {
            top = Col(0.1f, 0.08f, 0.38f), mid = Col(0.8f, 0.22f, 0.52f), low = Col(1f, 0.66f, 0.3f),
            sun = Col(1f, 0.92f, 0.55f), stand = Col(0.14f, 0.11f, 0.32f), glow = Col(1f, 0.7f, 0.9f),
        };

        private static readonly Pal PDay = new Pal
        {
            top = Col(0.08f, 0.42f, 0.98f), mid = Col(0.35f, 0.8f, 1f), low = Col(1f, 0.96f, 0.68f),
            sun = Col(1f, 1f, 0.85f), stand = Col(0.2f, 0.24f, 0.5f), glow = Col(1f, 1f, 0.8f),
        };

        private static readonly Pal PNight = new Pal
        {
            top = Col(0.03f, 0.02f, 0.18f), mid = Col(0.34f, 0.1f, 0.56f), low = Col(0.95f, 0.3f, 0.58f),
            sun = Col(1f, 0.55f, 0.85f), stand = Col(0.08f, 0.05f, 0.24f), glow = Col(0.7f, 0.9f, 1f),
        };

        private static readonly Pal PGold = new Pal
        {
            top = Col(0.12f, 0.05f, 0.38f), mid = Col(0.96f, 0.3f, 0.46f), low = Col(1f, 0.8f, 0.28f),
            sun = Col(1f, 0.96f, 0.62f), stand = Col(0.16f, 0.08f, 0.32f), glow = Col(1f, 0.9f, 0.6f),
        };

        /// <summary>
        /// Five montage slots of 0.44 s each. UpdateCard and Montage both index this array by the
        /// same slot.
        /// </summary>
        private static readonly int[] MontageIds = { 0, 4, 1, 5, 6 };

        /// <summary>
        /// Colours of the six wipe bands, from top to bottom.
        /// </summary>
        private static readonly Color[] WipeCols =
        {
            Col(1f, 0.2f, 0.55f), Col(0.25f, 0.6f, 1f), Col(1f, 0.85f, 0.2f),
            Col(0.3f, 0.95f, 0.6f), Col(0.95f, 0.45f, 0.1f), Col(0.97f, 0.97f, 1f),
        };

        // Full-size element that paints through a callback.
        private sealed class Layer : VisualElement
        {
            /// <summary>
            /// Set after construction. While it is null the layer draws nothing.
            /// </summary>
            public Action<Painter2D>? Draw;

            public Layer()
            {
                pickingMode = PickingMode.Ignore;
                style.position = Position.Absolute;
                style.left = 0f; style.top = 0f; style.right = 0f; style.bottom = 0f;
                generateVisualContent += mgc =>
                {
                    // Draw runs only inside generateVisualContent, after a MarkDirtyRepaint, and
                    // is skipped while the layer is 10 pixels wide or less.
                    if (Draw != null && contentRect.width > 10f) Draw(mgc.painter2D);
                };
            }
        }

        private struct CastMember
        {
            /// <summary>
            /// look is passed to AvatarLook.Parse and AvatarView.SetLook unchanged. skin, eyes and
            /// hairColor go into the avatar appearance, and accent tints the card border, the tag
            /// text and the montage backdrop.
            /// </summary>
            public string name;
            public string tag;
            public bool female;
            public int skin;
            public int eyes;
            public int hairColor;
            public string look;
            public Color accent;
        }

        private struct Kit
        {
            /// <summary>
            /// One set of colours for a Figure outfit.
            /// </summary>
            public Color jersey;
            public Color shorts;
            public Color sock;
        }

        private struct Limb
        {
            /// <summary>
            /// One queued stroke for Figure: the two endpoints, the width and the colour.
            /// </summary>
            public Vector2 a;
            public Vector2 b;
            public float w;
            public Color c;
        }

        private struct Pal
        {
            /// <summary>
            /// Colours for one Stadium lighting mood.
            /// </summary>
            public Color top;
            public Color mid;
            public Color low;
            public Color sun;
            public Color stand;
            public Color glow;
        }

        private struct Pose
        {
            /// <summary>
            /// All angles are radians from straight down. th1 and th2 set the hip-to-knee segments,
            /// sh1 and sh2 the knee-to-foot ones as absolute angles, a1 and a2 neck-to-elbow, and
            /// f1 and f2 elbow-to-hand. Limb 1 is queued last, so it draws on top. lean tilts the
            /// torso, and y moves the hip in units scaled by s.
            /// </summary>
            public float th1;
            public float sh1;
            public float th2;
            public float sh2;
            public float a1;
            public float f1;
            public float a2;
            public float f2;
            public float lean;
            public float y;
        }
    }
}
