// A plain stand-in for the Unity engine: a plain layout pass (sizes in px or %, absolute offsets, margins and
// padding, flex-grow; otherwise children fill the parent's width and stack in a column, or sit side by side in a row).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    internal static class UiLayout
    {
        // Measurements are kept on the elements for one pass.
        private static int _pass;

        // Lays out the tree under root in rect; elements whose rect changed are added to changed.
        internal static void Run(VisualElement root, Rect rect, List<VisualElement> changed)
        {
            _pass++;
            Place(root, rect, changed);
        }

        private static bool IsSet(StyleLength l) => l.keyword == StyleKeyword.Undefined;

        private static float Px(StyleLength l, float basis) =>
            !IsSet(l) ? 0f : l.value.unit == LengthUnit.Percent ? l.value.value * basis / 100f : l.value.value;

        private static bool IsFlow(ComputedStyle cs) => cs.display != DisplayStyle.None && cs.position == Position.Relative;

        private static void SetRect(VisualElement e, Rect rect, List<VisualElement> changed)
        {
            var old = e.layoutRect;
            if (old.x == rect.x && old.y == rect.y && old.width == rect.width && old.height == rect.height) return;
            e.layoutRect = rect;
            changed.Add(e);
            if (old.width != rect.width || old.height != rect.height) e.MarkDirtyRepaint();
        }

        private static void Place(VisualElement e, Rect rect, List<VisualElement> changed)
        {
            SetRect(e, rect, changed);
            var cs = e.computedStyle;
            var pl = Px(cs.paddingLeft, rect.width) + cs.borderLeft;
            var pr = Px(cs.paddingRight, rect.width) + cs.borderRight;
            var pt = Px(cs.paddingTop, rect.width) + cs.borderTop;
            var pb = Px(cs.paddingBottom, rect.width) + cs.borderBottom;
            var inner = new Rect(pl, pt, Math.Max(0f, rect.width - pl - pr), Math.Max(0f, rect.height - pt - pb));
            e.contentRectInternal = inner;

            var flow = new List<VisualElement>();
            foreach (var c in e.hierarchyChildren)
            {
                var ccs = c.computedStyle;
                if (ccs.display == DisplayStyle.None) SetRect(c, new Rect(0f, 0f, 0f, 0f), changed);
                else if (IsFlow(ccs)) flow.Add(c);
                else PlaceAbsolute(c, rect, changed);
            }

            // Sizes along the main axis (width in a row, height in a column), then flex-grow shares what is left.
            var align = cs.alignItems;
            // Only the parent's alignItems is read; a child's alignSelf is ignored here, unlike
            // Unity, where alignSelf overrides it per child.
            var stretch = align == Align.Stretch || align == Align.Auto;
            var n = flow.Count;
            var main = new float[n];
            var cross = new float[n];
            float used = 0f, grow = 0f;
            // minWidth, maxWidth, minHeight, maxHeight and flexBasis are not read, so sizes are
            // never clamped, whereas Unity's layout applies them.
            for (var i = 0; i < n; i++)
            {
                var c = flow[i];
                var ccs = c.computedStyle;
                float ml = Px(ccs.marginLeft, inner.width), mr = Px(ccs.marginRight, inner.width);
                float mt = Px(ccs.marginTop, inner.width), mb = Px(ccs.marginBottom, inner.width);
                if (cs.row)
                {
                    main[i] = IsSet(ccs.width) ? Px(ccs.width, inner.width) : MeasureWidth(c);
                    cross[i] = IsSet(ccs.height) ? Px(ccs.height, inner.height)
                        : stretch ? Math.Max(0f, inner.height - mt - mb) : MeasureHeight(c, main[i]);
                    used += main[i] + ml + mr;
                }
                else
                {
                    cross[i] = IsSet(ccs.width) ? Px(ccs.width, inner.width)
                        : stretch ? Math.Max(0f, inner.width - ml - mr) : Math.Min(MeasureWidth(c), inner.width);
                    main[i] = IsSet(ccs.height) ? Px(ccs.height, inner.height) : MeasureHeight(c, cross[i]);
                    used += main[i] + mt + mb;
                }
                grow += ccs.flexGrow;
            }
            var free = (cs.row ? inner.width : inner.height) - used;
            // When children overflow, free is negative and nothing shrinks; Unity's layout shrinks
            // them by flex-shrink, which defaults to 1.
            if (free > 0f && grow > 0f)
                for (var i = 0; i < n; i++) main[i] += free * flow[i].computedStyle.flexGrow / grow;

            var off = e.childOffset;
            // justifyContent is not read: items always pack from the start of the main axis,
            // whereas Unity honours it.
            var pos = cs.row ? inner.x : inner.y;
            for (var i = 0; i < n; i++)
            {
                var c = flow[i];
                var ccs = c.computedStyle;
                float ml = Px(ccs.marginLeft, inner.width), mr = Px(ccs.marginRight, inner.width);
                float mt = Px(ccs.marginTop, inner.width), mb = Px(ccs.marginBottom, inner.width);
                float x, y, w, h;
                if (cs.row)
                {
                    x = pos + ml;
                    w = main[i];
                    h = cross[i];
                    y = align == Align.Center ? inner.y + (inner.height - h) / 2f : align == Align.FlexEnd ? inner.yMax - h - mb : inner.y + mt;
                    pos += w + ml + mr;
                }
                else
                {
                    y = pos + mt;
                    h = main[i];
                    w = cross[i];
                    x = align == Align.Center ? inner.x + (inner.width - w) / 2f : align == Align.FlexEnd ? inner.xMax - w - mr : inner.x + ml;
                    pos += h + mt + mb;
                }
                // Relative elements move by left/top.
                x += off.x + Px(ccs.left, inner.width);
                // right and bottom are never read for relative elements, whereas Unity moves a
                // relative element by them when left or top is unset.
                y += off.y + Px(ccs.top, inner.height);
                Place(c, new Rect(x, y, w, h), changed);
            }
        }

        // Absolute elements sit at left/top/right/bottom of the parent; with both sides set they stretch between them.
        private static void PlaceAbsolute(VisualElement c, Rect parent, List<VisualElement> changed)
        {
            var cs = c.computedStyle;
            float pw = parent.width, ph = parent.height;
            float ml = Px(cs.marginLeft, pw), mr = Px(cs.marginRight, pw), mt = Px(cs.marginTop, pw), mb = Px(cs.marginBottom, pw);
            var w = IsSet(cs.width) ? Px(cs.width, pw)
                : IsSet(cs.left) && IsSet(cs.right) ? Math.Max(0f, pw - Px(cs.left, pw) - Px(cs.right, pw) - ml - mr) : MeasureWidth(c);
            var h = IsSet(cs.height) ? Px(cs.height, ph)
                : IsSet(cs.top) && IsSet(cs.bottom) ? Math.Max(0f, ph - Px(cs.top, ph) - Px(cs.bottom, ph) - mt - mb) : MeasureHeight(c, w);
            var x = IsSet(cs.left) ? Px(cs.left, pw) + ml : IsSet(cs.right) ? pw - Px(cs.right, pw) - w - mr : ml;
            var y = IsSet(cs.top) ? Px(cs.top, ph) + mt : IsSet(cs.bottom) ? ph - Px(cs.bottom, ph) - h - mb : mt;
            Place(c, new Rect(x, y, w, h), changed);
        }

        // Height an element needs at the given width: its own text, or its flow children, plus padding.
        private static float MeasureHeight(VisualElement e, float width)
        {
            if (e.heightPass == _pass && e.measuredFor == width) return e.measuredHeight;
            e.heightPass = _pass;
            e.measuredFor = width;
            return e.measuredHeight = MeasureHeightNow(e, width);
        }

        private static float MeasureHeightNow(VisualElement e, float width)
        {
            var cs = e.computedStyle;
            if (IsSet(cs.height) && cs.height.value.unit == LengthUnit.Pixel) return cs.height.value.value;
            var pad = Px(cs.paddingTop, width) + Px(cs.paddingBottom, width) + cs.borderTop + cs.borderBottom;
            var innerW = Math.Max(0f, width - Px(cs.paddingLeft, width) - Px(cs.paddingRight, width));
            float sum = 0f;
            foreach (var c in e.hierarchyChildren)
            {
                var ccs = c.computedStyle;
                if (!IsFlow(ccs)) continue;
                var cw = IsSet(ccs.width) ? Px(ccs.width, innerW)
                    : cs.row ? MeasureWidth(c) : innerW - Px(ccs.marginLeft, innerW) - Px(ccs.marginRight, innerW);
                var ch = MeasureHeight(c, cw) + Px(ccs.marginTop, innerW) + Px(ccs.marginBottom, innerW);
                sum = cs.row ? Math.Max(sum, ch) : sum + ch;
            }
            return pad + Math.Max(sum, e.IntrinsicHeight(innerW));
        }

        // Width an element needs: its own text, or its flow children side by side (row) or the widest (column).
        private static float MeasureWidth(VisualElement e)
        {
            if (e.widthPass == _pass) return e.measuredWidth;
            e.widthPass = _pass;
            return e.measuredWidth = MeasureWidthNow(e);
        }

        private static float MeasureWidthNow(VisualElement e)
        {
            var cs = e.computedStyle;
            if (IsSet(cs.width) && cs.width.value.unit == LengthUnit.Pixel) return cs.width.value.value;
            float sum = 0f;
            foreach (var c in e.hierarchyChildren)
            {
                var ccs = c.computedStyle;
                if (!IsFlow(ccs)) continue;
                var cw = MeasureWidth(c) + Px(ccs.marginLeft, 0f) + Px(ccs.marginRight, 0f);
                sum = cs.row ? sum + cw : Math.Max(sum, cw);
            }
            return Px(cs.paddingLeft, 0f) + Px(cs.paddingRight, 0f) + cs.borderLeft + cs.borderRight + Math.Max(sum, e.IntrinsicWidth());
        }
    }
}
