/*
 * Builds a two-column grid of stat blocks. Physical and cognitive blocks take their keys from the
 * stats in data, grouped as the data says; the other blocks use fixed key lists. Each block keeps
 * its rows, and each row holds its stat's index in data.stats. Once the panel is built, SetValues
 * uses those indices to read parallel value arrays, then sets the bar widths, value colours and
 * block averages. GroupTotal is a separate static sum by group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Full-stat panel: one block per stat group, a coloured bar per stat and a faint ghost bar showing
    /// each stat's maximum.
    /// </summary>
    public sealed class StatsPanel : VisualElement
    {
        static readonly string[] Attacking =
            { "attacking_awareness", "finishing", "shooting", "volleys", "heading" };
        static readonly string[] BallSkills =
            { "ball_control", "dribbling", "possession", "playmaking",
              "low_passing", "lofted_passing", "set_piece", "crossing" };
        static readonly string[] Defending =
            { "defensive_awareness", "tackling", "marking", "intercept", "pressing", "blocking" };
        static readonly string[] Goalkeeping =
            { "gk_awareness", "gk_catching", "gk_parrying", "gk_reflexes",
              "gk_reach", "gk_aerial_defense", "gk_punching" };

        /// <summary>
        /// Index is the stat's position in data.stats, and also its position in every array given
        /// to SetValues.
        /// </summary>
        sealed class Row
        {
            public int Index;
            public VisualElement Fill, Ghost;
            public Label Value;
        }

        sealed class Block
        {
            public string Title;
            public Color Color;
            public Label Average;
            public readonly List<Row> Rows = new List<Row>();
        }

        readonly GameDataDto _data;
        readonly List<Block> _blocks = new List<Block>();

        /// <summary>
        /// data.stats must not be null. The order of the BuildBlock calls sets the order of
        /// _blocks.
        /// </summary>
        public StatsPanel(GameDataDto data, string unused = null)
        {
            _data = data;
            AddToClassList("stats-panel");

            var grid = new VisualElement();
            grid.AddToClassList("stat-grid");
            Add(grid);

            var left = NewSet(grid);
            left.Add(BuildBlock("PHYSICAL", "physical", data.stats.Where(s => s.group == "physical").Select(s => s.key).ToArray()));
            left.Add(BuildBlock("COGNITIVE", "cognitive", data.stats.Where(s => s.group == "cognitive").Select(s => s.key).ToArray()));
            left.Add(BuildBlock("BALL SKILLS", "technical", BallSkills));

            var right = NewSet(grid);
            right.Add(BuildBlock("ATTACKING", "technical", Attacking));
            right.Add(BuildBlock("DEFENDING", "technical", Defending));
            right.Add(BuildBlock("GOALKEEPING", "technical", Goalkeeping, goalkeeping: true));
        }

        static VisualElement NewSet(VisualElement parent)
        {
            var set = new VisualElement();
            set.AddToClassList("stat-set");
            parent.Add(set);
            return set;
        }

        VisualElement BuildBlock(string title, string group, string[] keys, bool goalkeeping = false)
        {
            // The goalkeeping flag picks the "GK" colour even though the group passed is
            // "technical".
            var color = Palette.GroupColor(goalkeeping ? "GK" : group);
            var block = new Block { Title = title, Color = color };
            _blocks.Add(block);

            var root = new VisualElement();
            root.AddToClassList("stat-block");

            var head = new VisualElement();
            head.AddToClassList("stat-head");
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("stat-head-bar");
            bar.style.backgroundColor = color;
            var name = new Label(title);
            name.AddToClassList("stat-head-name");
            block.Average = new Label("0");
            block.Average.AddToClassList("stat-head-avg");
            block.Average.style.color = color;
            head.Add(bar);
            head.Add(name);
            head.Add(block.Average);
            root.Add(head);

            foreach (var key in keys)
            {
                // A key missing from data.stats is skipped, so a block can end up with fewer rows
                // or none. An empty block shows an average of 0.
                var idx = Array.FindIndex(_data.stats, s => s.key == key);
                if (idx < 0) continue;
                var def = _data.stats[idx];

                var row = new Row { Index = idx };
                var line = new VisualElement();
                line.AddToClassList("stat-row");
                row.Value = new Label("0");
                row.Value.AddToClassList("stat-value");
                var nameLabel = new Label(def.label);
                nameLabel.AddToClassList("stat-name");

                var track = new VisualElement();
                track.AddToClassList("stat-track");
                row.Ghost = new VisualElement();
                row.Ghost.AddToClassList("stat-ghost");
                // The ghost uses the block colour at 0.26 alpha, a faint version of the fill.
                row.Ghost.style.backgroundColor = new Color(color.r, color.g, color.b, 0.26f);
                row.Fill = new VisualElement();
                row.Fill.AddToClassList("stat-fill");
                row.Fill.style.backgroundColor = color;
                // Fill is added after Ghost, so it is drawn on top of it.
                track.Add(row.Ghost);
                track.Add(row.Fill);

                line.Add(row.Value);
                line.Add(nameLabel);
                line.Add(track);
                root.Add(line);
                block.Rows.Add(row);
            }

            return root;
        }

        public void SetValues(int[] current, int[] max, float[] exact = null)
        {
            foreach (var block in _blocks)
            {
                int total = 0, n = 0;
                foreach (var row in block.Rows)
                {
                    // When an array is missing or too short, current falls back to 0, max to the
                    // current value and exact to the current value. A missing max makes the ghost
                    // as long as the fill and the ratio 1.
                    int cur = current != null && row.Index < current.Length ? current[row.Index] : 0;
                    int mx = max != null && row.Index < max.Length ? max[row.Index] : cur;
                    float ex = exact != null && row.Index < exact.Length ? exact[row.Index] : cur;

                    // Values are used directly as percentages of the track and clamped to 0–100,
                    // so an exact value of 72.4 fills 72.4%.
                    row.Fill.style.width = Length.Percent(Mathf.Clamp(ex, 0f, 100f));
                    row.Ghost.style.width = Length.Percent(Mathf.Clamp(mx, 0, 100));
                    row.Value.text = cur.ToString();

                    // With max 50, a current of 43 gives 0.86 and gold, 30 gives 0.6 and the
                    // accent colour, and 20 gives 0.4 and white. A max of 0 always gives white.
                    float ratio = mx > 0 ? (float)cur / mx : 0f;
                    row.Value.style.color = ratio >= 0.85f ? Palette.Hex("#F5C451")
                        : ratio >= 0.55f ? Palette.Accent : Color.white;
                    total += cur;
                    n++;
                }
                // The average uses the whole current values. For example, 60, 50 and 47 total 157
                // over 3 rows, and 52.33 rounds to 52.
                block.Average.text = n > 0 ? Mathf.RoundToInt((float)total / n).ToString() : "0";
            }
        }

        /// <summary>
        /// Adds each value whose stat at the same index has the given group, stopping at the
        /// shorter of the two arrays. For groups [physical, cognitive, physical] and values [10,
        /// 20, 30], "physical" gives 40.
        /// </summary>
        public static int GroupTotal(GameDataDto data, string group, int[] values)
        {
            int t = 0;
            for (int i = 0; i < data.stats.Length && i < values.Length; i++)
                if (data.stats[i].group == group) t += values[i];
            return t;
        }
    }
}
