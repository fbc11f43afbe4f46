using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The dormant-view backdrop: pitch line-art, drawn FAINT and stretched over the whole parent, ignoring
    /// pointer input so it never competes with navigation.
    ///
    /// Lines + centre circle + centre spot + boxes. No penalty arcs: the aesthetic is flat and mature.
    /// </summary>
    public sealed class PitchBackdrop : VisualElement
    {
        private static readonly Color Line = new Color(1f, 1f, 1f, 0.05f);

        public PitchBackdrop()
        {
            // Ignoring picking keeps clicks going to the elements beneath, as the backdrop is
            // stretched absolutely over its whole parent.
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0f; style.top = 0f; style.right = 0f; style.bottom = 0f;
            generateVisualContent += Draw;
            // Painter2D content is not regenerated on resize by itself; repainting on geometry
            // change keeps the lines matched to the new size.
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
        }

        private void Draw(MeshGenerationContext mgc)
        {
            Rect r = contentRect;
            // Under 10 pixels the insets and boxes collapse into noise, so nothing is drawn.
            if (r.width < 10f || r.height < 10f) return;
            Painter2D p = mgc.painter2D;
            p.lineWidth = 3f;
            p.strokeColor = Line;
            p.lineCap = LineCap.Round;

            // Inset 5% each side horizontally and 7% vertically, e.g. a 1000×600 parent gives a
            // 900×516 pitch at (50, 42).
            float m = r.width * 0.05f;          // generous inset: the pitch is a backdrop, not the player
            float top = r.height * 0.07f;
            Rect pitch = new Rect(m, top, r.width - 2f * m, r.height - 2f * top);
            Vector2 mid = pitch.center;

            // touchlines + half-way line + centre circle + centre spot
            Rect(p, pitch);
            Seg(p, new Vector2(mid.x, pitch.yMin), new Vector2(mid.x, pitch.yMax));
            // The centre circle scales with pitch height; the spot uses a fixed 5-pixel radius.
            Circle(p, mid, pitch.height * 0.16f);
            Circle(p, mid, 5f);

            // penalty boxes and goal areas at both ends, no penalty-spot arcs
            float boxW = pitch.width * 0.15f, boxH = pitch.height * 0.50f;
            float gW = pitch.width * 0.055f, gH = pitch.height * 0.24f;
            Rect(p, new Rect(pitch.xMin, mid.y - boxH / 2f, boxW, boxH));
            Rect(p, new Rect(pitch.xMax - boxW, mid.y - boxH / 2f, boxW, boxH));
            Rect(p, new Rect(pitch.xMin, mid.y - gH / 2f, gW, gH));
            Rect(p, new Rect(pitch.xMax - gW, mid.y - gH / 2f, gW, gH));
        }

        private static void Seg(Painter2D p, Vector2 a, Vector2 b)
        {
            p.BeginPath(); p.MoveTo(a); p.LineTo(b); p.Stroke();
        }

        private static void Rect(Painter2D p, Rect r)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(r.xMin, r.yMin));
            p.LineTo(new Vector2(r.xMax, r.yMin));
            p.LineTo(new Vector2(r.xMax, r.yMax));
            p.LineTo(new Vector2(r.xMin, r.yMax));
            p.ClosePath();
            p.Stroke();
        }

        private static void Circle(Painter2D p, Vector2 c, float radius)
        {
            p.BeginPath();
            p.Arc(c, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Stroke();
        }
    }
}
