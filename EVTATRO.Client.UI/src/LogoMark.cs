using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI {
    // Фирменный значок: зелёный шестиугольник, тёмная ломаная с закруглённым сгибом и белый мяч внизу справа. 100-юнитное поле, масштаб под размер элемента.
    public class LogoMark : VisualElement {
        static readonly Color Ink = new Color(0.024f, 0.078f, 0.055f);
        static readonly Color Accent = new Color(0f, 0.9f, 0.463f);
        static readonly Color Ball = new Color(0.97f, 0.99f, 0.98f);

        public LogoMark(float size) {
            style.width = size; style.height = size; style.flexShrink = 0f;
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx) {
            // Scale maps the 100-unit design box onto the shorter side, so the mark stays square
            // and aligned to the top-left corner.
            float s = Mathf.Min(contentRect.width, contentRect.height) / 100f;
            Vector2 P(float x, float y) => new Vector2(x * s, y * s);
            // Before layout the content size is zero, so there is nothing to draw.
            if (s <= 0f) return;
            var p = ctx.painter2D;
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Round;

            // Шестиугольник: шесть вершин вокруг общего центра, залитый и обведённый.
            p.BeginPath();
            for (int i = 0; i < 6; i++) {
                // Starting at -90° puts the first vertex straight up, giving a pointy-top hexagon
                // with a radius of 41 units.
                float a = (-90f + 60f * i) * Mathf.Deg2Rad;
                var v = P(50f + 41f * Mathf.Cos(a), 50f + 41f * Mathf.Sin(a));
                if (i == 0) p.MoveTo(v); else p.LineTo(v);
            }
            p.ClosePath();
            p.fillColor = Accent; p.Fill();
            // Stroking the fill in the same colour with round joins softens the hexagon's corners.
            p.strokeColor = Accent; p.lineWidth = 9f * s; p.Stroke();

            // Ломаная: вверх по x=37, вправо до 52, дуга сгиба и возврат к 37,52.
            p.strokeColor = Ink; p.lineWidth = 9f * s;
            p.BeginPath();
            p.MoveTo(P(37f, 74f));
            p.LineTo(P(37f, 28f));
            p.LineTo(P(52f, 28f));
            // The arc is centred at 52,40 with a radius of 12, so it runs from 52,28 around to
            // 52,52 before the line back to 37,52.
            p.Arc(P(52f, 40f), 12f * s, new Angle(-90f), new Angle(90f));
            p.LineTo(P(37f, 52f));
            p.Stroke();

            // Короткий штрих от сгиба вниз вправо.
            p.BeginPath();
            p.MoveTo(P(51f, 52f)); p.LineTo(P(62f, 66f));
            p.Stroke();

            // Белый мяч с тёмной обводкой.
            p.BeginPath();
            // Painter2D draws the ball in the same 100-unit coordinates, and its outline width
            // scales with the element.
            p.Arc(P(68f, 74f), 7.5f * s, new Angle(0f), new Angle(360f));
            p.fillColor = Ball; p.Fill();
            p.strokeColor = Ink; p.lineWidth = 3f * s; p.Stroke();
        }
    }
}
