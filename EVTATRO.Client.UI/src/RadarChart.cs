/*
 * Draws an eight-spoke radar of averaged player stats, with a current polygon laid over a ceiling
 * polygon. The constructor indexes stat keys from the game data, and SetValues maps each axis to a
 * group of keys and stores the averages as targets. A 16 ms Tick, started on attach, eases the
 * shown values toward those targets and advances a reveal factor. Draw paints the grid and both
 * polygons from the shown values scaled by that factor, while LayoutLabels repositions the axis
 * tags whenever the geometry changes.
 */
using System.Collections.Generic;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Custom, painter-drawn, animated ability radar. Eight fixed axes (outfield
    /// and keeper differ), dual polygons for current value vs ceiling, and a
    /// growing reveal when attached.
    /// </summary>
    public sealed class RadarChart : VisualElement
    {
        /// <summary>
        /// Dir spaces axes 45° apart, so eight make a full turn; the label and key tables each hold
        /// one entry per axis, in axis order.
        /// </summary>
        public const int AxisCount = 8;

        private static readonly string[] OutfieldLabels =
            { "PACE", "POWER", "STAMINA", "ATTACK", "PASSING", "DRIBBLING", "DEFENCE", "MENTAL" };

        private static readonly string[] KeeperLabels =
            { "PACE", "POWER", "STAMINA", "KEEPING", "REFLEX", "AERIAL", "DISTRIB.", "MENTAL" };

        /// <summary>
        /// Each axis averages the stats listed for it; a key absent from the game data is skipped
        /// rather than counted as zero.
        /// </summary>
        private static readonly string[][] OutfieldKeys =
        {
            new[] { "speed", "agility" },
            new[] { "strength", "kick_power", "jumping", "balance" },
            new[] { "stamina", "endurance" },
            new[] { "attacking_awareness", "finishing", "shooting", "volleys", "heading" },
            new[] { "low_passing", "lofted_passing", "playmaking", "possession", "set_piece", "crossing" },
            new[] { "ball_control", "dribbling" },
            new[] { "defensive_awareness", "tackling", "marking", "intercept", "pressing", "blocking" },
            new[] { "positioning", "vision", "anticipation", "concentration", "creativity", "teamplay", "adaptability", "aggression" },
        };

        /// <summary>
        /// The keeper table keeps the outfield layout for the first three axes and the last one,
        /// and "jumping" counts toward both POWER and AERIAL.
        /// </summary>
        private static readonly string[][] KeeperKeys =
        {
            new[] { "speed", "agility" },
            new[] { "strength", "kick_power", "jumping", "balance" },
            new[] { "stamina", "endurance" },
            new[] { "gk_awareness", "gk_catching", "gk_parrying" },
            new[] { "gk_reflexes", "gk_reach" },
            new[] { "gk_aerial_defense", "gk_punching", "jumping" },
            new[] { "low_passing", "lofted_passing", "possession" },
            new[] { "positioning", "vision", "anticipation", "concentration", "creativity", "teamplay", "adaptability", "aggression" },
        };

        private readonly GameDataDto _data;
        /// <summary>
        /// Maps a stat key to its position in data.stats, which is also the index into the value
        /// arrays given to SetValues; a repeated key keeps its last position.
        /// </summary>
        private readonly Dictionary<string, int> _index;
        private readonly Label[] _names = new Label[AxisCount];
        private readonly Label[] _values = new Label[AxisCount];
        private readonly VisualElement[] _tags = new VisualElement[AxisCount];

        private Color _color = new Color(0f, 0.9f, 0.46f);
        private IVisualElementScheduledItem _anim;
        private bool _keeper;
        private float _appear;

        /// <summary>
        /// Draw paints the shown values, SetValues writes the targets, and Tick moves shown toward
        /// target, so new data animates instead of jumping.
        /// </summary>
        private readonly float[] _shownCur = new float[AxisCount];
        private readonly float[] _shownMax = new float[AxisCount];
        private readonly float[] _targetCur = new float[AxisCount];
        private readonly float[] _targetMax = new float[AxisCount];

        public RadarChart(GameDataDto data)
        {
            _data = data;
            _index = new Dictionary<string, int>();
            for (var i = 0; i < data.stats.Length; i++)
                _index[data.stats[i].key] = i;

            AddToClassList("radar");
            generateVisualContent += Draw;
            RegisterCallback<GeometryChangedEvent>(_ => { LayoutLabels(); MarkDirtyRepaint(); });

            for (var a = 0; a < AxisCount; a++)
            {
                var tag = new VisualElement { pickingMode = PickingMode.Ignore };
                tag.AddToClassList("radar-tag");
                // Tags start with outfield names; SetValues rewrites them for the chosen mapping.
                var name = new Label(OutfieldLabels[a]);
                name.AddToClassList("radar-name");
                var value = new Label("0");
                value.AddToClassList("radar-value");
                tag.Add(name);
                tag.Add(value);
                Add(tag);
                _tags[a] = tag;
                _names[a] = name;
                _values[a] = value;
            }

            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                // Resetting the reveal replays the growing animation on every attach, and pausing
                // the old schedule keeps two Ticks from running at once.
                _appear = 0f;
                _anim?.Pause();
                _anim = schedule.Execute(Tick).Every(16);
            });
            RegisterCallback<DetachFromPanelEvent>(_ => _anim?.Pause());
        }

        public void SetAccent(Color c)
        {
            _color = c;
            MarkDirtyRepaint();
        }

        /// <summary>Feed stat values; the goalkeeper flag selects the keeper axis mapping.</summary>
        public void SetValues(int[] current, int[] max, bool goalkeeper, float[] exact = null)
        {
            _keeper = goalkeeper;
            var keys = goalkeeper ? KeeperKeys : OutfieldKeys;
            var labels = goalkeeper ? KeeperLabels : OutfieldLabels;
            for (var a = 0; a < AxisCount; a++)
            {
                _names[a].text = labels[a];
                _targetCur[a] = exact != null ? AverageF(keys[a], exact) : Average(keys[a], current);
                _targetMax[a] = Average(keys[a], max ?? current);
            }
        }

        /// <summary>
        /// Float counterpart of Average for the exact values; it is only called with a non-null
        /// array.
        /// </summary>
        private float AverageF(string[] keys, float[] values)
        {
            var sum = 0f; var n = 0;
            foreach (var key in keys)
                if (_index.TryGetValue(key, out var i) && i < values.Length)
                { sum += values[i]; n++; }
            return n == 0 ? 0f : sum / n;
        }

        /// <summary>
        /// Averages the values of keys that are in the index and inside the array: stamina 60 and
        /// endurance 70 give 65. If no key qualifies, or the array is null, the result is 0.
        /// </summary>
        private float Average(string[] keys, int[] values)
        {
            if (values == null) return 0f;
            var sum = 0f; var n = 0;
            foreach (var key in keys)
                if (_index.TryGetValue(key, out var i) && i < values.Length)
                {
                    sum += values[i];
                    n++;
                }
            return n == 0 ? 0f : sum / n;
        }

        /// <summary>
        /// Moves each shown value 18% of the way to its target per tick, so from 0 toward 80 it
        /// shows 14.4, then 26.2, and so on. Repaints stop once every step is at most 0.01 and the
        /// reveal is complete.
        /// </summary>
        private void Tick()
        {
            var changed = false;
            for (var a = 0; a < AxisCount; a++)
            {
                var c = Mathf.Lerp(_shownCur[a], _targetCur[a], 0.18f);
                var m = Mathf.Lerp(_shownMax[a], _targetMax[a], 0.18f);
                if (Mathf.Abs(c - _shownCur[a]) > 0.01f || Mathf.Abs(m - _shownMax[a]) > 0.01f)
                    changed = true;
                _shownCur[a] = c;
                _shownMax[a] = m;
                // The number shows the rounded target at once, while the polygon is still catching
                // up.
                _values[a].text = Mathf.RoundToInt(_targetCur[a]).ToString();
            }

            if (_appear < 1f)
            {
                // The reveal rises by 0.05 per tick and finishes after 20 ticks, about 320 ms at
                // 16 ms each.
                _appear = Mathf.Min(1f, _appear + 0.05f);
                changed = true;
            }

            if (changed)
                MarkDirtyRepaint();
        }

        private Vector2 Center() => contentRect.size * 0.5f;

        /// <summary>
        /// Leaves 46 px between the outer ring and the shorter edge for the labels, with a floor of
        /// 20: a 300 by 260 area gives 130 − 46 = 84.
        /// </summary>
        private float Radius()
        {
            var r = contentRect;
            return Mathf.Max(20f, Mathf.Min(r.width, r.height) * 0.5f - 46f);
        }

        /// <summary>Direction of axis a; axis 0 points up, clockwise.</summary>
        private static Vector2 Dir(int axis)
        {
            // Screen y grows downward, so -90° points up: axis 0 gives (0, -1), and axis 2 gives
            // (1, 0), pointing right.
            var angle = (-90f + axis * 45f) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        /// <summary>
        /// Places each tag 30 px outside the outer ring along its axis, with its top-left corner
        /// shifted 44 px left and 18 px up from that point.
        /// </summary>
        private void LayoutLabels()
        {
            var c = Center();
            var r = Radius() + 30f;
            for (var a = 0; a < AxisCount; a++)
            {
                var pos = c + Dir(a) * r;
                var tag = _tags[a];
                tag.style.left = pos.x - 44f;
                tag.style.top = pos.y - 18f;
            }
        }

        private void Draw(MeshGenerationContext mgc)
        {
            if (contentRect.width < 40f || contentRect.height < 40f) return;
            var p = mgc.painter2D;
            var c = Center();
            var R = Radius();

            p.lineJoin = LineJoin.Round;

            // grid: 5 rings + spokes
            for (var ring = 1; ring <= 5; ring++)
            {
                // Five concentric octagons sit at fifths of the radius; the outermost, standing
                // for 100, is brighter and thicker.
                var rr = R * ring / 5f;
                p.strokeColor = new Color(1f, 1f, 1f, ring == 5 ? 0.22f : 0.09f);
                p.lineWidth = ring == 5 ? 2f : 1.2f;
                p.BeginPath();
                for (var a = 0; a < AxisCount; a++)
                {
                    var pt = c + Dir(a) * rr;
                    if (a == 0) p.MoveTo(pt);
                    else p.LineTo(pt);
                }
                p.ClosePath();
                p.Stroke();
            }

            p.strokeColor = new Color(1f, 1f, 1f, 0.09f);
            p.lineWidth = 1.2f;
            for (var a = 0; a < AxisCount; a++)
            {
                p.BeginPath();
                p.MoveTo(c);
                p.LineTo(c + Dir(a) * R);
                p.Stroke();
            }

            // Reveal: the polygons grow out from the centre as _appear advances.
            var ease = 1f - Mathf.Pow(1f - _appear, 3f);

            // ease is a cubic ease-out of _appear, so at 0.5 the polygons already reach 1 − 0.5³ =
            // 0.875 of their size. The ceiling is painted first so the current polygon sits on top
            // of it.
            DrawPolygon(p, c, R, _shownMax, ease, new Color(_color.r, _color.g, _color.b, 0.10f),
                new Color(_color.r, _color.g, _color.b, 0.55f), 2f);
            DrawPolygon(p, c, R, _shownCur, ease, new Color(_color.r, _color.g, _color.b, 0.38f),
                _color, 3f);

            // vertex dots at current values
            p.fillColor = _color;
            // The dots use the same clamped, eased positions as the current polygon, so they sit
            // on its corners.
            for (var a = 0; a < AxisCount; a++)
            {
                var frac = Mathf.Clamp(_shownCur[a], 0f, 100f) / 100f * ease;
                var pt = c + Dir(a) * (R * frac);
                p.BeginPath();
                p.Arc(pt, 4f, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                p.Fill(FillRule.NonZero);
            }
        }

        /// <summary>
        /// Builds a closed path through the eight values, each clamped to 0..100 and scaled so that
        /// 100 reaches R times ease, then fills and strokes it with the given colours.
        /// </summary>
        private static void DrawPolygon(Painter2D p, Vector2 c, float R, float[] vals, float ease,
            Color fill, Color stroke, float width)
        {
            p.BeginPath();
            for (var a = 0; a < AxisCount; a++)
            {
                var frac = Mathf.Clamp(vals[a], 0f, 100f) / 100f * ease;
                var pt = c + Dir(a) * (R * frac);
                if (a == 0) p.MoveTo(pt);
                else p.LineTo(pt);
            }

            p.ClosePath();
            p.fillColor = fill;
            p.Fill(FillRule.NonZero);
            p.strokeColor = stroke;
            p.lineWidth = width;
            p.Stroke();
        }
    }
}
