using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Trophy — the game's prize, drawn with painter2D (a cup with handles on a
    /// stem and base) in the prize's own colour, with an optional calm glow.
    /// </summary>
    public sealed class TrophyView : VisualElement
    {
        private Color _color = new Color(0.96f, 0.77f, 0.32f);
        private bool _glow;
        private float _t;

        public TrophyView()
        {
            AddToClassList("trophy");
            generateVisualContent += Draw;
            // Only the glow breathes; everything else is still. Cost is one
            // low-rate repaint, not a hot loop.
            schedule.Execute(() => { _t += 0.05f; if (_glow) MarkDirtyRepaint(); }).Every(60);
        }

        public void Set(Color c, bool glow = true)
        {
            _color = c;
            _glow = glow;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            if (r.width < 4f || r.height < 4f)
                return;
            var p = mgc.painter2D;
            // All shapes are laid out on a 100 unit square fitted to the shorter side, so the
            // trophy keeps its proportions.
            var s = Mathf.Min(r.width, r.height);
            var c = new Vector2(r.center.x, r.center.y);
            var unit = s / 100f;

            if (_glow)
            {
                // Alpha swings between 0.04 and 0.16 as the glow breathes.
                p.fillColor = new Color(_color.r, _color.g, _color.b, 0.10f + 0.06f * Mathf.Sin(_t * 2f));
                p.BeginPath();
                p.Arc(c, 46f * unit, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                p.Fill(FillRule.NonZero);
            }

            // Base and stem, dimmer so the cup itself reads first.
            var dimColor = new Color(_color.r * 0.62f, _color.g * 0.62f, _color.b * 0.62f);
            p.fillColor = dimColor;
            Box(p, c.x - 20f * unit, c.y + 34f * unit, 40f * unit, 8f * unit);   // base
            Box(p, c.x - 7f * unit, c.y + 18f * unit, 14f * unit, 17f * unit);   // stem
            // Handles.
            p.strokeColor = _color;
            p.lineWidth = 5f * unit;
            p.BeginPath();
            // Each handle is a half circle opening away from the cup, centred 27 units out and 10
            // units above the centre.
            p.Arc(c + new Vector2(-27f * unit, -10f * unit), 12f * unit, Angle.Degrees(90f), Angle.Degrees(270f), ArcDirection.Clockwise);
            p.Stroke();
            p.BeginPath();
            p.Arc(c + new Vector2(27f * unit, -10f * unit), 12f * unit, Angle.Degrees(-90f), Angle.Degrees(90f), ArcDirection.Clockwise);
            p.Stroke();

            // Cup: flared bowl over the stem, then a lighter highlight stripe.
            p.fillColor = _color;
            p.BeginPath();
            p.MoveTo(new Vector2(c.x - 28f * unit, c.y - 36f * unit));
            p.LineTo(new Vector2(c.x + 28f * unit, c.y - 36f * unit));
            p.LineTo(new Vector2(c.x + 20f * unit, c.y + 8f * unit));
            p.LineTo(new Vector2(c.x + 8f * unit, c.y + 20f * unit));
            p.LineTo(new Vector2(c.x - 8f * unit, c.y + 20f * unit));
            p.LineTo(new Vector2(c.x - 20f * unit, c.y + 8f * unit));
            p.ClosePath();
            p.Fill(FillRule.NonZero);
            // The highlight goes last so it lies over the bowl's fill.
            p.fillColor = new Color(1f, 1f, 1f, 0.28f);
            Box(p, c.x - 20f * unit, c.y - 32f * unit, 7f * unit, 34f * unit);
        }

        private static void Box(Painter2D p, float x, float y, float w, float h)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(x, y));
            p.LineTo(new Vector2(x + w, y));
            p.LineTo(new Vector2(x + w, y + h));
            p.LineTo(new Vector2(x, y + h));
            p.ClosePath();
            p.Fill(FillRule.NonZero);
        }
    }
}
