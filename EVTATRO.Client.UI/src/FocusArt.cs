/*
 * SetPosition and SetPlaystyle only store state and pick _mode, and Draw reads that state on each
 * repaint. While the element is attached to a panel, a scheduler advances _t and requests
 * repaints. Draw adds the per-instance _phase to _t and routes to one of the two drawing methods.
 * ScanLine uses the same attach and detach pattern with a slower, discrete step.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI {
    // Процедурный арт на UI Toolkit через Painter2D, без текстур: в режиме позиции — поле с маркером позиции и кольцами прогресса, в режиме стиля игры — орбиты с частицами. Перерисовывается при смене размеров и по собственному таймеру.
    public sealed class FocusArt : VisualElement {
        public FocusArt() {
            AddToClassList("focus-art");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
            // Gives each instance a random animation offset in [0, 6], so instances created
            // together do not pulse in step.
            _phase = UnityEngine.Random.value * 6f;
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
            // Своё расписание анимации, только пока элемент в панели.
            RegisterCallback<AttachToPanelEvent>(_ => {
                // Pausing the previous item first means that detaching and reattaching does not
                // leave two schedules advancing _t.
                _tick?.Pause();
                // Every 45 ms, _t grows by 0.045, which is about one time unit per second. Ticks
                // are skipped while the element is under 4 px wide.
                _tick = schedule.Execute(() => { if (contentRect.width < 4f) return; _t += 0.045f; MarkDirtyRepaint(); }).Every(45);
            });
            RegisterCallback<DetachFromPanelEvent>(_ => _tick?.Pause());
        }
        /// <summary>
        /// value and cap are percentages (0..100) of a full ring around the marker.
        /// </summary>
        public void SetPosition(string code, Color accent, float value, float cap) { _mode = "position"; _code = code; _accent = accent; _value = value; _cap = cap; MarkDirtyRepaint(); }
        /// <summary>
        /// The cap is fixed at 100, and the speed grows with tier; for example, tier 2 gives 0.8 +
        /// 0.7 = 1.5.
        /// </summary>
        public void SetPlaystyle(Color accent, float progress, int tier) { _mode = "playstyle"; _accent = accent; _value = progress; _cap = 100f; _tier = tier; _speed = 0.8f + tier * 0.35f; MarkDirtyRepaint(); }
        void Draw(MeshGenerationContext mgc) {
            var r = contentRect;
            if (r.width < 24f || r.height < 24f) return;
            var p = mgc.painter2D;
            float t = _t + _phase;
            p.lineJoin = LineJoin.Round; p.lineCap = LineCap.Round;
            // Any mode other than "position" falls through to the playstyle drawing.
            if (_mode == "position") DrawPosition(p, r, t);
            else DrawPlaystyle(p, r, t);
        }

        // Поле: прямоугольный контур, центральная линия и центральный круг; поверх — маркер позиции с пульсирующим ореолом и кольцами потолка и значения.
        void DrawPosition(Painter2D p, Rect r, float t) {
            p.strokeColor = new Color(1f, 1f, 1f, 0.10f); p.lineWidth = 1.4f;
            var field = new Rect(r.xMin + r.width * 0.06f, r.yMin + r.height * 0.06f, r.width * 0.88f, r.height * 0.88f);
            p.BeginPath();
            p.MoveTo(new Vector2(field.xMin, field.yMin)); p.LineTo(new Vector2(field.xMax, field.yMin)); p.LineTo(new Vector2(field.xMax, field.yMax)); p.LineTo(new Vector2(field.xMin, field.yMax));
            p.ClosePath(); p.Stroke();
            p.BeginPath(); p.MoveTo(new Vector2(field.xMin, field.center.y)); p.LineTo(new Vector2(field.xMax, field.center.y)); p.Stroke();
            p.BeginPath(); p.Arc(field.center, Mathf.Min(field.width, field.height) * 0.2f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise); p.Stroke();
            // Точка выбранной позиции на поле, координаты в процентах.
            var anchor = PitchAnchors.Of(_code);
            // Anchor coordinates are percentages of the inset field, so (50, 50) lands on the
            // field centre.
            var ap = new Vector2(field.xMin + anchor.x / 100f * field.width, field.yMin + anchor.y / 100f * field.height);
            float d = Mathf.Min(r.width, r.height) * 0.13f;
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 2.6f);
            // ring runs from 0 to 1 roughly every 1.43 time units. Over each cycle, the halo
            // radius grows from d to 2.8d while its alpha falls from 0.55 to 0.
            float ring = Mathf.Repeat(t * 0.7f, 1f);
            p.strokeColor = new Color(_accent.r, _accent.g, _accent.b, (1f - ring) * 0.55f); p.lineWidth = 2f;
            p.BeginPath(); p.Arc(ap, d + ring * d * 1.8f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise); p.Stroke();
            p.lineWidth = 4f; p.strokeColor = new Color(1f, 1f, 1f, 0.10f);
            p.BeginPath(); p.Arc(ap, d, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise); p.Stroke();
            p.strokeColor = new Color(_accent.r, _accent.g, _accent.b, 0.35f);
            // Arcs start at the top (-90°) and run clockwise; for example, a cap of 50 spans 180°.
            p.BeginPath(); p.Arc(ap, d, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * Mathf.Clamp01(_cap / 100f)), ArcDirection.Clockwise); p.Stroke();
            // Values of 0.2 or less draw no arc at all.
            if (_value > 0.2f) {
                p.strokeColor = _accent;
                p.BeginPath(); p.Arc(ap, d, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * Mathf.Clamp01(_value / 100f)), ArcDirection.Clockwise); p.Stroke();
            }
            p.fillColor = new Color(_accent.r, _accent.g, _accent.b, 0.55f + 0.4f * pulse);
            p.BeginPath(); p.Arc(ap, d * 0.42f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise); p.Fill();
        }

        // Стиль — энергетический круг вместо игрового поля: орбиты с вращающимися частицами. Чем выше уровень, тем гуще и быстрее.
        void DrawPlaystyle(Painter2D p, Rect r, float t) {
            var c = r.center; float R = Mathf.Min(r.width, r.height) * 0.26f;
            // Integer division gives 2 rings for tiers 0–1, 3 rings for tiers 2–3 and 4 rings for
            // tiers 4–5.
            int rings = 2 + _tier / 2;
            for (int ring = 0; ring < rings; ring++) {
                // Ring radii step outward by 0.5R from 1.35R, so the rings sit at 1.35R, 1.85R,
                // 2.35R and so on.
                float rr = R * (1.35f + ring * 0.5f);
                p.strokeColor = new Color(_accent.r, _accent.g, _accent.b, 0.14f); p.lineWidth = 1.2f;
                p.BeginPath(); p.Arc(c, rr, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise); p.Stroke();
                int dots = 2 + ring;
                for (int i = 0; i < dots; i++) {
                    // Even rings turn forward and odd rings turn backward at 0.8 speed, and each
                    // ring further out is 12% slower. The dots on a ring are spaced evenly at
                    // 2π/dots.
                    float a = t * _speed * (ring % 2 == 0 ? 1f : -0.8f) * (1f - ring * 0.12f) + i * Mathf.PI * 2f / dots;
                    var pos = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr;
                    p.fillColor = new Color(_accent.r, _accent.g, _accent.b, 0.85f - ring * 0.15f);
                    // Inner rings get larger dots; with 3 rings, ring 0 uses 2.4 + 1.5 = 3.9 and
                    // ring 2 uses 2.9.
                    p.BeginPath(); p.Arc(pos, 2.4f + (rings - ring) * 0.5f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise); p.Fill();
                }
            }
            p.lineWidth = 5f; p.strokeColor = new Color(1f, 1f, 1f, 0.10f);
            p.BeginPath(); p.Arc(c, R, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise); p.Stroke();
            if (_value > 0.1f) { p.strokeColor = _accent; p.BeginPath(); p.Arc(c, R, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * Mathf.Clamp01(_value / 100f)), ArcDirection.Clockwise); p.Stroke(); }
            float p2 = 0.5f + 0.5f * Mathf.Sin(t * 2.2f);
            p.fillColor = new Color(_accent.r, _accent.g, _accent.b, 0.20f + 0.25f * p2);
            // The core disc fills 62% of R, and its alpha pulses between 0.20 and 0.45.
            p.BeginPath(); p.Arc(c, R * 0.62f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise); p.Fill();
        }
        float _value;
        int _tier;
        readonly float _phase;
        float _t;
        IVisualElementScheduledItem _tick;
        string _mode = "position";
        string _code = "";
        Color _accent = Color.white;
        float _cap = 100f;
        float _speed = 1f;
    }

    // Линия скана: каждые 2,6 с перескакивает между верхом и низом родителя.
    public sealed class ScanLine : VisualElement {
        public ScanLine() {
            pickingMode = PickingMode.Ignore;
            AddToClassList("scanline");
            // The first step comes after 100 ms and then repeats every 2600 ms. Pausing the old
            // item avoids duplicate schedules when the element is reattached.
            RegisterCallback<AttachToPanelEvent>(_ => { _tick?.Pause(); _tick = schedule.Execute(Step).Every(2600).StartingIn(100); });
            RegisterCallback<DetachFromPanelEvent>(_ => _tick?.Pause());
        }
        void Step() {
            // Because _down starts false, the first step moves the line to the bottom (94%).
            _down = !_down;
            style.top = Length.Percent(_down ? 94f : 4f);
        }
        bool _down;
        IVisualElementScheduledItem _tick;
    }
}
