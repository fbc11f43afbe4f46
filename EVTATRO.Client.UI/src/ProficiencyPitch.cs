/*
 * Draws a football pitch and one ring-shaped card per proficiency entry, with label elements on
 * top showing each code and rounded value. SetData rebuilds the node list and its labels, and the
 * painter callback Draw reads the same nodes on each repaint to paint cards at the same anchor
 * percentages. A scheduler started on attach advances the shared clock _t and forces repaints,
 * which drives the pulse of primary entries; it pauses on detach.
 */
using System.Collections.Generic;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The proficiency pitch: a painted pitch with one card per proficiency,
    /// pinned to its anchor. Each card shows its code, its value in the group
    /// colour, and an arc of progress against its cap; the primary one pulses.
    /// </summary>
    public sealed class ProficiencyPitch : VisualElement
    {
        /// <summary>
        /// Holds one entry's data and the labels built for it; Draw reads Code, Group, Value, Cap
        /// and Primary, and Root is kept so the next SetData can remove the labels.
        /// </summary>
        private sealed class Node
        {
            public string Code;
            public string Name;
            public string Group;
            public float Value;
            public float Cap;
            public bool Primary;
            public VisualElement Root;
            public Label Pct;
        }

        private readonly List<Node> _nodes = new List<Node>();
        private IVisualElementScheduledItem _tick;
        /// <summary>
        /// Animation clock raised by 0.045 every 45 ms, so it grows by about 1 per second while
        /// attached; only the primary pulse reads it.
        /// </summary>
        private float _t;

        public ProficiencyPitch()
        {
            AddToClassList("prof-pitch");
            generateVisualContent += Draw;
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                // Pausing any earlier schedule first keeps a re-attach from running two tickers
                // that would each advance _t.
                _tick?.Pause();
                _tick = schedule.Execute(() => { _t += 0.045f; MarkDirtyRepaint(); }).Every(45);
            });
            RegisterCallback<DetachFromPanelEvent>(_ => _tick?.Pause());
        }

        /// <summary>
        /// Replaces every card: old label elements leave the hierarchy before the list is cleared,
        /// so repeated calls do not stack labels, and a null array leaves an empty pitch.
        /// </summary>
        public void SetData(ProficiencyEntryDto[] entries)
        {
            foreach (var node in _nodes)
                node.Root.RemoveFromHierarchy();
            _nodes.Clear();
            if (entries == null)
                return;

            foreach (var e in entries)
            {
                var at = PitchAnchors.Of(e.code);
                var node = new Node
                {
                    Code = e.code,
                    Name = e.name,
                    Group = e.group,
                    Value = e.value,
                    Cap = e.cap,
                    Primary = e.isPrimary,
                };

                var root = new VisualElement { pickingMode = PickingMode.Position };
                root.AddToClassList("prof-node");
                root.style.left = Length.Percent(at.x);
                root.style.top = Length.Percent(at.y);
                // The tooltip keeps one decimal while the card label rounds: a value of 72.64 with
                // cap 90 reads "72.6%  (limit 90%)" here and "73%" on the card.
                root.tooltip = $"{e.name}: {e.value:0.0}%  (limit {e.cap}%)";

                // The code stands on the pitch like paint; the number takes the
                // group colour so the eye groups the zones before it reads.
                var code = new Label(e.code) { pickingMode = PickingMode.Ignore };
                code.AddToClassList("prof-code");
                var pct = new Label(Mathf.RoundToInt(e.value) + "%") { pickingMode = PickingMode.Ignore };
                pct.AddToClassList("prof-pct");
                pct.style.color = Palette.GroupColor(e.group);

                root.Add(code);
                root.Add(pct);
                Add(root);

                node.Root = root;
                node.Pct = pct;
                _nodes.Add(node);
            }

            MarkDirtyRepaint();
        }

        /// <summary>
        /// Paints the turf, then the markings, then every card, and draws nothing below 40 px in
        /// either dimension; stroke settings made for one part carry into the next unless reset.
        /// </summary>
        private void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            if (r.width < 40f || r.height < 40f)
                return;

            var p = mgc.painter2D;

            // 1. The turf — alternating horizontal bands.
            int bands = 8;
            float bandH = r.height / bands;
            for (int i = 0; i < bands; i++)
            {
                p.fillColor = i % 2 == 0
                    ? new Color(0.045f, 0.19f, 0.135f)
                    : new Color(0.055f, 0.22f, 0.15f);
                // Each band is half a pixel taller than its step, so neighbouring bands overlap
                // instead of leaving a seam.
                Quad(p, new Rect(r.xMin, r.yMin + i * bandH, r.width, bandH + 0.5f), true);
            }

            p.strokeColor = new Color(1f, 1f, 1f, 0.28f);
            p.lineWidth = 1.6f;
            p.lineJoin = LineJoin.Round;

            // 2. The outline, the half-way line, the centre circle and the two
            //    boxes.
            var pitch = new Rect(r.xMin + 5f, r.yMin + 5f, r.width - 10f, r.height - 10f);
            Quad(p, pitch, false);

            p.BeginPath();
            p.MoveTo(new Vector2(pitch.xMin, pitch.center.y));
            p.LineTo(new Vector2(pitch.xMax, pitch.center.y));
            p.Stroke();

            p.BeginPath();
            // The centre circle's radius is 13% of the pitch width, so a 300 px wide pitch gives
            // 39 px.
            p.Arc(pitch.center, pitch.width * 0.13f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
            p.Stroke();

            float boxW = pitch.width * 0.58f;
            float boxH = pitch.height * 0.15f;
            // Both boxes are 58% of the pitch wide and 15% tall, centred horizontally and touching
            // the top and bottom lines.
            Quad(p, new Rect(pitch.center.x - boxW / 2f, pitch.yMin, boxW, boxH), false);
            Quad(p, new Rect(pitch.center.x - boxW / 2f, pitch.yMax - boxH, boxW, boxH), false);

            // 3. The cards themselves, drawn over the turf.
            float cardR = Mathf.Clamp(r.width * 0.062f, 10f, 17f);
            // Card radius is 6.2% of the width kept within 10 to 17 px: 200 px wide gives 12.4,
            // and 400 px gives 24.8, clamped to 17.
            foreach (var n in _nodes)
            {
                var at = PitchAnchors.Of(n.Code);
                // Anchor percentages become pixels: an anchor of (50, 25) on a 300 by 400 area
                // lands 150 px right and 100 px down from the content origin.
                var c = new Vector2(r.xMin + at.x / 100f * r.width, r.yMin + at.y / 100f * r.height);
                var group = Palette.GroupColor(n.Group);

                // The card body is the group colour darkened to 22% and nearly opaque, so the
                // brighter arcs stand out against it.
                p.fillColor = new Color(group.r * 0.22f, group.g * 0.22f, group.b * 0.22f, 0.92f);
                p.BeginPath();
                p.Arc(c, cardR, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                p.Fill(FillRule.NonZero);

                // The primary proficiency pulses.
                var beat = n.Primary ? 0.5f + 0.5f * Mathf.Sin(_t * 3.2f) : 0f;
                // beat swings between 0 and 1; with _t growing about 1 per second, sin(3.2 t)
                // repeats roughly every 2 s, moving the ring from cardR+3 to cardR+6 and its alpha
                // from 0.25 to 0.65.
                if (n.Primary)
                {
                    p.strokeColor = new Color(group.r, group.g, group.b, 0.25f + 0.4f * beat);
                    p.lineWidth = 2f;
                    p.BeginPath();
                    p.Arc(c, cardR + 3f + beat * 3f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                    p.Stroke();
                }

                // The arc is the progress, read at a glance: how far along the
                // proficiency is, against its cap.
                p.lineCap = LineCap.Round;
                p.lineWidth = 3.2f;
                // A faint track for the cap and a bright arc for the value share one radius, both
                // starting at the top (-90°) and running clockwise: a cap of 80 spans 288° and a
                // value of 50 spans 180°. A cap at or below zero draws no track.
                if (n.Cap > 0f)
                {
                    p.strokeColor = new Color(group.r, group.g, group.b, 0.28f);
                    p.BeginPath();
                    p.Arc(c, cardR - 1.5f, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * Mathf.Clamp01(n.Cap / 100f)), ArcDirection.Clockwise);
                    p.Stroke();
                }
                // Values at or below 0.2 draw no arc, and values above 100 clamp to a full circle.
                if (n.Value > 0.2f)
                {
                    p.strokeColor = group;
                    p.BeginPath();
                    p.Arc(c, cardR - 1.5f, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * Mathf.Clamp01(n.Value / 100f)), ArcDirection.Clockwise);
                    p.Stroke();
                }
            }
        }

        /// <summary>
        /// Traces a rectangle's four corners as a closed path, then fills it or strokes it with the
        /// painter's current colours.
        /// </summary>
        private static void Quad(Painter2D p, Rect r, bool fill)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(r.xMin, r.yMin));
            p.LineTo(new Vector2(r.xMax, r.yMin));
            p.LineTo(new Vector2(r.xMax, r.yMax));
            p.LineTo(new Vector2(r.xMin, r.yMax));
            p.ClosePath();
            if (fill) p.Fill(FillRule.NonZero);
            else p.Stroke();
        }
    }
}
