/*
 * A radar chart element for personality axes. Set stores each axis's current, anchor and optional
 * target value. A scheduled Tick, started when the element is attached, eases the displayed copies
 * toward those values and requests repaints. Draw paints the web and then the anchor, target and
 * current polygons from the displayed copies. Values use a 0–100 scale that is clamped when drawn,
 * and axis labels are repositioned by Layout whenever the element's geometry changes.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;
namespace EVTATRO.Client.UI
{
    /// <summary>Radar chart of a player's personality axes, with an anchor shape and an optional target shape.</summary>
    internal sealed class PersonalityRadar : VisualElement
    {
        /// <summary>
        /// Number of axes; every value array is sized to it.
        /// </summary>
        private int _n;
        /// <summary>
        /// Target values as last given to Set.
        /// </summary>
        private float[] _cur = System.Array.Empty<float>(), _anchor = System.Array.Empty<float>(), _target = System.Array.Empty<float>();
        /// <summary>
        /// Displayed values that Tick eases toward the arrays above; Draw reads only these.
        /// </summary>
        private float[] _curShown = System.Array.Empty<float>(), _anchorShown = System.Array.Empty<float>(), _targetShown = System.Array.Empty<float>();
        private readonly List<Label> _names = new List<Label>();
        /// <summary>
        /// _appear scales every shape's radius from 0 to 1 after attach. _targetAlpha is 0 or 1,
        /// and _targetAlphaShown fades toward it.
        /// </summary>
        private float _targetAlpha, _targetAlphaShown, _appear;        // 0..1 — the shape grows out of the centre
        private float _time; private IVisualElementScheduledItem _anim;
        private UnityEngine.Color _color = new UnityEngine.Color(0.00f, 0.90f, 0.46f);    // the player's own identity (team colour), not a fixed one
        private UnityEngine.Color _targetColor = Amber;                 // …and the target's club, so both shapes speak the selected colour
        private static readonly UnityEngine.Color Amber = new UnityEngine.Color(0.96f, 0.77f, 0.32f);

        public void SetAccent(UnityEngine.Color c) { _color = c; MarkDirtyRepaint(); }

        public PersonalityRadar()
        {
            AddToClassList("pd-radar");
            generateVisualContent += Draw;
            RegisterCallback<GeometryChangedEvent>(_ => { Layout(); MarkDirtyRepaint(); });
            // Pausing any previous ticker before scheduling a new one keeps a single 16 ms loop
            // running across repeated attaches, and the grow-in animation restarts each time.
            RegisterCallback<AttachToPanelEvent>(_ => { _appear = 0f; _anim?.Pause(); _anim = schedule.Execute(Tick).Every(16); });
            RegisterCallback<DetachFromPanelEvent>(_ => _anim?.Pause());
        }

        public void Set(Game.Contracts.PersonalityAxisDto[] axes, float[] target, UnityEngine.Color targetColor)
        {
            // A null axis array is ignored and the previous data stays.
            if (axes == null) return;
            // Arrays and labels are rebuilt only when the axis count changes. That resets the
            // displayed values to 0, so the shapes grow out from the centre. With the same count,
            // the existing labels keep their text.
            if (axes.Length != _n)
            {
                _n = axes.Length;
                _cur = new float[_n]; _anchor = new float[_n]; _target = new float[_n];
                _curShown = new float[_n]; _anchorShown = new float[_n]; _targetShown = new float[_n];
                foreach (var l in _names) l.RemoveFromHierarchy();
                _names.Clear();
                for (int i = 0; i < _n; i++)
                {
                    var name = new Label(axes[i].name.ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
                    name.AddToClassList("pd-radar-name");
                    Add(name);
                    _names.Add(name);
                }
                Layout();
            }
            for (int i = 0; i < _n; i++)
            {
                _cur[i] = axes[i].value;
                _anchor[i] = axes[i].anchor;
                // Missing target entries fall back to the anchor value. A null target fades the
                // target shape out through _targetAlpha.
                _target[i] = target != null && i < target.Length ? target[i] : axes[i].anchor;
            }
            _targetAlpha = target != null ? 1f : 0f;
            _targetColor = targetColor;
            MarkDirtyRepaint();
        }

        /// <summary>Unit vector for axis i, first axis straight up, clockwise.</summary>
        private UnityEngine.Vector2 Dir(int i)
        {
            // Max(1, _n) avoids dividing by zero. Because UI y grows downward, -90° points up and
            // increasing angles go clockwise; with 6 axes the angles are -90°, -30°, 30° and so
            // on.
            float a = (-90f + i * (360f / UnityEngine.Mathf.Max(1, _n))) * UnityEngine.Mathf.Deg2Rad;
            return new UnityEngine.Vector2(UnityEngine.Mathf.Cos(a), UnityEngine.Mathf.Sin(a));
        }

        /// <summary>
        /// Half the smaller side minus a 44 px margin for labels, never below 20. For example a
        /// 300×200 rect gives 100 − 44 = 56.
        /// </summary>
        private float Radius() => UnityEngine.Mathf.Max(20f,
            UnityEngine.Mathf.Min(contentRect.width, contentRect.height) * 0.5f - 44f);

        private void Layout()
        {
            var c = contentRect.size * 0.5f;
            // Labels sit 24 px beyond the outer ring and are shifted 50 px left and 8 px up from
            // that point.
            float lr = Radius() + 24f;
            for (int i = 0; i < _names.Count; i++)
            {
                var p = c + Dir(i) * lr;
                _names[i].style.left = p.x - 50f;
                _names[i].style.top  = p.y - 8f;
            }
        }

        private void Tick()
        {
            // Time advances a fixed 16 ms per tick whatever the real interval; it only drives the
            // pulse.
            _time += 0.016f;
            // While the target shape is visible it pulses, so the chart keeps repainting.
            bool animating = _targetAlphaShown > 0.01f;
            for (int i = 0; i < _n; i++)
            {
                // Each tick moves 12% of the remaining distance, an exponential approach that
                // never lands exactly on the target.
                float ni = UnityEngine.Mathf.Lerp(_curShown[i], _cur[i], 0.12f);
                float ai = UnityEngine.Mathf.Lerp(_anchorShown[i], _anchor[i], 0.12f);
                float ti = UnityEngine.Mathf.Lerp(_targetShown[i], _target[i], 0.12f);
                if (UnityEngine.Mathf.Abs(ni - _curShown[i]) > 0.01f || UnityEngine.Mathf.Abs(ti - _targetShown[i]) > 0.01f
                    || UnityEngine.Mathf.Abs(ai - _anchorShown[i]) > 0.01f) animating = true;
                _curShown[i] = ni; _anchorShown[i] = ai; _targetShown[i] = ti;
            }
            float ta = UnityEngine.Mathf.Lerp(_targetAlphaShown, _targetAlpha, 0.10f);
            if (UnityEngine.Mathf.Abs(ta - _targetAlphaShown) > 0.002f) animating = true;
            _targetAlphaShown = ta;
            // Adds 0.035 per tick, so the grow-in takes about 29 ticks.
            if (_appear < 1f) { _appear = UnityEngine.Mathf.Min(1f, _appear + 0.035f); animating = true; }
            // When nothing has changed past the thresholds, no repaint is requested.
            if (animating) MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext mgc)
        {
            // Fewer than three axes cannot form a polygon, and very small rects are skipped.
            if (_n < 3 || contentRect.width < 60f || contentRect.height < 60f) return;
            var p = mgc.painter2D;
            var c = contentRect.size * 0.5f;
            float R = Radius();
            p.lineJoin = LineJoin.Round;

            // spider web
            for (int ring = 1; ring <= 5; ring++)
            {
                float rr = R * ring / 5f;
                // Five evenly spaced rings; the outermost one is brighter and thicker.
                p.strokeColor = new UnityEngine.Color(1f, 1f, 1f, ring == 5 ? 0.22f : 0.08f);
                p.lineWidth = ring == 5 ? 2f : 1.1f;
                p.BeginPath();
                for (int i = 0; i < _n; i++)
                {
                    var q = c + Dir(i) * rr;
                    if (i == 0) p.MoveTo(q); else p.LineTo(q);
                }
                p.ClosePath(); p.Stroke();
            }
            p.strokeColor = new UnityEngine.Color(1f, 1f, 1f, 0.08f);
            p.lineWidth = 1.1f;
            for (int i = 0; i < _n; i++)
            {
                p.BeginPath(); p.MoveTo(c); p.LineTo(c + Dir(i) * R); p.Stroke();
            }

            // Cubic ease-out of _appear; for example _appear 0.5 gives 1 − 0.125 = 0.875.
            float ease = 1f - UnityEngine.Mathf.Pow(1f - _appear, 3f);

            // the anchor shape
            Polygon(p, c, R, _anchorShown, ease,
                new UnityEngine.Color(1f, 1f, 1f, 0.04f), new UnityEngine.Color(1f, 1f, 1f, 0.50f), 2f);

            // the target shape
            if (_targetAlphaShown > 0.02f)
            {
                // The outline alpha oscillates between 0.3 and 1.0 times the fade, with a period
                // of 2π/3 ≈ 2.1 s of _time.
                float pulse = 0.65f + 0.35f * UnityEngine.Mathf.Sin(_time * 3f);
                var a = _targetColor;
                Polygon(p, c, R, _targetShown, ease,
                    new UnityEngine.Color(a.r, a.g, a.b, 0.07f * _targetAlphaShown),
                    new UnityEngine.Color(a.r, a.g, a.b, 0.90f * pulse * _targetAlphaShown), 2.5f);
            }

            // the player's own shape
            Polygon(p, c, R, _curShown, ease,
                new UnityEngine.Color(_color.r, _color.g, _color.b, 0.36f), _color, 3f);
            p.fillColor = _color;
            for (int i = 0; i < _n; i++)
            {
                // Dots use the same clamping and easing as the polygon, so they stay on its
                // vertices.
                var q = c + Dir(i) * (R * UnityEngine.Mathf.Clamp(_curShown[i], 0f, 100f) / 100f * ease);
                p.BeginPath(); p.Arc(q, 4f, Angle.Degrees(0), Angle.Degrees(360)); p.Fill();
            }
        }

        /// <summary>
        /// Shared by all three shapes: each value is clamped to 0–100, mapped to a fraction of R
        /// and scaled by ease, then the polygon is filled and stroked.
        /// </summary>
        private void Polygon(Painter2D p, UnityEngine.Vector2 c, float R, float[] vals, float ease,
                             UnityEngine.Color fill, UnityEngine.Color stroke, float width)
        {
            p.BeginPath();
            for (int i = 0; i < _n; i++)
            {
                float v = UnityEngine.Mathf.Clamp(vals[i], 0f, 100f);
                var q = c + Dir(i) * (R * v / 100f * ease);
                if (i == 0) p.MoveTo(q); else p.LineTo(q);
            }
            p.ClosePath();
            p.fillColor = fill; p.Fill();
            p.strokeColor = stroke; p.lineWidth = width; p.Stroke();
        }
    }
}
