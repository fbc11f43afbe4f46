/*
 * Turns a ChemistryDto into two animated views, a pitch with player nodes joined by bond lines and
 * an N-by-N grid, both coloured through ChemColor. Each view takes its data through Set, which
 * also restarts its fade-in, and reads the pair values from the flat matrix array, n by n for n
 * players. A scheduled tick about every 33 ms advances the animation and asks for a repaint, and
 * drawing happens in the generateVisualContent callback through Painter2D. Node taps on the pitch
 * go out through Selected, and hovered cells on the grid go out through Hover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI {
    /// <summary>Colour scale for chemistry values: red through amber to green.</summary>
    internal static class ChemColor {
        /// <summary>
        /// Below 50 the colour runs from red to amber over 20..50; from 50 up it runs from amber to
        /// green over 50..85. InverseLerp clamps, so anything under 20 is pure red and anything
        /// over 85 is pure green; for example, 35 gives t = 0.5, halfway from red to amber.
        /// </summary>
        public static Color Of(float v) =>
            v < 50 ? Color.Lerp(new Color(1f, .36f, .43f), new Color(.96f, .77f, .32f), Mathf.InverseLerp(20, 50, v))
                   : Color.Lerp(new Color(.96f, .77f, .32f), new Color(0f, .9f, .46f), Mathf.InverseLerp(50, 85, v));
    }

    /// <summary>The Pitch view: 100x100 positions on a painted pitch, bonds as glowing lines.</summary>
    internal sealed class ChemistryPitch : VisualElement {
        readonly List<VisualElement> _nodes = new List<VisualElement>();
        /// <summary>
        /// _appear runs from 0 to 1 and is reset by Set; _time only grows and drives the pulse on
        /// selected bonds.
        /// </summary>
        ChemistryDto _d; float _appear, _time; IVisualElementScheduledItem _anim;
        public event Action<int> Selected;

        public ChemistryPitch() {
            AddToClassList("ch-pitch");
            generateVisualContent += Draw;
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
            RegisterCallback<AttachToPanelEvent>(_ => {
                _anim?.Pause();
                // At 0.03 per tick, the fade-in takes about 34 ticks. The repaint keeps running
                // after that because the selected-bond pulse depends on _time.
                _anim = schedule.Execute(() => { _time += 0.033f; if (_appear < 1f) _appear = Mathf.Min(1f, _appear + 0.03f); MarkDirtyRepaint(); }).Every(33);
            });
            RegisterCallback<DetachFromPanelEvent>(_ => _anim?.Pause());
        }

        public void Set(ChemistryDto d) {
            _d = d; _appear = 0;
            // Every Set rebuilds the nodes from scratch, so the old ones are taken out of the
            // hierarchy first.
            foreach (var n in _nodes) n.RemoveFromHierarchy();
            _nodes.Clear();
            for (int i = 0; i < d.players.Length; i++) {
                var p = d.players[i];
                var node = new VisualElement();
                node.AddToClassList("ch-node");
                // These are the same clamp ranges that PosOf uses, so bond endpoints follow the
                // node positions.
                node.style.left = Length.Percent(Mathf.Clamp(p.x, 6, 94));
                node.style.top = Length.Percent(Mathf.Clamp(p.y, 8, 92));
                var col = ChemColor.Of(p.average);
                var disc = new VisualElement { pickingMode = PickingMode.Ignore };
                disc.AddToClassList("ch-disc");
                disc.style.borderTopColor = disc.style.borderBottomColor = disc.style.borderRightColor = disc.style.borderLeftColor = col;
                var ovr = new Label(p.overall.ToString()) { pickingMode = PickingMode.Ignore }; ovr.AddToClassList("ch-ovr");
                disc.Add(ovr); node.Add(disc);
                // Only the last space-separated word of the name is shown.
                var nm = new Label(p.name.Split(' ').Last()) { pickingMode = PickingMode.Ignore }; nm.AddToClassList("ch-name");
                node.Add(nm);
                var avg = new Label(Mathf.RoundToInt(p.average).ToString()) { pickingMode = PickingMode.Ignore }; avg.AddToClassList("ch-avg"); avg.style.color = col;
                node.Add(avg);
                int idx = i;
                // Tapping the node that is already selected clears the selection, and Selected
                // then receives -1.
                node.RegisterCallback<PointerDownEvent>(_ => { Select(_selected == idx ? -1 : idx); Selected?.Invoke(_selected); });
                Add(node); _nodes.Add(node);
            }
            // This clears any selection index carried over from the previous data.
            Select(-1); MarkDirtyRepaint();
        }

        int _selected = -1;
        public void Select(int i) {
            _selected = i;
            for (int j = 0; j < _nodes.Count; j++) {
                _nodes[j].EnableInClassList("ch-node-on", j == i);
                // The matrix is read only when a node is selected; other nodes get dimmed when
                // their value against the selected one is negative.
                _nodes[j].EnableInClassList("ch-node-dim", i >= 0 && j != i && _d.matrix[i * _d.players.Length + j] < 0);
            }
            MarkDirtyRepaint();
        }

        Vector2 PosOf(int i, Rect r) {
            var p = _d.players[i];
            return new Vector2(r.xMin + r.width * Mathf.Clamp(p.x, 6, 94) / 100f, r.yMin + r.height * Mathf.Clamp(p.y, 8, 92) / 100f);
        }

        void Draw(MeshGenerationContext mgc) {
            var r = contentRect;
            if (_d == null || r.width < 40) return;
            var p = mgc.painter2D;
            p.lineCap = LineCap.Round;
            // pitch marking
            p.strokeColor = new Color(1, 1, 1, .06f); p.lineWidth = 2;
            Box(p, new Rect(r.xMin + 8, r.yMin + 8, r.width - 16, r.height - 16));
            Line(p, new Vector2(r.xMin + 8, r.center.y), new Vector2(r.xMax - 8, r.center.y));
            p.BeginPath(); p.Arc(r.center, r.width * .12f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise); p.Stroke();
            int n = _d.players.Length;
            // This is a cubic ease-out: at an _appear of 0.5, grow is 1 - 0.125 = 0.875.
            float grow = 1f - Mathf.Pow(1f - _appear, 3f);
            // Only the upper triangle is visited, so each pair is drawn once using matrix[i * n +
            // j].
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++) {
                    float v = _d.matrix[i * n + j];
                    bool sel = _selected >= 0 && (i == _selected || j == _selected);
                    var a = PosOf(i, r); var b = PosOf(j, r);
                    float dist = Vector2.Distance(a, b) / Mathf.Max(1, r.width);
                    // With a selection, bonds touching it get 0.95 and all others get 0.04, which
                    // falls under the 0.05 cutoff and is skipped. Without a selection, alpha fades
                    // from 0.55 at distance 0 to 0.08 at 0.7 of the width, and bonds under 40 are
                    // scaled by 0.7.
                    float alpha = _selected >= 0 ? (sel ? .95f : .04f) : Mathf.Lerp(.55f, .08f, Mathf.Clamp01(dist / .7f)) * (v >= 40 ? 1f : .7f);
                    if (alpha < .05f) continue;
                    var col = ChemColor.Of(v);
                    // Width goes from 1.2 at 30 or below up to 6 at 95 or above; selected bonds
                    // add 1.5 with a pulse of plus or minus 0.6.
                    float w = Mathf.Lerp(1.2f, 6f, Mathf.InverseLerp(30, 95, v)) + (sel ? 1.5f + Mathf.Sin(_time * 5) * .6f : 0);
                    // Each line grows from the first player toward the second as the fade-in
                    // proceeds.
                    var c = Vector2.Lerp(a, b, grow);
                    p.strokeColor = new Color(col.r, col.g, col.b, alpha * grow);
                    p.lineWidth = w; p.BeginPath(); p.MoveTo(a); p.LineTo(c); p.Stroke();
                }
        }

        static void Line(UnityEngine.UIElements.Painter2D p, Vector2 a, Vector2 b) { p.BeginPath(); p.MoveTo(a); p.LineTo(b); p.Stroke(); }
        static void Box(UnityEngine.UIElements.Painter2D p, Rect r) { p.BeginPath(); p.MoveTo(new Vector2(r.xMin, r.yMin)); p.LineTo(new Vector2(r.xMax, r.yMin)); p.LineTo(new Vector2(r.xMax, r.yMax)); p.LineTo(new Vector2(r.xMin, r.yMax)); p.ClosePath(); p.Stroke(); }
    }

    /// <summary>The Matrix view: an NxN chemistry grid; hovering a cell raises <see cref="Hover"/>
    /// with its column and row (-1, -1 when off the grid or on the diagonal).</summary>
    internal sealed class ChemistryMatrix : VisualElement {
        ChemistryDto _d; float _appear;
        int _hx = -1, _hy = -1;
        public event Action<int, int> Hover;

        public ChemistryMatrix() {
            AddToClassList("ch-matrix");
            generateVisualContent += Draw;
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
            RegisterCallback<PointerMoveEvent>(e => {
                if (_d == null) return;
                var lp = this.WorldToLocal(e.position); int n = _d.players.Length;
                // Cells are squares with side min(width, height) / n, starting at the local
                // origin.
                float cell = Cell(); int i = Mathf.FloorToInt(lp.x / cell), j = Mathf.FloorToInt(lp.y / cell);
                // A pointer off the grid or on the diagonal reports the pair -1, -1.
                if (i < 0 || j < 0 || i >= n || j >= n || i == j) i = j = -1;
                // Hover fires and a repaint happens only when the hovered cell actually changes.
                if (i != _hx || j != _hy) { _hx = i; _hy = j; Hover?.Invoke(i, j); MarkDirtyRepaint(); }
            });
            RegisterCallback<PointerLeaveEvent>(_ => { _hx = _hy = -1; Hover?.Invoke(-1, -1); MarkDirtyRepaint(); });
            // At 0.05 per tick the fade-in completes in 20 ticks, and after that the tick no
            // longer repaints.
            RegisterCallback<AttachToPanelEvent>(_ => schedule.Execute(() => { if (_appear < 1f) { _appear = Mathf.Min(1, _appear + .05f); MarkDirtyRepaint(); } }).Every(33));
        }
        public void Set(ChemistryDto d) { _d = d; _appear = 0; MarkDirtyRepaint(); }
        float Cell() => _d == null ? 10 : Mathf.Min(contentRect.width, contentRect.height) / _d.players.Length;

        void Draw(MeshGenerationContext mgc) {
            if (_d == null) return;
            var p = mgc.painter2D;
            int n = _d.players.Length; float cell = Cell();
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) {
                    // Column i and row j read matrix[j * n + i], so each grid row is a row of the
                    // matrix.
                    float v = _d.matrix[j * n + i];
                    bool diag = i == j;
                    var col = diag ? new Color(1, 1, 1, .06f) : ChemColor.Of(v);
                    // The fade is staggered toward the bottom-right. For example, with n = 4, cell
                    // (3, 2) subtracts 5/8 × 0.3 ≈ 0.19 from _appear × 1.3.
                    float a = diag ? 1f : Mathf.Clamp01(_appear * 1.3f - (float)(i + j) / (2 * n) * .3f);
                    p.fillColor = new Color(col.r, col.g, col.b, (diag ? 1f : .85f) * a);
                    // The hovered cell and its mirror across the diagonal are drawn without
                    // padding, so they stand out.
                    float pad = (i == _hx && j == _hy) || (i == _hy && j == _hx) ? 0f : 1.2f;
                    p.BeginPath(); p.MoveTo(new Vector2(i * cell + pad, j * cell + pad)); p.LineTo(new Vector2((i + 1) * cell - pad, j * cell + pad));
                    p.LineTo(new Vector2((i + 1) * cell - pad, (j + 1) * cell - pad)); p.LineTo(new Vector2(i * cell + pad, (j + 1) * cell - pad)); p.ClosePath(); p.Fill();
                }
        }
    }
}
