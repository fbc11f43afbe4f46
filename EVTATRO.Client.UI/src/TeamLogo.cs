/*
 * Draws a club badge as vector shapes with a short-name label as a child. Set picks one of six
 * outlines, two colours and the text. Draw paints the chosen outline, defined in a unit square,
 * four times into a square centred in the element. A geometry-change callback scales the label's
 * font with the element size and requests a repaint.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>Векторная эмблема клуба: щит, круг, шестиугольник, ромб, скруглённый квадрат.
    /// Форма выбирается по индексу (0…5), без растровых ресурсов.</summary>
    public sealed class TeamLogo : VisualElement
    {
        public const int ShapeCount = 6;
        private readonly Label _text;
        private int _shape;
        private Color _c1 = new Color(0.10f, 0.80f, 0.50f);
        private Color _c2 = new Color(0.90f, 0.90f, 0.90f);

        public TeamLogo()
        {
            AddToClassList("team-logo");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
            _text = new Label("") { pickingMode = PickingMode.Ignore };
            _text.AddToClassList("team-logo-text");
            Add(_text);
            RegisterCallback<GeometryChangedEvent>(e =>
            {
                // Font size is 26% of the shorter side with a 9 px floor; a 60 px badge gets 15.6
                // px text.
                float s = Mathf.Min(e.newRect.width, e.newRect.height);
                _text.style.fontSize = Mathf.Max(9f, s * 0.26f);
                MarkDirtyRepaint();
            });
        }

        public void Set(string shortName, string color1, string color2, int shape)
        {
            // Maps any int into 0–5; for example, −7 gives 1 and 8 gives 2.
            _shape = Mathf.Abs(shape) % ShapeCount;
            // A null, empty or unparsable colour keeps the current one, so bad input leaves
            // earlier colours in place.
            _c1 = Parse(color1, _c1);
            _c2 = Parse(color2, _c2);
            _text.text = (shortName ?? "").ToUpperInvariant();
            // Luminance of the inner fill colour. Above 0.55 the label is dark, otherwise white;
            // the default grey gives 0.9, hence dark text.
            float lum = 0.2126f * _c2.r + 0.7152f * _c2.g + 0.0722f * _c2.b;
            _text.style.color = lum > 0.55f ? new Color(0.05f, 0.08f, 0.14f) : Color.white;
            MarkDirtyRepaint();
        }

        private static Color Parse(string hex, Color fallback)
        {
            return string.IsNullOrEmpty(hex) ? fallback : (ColorUtility.TryParseHtmlString(hex, out var c) ? c : fallback);
        }

        /// <summary>
        /// Outline in unit coordinates with y pointing down: 1 circle (40 points), 2 hexagon with a
        /// vertex at the top, 3 diamond, 4 rounded square, 5 angular shield, and any other value a
        /// curved shield.
        /// </summary>
        private static Vector2[] Outline(int shape)
        {
            switch (shape)
            {
                case 1:
                {
                    var o = new Vector2[40];
                    for (int i = 0; i < o.Length; i++)
                    {
                        float a = i / (float)o.Length * Mathf.PI * 2f;
                        o[i] = new Vector2(0.5f + Mathf.Cos(a) * 0.46f, 0.5f + Mathf.Sin(a) * 0.46f);
                    }
                    return o;
                }
                case 2:
                {
                    var o = new Vector2[6];
                    for (int i = 0; i < 6; i++)
                    {
                        float a = (i * 60 - 90) * Mathf.Deg2Rad;
                        o[i] = new Vector2(0.5f + Mathf.Cos(a) * 0.47f, 0.5f + Mathf.Sin(a) * 0.47f);
                    }
                    return o;
                }
                case 3:
                    return new[]
                    {
                        new Vector2(0.5f, 0.03f), new Vector2(0.97f, 0.5f), new Vector2(0.5f, 0.97f), new Vector2(0.03f, 0.5f),
                    };
                case 4:
                {
                    var o = new System.Collections.Generic.List<Vector2>();
                    float r = 0.2f, a1 = 0.06f, b1 = 0.94f;
                    // Centres of the four 0.2-radius corner arcs, clockwise from top-right. Each
                    // arc adds 7 points over 90° in 15° steps, 28 points in all.
                    Vector2[] corners = { new Vector2(b1 - r, a1 + r), new Vector2(b1 - r, b1 - r), new Vector2(a1 + r, b1 - r), new Vector2(a1 + r, a1 + r) };
                    for (int corner = 0; corner < 4; corner++)
                        for (int s = 0; s <= 6; s++)
                        {
                            float a = (-90 + corner * 90 + s * 15) * Mathf.Deg2Rad;
                            o.Add(corners[corner] + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
                        }
                    return o.ToArray();
                }
                case 5: // угловатый щит
                    return new[]
                    {
                        new Vector2(0.08f, 0.06f), new Vector2(0.92f, 0.06f), new Vector2(0.92f, 0.62f), new Vector2(0.5f, 0.96f), new Vector2(0.08f, 0.62f),
                    };
                default:
                {
                    var o = new System.Collections.Generic.List<Vector2> { new Vector2(0.10f, 0.06f), new Vector2(0.90f, 0.06f), new Vector2(0.90f, 0.50f) };
                    // Two quadratic curves form the lower half: right side down to the tip at
                    // (0.5, 0.97), then up to the left side. Starting s at 1 avoids repeating each
                    // curve's start point, giving 19 points in all.
                    for (int s = 1; s <= 8; s++)
                    {
                        float t = s / 8f;
                        o.Add(Quad(new Vector2(0.90f, 0.50f), new Vector2(0.86f, 0.82f), new Vector2(0.5f, 0.97f), t));
                    }
                    for (int s = 1; s <= 8; s++)
                    {
                        float t = s / 8f;
                        o.Add(Quad(new Vector2(0.5f, 0.97f), new Vector2(0.14f, 0.82f), new Vector2(0.10f, 0.50f), t));
                    }
                    return o.ToArray();
                }
            }
        }

        private static Vector2 Quad(Vector2 a, Vector2 c, Vector2 b, float t)
        {
            // Quadratic Bézier with control point c: t 0 gives a, t 1 gives b.
            float u = 1 - t;
            return u * u * a + 2 * u * t * c + t * t * b;
        }

        private static void Poly(Painter2D p, Vector2[] pts, Rect r, float inset, bool fill)
        {
            p.BeginPath();
            for (int i = 0; i < pts.Length; i++)
            {
                // Scales the point about the unit square's centre by inset, then maps it into r;
                // inset 1 is full size.
                var pt = new Vector2(0.5f + (pts[i].x - 0.5f) * inset, 0.5f + (pts[i].y - 0.5f) * inset);
                var px = new Vector2(r.xMin + pt.x * r.width, r.yMin + pt.y * r.height);
                if (i == 0) p.MoveTo(px); else p.LineTo(px);
            }
            p.ClosePath();
            if (fill) p.Fill(); else p.Stroke();
        }

        private void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            float s = Mathf.Min(r.width, r.height);
            if (s < 8) return;
            // Square area centred in the content box, so outlines keep their proportions in
            // non-square elements.
            var rect = new Rect(r.center.x - s / 2f, r.center.y - s / 2f, s, s);
            var p = mgc.painter2D;
            var pts = Outline(_shape);
            p.lineJoin = LineJoin.Round;
            // Four passes in order: outer fill in the first colour, then inner fill in the second
            // at 74% size, leaving a rim. Next a translucent white outer stroke, then a
            // first-colour stroke at 64% inside the inner fill. Stroke widths scale with size and
            // have floors.
            p.fillColor = _c1;
            Poly(p, pts, rect, 1f, true);
            p.fillColor = _c2;
            Poly(p, pts, rect, 0.74f, true);
            p.strokeColor = new Color(1, 1, 1, 0.55f);
            p.lineWidth = Mathf.Max(1.2f, s * 0.025f);
            Poly(p, pts, rect, 1f, false);
            p.strokeColor = new Color(_c1.r, _c1.g, _c1.b, 0.9f);
            p.lineWidth = Mathf.Max(1f, s * 0.03f);
            Poly(p, pts, rect, 0.64f, false);
        }
    }
}
