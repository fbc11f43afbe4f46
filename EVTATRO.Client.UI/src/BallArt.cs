using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The ball: a dark disc with a green rim, a green pentagon patch at the centre and five spokes
    /// running from the patch out toward the rim — a flat emblem, not a sports-ball gradient.
    /// </summary>
    public sealed class BallArt : VisualElement
    {
        private static readonly Color Ring = new Color(0f, 0.90f, 0.46f, 1f);
        private static readonly Color Fill = new Color(0.09f, 0.13f, 0.21f, 1f);
        private static readonly Color Patch = new Color(0f, 0.90f, 0.46f, 0.90f);

        public BallArt()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
        }

        private void Draw(MeshGenerationContext mgc)
        {
            Rect r = contentRect;
            if (r.width < 4f) return;
            Painter2D p = mgc.painter2D;
            Vector2 c = r.center;
            // Radius 46% of the shorter side leaves room for the 5-pixel rim stroke, half of which
            // falls outside the circle.
            float radius = Mathf.Min(r.width, r.height) * 0.46f;

            p.fillColor = Fill;                                   // clean circle, not a gradient
            p.BeginPath(); p.Arc(c, radius, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
            p.lineWidth = 5f; p.strokeColor = Ring;
            p.BeginPath(); p.Arc(c, radius, Angle.Degrees(0f), Angle.Degrees(360f)); p.Stroke();

            float inner = radius * 0.34f;
            p.fillColor = Patch;
            p.BeginPath();
            for (int i = 0; i < 5; i++)
            {
                // Starting at −90° puts one pentagon corner straight up; steps of 72° give the
                // five corners.
                float a = Mathf.Deg2Rad * (-90f + i * 72f);
                Vector2 o = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * inner;
                if (i == 0) p.MoveTo(o); else p.LineTo(o);
            }
            p.ClosePath();
            p.Fill();

            // half-transparent green spokes from the patch corners out toward the rim
            p.lineWidth = 3f; p.strokeColor = new Color(0f, 0.90f, 0.46f, 0.55f);
            for (int i = 0; i < 5; i++)
            {
                float a = Mathf.Deg2Rad * (-90f + i * 72f);
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // Spokes start at the patch corners and stop at 92% of the radius so they end
                // inside the rim.
                p.BeginPath(); p.MoveTo(c + d * inner); p.LineTo(c + d * radius * 0.92f); p.Stroke();
            }
        }
    }
}
