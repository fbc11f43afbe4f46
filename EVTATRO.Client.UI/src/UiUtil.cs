using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Utilities for styling programmatically-created UI. Container spacing is done with explicit
    /// margins; <see cref="TrimLastMargins"/> is the one global pass that clears the trailing margin
    /// on the last child of every such container.
    /// </summary>
    public static class UiUtil
    {
        /// <summary>Zero the trailing margin on the last child of every tile-gap container (their
        /// siblings carry a right margin as the grid seam), so no container ends with dead space.</summary>
        public static void TrimLastMargins(VisualElement root)
        {
            foreach (var cls in GapClasses)
            {
                // Matches are copied into a list first and then processed, rather than changing
                // styles while the query is still iterating.
                var children = new List<VisualElement>();
                root.Query<VisualElement>(null, cls).ForEach(children.Add);
                foreach (var child in children)
                {
                    var parent = child.parent;
                    // A child always sits in its parent, so the count check only guards against a
                    // detached parent.
                    if (parent == null || parent.childCount <= 0) continue;
                    // Only the parent's final child loses its margin. Earlier siblings keep
                    // theirs, and so does a matched child followed by an unmatched one.
                    if (parent[parent.childCount - 1] == child)
                        child.style.marginRight = 0;
                }
            }
        }

        // The seam-gap containers.
        private static readonly string[] GapClasses =
        {
            "col", "soon-card", "ov-card", "type-badge", "foot-card", "stat-tab", "summary-card",
            "mini-card", "mod-card-spacer", "card-small", "chip-btn", "swatch", "gender-card",
            "row-2-item", "stat-block", "mod-card", "trn-tab", "home-col",
        };

        /// <summary>A visual element looked up by name. A missing element is logged as an error
        /// and null is returned.</summary>
        public static T Req<T>(this VisualElement root, string name) where T : VisualElement
        {
            // The lookup is by name and type only; an element with the right name but another type
            // also comes back as missing.
            var el = root.Q<T>(name);
            // This logs and returns null rather than throwing, so callers must handle a null
            // result themselves.
            if (el == null) Debug.LogError($"[EVTATRO] Missing UI element '{name}' of type {typeof(T).Name}");
            return el;
        }

        /// <summary>Make a child fill its container edge to edge (e.g. a crest or kit sprite).</summary>
        public static VisualElement Fill(this VisualElement el, VisualElement child)
        {
            child.AddToClassList("avatar-fill");
            el.Add(child);
            return child;
        }

        /// <summary>A small rounded tag, optionally tinted.</summary>
        public static Label Chip(string text, Color? color = null)
        {
            var chip = new Label(text);
            chip.AddToClassList("chip");
            // Without a colour the chip keeps its stylesheet colours; with one, the text takes the
            // colour and the background takes it at 14% alpha.
            if (color != null)
            {
                chip.style.color = color.Value;
                chip.style.backgroundColor = new Color(color.Value.r, color.Value.g, color.Value.b, 0.14f);
            }
            chip.style.marginRight = 6;
            chip.style.marginBottom = 6;
            return chip;
        }

        /// <summary>One KEY value row.</summary>
        public static VisualElement KeyValue(string key, string value)
        {
            var row = new VisualElement();
            row.AddToClassList("kv-row");
            var k = new Label(key.ToUpperInvariant());
            k.AddToClassList("kv-key");
            var v = new Label(value);
            v.AddToClassList("kv-val");
            row.Add(k);
            row.Add(v);
            return row;
        }
        /// <summary>One "title: current / max" block with a coloured number, over a ghost bar and a
        /// filled bar that tracks current/max.</summary>
        public static VisualElement SummaryBlock(string title, int current, int max, Color color)
        {
            var block = new VisualElement();
            block.AddToClassList("sum-block");

            var head = new VisualElement();
            head.AddToClassList("sum-head");
            var name = new Label(title);
            name.AddToClassList("sum-name");
            var nums = new VisualElement { style = { flexDirection = FlexDirection.Row, alignItems = Align.FlexEnd } };
            var cur = new Label(current.ToString());
            cur.AddToClassList("sum-num");
            cur.style.color = color;
            var maxLabel = new Label("/ " + max);
            maxLabel.AddToClassList("sum-max");
            nums.Add(cur); nums.Add(maxLabel);
            head.Add(name); head.Add(nums);
            block.Add(head);

            var track = new VisualElement();
            track.AddToClassList("sum-track");

            var ghost = new VisualElement();
            ghost.AddToClassList("stat-ghost");
            ghost.style.backgroundColor = new Color(color.r, color.g, color.b, 0.28f);
            ghost.style.width = Length.Percent(100f);

            var fill = new VisualElement();
            fill.AddToClassList("stat-fill");
            fill.style.backgroundColor = color;
            // Max of 0 or less gives an empty bar instead of dividing by zero. Current is clamped,
            // so 15/10 fills 100% and −3/10 fills 0%, while the number still shows the raw value.
            float pct = max > 0 ? Mathf.Clamp01((float)current / max) * 100f : 0f;
            fill.style.width = Length.Percent(0f);

            track.Add(ghost);
            track.Add(fill);
            block.Add(track);

            // The fill starts at zero and widens 60 ms later, so it animates across the full-width
            // ghost bar.
            fill.schedule.Execute(() => fill.style.width = Length.Percent(pct)).ExecuteLater(60);
            return block;
        }
    }
}
