/*
 * Draws a ring gauge whose coloured arc trails the latest value. Set stores a clamped target and
 * the labels, and a 16 ms tick started on panel attach eases the shown fraction toward that
 * target. Draw paints the track and the arc from the shown fraction.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// HUD ring gauge: a faint full-circle track with a coloured arc (eased toward its value), a big label and a small
    /// sublabel under it.
    /// </summary>
    internal sealed class DriftRing : VisualElement
    {
        /// <summary>
        /// _value is the target set by Set, and _shown is the eased fraction that Draw paints.
        /// </summary>
        private float _value, _shown;
        private Color _color = new Color(0.96f, 0.77f, 0.32f);
        private readonly Label _big = TeamUi.Text("", "pd-ring-big"), _small = TeamUi.Text("", "pd-ring-small");

        public DriftRing()
        {
            AddToClassList("pd-ring");
            generateVisualContent += Draw;
            Add(_big);
            Add(_small);
            _big.pickingMode = _small.pickingMode = PickingMode.Ignore;
            RegisterCallback<AttachToPanelEvent>(_ => schedule.Execute(() =>
            {
                // Each tick closes a tenth of the gap: from 0 toward 1 it gives 0.1, 0.19, 0.271,
                // and repaints stop once a step is 0.0015 or less.
                var s = Mathf.Lerp(_shown, _value, 0.1f);
                if (Mathf.Abs(s - _shown) > 0.0015f) { _shown = s; MarkDirtyRepaint(); }
            }).Every(16));
        }

        public void Set(float value, Color color, string big, string small)
        {
            // The clamp keeps the arc within one full turn.
            _value = Mathf.Clamp01(value);
            _color = color;
            _big.text = big;
            _small.text = small;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            if (r.width < 20f) return;
            var p = mgc.painter2D;
            var c = r.size * 0.5f;
            // The 8 px inset keeps most of the 9 px round-capped stroke inside the element.
            var rad = Mathf.Min(r.width, r.height) * 0.5f - 8f;
            p.lineCap = LineCap.Round;
            p.lineWidth = 9f;
            p.strokeColor = new Color(1f, 1f, 1f, 0.10f);
            p.BeginPath();
            p.Arc(c, rad, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.Stroke();
            // Below 0.004 only the track is drawn.
            if (_shown > 0.004f)
            {
                p.strokeColor = _color;
                p.BeginPath();
                // The arc starts at the top (-90°), so a _shown of 0.25 ends at 0°, a quarter turn
                // clockwise.
                p.Arc(c, rad, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * _shown), ArcDirection.Clockwise);
                p.Stroke();
            }
        }
    }
}
