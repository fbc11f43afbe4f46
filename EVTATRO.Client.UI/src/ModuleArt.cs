/*
 * Draws a small animated vector illustration inside a UI Toolkit element with Painter2D. Set
 * chooses a motif key, an accent colour and a time offset, and Draw switches on the key to one
 * scene method that paints over a shared faint frame. Draw stores the painter, the content rect
 * and the current time in fields that the coordinate helpers and primitives read, so those helpers
 * only work during a Draw call. Animation comes from a scheduled item started on attach and paused
 * on detach, which only marks the element for repaint; each repaint reads the clock again.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Небольшая векторная иллюстрация для карточки на Painter2D.
    /// Анимируется только пока элемент в панели и видим (бережём Idle/Sleep).
    /// </summary>
    public sealed class ModuleArt : VisualElement
    {
        /// <summary>
        /// Seconds added to the clock in Draw, so several cards with the same motif can move out of
        /// step.
        /// </summary>
        float _phase;
        /// <summary>
        /// Scheduled repaint item; on attach any existing item is paused before a new one replaces
        /// it, so re-attaching does not leave two ticking.
        /// </summary>
        IVisualElementScheduledItem _tick;

        /// <summary>
        /// When false, Tick stops requesting repaints and Draw uses a fixed time of 0.6 plus the
        /// phase, giving a still frame.
        /// </summary>
        public bool Animated = true;

        /// <summary>
        /// Key matched by the switch in Draw; unknown keys draw the goal scene.
        /// </summary>
        string _motif = "goal";
        Color _accent = new Color(0.0f, 0.90f, 0.46f);

        /// <summary>
        /// Painter, rect and time are refreshed at the start of each Draw and read by P, S, A and
        /// every primitive.
        /// </summary>
        Painter2D _p;
        Rect _r;
        float _t;

        public ModuleArt()
        {
            // Ignore picking so the element never becomes a pointer target itself.
            pickingMode = PickingMode.Ignore;
            AddToClassList("module-art");
            generateVisualContent += Draw;
            // A resize changes contentRect, and every coordinate is derived from it, so the art
            // must be regenerated.
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
            // A 40 ms interval requests about 25 repaints per second.
            RegisterCallback<AttachToPanelEvent>(_ => { _tick?.Pause(); _tick = schedule.Execute(Tick).Every(40); });
            // Pausing on detach stops repaint requests while off the panel; the next attach starts
            // a fresh item.
            RegisterCallback<DetachFromPanelEvent>(_ => _tick?.Pause());
        }

        void Tick()
        {
            if (!Animated) return;
            // Skips repaints while this element's own resolved display is None.
            if (resolvedStyle.display == DisplayStyle.None) return;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// A null motif becomes goal; the immediate repaint shows the change even when Animated is
        /// false.
        /// </summary>
        public void Set(string motif, Color accent, float phase = 0f)
        {
            _motif = motif ?? "goal";
            _accent = accent;
            _phase = phase;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// Maps normalized 0..1 coordinates into contentRect; for a rect at (10,20) sized 200x100,
        /// P(0.5, 0.5) gives (110, 70).
        /// </summary>
        Vector2 P(float x, float y) => new Vector2(_r.x + x * _r.width, _r.y + y * _r.height);
        /// <summary>
        /// Shorter side of the rect, used for radii and offsets so circles stay round; 200x100
        /// gives 100.
        /// </summary>
        float S => Mathf.Min(_r.width, _r.height);

        void Draw(MeshGenerationContext mgc)
        {
            _r = contentRect;
            // Rects under 8 px in either dimension draw nothing.
            if (_r.width < 8f || _r.height < 8f) return;
            _p = mgc.painter2D;
            // The realtime clock keeps animation running regardless of Time.timeScale.
            _t = (Animated ? Time.realtimeSinceStartup : 0.6f) + _phase;

            _p.lineCap = LineCap.Round;
            _p.lineJoin = LineJoin.Round;

            // общий мягкий каркас
            Stroke(new Color(1f, 1f, 1f, 0.05f), 2f, P(0.06f, 0.5f), P(0.94f, 0.5f));
            Ring(P(0.5f, 0.5f), S * 0.30f, new Color(1f, 1f, 1f, 0.05f), 2f);

            switch (_motif)
            {
                case "goal": Goal(); break;
                case "link": Link(); break;
                case "arc": Arc(); break;
                case "zigzag": Zigzag(); break;
                case "ladder": Ladder(); break;
                case "streak": Streak(); break;
                case "shield": Shield(); break;
                case "box": Box(); break;
                case "press": Press(); break;
                case "jump": Jump(); break;
                case "weights": Weights(); break;
                case "balance": Balance(); break;
                case "wave": Wave(); break;
                case "cross": Cross(); break;
                case "chat": Chat(); break;
                case "moon": Moon(); break;
                case "pulse": Pulse(); break;
                default: Goal(); break;
            }
        }

        Color A(float a = 1f) => new Color(_accent.r, _accent.g, _accent.b, a);

        // ---------- примитивы ----------
        void Stroke(Color c, float w, params Vector2[] pts)
        {
            _p.strokeColor = c; _p.lineWidth = w; _p.BeginPath();
            // The first point starts the path and the rest extend it; the path is left open.
            for (int i = 0; i < pts.Length; i++) if (i == 0) _p.MoveTo(pts[i]); else _p.LineTo(pts[i]);
            _p.Stroke();
        }
        void Ring(Vector2 c, float r, Color col, float w)
        {
            _p.strokeColor = col; _p.lineWidth = w; _p.BeginPath();
            _p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f));
            _p.Stroke();
        }
        void Dot(Vector2 c, float r, Color col)
        {
            _p.fillColor = col; _p.BeginPath(); _p.Arc(c, r, Angle.Degrees(0f), Angle.Degrees(360f)); _p.Fill();
        }
        void Ball(Vector2 c, float r)
        {
            // White disk with a dark core at 42% of the radius.
            Dot(c, r, Color.white);
            Dot(c, r * 0.42f, new Color(0.08f, 0.10f, 0.15f));
        }
        /// <summary>
        /// Closes the path, fills it, then strokes the same path so the outline lies over the fill.
        /// </summary>
        void Poly(Color fill, Color stroke, float w, params Vector2[] pts)
        {
            _p.BeginPath();
            for (int i = 0; i < pts.Length; i++) if (i == 0) _p.MoveTo(pts[i]); else _p.LineTo(pts[i]);
            _p.ClosePath();
            _p.fillColor = fill; _p.Fill();
            _p.strokeColor = stroke; _p.lineWidth = w; _p.Stroke();
        }

        /// <summary>
        /// Fraction of the current cycle; t = 4.0 with period 1.8 gives 0.4 / 1.8 ≈ 0.22.
        /// </summary>
        static float Loop(float t, float period) => (t % period) / period;

        // ---------- иллюстрации ----------
        void Goal()
        {
            float s = S;
            // ворота справа
            Poly(A(0.10f), A(1f), 3f, P(0.62f, 0.62f), P(0.62f, 0.30f), P(0.92f, 0.30f), P(0.92f, 0.62f));
            // Three net lines at x 0.695, 0.77 and 0.845 split the goal into four columns.
            for (int i = 1; i < 4; i++) Stroke(A(0.25f), 1.5f, P(0.62f + i * 0.075f, 0.30f), P(0.62f + i * 0.075f, 0.62f));
            // мяч, попадающий внутрь
            float a = Loop(_t, 1.8f);
            // The ball travels x 0.12..0.80 each 1.8 s; its height arc peaks at a = 0.5, where y =
            // 0.74 − 0.38 = 0.36.
            float x = Mathf.Lerp(0.12f, 0.80f, a);
            float y = 0.74f - Mathf.Sin(a * Mathf.PI) * 0.38f;
            // Trail from the kick point to 90% of the way to the ball, on a slightly lower arc.
            Stroke(A(0.35f), 2f, P(0.12f, 0.74f), P(Mathf.Lerp(0.12f, x, 0.9f), 0.74f - Mathf.Sin(a * Mathf.PI * 0.9f) * 0.34f));
            Ball(P(x, y), s * 0.055f);
            Dot(P(0.77f, 0.60f), s * 0.035f, A(0.8f)); // центр цели
        }

        void Link()
        {
            // Four nodes joined into a closed loop by the next line.
            Vector2[] pts = { P(0.22f, 0.68f), P(0.42f, 0.28f), P(0.74f, 0.34f), P(0.80f, 0.72f) };
            for (int i = 0; i < pts.Length; i++) Stroke(A(0.35f), 2f, pts[i], pts[(i + 1) % pts.Length]);
            foreach (var pt in pts) { Dot(pt, S * 0.06f, A(0.9f)); Ring(pt, S * 0.09f, A(0.4f), 2f); }
            // a runs 0..4 per 2.4 s; its integer part picks the edge and the fraction places the
            // ball, so a = 2.5 sits halfway from pts[2] to pts[3].
            float a = Loop(_t, 2.4f) * pts.Length;
            int seg = (int)a % pts.Length;
            Vector2 cur = Vector2.Lerp(pts[seg], pts[(seg + 1) % pts.Length], a - Mathf.Floor(a));
            Ball(cur, S * 0.05f);
        }

        void Arc()
        {
            // a and c are the ends, b the control point of a quadratic curve.
            Vector2 a = P(0.10f, 0.78f), b = P(0.40f, 0.05f), c = P(0.90f, 0.36f);
            _p.strokeColor = A(0.5f); _p.lineWidth = 3f; _p.BeginPath();
            _p.MoveTo(a);
            // Cubic controls two thirds of the way toward b reproduce the quadratic with control
            // b, so the ball computed below lies on this stroke.
            _p.BezierCurveTo(a + (b - a) * 2f / 3f, c + (b - c) * 2f / 3f, c);
            _p.Stroke();
            // целевая зона
            Poly(A(0.15f), A(0.8f), 2f, P(0.80f, 0.30f), P(0.96f, 0.30f), P(0.96f, 0.50f), P(0.80f, 0.50f));
            float t = Loop(_t, 1.9f);
            // точка на кривой Безье
            float u = 1f - t;
            // Quadratic Bézier; at t = 0.5 this is 0.25a + 0.5b + 0.25c.
            Vector2 cur = u * u * a + 2f * u * t * b + t * t * c;
            Ball(cur, S * 0.055f);
        }

        void Zigzag()
        {
            for (int i = 0; i < 4; i++)
            {
                float x = 0.20f + i * 0.2f;
                // Markers alternate between heights 0.62 and 0.38 at x 0.20, 0.40, 0.60, 0.80.
                float y = i % 2 == 0 ? 0.62f : 0.38f;
                Poly(A(0.9f), A(1f), 1f, P(x, y - 0.07f), P(x - 0.045f, y + 0.06f), P(x + 0.045f, y + 0.06f));
            }
            float a = Loop(_t, 2.2f);
            float x2 = Mathf.Lerp(0.10f, 0.92f, a);
            // 6π across one sweep gives three full sine waves around the markers.
            float y2 = 0.5f + Mathf.Sin(a * Mathf.PI * 6f) * 0.17f;
            Ball(P(x2, y2), S * 0.05f);
        }

        void Ladder()
        {
            for (int i = 0; i < 6; i++)
            {
                float x = 0.18f + i * 0.13f;
                Stroke(A(0.8f), 3f, P(x, 0.30f), P(x, 0.70f));
            }
            Stroke(A(0.8f), 3f, P(0.18f, 0.30f), P(0.83f, 0.30f));
            Stroke(A(0.8f), 3f, P(0.18f, 0.70f), P(0.83f, 0.70f));
            // step cycles 0..4 five times per second; the dot sits midway between posts,
            // alternating high and low.
            int step = (int)(_t * 5f) % 5;
            Dot(P(0.245f + step * 0.13f, step % 2 == 0 ? 0.42f : 0.58f), S * 0.05f, Color.white);
        }

        void Streak()
        {
            // три "водяные волны" день за днём
            for (int i = 0; i < 3; i++)
            {
                float y = 0.34f + i * 0.16f;
                // Stripes move at 0.9, 1.1 and 1.3 cycles per second; Repeat wraps the offset into
                // 0..1.
                float off = Mathf.Repeat(_t * (0.9f + i * 0.2f), 1f);
                float x = Mathf.Lerp(-0.2f, 0.7f, off);
                // Clamping keeps stripe ends inside the rect, so stripes shorten at the edges
                // instead of leaving it.
                Stroke(A(0.35f + 0.25f * i), 4f, P(Mathf.Clamp01(x), y), P(Mathf.Clamp01(x + 0.28f), y));
            }
            // огонь справа, пульсирует
            float fx = 0.78f + Mathf.Sin(_t * 8f) * 0.01f;
            Poly(A(1f), A(1f), 2f, P(fx - 0.06f, 0.30f), P(fx + 0.10f, 0.50f), P(fx - 0.06f, 0.70f));
        }

        void Shield()
        {
            // Scale factor between 0.95 and 1.05.
            float pulse = 1f + Mathf.Sin(_t * 3f) * 0.05f;
            Vector2 c = P(0.5f, 0.5f);
            float w = S * 0.30f * pulse, h = S * 0.36f * pulse;
            // Five-point shield: flat top at −0.8h, sides down to 0.1h, tip at +h. The ring after
            // it grows from 0.40S to 0.46S each second while its alpha falls from 0.35 to 0.
            Poly(A(0.15f), A(1f), 3f, c + new Vector2(-w, -h * 0.8f), c + new Vector2(w, -h * 0.8f), c + new Vector2(w, h * 0.1f), c + new Vector2(0f, h), c + new Vector2(-w, h * 0.1f));
            // разряды света
            Ring(c, S * (0.40f + 0.06f * Mathf.Repeat(_t, 1f)), A(0.35f * (1f - Mathf.Repeat(_t, 1f))), 2f);
            // молния
            Stroke(A(1f), 4f, c + new Vector2(-w * 0.4f, 0f), c + new Vector2(-w * 0.1f, h * 0.3f), c + new Vector2(w * 0.5f, -h * 0.35f));
        }

        void Box()
        {
            // коробка и монетки, выпадающие из неё
            Poly(A(0.06f), A(0.8f), 2.5f, P(0.14f, 0.20f), P(0.86f, 0.20f), P(0.86f, 0.8f), P(0.14f, 0.8f));
            Stroke(A(0.5f), 2f, P(0.14f, 0.50f), P(0.86f, 0.50f));
            for (int i = 0; i < 3; i++)
            {
                // Index offsets in both sines keep the three coins from moving together.
                float x = 0.30f + i * 0.20f + Mathf.Sin(_t * 1.5f + i) * 0.06f;
                float y = 0.50f + Mathf.Cos(_t * 1.2f + i * 2f) * 0.20f;
                // The first coin is white, the others use the accent.
                Dot(P(x, y), S * 0.05f, i == 0 ? Color.white : A(0.9f));
            }
        }

        void Press()
        {
            // кнопка в центре и лучи, поджимающиеся к ней
            Vector2 c = P(0.5f, 0.5f);
            // Inner ends move between 0.12S and 0.24S from the centre while outer ends stay at
            // 0.38S.
            float squeeze = 0.18f + 0.06f * Mathf.Sin(_t * 4f);
            Vector2[] dirs = { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) };
            foreach (var d in dirs)
            {
                // Normalizing the diagonals gives all four rays the same length.
                Vector2 from = c + d.normalized * S * 0.38f;
                Vector2 to = c + d.normalized * S * squeeze;
                Stroke(A(0.8f), 4f, from, to);
                Dot(to, S * 0.03f, A(1f));
            }
            Ball(c, S * 0.055f);
        }

        void Jump()
        {
            Stroke(new Color(1f, 1f, 1f, 0.25f), 3f, P(0.10f, 0.82f), P(0.90f, 0.82f));
            // The absolute sine makes a bounce that touches the ground at 0 and peaks at 1.
            float h = Mathf.Abs(Mathf.Sin(_t * 2.2f));
            Vector2 jumper = P(0.5f, 0.78f - h * 0.42f);
            Dot(jumper, S * 0.07f, A(1f));
            // Line from the bottom of the jumper down to the ground.
            Stroke(A(0.4f), 3f, jumper + new Vector2(0f, S * 0.07f), P(0.5f, 0.82f)); // стрелочка вниз
            // мячик на верхотуре
            Ball(P(0.72f, 0.30f + Mathf.Sin(_t * 2.2f + 1f) * 0.05f), S * 0.045f);
        }

        void Weights()
        {
            float lift = Mathf.Sin(_t * 2.4f) * 0.08f;
            // Bar height ranges 0.42..0.58 and rises while the sine is positive.
            float bar = 0.5f - lift;
            Stroke(A(1f), 5f, P(0.18f, bar), P(0.82f, bar));
            // Inner plates span 0.32 in height, the outer collars 0.2, all following the bar.
            Poly(A(1f), A(1f), 1f, P(0.18f, bar - 0.16f), P(0.26f, bar - 0.16f), P(0.26f, bar + 0.16f), P(0.18f, bar + 0.16f));
            Poly(A(1f), A(1f), 1f, P(0.74f, bar - 0.16f), P(0.82f, bar - 0.16f), P(0.82f, bar + 0.16f), P(0.74f, bar + 0.16f));
            Poly(A(0.6f), A(0.6f), 1f, P(0.12f, bar - 0.1f), P(0.18f, bar - 0.1f), P(0.18f, bar + 0.1f), P(0.12f, bar + 0.1f));
            Poly(A(0.6f), A(0.6f), 1f, P(0.82f, bar - 0.1f), P(0.88f, bar - 0.1f), P(0.88f, bar + 0.1f), P(0.82f, bar + 0.1f));
        }

        void Balance()
        {
            // The left end moves by +tilt and the right by −tilt, so the bar pivots about its
            // middle.
            float tilt = Mathf.Sin(_t * 2f) * 0.07f;
            Stroke(A(1f), 5f, P(0.15f, 0.62f + tilt), P(0.85f, 0.62f - tilt));
            Poly(A(0.6f), A(0.6f), 1f, P(0.47f, 0.88f), P(0.53f, 0.88f), P(0.5f, 0.64f));
            float ball = 0.5f + Mathf.Sin(_t * 1.4f) * 0.25f;
            // Maps the ball's x from 0.15..0.85 to 0..1 and reads the bar height there; ball = 0.5
            // gives 0.5 and height 0.62. The dot is drawn 0.10 higher so it sits on the bar.
            float onBar = Mathf.Lerp(0.62f + tilt, 0.62f - tilt, (ball - 0.15f) / 0.7f);
            Dot(P(ball, onBar - 0.10f), S * 0.06f, Color.white);
        }

        void Wave()
        {
            for (int line = 0; line < 3; line++)
            {
                // Line alpha falls 0.8, 0.58, 0.36 from the top line down.
                _p.strokeColor = A(0.8f - line * 0.22f); _p.lineWidth = 3f; _p.BeginPath();
                for (int i = 0; i <= 24; i++)
                {
                    // 25 samples spanning x 0.08..0.92.
                    float x = 0.08f + i / 24f * 0.84f;
                    // Each line is lowered 0.16 and shifted in phase by its index.
                    float y = 0.34f + line * 0.16f + Mathf.Sin(i * 0.5f + _t * 2f + line) * 0.05f;
                    var v = P(x, y);
                    if (i == 0) _p.MoveTo(v); else _p.LineTo(v);
                }
                _p.Stroke();
            }
        }

        void Cross()
        {
            // Scale factor between 0.93 and 1.07.
            float pulse = 1f + Mathf.Sin(_t * 3f) * 0.07f;
            Vector2 c = P(0.5f, 0.5f);
            float arm = S * 0.10f * pulse, len = S * 0.30f * pulse;
            // Twelve-vertex plus outline: arms of half-width arm reaching len from the centre.
            Poly(A(0.2f), A(1f), 3f, c + new Vector2(-arm, -len), c + new Vector2(arm, -len), c + new Vector2(arm, -arm), c + new Vector2(len, -arm),
                    c + new Vector2(len, arm), c + new Vector2(arm, arm), c + new Vector2(arm, len), c + new Vector2(-arm, len), c + new Vector2(-arm, arm),
                    c + new Vector2(-len, arm), c + new Vector2(-len, -arm), c + new Vector2(-arm, -arm));
        }

        void Chat()
        {
            // пузырь + три точки набора, попеременно мигают
            Poly(A(0.15f), A(1f), 3f, P(0.14f, 0.24f), P(0.86f, 0.24f), P(0.86f, 0.66f), P(0.42f, 0.66f), P(0.26f, 0.84f), P(0.30f, 0.66f), P(0.14f, 0.66f));
            for (int i = 0; i < 3; i++)
            {
                // Each dot lags a quarter cycle; a cycle lasts 1/1.6 = 0.625 s and a dot is bright
                // for its first half.
                float ph = Mathf.Repeat(_t * 1.6f - i * 0.25f, 1f);
                float blink = ph < 0.5f ? 1f : 0.35f;
                Dot(P(0.34f + i * 0.16f, 0.45f), S * 0.04f, A(blink));
            }
        }

        void Moon()
        {
            Vector2 c = P(0.46f, 0.5f);
            Dot(c, S * 0.26f, A(0.9f));
            // An offset dark disk covers most of the accent disk, leaving a crescent.
            Dot(c + new Vector2(S * 0.10f, -S * 0.05f), S * 0.23f, new Color(0.06f, 0.09f, 0.16f)); // вырез фазы
            // звёзды мигают с разной фазой
            for (int i = 0; i < 4; i++)
            {
                // k swings 0..1 per star, each star offset by 1.7 radians.
                float k = 0.5f + 0.5f * Mathf.Sin(_t * 2f + i * 1.7f);
                // Stars alternate between two columns; radius and alpha grow with k.
                Dot(P(0.70f + (i % 2) * 0.12f, 0.24f + i * 0.14f), S * 0.018f + S * 0.010f * k, new Color(1f, 1f, 1f, 0.4f + 0.5f * k));
            }
        }

        void Pulse()
        {
            // пульс-линия
            _p.strokeColor = A(1f); _p.lineWidth = 3.5f; _p.BeginPath();
            // The pattern shifts one full repeat every 1/0.6 ≈ 1.67 s.
            float off = Mathf.Repeat(_t * 0.6f, 1f);
            for (int i = 0; i <= 60; i++)
            {
                float u = i / 60f;
                float x = 0.06f + u * 0.88f;
                // u * 2 repeats the beat twice across the width; m is the position inside one
                // repeat.
                float m = Mathf.Repeat(u * 2f - off, 1f);
                float y = 0.5f;
                // Outside m 0.40..0.58 the line is flat at 0.5; inside, it rises to 0.22, drops to
                // 0.77, then returns to 0.5 over three 0.06 segments.
                if (m > 0.40f && m < 0.46f) y = 0.5f - (m - 0.40f) / 0.06f * 0.28f;
                else if (m >= 0.46f && m < 0.52f) y = 0.22f + (m - 0.46f) / 0.06f * 0.55f;   // глубокий спад
                else if (m >= 0.52f && m < 0.58f) y = 0.77f - (m - 0.52f) / 0.06f * 0.27f;
                var v = P(x, y);
                if (i == 0) _p.MoveTo(v); else _p.LineTo(v);
            }
            _p.Stroke();
        }
    }
}
