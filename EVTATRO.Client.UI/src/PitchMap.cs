/*
 * Builds a clickable pitch diagram: a vertical pitch is drawn with Painter2D and one Button per
 * known position code is placed over it at fixed percentage coordinates. Nodes slide in one after
 * another, take colours from their group, and can be dimmed by group through Filter. Select keeps
 * one highlighted node, recolours every node and raises Selected only when asked. While the
 * element is attached to a panel, a repeating timer blinks a ring on the selected node.
 */
using System;
using System.Collections.Generic;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The schematic inside pitch (FM position viewer style). Absolute-positioned
    /// position nodes on a canvas-drawn full pitch with attacking up.
    /// </summary>
    public sealed class PitchMap : VisualElement
    {
        /// <summary>
        /// Values are percentages of the element's size, read as x from the left and y from the
        /// top, so small y sits at the attacking (upper) end. Codes missing here get no node.
        /// </summary>
        private static readonly Dictionary<string, Vector2> Anchors = new()
        {
            ["CF"]   = new(33, 11), ["ST"]   = new(67, 11),
            ["WF"]   = new(13, 24), ["SS"]   = new(50, 25),
            ["WM"]   = new(87, 38), ["AM"]   = new(50, 38),
            ["CM"]   = new(50, 50), ["LI-M"] = new(27, 60),
            ["DM"]   = new(73, 60), ["FB"]   = new(13, 72),
            ["CB"]   = new(50, 72), ["WB"]   = new(87, 72),
            ["LI-D"] = new(50, 84), ["GK"]   = new(50, 94),
        };

        /// <summary>
        /// Both maps are keyed by position code and hold the same keys, since a group is stored
        /// only for codes that also get a node.
        /// </summary>
        private readonly Dictionary<string, VisualElement> _nodes = new();
        private readonly Dictionary<string, string> _groups = new();
        private IVisualElementScheduledItem _pulse;
        private string _filter = "ALL";
        private bool _ringOn;

        public string SelectedCode { get; private set; }
        public event Action<string> Selected;

        public PitchMap(GameDataDto data)
        {
            AddToClassList("pitch-map");
            generateVisualContent += Draw;
            // The pitch drawing depends on contentRect, so any resize has to trigger a repaint.
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());

            int i = 0;
            foreach (var pos in data.positions)
            {
                // Positions without an anchor are skipped and do not advance i, so the entry
                // delays stay evenly spaced.
                if (!Anchors.TryGetValue(pos.code, out var a)) continue;
                _groups[pos.code] = pos.group;

                var node = new Button { name = "node-" + pos.code };
                node.AddToClassList("pos-node");
                node.AddToClassList("pos-node-in");
                node.style.left = Length.Percent(a.x);
                node.style.top = Length.Percent(a.y);

                var accent = Palette.GroupColor(pos.group);
                node.style.borderTopColor = node.style.borderLeftColor =
                    node.style.borderRightColor = node.style.borderBottomColor = accent;
                // Unselected fill is the accent scaled to 22% brightness at 0.92 alpha.
                // RefreshNodeColors uses the same formula.
                node.style.backgroundColor = new Color(accent.r * 0.22f, accent.g * 0.22f,
                    accent.b * 0.22f, 0.92f);

                // Selection ring: a child element rather than custom drawing on the Button.
                var ring = new VisualElement { pickingMode = PickingMode.Ignore };
                ring.AddToClassList("pos-ring");
                ring.style.borderTopColor = ring.style.borderLeftColor =
                    ring.style.borderRightColor = ring.style.borderBottomColor = accent;
                node.Add(ring);

                var code = new Label(pos.code) { pickingMode = PickingMode.Ignore };
                code.AddToClassList("pos-code");
                node.Add(code);

                // Copies the code into a local so each click handler sends its own node's code.
                var c = pos.code;
                node.clicked += () => Select(c, notify: true);
                Add(node);
                _nodes[pos.code] = node;

                // Removing the entry class after a staggered delay lets the nodes appear in
                // sequence: the first anchored node at 120 ms, the third (i = 2) at 230 ms.
                node.schedule.Execute(() => node.RemoveFromClassList("pos-node-in"))
                    .ExecuteLater(120 + i * 55);
                i++;
            }

            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                // Re-attaching would otherwise start a second timer beside the first.
                _pulse?.Pause();
                _pulse = schedule.Execute(() =>
                {
                    _ringOn = !_ringOn;
                    // The blink flag keeps toggling with no selection. When one exists, only the
                    // current node follows it.
                    if (SelectedCode != null && _nodes.TryGetValue(SelectedCode, out var n))
                        n.EnableInClassList("ring-on", _ringOn);
                }).Every(800);
            });
            RegisterCallback<DetachFromPanelEvent>(_ => _pulse?.Pause());
        }

        public void Select(string code, bool notify)
        {
            // Re-selecting the current code does nothing, so Selected is not raised twice for the
            // same choice.
            if (code == SelectedCode) return;
            if (SelectedCode != null && _nodes.TryGetValue(SelectedCode, out var prev))
            {
                prev.RemoveFromClassList("pos-node-selected");
                prev.RemoveFromClassList("ring-on");
            }
            // The code is stored even when no node has it, or when it is null, which just clears
            // the highlight.
            SelectedCode = code;
            if (code != null && _nodes.TryGetValue(code, out var cur))
            {
                cur.AddToClassList("pos-node-selected");
                // Brings the node above its neighbours so its ring and border draw on top where
                // nodes overlap.
                cur.BringToFront();
                var accent = Palette.GroupColor(_groups[code]);
                cur.style.backgroundColor = accent;
            }
            // Repaints every node, so the previous selection goes back to its dark fill.
            RefreshNodeColors();
            // Clicks pass notify true. Callers syncing the map from elsewhere can pass false to
            // avoid an event loop.
            if (notify) Selected?.Invoke(code);
        }

        public void Filter(string group)
        {
            _filter = group;
            foreach (var (code, el) in _nodes)
                el.EnableInClassList("pos-node-dim", group != "ALL" && _groups[code] != group);
        }

        private void RefreshNodeColors()
        {
            foreach (var (code, el) in _nodes)
            {
                var accent = Palette.GroupColor(_groups[code]);
                bool sel = code == SelectedCode;
                el.style.backgroundColor = sel ? accent
                    : new Color(accent.r * 0.22f, accent.g * 0.22f, accent.b * 0.22f, 0.92f);
                // Finds the code label by its class and gives it dark text on the bright selected
                // fill and white text otherwise.
                el.Q<Label>(null, "pos-code").style.color =
                    sel ? new Color(0.03f, 0.06f, 0.10f) : Color.white;
            }
        }

        private void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            // Too small to draw a readable pitch, so nothing is painted.
            if (r.width < 20 || r.height < 20) return;
            var p = mgc.painter2D;

            const float pad = 10f;
            // With a 300×420 content rect the field is 280×400, inset 10 px on each side.
            var field = new Rect(pad, pad, r.width - 2 * pad, r.height - 2 * pad);

            int rows = 10;
            // Ten alternating stripes: a 400 px field gives 40 px rows.
            float rowH = field.height / rows;
            for (int i = 0; i < rows; i++)
            {
                p.fillColor = i % 2 == 0
                    ? new Color(0.045f, 0.20f, 0.14f)
                    : new Color(0.055f, 0.235f, 0.16f);
                p.BeginPath();
                p.MoveTo(new Vector2(field.xMin, field.yMin + i * rowH));
                p.LineTo(new Vector2(field.xMax, field.yMin + i * rowH));
                p.LineTo(new Vector2(field.xMax, field.yMin + (i + 1) * rowH));
                p.LineTo(new Vector2(field.xMin, field.yMin + (i + 1) * rowH));
                p.ClosePath();
                p.Fill();
            }

            p.strokeColor = new Color(1f, 1f, 1f, 0.38f);
            p.lineWidth = 2.5f;
            p.lineJoin = LineJoin.Round;

            Box(p, field);
            // The halfway line and centre circle, radius 15% of the field width (42 px for 280).
            Line(p, new Vector2(field.xMin, field.center.y), new Vector2(field.xMax, field.center.y));
            Circle(p, field.center, field.width * 0.15f);

            float boxW = field.width * 0.6f, boxH = field.height * 0.17f;
            float sixW = field.width * 0.28f, sixH = field.height * 0.07f;
            // Penalty areas span 60% of the width, centred: for 280 px that is 168 px wide
            // starting at x = 66.
            Box(p, new Rect(field.center.x - boxW / 2, field.yMin, boxW, boxH));
            Box(p, new Rect(field.center.x - boxW / 2, field.yMax - boxH, boxW, boxH));
            Box(p, new Rect(field.center.x - sixW / 2, field.yMin, sixW, sixH));
            Box(p, new Rect(field.center.x - sixW / 2, field.yMax - sixH, sixW, sixH));
        }

        private static void Box(Painter2D p, Rect r)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(r.xMin, r.yMin));
            p.LineTo(new Vector2(r.xMax, r.yMin));
            p.LineTo(new Vector2(r.xMax, r.yMax));
            p.LineTo(new Vector2(r.xMin, r.yMax));
            p.ClosePath();
            p.Stroke();
        }

        private static void Line(Painter2D p, Vector2 a, Vector2 b)
        {
            p.BeginPath();
            p.MoveTo(a);
            p.LineTo(b);
            p.Stroke();
        }

        private static void Circle(Painter2D p, Vector2 c, float r)
        {
            p.BeginPath();
            // A full 0 to 360 degree arc gives a closed circle outline.
            p.Arc(c, r, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
            p.Stroke();
        }
    }
}
