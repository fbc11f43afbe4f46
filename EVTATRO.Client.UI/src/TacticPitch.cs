/*
 * Draws an animated miniature football pitch in a UI Toolkit element. A fixed 1-4-3-3 layout is
 * shifted by line, press, width and tempo values, the eleven markers sway over time, and each
 * motif adds its own ball path with dashed arrows or pulsing rings on top. SetTactic stores the
 * inputs and requests a repaint. While the element is attached to a panel, a 45 ms scheduled tick
 * keeps requesting repaints, so Draw, which reads the real-time clock plus a random per-instance
 * offset, produces motion. Draw fills _pos with the current marker positions before the motif code
 * reads them, then paints markers and ball last.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>Живое мини-поле: фишки игроков чуть гуляют (у каждой карточки своя фаза),
    /// а мотив тактики разыгрывается пунктирным ходом мяча.</summary>
    public sealed class TacticPitch : VisualElement
    {
        // расстановка 1-4-3-3 в долях поля
        private static readonly Vector2[] Base =
        {
            new Vector2(.50f, .93f),
            new Vector2(.15f, .74f), new Vector2(.38f, .78f), new Vector2(.62f, .78f), new Vector2(.85f, .74f),
            new Vector2(.30f, .55f), new Vector2(.50f, .58f), new Vector2(.70f, .55f),
            new Vector2(.20f, .32f), new Vector2(.50f, .26f), new Vector2(.80f, .32f),
        };
        /// <summary>
        /// Marker pixel positions, rewritten by every Draw from Base. Index 0 is the goalkeeper,
        /// 1–4 the back four, 5–7 midfield and 8–10 forwards, and the motif cases rely on that
        /// order.
        /// </summary>
        private readonly Vector2[] _pos = new Vector2[11];
        private readonly float _phase;
        /// <summary>
        /// A null or empty motif becomes "balanced". That name matches no case in Draw, so it gets
        /// the default animation, as does any unrecognised name.
        /// </summary>
        private string _motif = "balanced";
        /// <summary>
        /// Draw divides these by 100 or centres them on 50, so 50 is neutral. For example, _line
        /// 100 lifts outfield markers by 11% of the pitch height.
        /// </summary>
        private float _line = 50, _press = 50, _tempo = 50, _width = 50;
        private Color _accent = new Color(0, 0.9f, 0.46f);
        private IVisualElementScheduledItem _ticker;

        public TacticPitch()
        {
            AddToClassList("tactic-pitch");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
            _phase = UnityEngine.Random.value * 10f; // чтобы поля разных карточек не дышали в унисон
            // Pausing any previous ticker before scheduling a new one means re-attaching leaves
            // only one repaint loop running. A 45 ms interval is about 22 repaints per second.
            RegisterCallback<AttachToPanelEvent>(_ => { _ticker?.Pause(); _ticker = schedule.Execute(Tick).Every(45); });
            RegisterCallback<DetachFromPanelEvent>(_ => _ticker?.Pause());
        }

        private void Tick()
        {
            // Skips repaint requests while hidden. The 4 px threshold is looser than Draw's 24 px
            // cut-off, so a 10 px-wide element still repaints but draws nothing.
            if (resolvedStyle.display == DisplayStyle.None || contentRect.width < 4) return;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// Draw's formulas read line, press, tempo and width on a 0–100 scale, and values are
        /// stored as given. The repaint request applies the change even while the ticker is paused.
        /// </summary>
        public void SetTactic(string motif, int line, int press, int tempo, int width, Color accent)
        {
            _motif = string.IsNullOrEmpty(motif) ? "balanced" : motif;
            _line = line;
            _press = press;
            _tempo = tempo;
            _width = width;
            _accent = accent;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// Sawtooth rising from 0 to 1 and repeating every 1/speed seconds; for example, speed 0.8
        /// gives a 1.25 s cycle.
        /// </summary>
        private static float Cycle(float time, float speed) => Mathf.Repeat(time * speed, 1f);

        private void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            if (r.width < 24 || r.height < 24) return;
            var p = mgc.painter2D;
            var time = Time.realtimeSinceStartup + _phase;
            const float pad = 4f;
            // Playing area inset 4 px on each side; fractional positions are mapped into it.
            var pitch = new Rect(pad, pad, r.width - 2 * pad, r.height - 2 * pad);

            // газон
            p.fillColor = new Color(0.04f, 0.17f, 0.12f);
            Rectangle(p, pitch, true);
            // i takes 0, 2 and 4, painting every other sixth of the height lighter, which gives
            // three stripes over the base fill.
            for (int i = 0; i < 6; i += 2)
            {
                p.fillColor = new Color(0.055f, 0.21f, 0.145f);
                Rectangle(p, new Rect(pitch.xMin, pitch.yMin + pitch.height / 6f * i, pitch.width, pitch.height / 6f), true);
            }
            p.strokeColor = new Color(1, 1, 1, 0.28f);
            p.lineWidth = 1.5f;
            Rectangle(p, pitch, false);
            Line(p, new Vector2(pitch.xMin, pitch.center.y), new Vector2(pitch.xMax, pitch.center.y));
            Circle(p, pitch.center, pitch.width * 0.14f, false);
            // Box outlines 58% of the width and 16% of the height, one against each goal line.
            float bw = pitch.width * 0.58f, bh = pitch.height * 0.16f;
            Rectangle(p, new Rect(pitch.center.x - bw / 2f, pitch.yMin, bw, bh), false);
            Rectangle(p, new Rect(pitch.center.x - bw / 2f, pitch.yMax - bh, bw, bh), false);

            // игроки с дыханием
            float lift = (_line - 50f) / 50f * 0.11f;
            // Horizontal scale about the centre: width 0 gives 0.62 and width 100 gives 1.17. So a
            // back at base x 0.15 lands at 0.5 − 0.35 × 1.17 ≈ 0.09 at full width.
            float spread = 0.62f + _width / 100f * 0.55f;
            // Sway amplitude (0.6% to 2.6% of the pitch) and sway speed both grow with tempo.
            float amp = 0.006f + _tempo / 100f * 0.020f;
            float freq = 0.70f + _tempo / 100f * 1.70f;
            for (int i = 0; i < 11; i++)
            {
                var b = Base[i];
                float y = i == 0 ? b.y : Mathf.Clamp(b.y - lift - (b.y < 0.5f ? (_press / 100f) * 0.04f : 0f), 0.08f, 0.95f);
                float x = 0.5f + (b.x - 0.5f) * spread;
                // Per-index phase offsets and a slower vertical frequency keep markers out of
                // step. The final Clamp01 keeps swayed markers on the pitch.
                x += Mathf.Sin(time * freq + i * 1.7f) * amp;
                y += Mathf.Cos(time * freq * 0.8f + i * 1.3f) * amp;
                _pos[i] = new Vector2(pitch.xMin + Mathf.Clamp01(x) * pitch.width, pitch.yMin + Mathf.Clamp01(y) * pitch.height);
            }

            // иллюстрация мотива тактики
            var ball = pitch.center;
            // Each case sets ball and may draw arrows or rings; markers are painted over them
            // afterwards.
            var motifColor = new Color(_accent.r, _accent.g, _accent.b, .85f);
            switch (_motif)
            {
                case "defensive":   // плотный низкий центр
                    ball = At(pitch, .5f + Mathf.Sin(time * 1.1f) * .22f, .64f + Mathf.Sin(time * .7f) * .05f);
                    // Ring centred between the outer midfielders. It grows from 12% to 22% of the
                    // width while fading to transparent, restarting every 1.25 s.
                    Ring(p, Vector2.Lerp(_pos[5], _pos[7], .5f), pitch.width * (.12f + Cycle(time, .8f) * .10f), motifColor, 1f - Cycle(time, .8f));
                    break;
                case "attacking":   // центр и оба фланга идут вперёд
                    ball = At(pitch, .5f + Mathf.Sin(time * 1.4f) * .25f, .24f + Mathf.Sin(time * 2.1f) * .05f);
                    Dashed(p, _pos[6], _pos[9], time, motifColor);
                    Dashed(p, _pos[4], _pos[10], time, motifColor);
                    Dashed(p, _pos[1], _pos[8], time, motifColor);
                    break;
                case "counter":     // отбор у своих ворот, затем длинный выпад вперёд
                {
                    // t repeats about every 3.6 s. For the first 45% of the cycle the ball sits
                    // near its own box at x 0.35, then it travels to (0.66, 0.14). The arrow
                    // appears from t 0.40, just before the run.
                    float t = Cycle(time, .28f), x, y;
                    if (t < .45f) { x = .35f; y = Mathf.Lerp(.74f, .80f, t / .45f); }
                    else { x = Mathf.Lerp(.35f, .66f, (t - .45f) / .55f); y = Mathf.Lerp(.80f, .14f, (t - .45f) / .55f); }
                    ball = At(pitch, x, y);
                    if (t > .40f) Dashed(p, At(pitch, .35f, .80f), At(pitch, .66f, .14f), time * 2f, motifColor);
                    break;
                }
                case "press":       // нападающие сжимают мяч
                    ball = At(pitch, .5f + Mathf.Sin(time * 1.2f) * .12f, .17f);
                    // Indices 8–10 are the forwards, each with an arrow to the ball.
                    for (int i = 8; i < 11; i++) Dashed(p, _pos[i], ball, time * 1.6f, motifColor);
                    Ring(p, ball, pitch.width * (.05f + Cycle(time, 1.1f) * .16f), motifColor, 1f - Cycle(time, 1.1f));
                    break;
                case "possession":  // передачи по треугольнику в центре
                {
                    var cyc = new[] { 5, 6, 7, 3 };
                    // seg is the whole part of a 0–3 sawtooth, and the SmoothStep fraction uses
                    // the same time × 1.1. Each time the fraction wraps to 0, the ball starts the
                    // next pass: 5→6, 6→7, then 7→5.
                    int seg = (int)Mathf.Repeat(time * 1.1f, 3f);
                    var a = _pos[cyc[seg]]; var b = _pos[cyc[(seg + 1) % 3]];
                    ball = Vector2.Lerp(a, b, Mathf.SmoothStep(0f, 1f, Mathf.Repeat(time * 1.1f, 1f)));
                    // A time of 0 keeps the triangle's dashes still.
                    Dashed(p, _pos[5], _pos[6], 0f, motifColor); Dashed(p, _pos[6], _pos[7], 0f, motifColor); Dashed(p, _pos[5], _pos[7], 0f, motifColor);
                    break;
                }
                case "wings":       // фланг, затем навес на нападающего
                {
                    float t = Cycle(time, .35f);
                    // This toggle runs at half the rate of t, so each wing holds for exactly one t
                    // cycle (about 2.9 s) and switches when t wraps.
                    bool left = Mathf.Repeat(time * .175f, 1f) < .5f;
                    float f = left ? .08f : .92f;
                    // For 70% of the cycle the ball runs up the touchline from y 0.72 to 0.22,
                    // then it is crossed in toward (0.5, 0.14).
                    ball = t < .70f ? At(pitch, f, Mathf.Lerp(.72f, .22f, t / .7f)) : At(pitch, Mathf.Lerp(f, .5f, (t - .7f) / .3f), Mathf.Lerp(.22f, .14f, (t - .7f) / .3f));
                    Dashed(p, _pos[left ? 1 : 4], At(pitch, f, .22f), time, motifColor);
                    Dashed(p, At(pitch, f, .22f), _pos[9], time, motifColor);
                    break;
                }
                case "direct":      // длинный заброс от вратаря на нападающего
                {
                    float t = Cycle(time, .45f);
                    // Straight run from the keeper to the centre forward, restarting about every
                    // 2.2 s.
                    ball = Vector2.Lerp(_pos[0], _pos[9], t);
                    Dashed(p, _pos[0], _pos[9], time * 2f, motifColor);
                    break;
                }
                default:
                    ball = At(pitch, 0.5f + Mathf.Sin(time * 0.9f) * 0.2f, 0.5f + Mathf.Sin(time * 1.3f) * 0.12f);
                    // Idle drift around the centre, with a fainter slow arrow from the central
                    // midfielder to the centre forward.
                    Dashed(p, _pos[6], _pos[9], time * .6f, new Color(motifColor.r, motifColor.g, motifColor.b, .45f));
                    break;
            }

            // игроки и мяч
            p.fillColor = new Color(_accent.r, _accent.g, _accent.b, 1f);
            // Markers and ball come last so they sit above lines and arrows. The keeper has its
            // own colour, and marker radius never drops below 3 px.
            for (int i = 0; i < 11; i++)
            {
                p.fillColor = i == 0 ? new Color(0.71f, 0.55f, 1f) : _accent;
                Circle(p, _pos[i], Mathf.Max(3f, pitch.width * 0.028f), true);
            }
            p.fillColor = Color.white;
            Circle(p, ball, Mathf.Max(2.4f, pitch.width * 0.020f), true);
        }

        private static Vector2 At(Rect pitch, float x, float y)
        {
            // Maps fractions of the playing area to pixels.
            return new Vector2(pitch.xMin + x * pitch.width, pitch.yMin + y * pitch.height);
        }

        private static void Rectangle(Painter2D p, Rect r, bool fill)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(r.xMin, r.yMin));
            p.LineTo(new Vector2(r.xMax, r.yMin));
            p.LineTo(new Vector2(r.xMax, r.yMax));
            p.LineTo(new Vector2(r.xMin, r.yMax));
            p.ClosePath();
            if (fill) p.Fill(); else p.Stroke();
        }

        private static void Line(Painter2D p, Vector2 a, Vector2 b)
        {
            p.BeginPath();
            p.MoveTo(a);
            p.LineTo(b);
            p.Stroke();
        }

        private static void Circle(Painter2D p, Vector2 c, float radius, bool fill)
        {
            p.BeginPath();
            p.Arc(c, radius, Angle.Degrees(0), Angle.Degrees(360));
            if (fill) p.Fill(); else p.Stroke();
        }

        private static void Ring(Painter2D p, Vector2 c, float radius, Color col, float alpha)
        {
            // Opacity is clamped and scaled to at most 80%, and the radius is floored at 2 px.
            p.strokeColor = new Color(col.r, col.g, col.b, Mathf.Clamp01(alpha) * 0.8f);
            p.lineWidth = 2f;
            Circle(p, c, Mathf.Max(2f, radius), false);
        }

        private static void Dashed(Painter2D p, Vector2 a, Vector2 b, float time, Color col)
        {
            // Draws 7 px dashes every 13 px, stopping 4 px short of b, plus a filled head whose
            // tip sits 3 px before b. The offset advances 14 px per unit of time and wraps at 13
            // px, so dashes creep toward a seamlessly. A constant time freezes them. Segments
            // under 6 px draw nothing.
            var d = b - a;
            float len = d.magnitude;
            if (len < 6f) return;
            var u = d / len;
            float off = Mathf.Repeat(time * 14f, 13f);
            p.strokeColor = col;
            p.lineWidth = 1.8f;
            p.lineCap = LineCap.Round;
            for (float s = -off; s < len - 4f; s += 13f)
            {
                // Clips each dash to the range 0 to len − 4 and skips any dash left empty.
                float s1 = Mathf.Max(0f, s), s2 = Mathf.Min(len - 4f, s + 7f);
                if (s2 <= s1) continue;
                p.BeginPath();
                p.MoveTo(a + u * s1);
                p.LineTo(a + u * s2);
                p.Stroke();
            }
            // наконечник стрелки
            var tip = b - u * 3f;
            // Unit normal; the head's base is 8 px behind the tip and spans 4 px either side.
            var n = new Vector2(-u.y, u.x);
            p.fillColor = col;
            p.BeginPath();
            p.MoveTo(tip);
            p.LineTo(tip - u * 8f + n * 4f);
            p.LineTo(tip - u * 8f - n * 4f);
            p.ClosePath();
            p.Fill();
        }
    }
}
