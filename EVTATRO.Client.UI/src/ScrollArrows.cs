/*
 * Replaces a scroll view's scrollbars with paging arrow buttons. Attach adds a bar holding up and
 * down buttons, wires each one to move the offset by most of a viewport, and starts a 120 ms poll.
 * That poll shows or hides each button from the current offset and overflow. Buttons start hidden
 * and ignore the pointer until the first poll shows them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Up/down arrow buttons for scrollable lists.
    /// Bind with <see cref="Attach(ScrollView)"/>; arrows appear automatically
    /// when the content overflows. The native scrollbars are hidden — arrows only.
    /// </summary>
    public static class ScrollArrows
    {
        /// <summary>Attach arrow scrolling to every ScrollView under root.</summary>
        public static void AttachAll(VisualElement root)
        {
            var views = new List<ScrollView>();
            // Views are collected first so the tree is not changed while the query is still
            // walking it.
            root.Query<ScrollView>().ForEach(v => views.Add(v));
            foreach (var v in views)
                Attach(v);
        }

        public static void Attach(ScrollView sv)
        {
            // The marker class turns a second call into a no-op, which would otherwise add a
            // second bar and a second poll.
            if (sv == null || sv.ClassListContains("has-arrows"))
                return;
            sv.AddToClassList("has-arrows");
            sv.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;

            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("scroll-arrows");
            var up = MakeButton(true);
            var down = MakeButton(false);
            bar.Add(up);
            bar.Add(down);
            // The bar goes into the view's own hierarchy rather than its content container, so it
            // does not scroll with the content.
            sv.hierarchy.Add(bar);

            float ViewportHeight() => sv.contentViewport.layout.height;
            // The scroll range is content height minus viewport height, floored at 0 when
            // everything fits.
            float Max() => Mathf.Max(0f, sv.contentContainer.layout.height - ViewportHeight());

            up.clicked += () => { sv.scrollOffset = new Vector2(0f, Mathf.Max(0f, sv.scrollOffset.y - ViewportHeight() * 0.8f)); };
            // Each click moves 80% of a viewport, clamped to the range, and resets x to 0: with a
            // 500 px viewport, offset 900 and range 1000, down lands on 1000.
            down.clicked += () => { sv.scrollOffset = new Vector2(0f, Mathf.Min(Max(), sv.scrollOffset.y + ViewportHeight() * 0.8f)); };

            sv.schedule.Execute(() =>
            {
                var max = Max();
                var y = sv.scrollOffset.y;
                // A 2 px margin hides an arrow when the view is within 2 px of that end, or when
                // the content barely overflows.
                Set(up, max > 2f && y > 2f);
                Set(down, max > 2f && y < max - 2f);
            }).Every(120);
        }

        private static Button MakeButton(bool up)
        {
            var b = new Button();
            b.AddToClassList("scroll-arrow");
            b.AddToClassList("scroll-arrow-hidden");
            b.pickingMode = PickingMode.Ignore;
            b.Add(new ArrowIcon(up));
            return b;
        }

        /// <summary>
        /// A hidden arrow also ignores the pointer, so an invisible button cannot catch clicks.
        /// </summary>
        private static void Set(Button b, bool visible)
        {
            b.EnableInClassList("scroll-arrow-hidden", !visible);
            b.pickingMode = visible ? PickingMode.Position : PickingMode.Ignore;
        }

        /// <summary>A painter-drawn chevron — not a font glyph or image. Up and
        /// down share this one class; only the sign differs, which keeps the
        /// pair symmetric.</summary>
        private sealed class ArrowIcon : VisualElement
        {
            private readonly bool _up;

            public ArrowIcon(bool up)
            {
                _up = up;
                pickingMode = PickingMode.Ignore;
                AddToClassList("scroll-arrow-icon");
                generateVisualContent += Draw;
                RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
            }

            private void Draw(MeshGenerationContext mgc)
            {
                var r = contentRect;
                if (r.width < 4f)
                    return;
                var p = mgc.painter2D;
                // A fixed accent colour, independent of the theme.
                p.strokeColor = new Color(0f, 0.9f, 0.46f, 1f);
                p.lineWidth = 3f;
                p.lineCap = LineCap.Round;
                p.lineJoin = LineJoin.Round;

                var cx = r.center.x;
                var cy = r.center.y;
                var halfWidth = r.width * 0.34f;
                var halfHeight = r.height * 0.18f;
                // For up the sign is -1, so the outer points sit below the centre and the middle
                // point above it, forming an upward chevron; down mirrors this.
                var sign = _up ? -1f : 1f;

                p.BeginPath();
                p.MoveTo(new Vector2(cx - halfWidth, cy - sign * halfHeight));
                p.LineTo(new Vector2(cx, cy + sign * halfHeight));
                p.LineTo(new Vector2(cx + halfWidth, cy - sign * halfHeight));
                p.Stroke();
            }
        }
    }
}
