/*
 * Overlays four L-shaped corner marks across its whole parent, stretching to it through absolute
 * positioning with all edges at 0. It ignores picking, so input reaches the elements beneath it,
 * and it repaints on every geometry change.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI {
    public sealed class HudBrackets : VisualElement {
        public Color Color = new Color(0f, 0.9f, 0.46f, 0.7f);
        public float Size = 22f;
        public float Inset = 8f;
        public HudBrackets() {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute; style.left = 0f; style.top = 0f; style.right = 0f; style.bottom = 0f;
            generateVisualContent += Draw;
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
        }
        void Draw(MeshGenerationContext mgc) {
            var r = contentRect;
            if (r.width < 4f) return;
            var p = mgc.painter2D;
            p.strokeColor = Color; p.lineWidth = 2.5f; p.lineJoin = LineJoin.Miter;
            float x0 = r.xMin + Inset, y0 = r.yMin + Inset, x1 = r.xMax - Inset, y1 = r.yMax - Inset, s = Size;
            // The signs of dx and dy point each arm inward; for example, the top-right corner uses
            // -s in x, so its horizontal arm runs left from x1.
            Corner(p, x0, y0, s, s); Corner(p, x1, y0, -s, s); Corner(p, x0, y1, s, -s); Corner(p, x1, y1, -s, -s);
        }
        static void Corner(Painter2D p, float x, float y, float dx, float dy) {
            p.BeginPath(); p.MoveTo(new Vector2(x + dx, y)); p.LineTo(new Vector2(x, y)); p.LineTo(new Vector2(x, y + dy)); p.Stroke();
        }
    }
}
