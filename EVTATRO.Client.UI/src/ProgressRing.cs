/*
 * Draws a circular progress indicator: a faint full track, then a coloured arc whose sweep follows
 * a value clamped to 0..1. SetValue and SetColor store state and request a repaint.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>Кольцевой прогресс с настраиваемым значением и цветом.</summary>
    public sealed class ProgressRing : VisualElement
    {
        float _value;
        Color _color = new Color(0.0f, 0.90f, 0.46f);

        public ProgressRing()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
        }

        /// <summary>
        /// Values outside 0..1 are clamped, so 1.4 draws a full ring.
        /// </summary>
        public void SetValue(float v) { _value = Mathf.Clamp01(v); MarkDirtyRepaint(); }
        public void SetColor(Color c) { _color = c; MarkDirtyRepaint(); }

        void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            // Only the width is checked; the radius uses the shorter side.
            if (r.width < 8) return;
            var p = mgc.painter2D;
            var center = r.center;
            // Inset of 8 px keeps the 10 px stroke inside the rect.
            float radius = Mathf.Min(r.width, r.height) * 0.5f - 8f;

            p.lineCap = LineCap.Round;
            p.lineWidth = 10f;
            p.strokeColor = new Color(1f, 1f, 1f, 0.08f);
            p.BeginPath(); p.Arc(center, radius, Angle.Degrees(0f), Angle.Degrees(360f)); p.Stroke();

            // Near-zero values show only the track.
            if (_value <= 0.001f) return;
            p.strokeColor = _color;
            // Starts at −90° (the top) and sweeps 360 × value degrees; 0.25 ends at 0°.
            p.BeginPath(); p.Arc(center, radius, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * _value)); p.Stroke();
        }
    }
}
