/*
 * Draws a boot silhouette with Painter2D, either one boot or a pair facing each other, tinted by
 * Color. It repaints when its size changes or when SetColor is called. Left and Both are read at
 * draw time, but setting them does not request a repaint.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI {
    public sealed class BootIcon : VisualElement {
        public bool Left;
        /// <summary>
        /// When set, Both takes precedence over Left, and the element draws two boots side by side.
        /// </summary>
        public bool Both;
        public Color Color = Color.white;
        public BootIcon() {
            AddToClassList("boot-icon");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
        }
        public void SetColor(Color c) { Color = c; MarkDirtyRepaint(); }
        void Draw(MeshGenerationContext mgc) {
            var r = contentRect;
            if (r.width < 8f) return;
            var p = mgc.painter2D;
            // The left half gets an unmirrored boot with its toe pointing right, and the right
            // half gets a mirrored boot, so the toes meet in the middle.
            if (Both) { Boot(p, new Rect(r.x, r.y, r.width * 0.5f, r.height), false); Boot(p, new Rect(r.x + r.width * 0.5f, r.y, r.width * 0.5f, r.height), true); return; }
            Boot(p, r, Left);
        }
        // Рисунок строится в нормированных координатах [0..1] с носком вправо; для левой бутсы координата x зеркалится относительно прямоугольника, куда этот рисунок вписан.
        void Boot(Painter2D p, Rect r, bool left) {
            Vector2 M(float x, float y) => new Vector2(r.x + (left ? 1f - x : x) * r.width, r.y + y * r.height);
            p.fillColor = new Color(Color.r, Color.g, Color.b, 0.9f);
            p.BeginPath(); p.MoveTo(M(0.08f, 0.15f)); p.LineTo(M(0.42f, 0.15f)); p.LineTo(M(0.46f, 0.55f));
            p.BezierCurveTo(M(0.60f, 0.58f), M(0.86f, 0.60f), M(0.94f, 0.74f));
            p.LineTo(M(0.96f, 0.88f)); p.LineTo(M(0.06f, 0.88f)); p.ClosePath(); p.Fill();
            p.fillColor = new Color(Color.r, Color.g, Color.b, 0.55f);
            // Draws four triangular studs under the sole at x = 0.14, 0.36, 0.58 and 0.80. Each is
            // 0.08 wide and hangs from 0.88 to 0.98, so the last one ends at 0.88, inside the
            // sole's 0.96 edge.
            for (int i = 0; i < 4; i++) { p.BeginPath(); float x = 0.14f + i * 0.22f; p.MoveTo(M(x, 0.88f)); p.LineTo(M(x + 0.08f, 0.88f)); p.LineTo(M(x + 0.04f, 0.98f)); p.ClosePath(); p.Fill(); }
        }
    }
}
